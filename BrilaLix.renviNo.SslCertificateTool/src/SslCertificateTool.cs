using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.SslCertificateTool
{
    public class SslCertificateTool
    {
        private static string s_VmName = "Android";

        public static void Main(string[] args)
        {
            Logger.InitUserLog();
            if (args.Length == 0)
            {
                Usage();
            }

            if (args[0].Equals("list"))
            {
                if (args.Length != 1)
                {
                    Usage();
                }
                new SslCertificateTool().List();
            }
            else if (args[0].Equals("install"))
            {
                if (args.Length != 2)
                {
                    Usage();
                }
                new SslCertificateTool().Install(args[1]);
            }
            else if (args[0].Equals("uninstall"))
            {
                if (args.Length != 2)
                {
                    Usage();
                }
                new SslCertificateTool().Uninstall(args[1]);
            }
            else
            {
                Usage();
            }
        }

        private static void Usage()
        {
            var progName = Process.GetCurrentProcess().MainModule.ModuleName;
            Console.Error.WriteLine("Usage: {0} list", progName);
            Console.Error.WriteLine("Usage: {0} install   <certificate file>", progName);
            Console.Error.WriteLine("       {0} uninstall <certificate name>", progName);
            Environment.Exit(1);
        }

        private void List()
        {
            var adbRunner = new AdbCommandRunner();

            if (!adbRunner.Connect(s_VmName))
            {
                Console.WriteLine("Cannot connect to guest.  Please make sure BrilaLix is running.");
                Environment.Exit(1);
            }

            var fileNames = new List<string>();
            adbRunner.OutputLineHandler = delegate(string line)
            {
                if (line.Length == 0)
                {
                    return;
                }

                fileNames.Add(line);
            };
            var ok = adbRunner.RunShell("ls /system/etc/security/cacerts/");

            if (!ok)
            {
                Console.WriteLine("Cannot list certificates.");
                Environment.Exit(1);
            }

            foreach (var fileName in fileNames)
            {
                var sb = new StringBuilder();
                adbRunner.OutputLineHandler = delegate(string line)
                {
                    if (line.Length == 0)
                    {
                        return;
                    }
                    
                    sb.Append(line + "\n");
                };

                ok = adbRunner.RunShell("cat /system/etc/security/cacerts/{0}", fileName);
                if (!ok)
                {
                    Console.WriteLine("Cannot list certificates.");
                    Environment.Exit(1);
                }
                
                var version = -1;
                var serialNumber = "UNKNOWN";
                var subjectName = "UNKNOWN";
                var issuerName = "UNKNOWN";
                var notValidBefore = new DateTime(0);
                var notValidAfter = new DateTime(0);
                var publicKeyAlgorithm = "UNKNOWN";
                var publicKeySize = -1;

                try
                {
                    var cert = new Certificate(Encoding.UTF8.GetBytes(sb.ToString()));
                    version = cert.Version;
                    serialNumber = cert.SerialNumber;
                    subjectName = cert.SubjectName.Name;
                    issuerName = cert.IssuerName.Name;
                    notValidBefore = cert.NotBefore;
                    notValidAfter = cert.NotAfter;
                    publicKeyAlgorithm = cert.PublicKey.Key.SignatureAlgorithm;
                    publicKeySize = cert.PublicKey.Key.KeySize;
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("Cannot parse certificate: " + e.Message);
                    Logger.Info("Cannot parse certificate: " + e);
                }

                Console.WriteLine("{0}", fileName);
                Console.WriteLine("    Version:              {0}", version);
                Console.WriteLine("    Serial Number:        {0}", serialNumber);
                Console.WriteLine("    Subject Name:         {0}", subjectName);
                Console.WriteLine("    Issuer Name:          {0}", issuerName);
                Console.WriteLine("    Not Valid Before:     {0}", notValidBefore);
                Console.WriteLine("    Not Valid After:      {0}", notValidAfter);
                Console.WriteLine("    Public Key Algorithm: {0}", publicKeyAlgorithm);
                Console.WriteLine("    Public Key Size:      {0}", publicKeySize);
                Console.WriteLine("");
            }
        }

        private void Install(string certPath)
        {
            Console.WriteLine("Installing certificate at {0} into BrilaLix.", certPath);

            Certificate cert = null;
            try
            {
                cert = new Certificate(certPath);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Cannot load certificate file: " + e.Message);
                Logger.Info("Cannot load certificate file: " + e);
                Environment.Exit(1);
            }
            
            var hash = cert.GetSubjectHash();
            Console.WriteLine("Certificate subject hash is {0}.", hash);

            var certName = hash + ".0";
            Console.WriteLine("Using certificate name {0}", certName);

            // Point 1: Write certificate to a temporay file on the host.
            var hostTempCertPath = Path.Combine(Path.GetTempPath(), certName);
            var guestTempCertPath = "/sdcard/" + certName;
            StreamWriter pemStream = null;
            try
            {
                pemStream = new StreamWriter(hostTempCertPath, false);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Cannot create temporary certificate file: " + e.Message);
                Logger.Info("Cannot create temporary certificate file: " + e);
                Environment.Exit(1);
            }
            
            pemStream.Write(cert.GetPemString());
            pemStream.Write(cert.GetDetailsString());
            pemStream.Close();

            // Point 2: Copy the file to the guest.
            var adbRunner = new AdbCommandRunner();
            if (!adbRunner.Connect(s_VmName))
            {
                Console.WriteLine("Cannot connect to guest.  Please make sure BrilaLix is running.");
                Environment.Exit(1);
            }

            if (!adbRunner.Push(hostTempCertPath, guestTempCertPath))
            {
                Console.WriteLine("Cannot copy certificate file to guest.");
                Environment.Exit(1);
            }

            // Point 3: Install the file on the guest.
            var ok = adbRunner.RunShellScriptPrivileged(new[]
            {
                string.Format("mount -o remount,rw /system"),
                string.Format("cp {0} /system/etc/security/cacerts/", guestTempCertPath),
                string.Format("chown system:system /system/etc/security/cacerts/{0}", certName),
                string.Format("chmod 664 /system/etc/security/cacerts/{0}", certName),
                string.Format("mount -o remount,ro /system"),
                string.Format("rm {0}", guestTempCertPath)
            });

            if (!ok)
            {
                Console.WriteLine("Cannot install certificate.");
                Environment.Exit(1);
            }

            // Try to restart BrilaLix to pick up any changes.
            if (!Utils.RestartBrilaLix())
            {
                Console.WriteLine("Cannot restart BrilaLix.");
                Environment.Exit(1);
            }

            Console.WriteLine("SSL certificate was successfully added.");
        }

        private void Uninstall(string certName)
        {
            Console.WriteLine("Uninstalling certificate {0} from BrilaLix.", certName);

            if (certName.Contains("..") || !Regex.IsMatch(certName, "^[A-Za-z0-9._-]+$"))
            {
                Console.WriteLine("Invalid certificate name");
                Environment.Exit(1);
            }

            var adbRunner = new AdbCommandRunner();
            if (!adbRunner.Connect(s_VmName))
            {
                Console.WriteLine("Cannot connect to guest.  Please make sure BrilaLix is running.");
                Environment.Exit(1);
            }

            // Point 3: Uninstall the file from the guest.
            var ok = adbRunner.RunShellScriptPrivileged(new[]
            {
                string.Format("mount -o remount,rw /system"),
                string.Format("rm /system/etc/security/cacerts/{0}", certName),
                string.Format("mount -o remount,ro /system"),
            });

            if (!ok)
            {
                Console.WriteLine("Cannot uninstall certificate.");
                Environment.Exit(1);
            }

            // Try to restart BrilaLix to pick up any changes.
            if (!Utils.RestartBrilaLix())
            {
                Console.WriteLine("Cannot restart BrilaLix.");
                Environment.Exit(1);
            }

            Console.WriteLine("SSL certificate was successfully removed.");
        }
    }
}
