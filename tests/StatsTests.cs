using System.IO;
using System.Net;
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
        /// A local stand-in for the cloud host: answers one request and hands back its body.
        /// </summary>
        private static Task<string> Listen(out string host)
        {
            host = "http://127.0.0.1:" + FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(host + "/");
            listener.Start();
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close(new byte[] { (byte)'{', (byte)'}' }, false);
                listener.Stop();
                return body;
            });
        }

        /// <summary>
        /// A failed pre-install check goes with the installer's result as the list of reasons.
        /// </summary>
        [Fact]
        public void FailureReportListsThePreInstallCheckResultBesideTheReason()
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
            Assert.Contains("-38 , -54", request.Result);
        }

        /// <summary>
        /// The uninstaller's events carry no installer properties: they go to the product's host.
        /// </summary>
        [Fact]
        public void EventWithoutInstallerPropertiesGoesToTheProductsHost()
        {
            string host;
            Task<string> request = Listen(out host);
            RegistryManager.Instance.Host = host;

            InstallationalStats.SendInstallEvent(InstallType.UNINSTALL.ToString(), InstallStatus.COMPLETED.ToString(), "Android");

            Assert.True(request.Wait(10000));
            Assert.Contains("install_type=UNINSTALL", request.Result);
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
