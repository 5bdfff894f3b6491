using System.Diagnostics;
using System.IO;
using System.Threading;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    public class DataManagerTests : Installed
    {
        private const string DataManager = "HD-DataManager.exe";
        private readonly Desktop mDesktop = new Desktop();
        private readonly string mAndroid;

        public DataManagerTests()
        {
            mAndroid = Dir("ProgramData", "Android");
            File.WriteAllText(Path.Combine(mAndroid, "Data.vdi"), "user data");
            File.WriteAllText(Path.Combine(mAndroid, "SDCard.vdi"), "user sdcard");
            Write("[]", "ProgramData", "UserData", "Gadget", "apps_Android.json");
            Write("lib", "ProgramData", "UserData", "Library", "game.txt");
        }

        public override void Dispose()
        {
            mDesktop.Dispose();
            base.Dispose();
        }

        [Fact]
        public void BackupCopiesTheDataAndCancellingTheFolderDialogEndsWithMinusOne()
        {
            string backup = Path.Combine(Work, "backup");
            Assert.Equal(0, RunToEnd(DataManager, "-backup -path " + backup, mDesktop));
            Assert.Equal("user data", File.ReadAllText(Path.Combine(backup, "Android", "Data.vdi")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(backup, "UserData", "Library", "game.txt")));
            Assert.True(File.Exists(Path.Combine(backup, "UserData", "Gadget", "apps_Android.json")));

            var asking = Run(DataManager, "-backup", mDesktop);
            Assert.True(mDesktop.WaitForWindow("Browse For Folder", 30));
            Thread.Sleep(1000);
            mDesktop.Click(613, 505);   // folder dialog: Cancel
            Assert.True(asking.WaitForExit(30000));
            Assert.Equal(255, asking.ExitCode);
        }

        [Fact]
        public void RestorePutsTheBackupBackAndRefusesAMissingFolder()
        {
            string backup = Path.Combine(Work, "backup");
            Assert.Equal(0, RunToEnd(DataManager, "-backup -path " + backup, mDesktop));
            File.WriteAllText(Path.Combine(mAndroid, "Data.vdi"), "changed");
            Directory.Delete(Path.Combine(DataDir, "UserData", "Library"), true);

            Assert.Equal(255, RunToEnd(DataManager, "-restore -s -path " + Path.Combine(Work, "missing"), mDesktop));
            Assert.Equal("changed", File.ReadAllText(Path.Combine(mAndroid, "Data.vdi")));
            Assert.Contains("The folder does not exist", File.ReadAllText(Path.Combine(DataDir, "Logs", "BrilaLixUsers.log")));

            // Asked to stop, the client's VM host stays up: the data manager ends and leaves the data alone.
            File.Copy("/bin/sh", Path.Combine(Work, "HD-Plus-Service"));
            Process.Start("chmod", "+x " + Path.Combine(Work, "HD-Plus-Service")).WaitForExit();
            Process host = Process.Start(new ProcessStartInfo(Path.Combine(Work, "HD-Plus-Service"), "-c \"sleep 60; true\" Android") { UseShellExecute = false });
            RegistryManager.Instance.PartnerServerPort = FreePort();
            Assert.Equal(255, RunToEnd(DataManager, "-restore -c -s -path " + backup, mDesktop));
            host.Kill();
            Assert.Equal("changed", File.ReadAllText(Path.Combine(mAndroid, "Data.vdi")));

            Assert.Equal(0, RunToEnd(DataManager, "-restore -path " + backup, mDesktop));
            Assert.Equal("user data", File.ReadAllText(Path.Combine(mAndroid, "Data.vdi")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(DataDir, "UserData", "Library", "game.txt")));
        }

        [Fact]
        public void FactoryResetRunsTheVmManagerThenEmptiesTheCacheAndResetsTheSettings()
        {
            StartPlayer();   // the client makes its cache folder
            File.WriteAllText(Path.Combine(DataDir, "UserData", "Cache", "page.html"), "cached");
            Dir("ProgramData", "UserData", "Cache", "images");
            RegistryManager.Instance.IsFirstTimeLaunch = 0;
            RegistryManager.Instance.OneTimeSetupDone = 1;
            RegistryManager.Instance.mVmKeys["Android"].VCPUs = 4;
            RegistryManager.Instance.mVmKeys["Android"].BootParameters = "ROOT=/dev/sda1 appsfeatures=7 DPI=240 GUID=x";
            SetValue(Registry.LocalMachine, @"Software\BrilaLix\BrilaLixGameManager\Config", "GMLeft", 10);

            Assert.Equal(0, RunToEnd(DataManager, "-factoryReset", mDesktop));

            Assert.Equal(0, new FileInfo(Path.Combine(mAndroid, "Data.vdi")).Length);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(DataDir, "UserData", "Cache")));
            RegistryManager.Instance = null;
            Assert.Equal(1, RegistryManager.Instance.IsFirstTimeLaunch);
            Assert.Equal(0, RegistryManager.Instance.OneTimeSetupDone);
            Assert.Equal(0, RegistryManager.Instance.mVmKeys["Android"].VCPUs);
            Assert.Equal("ROOT=/dev/sda1 appsfeatures=0 DPI=160 GUID=x", RegistryManager.Instance.mVmKeys["Android"].BootParameters);
            Assert.DoesNotContain("GMLeft", Exported(@"Software\BrilaLix\BrilaLixGameManager\Config"));

            // Without the client's cache folder the settings are reset all the same.
            Directory.Delete(Path.Combine(DataDir, "UserData", "Cache"), true);
            RegistryManager.Instance.IsFirstTimeLaunch = 0;
            Assert.Equal(0, RunToEnd(DataManager, "-factoryReset", mDesktop));
            RegistryManager.Instance = null;
            Assert.Equal(1, RegistryManager.Instance.IsFirstTimeLaunch);
        }

        [Fact]
        public void SetRamAndCpuChangeTheVmSettingsAndDescriptor()
        {
            File.Copy(Path.Combine(BuiltProgramFiles, "..", "ProgramData", "Android", "Android.bstk.in"), Path.Combine(mAndroid, "Android.bstk"));
            Assert.Equal(0, RunToEnd(DataManager, "-setRam 3072 -setCpu 3", mDesktop));
            RegistryManager.Instance = null;
            Assert.Equal(3072, RegistryManager.Instance.mVmKeys["Android"].Memory);
            Assert.Equal(3, RegistryManager.Instance.mVmKeys["Android"].VCPUs);
            for (int i = 0; i < 20 && !File.ReadAllText(Path.Combine(mAndroid, "Android.bstk")).Contains("RAMSize=\"3072\""); i++)
            {
                Thread.Sleep(250);
            }
            Assert.Contains("RAMSize=\"3072\"", File.ReadAllText(Path.Combine(mAndroid, "Android.bstk")));
        }

        [Fact]
        public void RelaunchStartsThePlayerOrAsksTheRunningClient()
        {
            RegistryManager.Instance.PartnerServerPort = FreePort();
            Assert.Equal(0, RunToEnd(DataManager, "-relaunch", mDesktop));
            Thread.Sleep(500);
            int player = System.Diagnostics.Process.GetProcessesByName("BrilaLix")[0].Id;

            Assert.Equal(0, RunToEnd(DataManager, "-relaunch -c", mDesktop));
            string log = File.ReadAllText(Path.Combine(DataDir, "Logs", "BrilaLixUsers.log"));
            Assert.Contains("/" + Strings.StopInstanceUri, log);
            Assert.Contains("resp : {\"success\":true}", log);
            Assert.DoesNotContain("Failed to start instance", log);
            Assert.Equal(player, System.Diagnostics.Process.GetProcessesByName("BrilaLix")[0].Id);
        }
    }
}
