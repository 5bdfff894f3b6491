using System.Diagnostics;
using System.IO;
using Xunit;

namespace BrilaLix.Tests
{
    public class SslCertificateToolTests : Installed
    {
        private const string Tool = "HD-SslCertificateTool.exe";
        private const string CertName = "6ba496b0.0";   // openssl x509 -subject_hash_old of tests/data/test-ca.pem
        private static readonly string TestData = Path.Combine(BinDir, "../../../data");
        private readonly string mCaCerts;

        public SslCertificateToolTests()
        {
            mCaCerts = Path.Combine(DataDir, "Android", "GuestFiles", "system", "etc", "security", "cacerts");
        }

        [Fact]
        public void InstallPutsTheCertificateIntoTheGuestAndRestartsThePlayer()
        {
            int player = StartPlayer().Id;
            Assert.Equal(0, RunToEnd(Tool, "install " + Path.Combine(TestData, "test-ca.der")));
            Assert.Contains("Certificate subject hash is 6ba496b0.", Text);
            Assert.Contains("Using certificate name " + CertName, Text);
            Assert.Contains("SSL certificate was successfully added.", Text);
            string installed = File.ReadAllText(Path.Combine(mCaCerts, CertName));
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", installed);
            Assert.Contains("Subject: O=BrilaLix Tests, CN=Test CA", installed);
            Assert.Contains("Public Key: (2048 bit)", installed);
            Assert.Empty(Directory.GetFiles(Path.Combine(DataDir, "Android", "GuestFiles", "sdcard")));
            Assert.NotEqual(player, Process.GetProcessesByName("BrilaLix")[0].Id);

            Assert.Equal(1, RunToEnd(Tool, "install " + Path.Combine(TestData, "..", "Tests.csproj")));
            Assert.Contains("Cannot load certificate file", Text);
        }

        [Fact]
        public void ListDescribesEachCertificateAndGoesOnPastABrokenOne()
        {
            StartPlayer();
            File.Copy(Path.Combine(TestData, "test-ca.pem"), Path.Combine(mCaCerts, CertName));
            File.WriteAllText(Path.Combine(mCaCerts, "00000000.0"), "not a certificate");
            Assert.Equal(0, RunToEnd(Tool, "list"));
            string text = Text;
            Assert.Contains("Cannot parse certificate", text);
            Assert.True(text.IndexOf("00000000.0") < text.IndexOf(CertName));
            foreach (string line in new[] { "Version:              3", "Serial Number:        37AA0F28BE95F9EEC83B394EFF0A5E5CB70FDE66",
                "Subject Name:         O=BrilaLix Tests, CN=Test CA", "Issuer Name:          O=BrilaLix Tests, CN=Test CA", "Public Key Size:      2048" })
            {
                Assert.Contains(line, text);
            }
        }

        [Fact]
        public void UninstallRemovesTheCertificateAndRefusesOddNames()
        {
            int player = StartPlayer().Id;
            File.Copy(Path.Combine(TestData, "test-ca.pem"), Path.Combine(mCaCerts, CertName));
            Assert.Equal(0, RunToEnd(Tool, "uninstall " + CertName));
            Assert.Contains("SSL certificate was successfully removed.", Text);
            Assert.False(File.Exists(Path.Combine(mCaCerts, CertName)));
            Assert.NotEqual(player, Process.GetProcessesByName("BrilaLix")[0].Id);

            File.WriteAllText(Path.Combine(Work, "ProgramData", "Android", "GuestFiles", "secret"), "x");
            Assert.Equal(1, RunToEnd(Tool, "uninstall ../../../secret"));
            Assert.Contains("Invalid certificate name", Text);
            Assert.True(File.Exists(Path.Combine(Work, "ProgramData", "Android", "GuestFiles", "secret")));
        }

        [Fact]
        public void WithoutGuestOrRightArgumentsEachCommandFails()
        {
            foreach (string args in new[] { "list", "install " + Path.Combine(TestData, "test-ca.pem"), "uninstall " + CertName })
            {
                Output.Clear();
                Assert.Equal(1, RunToEnd(Tool, args));
                Assert.Contains("Cannot connect to guest.", Text);
            }
            foreach (string args in new[] { "", "list now", "install", "remove x" })
            {
                Output.Clear();
                Assert.Equal(1, RunToEnd(Tool, args));
                Assert.Contains("Usage:", Text);
            }
        }
    }
}
