using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    public class InstallerTests : WithInstaller
    {
        private void AssertInstalled(string installDir, string dataDir)
        {
            Assert.True(File.Exists(Path.Combine(installDir, "BrilaLix.exe")));
            Assert.True(File.Exists(Path.Combine(dataDir, "Manager", "BstkGlobal.xml")));
            Assert.True(File.Exists(Path.Combine(dataDir, "Android", "Android.bstk")));
            RegistryManager.Instance = null;
            Assert.Equal("2.60.84.3414", RegistryManager.Instance.Version);
            Assert.Equal(installDir + "\\", RegistryManager.Instance.InstallDir);
            Assert.Equal(dataDir + "\\", RegistryManager.Instance.DataDir);
            Assert.Contains("bstandroidport=9999", RegistryManager.Instance.mVmKeys["Android"].BootParameters);
            Assert.Equal(5555, RegistryManager.Instance.mVmKeys["Android"].NetworkRedirectTcp5555);
            Assert.Equal(@"\??\" + Path.Combine(installDir, "BstkDrv.sys"), Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + "\\" + Strings.BstHDPlusDrvName).GetValue("ImagePath"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + @"\HTTP\Parameters\UrlAclInfo").GetValue("http://*:2861/"));
            Assert.Contains(Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + @"\SharedAccess\Parameters\FirewallPolicy\FirewallRules").GetValueNames(),
                id => ((string)Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + @"\SharedAccess\Parameters\FirewallPolicy\FirewallRules").GetValue(id)).Contains("|Name=" + Strings.BrilalixServiceString + "|"));
            Assert.Equal("\"" + Path.Combine(installDir, "HD-ApkHandler.exe") + "\" \"%1\"", Registry.ClassesRoot.OpenSubKey(Strings.ApkHandlerBaseKeyName + @"\Shell\open\command").GetValue(""));
            Assert.Equal(Strings.ProductDisplayName, Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix").GetValue("DisplayName"));
        }

        [Fact]
        public void SilentInstallWithoutWindowSetsTheProductUp()
        {
            string installer = Installer(false);
            DotnetKeys();
            using (Desktop desktop = new Desktop())
            {
                Assert.Equal(0, ExitCode(Start(installer, string.Format("\"{0}\" \"{1}\" /s", Dir("one"), Dir("two")), desktop)));
            }
            AssertInstalled(Path.Combine(Work, "one", "ProgramFiles"), Path.Combine(Work, "two", "ProgramData"));
            Assert.False(PlayerRunning());
        }

        [Fact]
        public void PreInstallCheckFailureStopsBeforeCopying()
        {
            string installer = Installer(false);
            using (Desktop desktop = new Desktop())
            {
                Process process = Start(installer, string.Format("\"{0}\" \"{1}\"", Dir("one"), Dir("two")), desktop);
                Assert.Equal(256 + (int)BrilaLix.renviNo.InstallerUtils.InstallerCodes.DOTNET45_REQUIRED, ExitCode(process));
            }
            Assert.True(Directory.Exists(Path.Combine(installer, "ProgramFiles")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Work, "one")));
            Assert.Null(RegistryManager.Instance.Version);
        }

        [Fact]
        public void WizardInstallsAndFinishStartsThePlayer()
        {
            string installer = Installer(true);
            DotnetKeys();
            using (Desktop desktop = new Desktop())
            {
                Process process = Start(installer, string.Format("\"{0}\" \"{1}\"", Dir("one"), Dir("two")), desktop);
                Assert.True(desktop.WaitForWindow("Installing BrilaLix", 30));
                desktop.Click(509, 486);   // welcome: Next
                desktop.Click(509, 486);   // data folder: Next
                desktop.Click(509, 486);   // options: Install
                string log = InstallerUtilsLog();
                for (int i = 0; i < 60 && !File.ReadAllText(log).Contains("Installation successfully completed"); i++)
                {
                    System.Threading.Thread.Sleep(500);
                }
                desktop.Click(790, 610);   // completed: Finish, with "Start BrilaLix" ticked
                Assert.Equal(0, ExitCode(process));
            }
            AssertInstalled(Path.Combine(Work, "one", "ProgramFiles"), Path.Combine(Work, "two", "ProgramData"));
            Assert.True(PlayerRunning());
        }

        [Fact]
        public void ClosingTheWizardEndsWithMinusTwo()
        {
            string installer = Installer(true);
            using (Desktop desktop = new Desktop())
            {
                Process process = Start(installer, "", desktop);
                Assert.True(desktop.WaitForWindow("Installing BrilaLix", 30));
                desktop.Click(509, 486);
                desktop.Close("Installing BrilaLix");
                Assert.Equal(256 - 2, ExitCode(process));
            }
            Assert.True(Directory.Exists(Path.Combine(installer, "ProgramFiles")));
        }

        private static string InstallerUtilsLog()
        {
            return BrilaLix.renviNo.InstallerUtils.InstallerUtils.GetInstallerLogPath();
        }
    }
}
