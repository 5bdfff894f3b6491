using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.SslCertificateTool
{
    public class Certificate : X509Certificate2
    {
        
        public Certificate(string path) : base(path)
        {
        }

        public Certificate(byte[] bytes) : base(bytes)
        {
        }

        public string GetSubjectHash()
        {
            var name = new X500DistinguishedName(SubjectName);
            var md5 = MD5.Create();
            var hashBytes = md5.ComputeHash(name.RawData);
            var hash = hashBytes[0] | ((uint)hashBytes[1] << 8) | ((uint)hashBytes[2] << 16) | ((uint)hashBytes[3] << 24);
            return hash.ToString("x8");
        }

        public string GetDetailsString()
        {
            var details =  new StringBuilder();
            var keyType = PublicKey.Key;
            
            details.AppendLine(string.Format("Certificate:"));

            details.AppendLine(string.Format("    Data:"));
            details.AppendLine(string.Format("        Version: {0}", Version));
            details.AppendLine(string.Format("        Serial Number: {0}", SerialNumber));
            
            details.AppendLine(string.Format("    Signature Algorithm: {0}", SignatureAlgorithm.FriendlyName));

            details.AppendLine(string.Format("        Issuer: {0}", IssuerName.Name));
            details.AppendLine(string.Format("        Validity"));
            details.AppendLine(string.Format("            Not Before: {0}", NotBefore));
            details.AppendLine(string.Format("            Not After : {0}", NotAfter));
            details.AppendLine(string.Format("        Subject: {0}", SubjectName.Name));
            details.AppendLine(string.Format("        Subject Public Key Info:"));
            details.AppendLine(string.Format("            Public Key Algorithm: {0}", keyType.SignatureAlgorithm));


            details.AppendLine(string.Format("                Public Key: ({0} bit)", keyType.KeySize));
            return details.ToString();
        }

        public string GetPemString()
        {
            var certData = Convert.ToBase64String(Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks);
            var pem = new StringBuilder();
            pem.AppendLine("-----BEGIN CERTIFICATE-----");
            pem.AppendLine(certData);
            pem.AppendLine("-----END CERTIFICATE-----");
            return pem.ToString();
        }
    }
}
