using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    public class StatsTests : TestEnv
    {
        /// <summary>
        /// A local stand-in for the cloud host: answers one request and hands back its path and body.
        /// </summary>
        private static Task<string> Listen(out string host)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            host = "http://127.0.0.1:" + port;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(host + "/");
            listener.Start();
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close(new byte[] { (byte)'{', (byte)'}' }, false);
                listener.Stop();
                return context.Request.Url.AbsolutePath + "\n" + body;
            });
        }

        [Fact]
        public void InstallEventIsPostedToTheCloudHost()
        {
            string host;
            Task<string> request = Listen(out host);
            RegistryManager.Instance.UserGuid = "guid-1";
            InstallerProperties props = new InstallerProperties { CloudHost = host, InstallerExeName = "campaign-7" };

            InstallationalStats.SendInstallEvent(InstallType.TI_INSTALL.ToString(), InstallStatus.STARTED.ToString(), props, "Android");

            Assert.True(request.Wait(10000));
            string sent = Uri.UnescapeDataString(request.Result);
            Assert.StartsWith("/" + Strings.BsInstallStatsUrl + "\n", sent);
            foreach (string field in new[] { "install_status=STARTED", "guid=guid-1", "install_type=ti-install", "campaign_name=campaign-7", "is_new_data=true" })
            {
                Assert.Contains(field, sent);
            }
        }

        [Fact]
        public void FailureReportUploadsTheLogWithTheReason()
        {
            string host;
            Task<string> request = Listen(out host);
            SetValue(Registry.CurrentUser, @"Software\BrilaLix", "Host", host);
            InstallerProperties props = new InstallerProperties
            {
                LogFilePath = Write("installer log line", "Installer.log"),
                PreInstallCheckResults = (int)InstallerCodes.DOTNET45_REQUIRED
            };

            InstallationalStats.ReportFailure(-38, props, "Android");

            Assert.True(request.Wait(10000));
            Assert.StartsWith("/" + Strings.BsInstallStatsUrl + "\n", request.Result);
            Assert.Contains("-38 , -54", request.Result);
            Assert.Contains("installer log line", request.Result);
            Assert.Contains("text/plain", request.Result);
        }

        [Fact]
        public void FailureDataGathersManagerVmFilesAndLog()
        {
            RegistryManager.Instance.DataDir = Dir("data");
            Write("<global/>", "data", "Manager", "BstkGlobal.xml");
            Write("<vm/>", "data", "Android", "Android.bstk");
            InstallerProperties props = new InstallerProperties { LogFilePath = Write("log", "Installer.log") };

            InstallationalStats.CollectGuestAndHostInfo(props, "after", false);

            string collected = Path.Combine(Temp, "InstallFailData");
            Assert.Equal("<global/>", File.ReadAllText(Path.Combine(collected, "Manager_after", "BstkGlobal.xml")));
            Assert.Equal("<vm/>", File.ReadAllText(Path.Combine(collected, "Android_after.bstk")));
            Assert.Equal("log", File.ReadAllText(Path.Combine(collected, "engineinstaller.log")));
        }
    }
}
