using System.Diagnostics;
using System.IO;
using BrilaLix.renviNo.Common;
using Xunit;

namespace BrilaLix.Tests
{
    public class UninstallerTests : WithInstaller
    {
        private const int Yes = 420, No = 512, Ok = -1;

        /// <summary>
        /// Waits for the box titled title and presses the button at x (Ok: the single button of a box).
        /// </summary>
        private static void Answer(Desktop desktop, string title, int x)
        {
            Assert.True(desktop.WaitForWindow(title, 30), "no box " + title);
            System.Threading.Thread.Sleep(1000);
            desktop.Click(x == Ok ? No : x, x == Ok ? 386 : 396);
        }

        /// <summary>
        /// The uninstaller from the install folder; the stand-in tools stay in the installer's
        /// folder, as on PATH, and its libraries are found from a copy in the temp folder too.
        /// </summary>
        private Process Uninstall(string installDir, string args, Desktop desktop)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "BrilaLixUninstaller.exe " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = installDir,
            };
            info.EnvironmentVariables["PATH"] = Path.Combine(Work, "installer") + Path.PathSeparator + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = installDir;
            info.EnvironmentVariables["MONO_PATH"] = Path.Combine(installDir, "stubs");
            info.EnvironmentVariables["DISPLAY"] = desktop.Display;
            return Process.Start(info);
        }

        private static bool DriverRegistered()
        {
            return ServiceManager.ServiceIsInstalled(Strings.BstHDPlusDrvName);
        }

        private void AssertRemoved()
        {
            Assert.False(DriverRegistered());
            Assert.Null(Exported(@"Software\BrilaLix"));
            Assert.Null(Exported(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix"));
        }

        [Fact]
        public void UninstallWithWindowKeepsTheDataForTheNextInstall()
        {
            using (Desktop desktop = new Desktop())
            {
                string installDir = InstallProduct(desktop);
                string dataDir = Path.Combine(Work, "two", "ProgramData");
                File.WriteAllText(Path.Combine(dataDir, "Android", "Data.vdi"), "user data");
                File.WriteAllText(Path.Combine(dataDir, "Android", "SDCard.vdi"), "user sdcard");

                Process cancelled = Uninstall(installDir, "", desktop);
                Answer(desktop, "BrilaLix Uninstaller", No);
                Assert.Equal(0, ExitCode(cancelled));
                Assert.True(DriverRegistered());

                Process uninstall = Uninstall(installDir, "", desktop);
                Answer(desktop, "BrilaLix Uninstaller", Yes);  // remove BrilaLix?
                Answer(desktop, "BrilaLix", Yes);              // keep the data?
                Answer(desktop, "Uninstall Wizard", Ok);       // done
                Assert.Equal(0, ExitCode(uninstall));
                AssertRemoved();
                Assert.False(Directory.Exists(installDir));
                Assert.False(Directory.Exists(dataDir));
                Assert.Equal("user data", File.ReadAllText(Path.Combine(Temp, "Data.vdi_backup")));

                Directory.Delete(Path.Combine(Work, "installer"), true);
                InstallProduct(desktop);
                Assert.Equal("user data", File.ReadAllText(Path.Combine(dataDir, "Android", "Data.vdi")));
            }
        }

        [Fact]
        public void UninstallDuringUpgradeLeavesTheFoldersAndKeepsAppDataWhenAsked()
        {
            using (Desktop desktop = new Desktop())
            {
                string installDir = InstallProduct(desktop);
                File.WriteAllText(Path.Combine(Work, "two", "ProgramData", "Android", "Data.vdi"), "user data");
                File.WriteAllText(Path.Combine(Work, "two", "ProgramData", "Android", "SDCard.vdi"), "user sdcard");
                Assert.Equal(0, ExitCode(Uninstall(installDir, "/u Keep_App", desktop)));
                AssertRemoved();
                Assert.True(File.Exists(Path.Combine(installDir, "BrilaLixUninstaller.exe")));
                Assert.True(File.Exists(Path.Combine(Work, "two", "ProgramData", "Android", "Android.bstk")));
                Assert.Equal("user data", File.ReadAllText(Path.Combine(Temp, "Data.vdi_backup")));
            }
        }

        [Fact]
        public void FromTempTheCopyUninstalls()
        {
            using (Desktop desktop = new Desktop())
            {
                string installDir = InstallProduct(desktop);
                Assert.Equal(0, ExitCode(Uninstall(installDir, "/tmp", desktop)));
                foreach (string file in new[] { Strings.BrilalixUninstallerExeName, Strings.BrilalixUninstallerExeConfigName, Strings.ProductImageName, "HD-InstallerUtils.dll", "HD-Common-x86.dll" })
                {
                    Assert.True(File.Exists(Path.Combine(Temp, file)), file);
                }
                Answer(desktop, "BrilaLix Uninstaller", Yes);
                Answer(desktop, "BrilaLix", No);
                Answer(desktop, "Uninstall Wizard", Ok);
                for (int i = 0; i < 40 && Directory.Exists(installDir); i++)
                {
                    System.Threading.Thread.Sleep(250);
                }
                AssertRemoved();
                Assert.False(Directory.Exists(installDir));

                // The copy goes on with the upgrade and keep-data arguments: no window, the data kept.
                Directory.Delete(Path.Combine(Work, "installer"), true);
                installDir = InstallProduct(desktop);
                File.WriteAllText(Path.Combine(Work, "two", "ProgramData", "Android", "Data.vdi"), "user data");
                File.WriteAllText(Path.Combine(Work, "two", "ProgramData", "Android", "SDCard.vdi"), "user sdcard");
                Assert.Equal(0, ExitCode(Uninstall(installDir, "/tmp /u Keep_App", desktop)));
                for (int i = 0; i < 80 && DriverRegistered(); i++)
                {
                    System.Threading.Thread.Sleep(250);
                }
                System.Threading.Thread.Sleep(2000);
                AssertRemoved();
                Assert.True(File.Exists(Path.Combine(installDir, "BrilaLixUninstaller.exe")));
                Assert.Equal("user data", File.ReadAllText(Path.Combine(Temp, "Data.vdi_backup")));
            }
        }
    }
}
