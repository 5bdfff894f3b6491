using System.IO;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using Xunit;

namespace BrilaLix.Tests
{
    public class BSDataTests : TestEnv
    {
        private const string AppsJson = "[{\"name\":\"Maps\",\"img\":\"maps.png\",\"package\":\"com.maps\",\"activity\":\".Main\",\"system\":\"0\"}]";

        /// <summary>
        /// A data folder as an installed product leaves it.
        /// </summary>
        private string MakeDataFolder(string appsJson)
        {
            Write("data", "old", "Android", "Data.vdi");
            Write("sdcard", "old", "Android", "SDCard.vdi");
            Write(appsJson, "old", "UserData", "Gadget", "apps.json");
            Write("icons", "old", "UserData", "Gadget", "icons.txt");
            Write("sync", "old", "UserData", "appSync", "state.txt");
            Write("lib", "old", "UserData", "Library", "lib.txt");
            Write("shared", "old", "UserData", "SharedFolder", "shared.txt");
            Write("keys", "old", "UserData", "InputMapper", "keys.cfg");
            return Path.Combine(Work, "old");
        }

        private InstallerProperties NewInstall()
        {
            Dir("new", "Android");
            Dir("new", "UserData", "Gadget");
            return new InstallerProperties { DataDir = Path.Combine(Work, "new"), InstallDir = Dir("install") };
        }

        [Fact]
        public void UserDataKeptOverUninstallIsRestoredByTheNextInstall()
        {
            string oldData = MakeDataFolder(AppsJson);
            BSData bsData = new BSData();

            Assert.True(bsData.PreserveAndroidUserData(oldData));
            bsData.PreserveGadgerUserData(oldData);
            Assert.True(File.Exists(Path.Combine(Temp, "Data.vdi_backup")));
            Assert.True(File.Exists(Path.Combine(Temp, "BST_apps.json_backup")));
            Assert.True(Directory.Exists(Path.Combine(Temp, "BST_InputMapper_backup")));
            Directory.Delete(oldData, true);

            InstallerProperties props = NewInstall();
            Assert.True(bsData.RestoreAndroidUserData(props));
            Assert.True(bsData.RestoreGadgetUserData(props.DataDir));

            string newData = props.DataDir;
            Assert.Equal("data", File.ReadAllText(Path.Combine(newData, "Android", "Data.vdi")));
            Assert.Equal("sdcard", File.ReadAllText(Path.Combine(newData, "Android", "SDCard.vdi")));
            Assert.True(props.DataFileRestoreSuccess && props.SdCardFileRestoreSuccess);
            Assert.Equal(AppsJson, File.ReadAllText(Path.Combine(newData, "UserData", "Gadget", "apps_Android.json")));
            Assert.Equal("icons", File.ReadAllText(Path.Combine(newData, "UserData", "Gadget", "icons.txt")));
            Assert.Equal("sync", File.ReadAllText(Path.Combine(newData, "UserData", "appSync", "state.txt")));
            Assert.Equal("keys", File.ReadAllText(Path.Combine(newData, "UserData", "InputMapper", "keys.cfg")));
            Assert.False(File.Exists(Path.Combine(Temp, "Data.vdi_backup")));
            Assert.False(Directory.Exists(Path.Combine(Temp, "BST_Library_backup")));
        }

        [Fact]
        public void CorruptAppsJsonBackupIsDroppedAndTheRestRestored()
        {
            string oldData = MakeDataFolder("[{\"name\": ");
            BSData bsData = new BSData();
            bsData.PreserveGadgerUserData(oldData);

            InstallerProperties props = NewInstall();
            Assert.True(bsData.RestoreGadgetUserData(props.DataDir));
            Assert.False(File.Exists(Path.Combine(props.DataDir, "UserData", "Gadget", "apps_Android.json")));
            Assert.False(File.Exists(Path.Combine(Temp, "BST_apps.json_backup")));
            Assert.True(File.Exists(Path.Combine(props.DataDir, "UserData", "Gadget", "icons.txt")));
            Assert.True(File.Exists(Path.Combine(props.DataDir, "UserData", "Library", "lib.txt")));
        }

        [Fact]
        public void UserInfoIsBackedUpFromTheRegistry()
        {
            RegistryManager.Instance.RegisteredEmail = "user@example.com";
            RegistryManager.Instance.Token = "t0k3n";
            RegistryManager.Instance.IsPremium = true;
            new BSData().BackUpUserInfo();
            Assert.Equal(new[] { "RegisteredEmail user@example.com", "Token t0k3n", "IsPremium True" },
                File.ReadAllLines(Path.Combine(Temp, Strings.UserInfoBackupFileName)));
        }
    }
}
