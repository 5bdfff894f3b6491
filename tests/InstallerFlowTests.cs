using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    public class InstallerFlowTests : WithInstaller
    {
        private string Install(string args, Desktop desktop)
        {
            string installer = Installer(false);
            DotnetKeys();
            Process process = Start(installer, string.Format("\"{0}\" \"{1}\" {2}", Dir("one"), Dir("two"), args), desktop);
            int code = ExitCode(process);
            Directory.Delete(installer, true);
            return code.ToString();
        }

        private void AssertNothingInstalled()
        {
            Assert.False(ServiceManager.ServiceIsInstalled(Strings.BstHDPlusDrvName));
            Assert.Null(Exported(@"Software\BrilaLix"));
            Assert.False(Directory.Exists(Path.Combine(Work, "one", "ProgramFiles")));
            Assert.False(Directory.Exists(Path.Combine(Work, "two", "ProgramData")));
        }

        [Fact]
        public void FailedOrForcedInstallsAreRolledBack()
        {
            using (Desktop desktop = new Desktop())
            {
                Assert.Equal((256 - 38).ToString(), Install("/d", desktop));
                AssertNothingInstalled();

                SetValue(Registry.CurrentUser, "BrilaLix", "ForcedRollback", 1);
                Assert.Equal((256 - 45).ToString(), Install("", desktop));
                AssertNothingInstalled();
                SetValue(Registry.CurrentUser, "BrilaLix", "ForcedRollback", "1");
                Assert.Equal((256 - 45).ToString(), Install("", desktop));
                AssertNothingInstalled();
                Registry.CurrentUser.DeleteSubKeyTree("BrilaLix");

                string installer = Installer(false);
                DotnetKeys();
                Directory.Delete(Path.Combine(installer, "ProgramFiles"), true);
                Assert.Equal(256 - 2, ExitCode(Start(installer, string.Format("\"{0}\" \"{1}\"", Dir("one"), Dir("two")), desktop)));
                AssertNothingInstalled();
            }
        }

        [Fact]
        public void InstalledVersionIsRefusedButRecoverModeInstallsAgain()
        {
            using (Desktop desktop = new Desktop())
            {
                Assert.Equal("0", Install("/s", desktop));
                File.WriteAllText(Path.Combine(Work, "two", "ProgramData", "Android", "Android.bstk"), "<old/>");
                Assert.Equal((256 - 17).ToString(), Install("/s", desktop));

                Assert.Equal("0", Install("/s /r", desktop));
                Assert.Contains("Uninstalling the previous version", File.ReadAllText(BrilaLix.renviNo.InstallerUtils.InstallerUtils.GetInstallerLogPath()));
                Assert.Contains("\"Version\"=\"" + ProductDefinition.VERSION + "\"", Exported(@"Software\BrilaLix"));
                Assert.True(ServiceManager.ServiceIsInstalled(Strings.BstHDPlusDrvName));

                RegistryManager.Instance.Version = "9.0.0.1";
                Assert.Equal((256 - 17).ToString(), Install("/s", desktop));
            }
        }

        [Fact]
        public void WithoutAdministratorRightsTheInstallerEndsWithMinus31()
        {
            using (Desktop desktop = new Desktop())
            {
                string installer = Installer(false);
                string home = Dir("home");
                // The user reaches the installer, the temp folder and the registry (all this run's own);
                // its own HKCU (under its HOME) points the statistics at a closed local port.
                string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
                Process.Start("chmod", string.Format("-R a+rwX '{0}' '{1}'", Temp, registry)).WaitForExit();
                string command = string.Format("cd '{0}' && export HOME='{1}' TMPDIR='{1}' DISPLAY={2} MONO_IOMAP=all MONO_REGISTRY_PATH='{3}' && "
                    + "mono reg.exe add 'HKCU\\Software\\BrilaLix' /v Host /d http://127.0.0.1:9 /f && mono BrilaLixInstaller.exe",
                    installer, home, desktop.Display, registry);
                Process user = Process.Start(new ProcessStartInfo("su", "-s /bin/sh nobody -c \"" + command + "\"") { UseShellExecute = false });
                Assert.Equal(256 - 31, ExitCode(user));
                Assert.Contains("to http://127.0.0.1:9/", File.ReadAllText(Path.Combine(home, ".local", "share", "BrilaLix", "Installer.log")));
                Assert.True(Directory.Exists(Path.Combine(installer, "ProgramFiles")));
            }
        }

        [Fact]
        public void InstallSendsItsEventsAndAFailureItsReportEvenWhenTheHostFails()
        {
            List<string> requests = new List<string>();
            HttpListener host = new HttpListener();
            string url = "http://127.0.0.1:" + FreePort() + "/";
            host.Prefixes.Add(url);
            host.Start();
            Thread server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = host.GetContext();
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        lock (requests)
                        {
                            requests.Add(context.Request.Url.AbsolutePath + "\n" + Uri.UnescapeDataString(body.Replace('+', ' ')));
                        }
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            });
            server.Start();
            SetValue(Registry.CurrentUser, @"Software\BrilaLix", "Host", url.TrimEnd('/'));
            using (Desktop desktop = new Desktop())
            {
                Assert.Equal((256 - 38).ToString(), Install("/d", desktop));
                string report = string.Join("\n----\n", requests);
                Assert.Contains("name=\"failure_reason\"", report);
                Assert.Contains("-38", report);
                Assert.Contains("name=\"file\"", report);

                requests.Clear();
                Assert.Equal("0", Install("/s /in:campaign-9.exe", desktop));
                Thread.Sleep(1000);
                string sent = string.Join("\n----\n", requests);
                Assert.Contains("install_status=STARTED", sent);
                Assert.Contains("install_status=COMPLETED", sent);
                Assert.Contains("install_type=ti-install", sent);
                Assert.Contains("campaign_name=campaign-9", sent);
            }
            host.Stop();
        }
    }
}
