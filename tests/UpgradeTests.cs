using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    /// <summary>
    /// The upgrade steps the installer takes after CheckIfUpgrade (which Mono's registry, without
    /// access control, does not let it reach): run in this process through the installer's own classes,
    /// with its payload where the installer's code looks for it.
    /// </summary>
    public class UpgradeTests : TestEnv
    {
        private const string OldMachine = "{11111111-2222-3333-4444-555555555555}";
        private const string OldDataDisk = "{66666666-7777-8888-9999-000000000000}";
        private static readonly Assembly Installer = Assembly.LoadFrom(Path.Combine(InstallerBuild, "BrilaLixInstaller.exe"));

        // Where DeployProduct looks for the payload: the folder of the program's base directory, as it names it.
        private static readonly string PayloadDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);

        private readonly InstallerProperties mProps;
        private readonly BackgroundWorker mWorker = new BackgroundWorker { WorkerReportsProgress = true };

        /// <summary>
        /// Version 2.50.0.1 installed, with a user disk, a descriptor, an app list, logs and user folders.
        /// </summary>
        public UpgradeTests()
        {
            string installDir = Dir("old", "ProgramFiles");
            string dataDir = Dir("old", "ProgramData");
            Write("old player", "old", "ProgramFiles", "BrilaLix.exe");
            Write("old user data", "old", "ProgramData", "Android", "Data.vdi");
            Write(File.ReadAllText(Path.Combine(InstallerBuild, "ProgramData", "Android", "Android.bstk.in"))
                .Replace("{3a5f0c7e-1d2b-4e8f-9a6c-7b4d2e1f0a93}", OldMachine).Replace(Strings.DataVdiUUID, OldDataDisk), "old", "ProgramData", "Android", "Android.bstk");
            Write("[]", "old", "ProgramData", "UserData", "Gadget", "apps_Android.json");
            Write("core", "old", "ProgramData", "Logs", "Core.log");
            Write("rotated", "old", "ProgramData", "Logs", "Core_1.0.log");
            Write("lib", "old", "ProgramData", "UserData", "Library", "lib.txt");
            Write("app", "old", "ProgramData", "UserData", "Library", "My Apps", "app.lnk");
            Write("user", "old", "ProgramData", "UserData", "InputMapper", "UserFiles", "game.cfg");
            Write("profiles", "old", "ProgramData", "UserData", "InputMapper", "UserFiles", "Profiles.zip");
            RegistryManager.Instance.Version = "2.50.0.1";
            RegistryManager.Instance.InstallDir = installDir + "\\";
            RegistryManager.Instance.DataDir = dataDir + "\\";
            RegistryManager.Instance.VmList = new[] { "Android" };
            mProps = new InstallerProperties
            {
                InstallDir = installDir,
                DataDir = dataDir,
                IsUpgradeScenario = true,
                UpgradeVer = "2.50.0.1",
                BackupInstallDir = installDir + ".old",
                BackupDataDir = dataDir + ".old",
                CloudHost = "http://127.0.0.1:9",
            };
            foreach (string part in new[] { "ProgramFiles", "ProgramData" })
            {
                Utils.CopyRecursive(Path.Combine(InstallerBuild, part), Path.Combine(PayloadDir, part));
            }
        }

        public override void Dispose()
        {
            foreach (string part in new[] { "ProgramFiles", "ProgramData" })
            {
                if (Directory.Exists(Path.Combine(PayloadDir, part)))
                {
                    Directory.Delete(Path.Combine(PayloadDir, part), true);
                }
            }
            base.Dispose();
        }

        private object New(string type)
        {
            return Activator.CreateInstance(Installer.GetType("BrilaLix.renviNo.Installer." + type), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { mWorker, mProps }, null);
        }

        private static object Call(object target, string method)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);
        }

        [Fact]
        public void UpgradeBacksUpDeploysAndCarriesTheUserDataOver()
        {
            Assert.Equal(0, Call(New("CreateBackup"), "CreateProductBackUp"));
            Assert.False(Directory.Exists(mProps.DataDir));
            Assert.True(File.Exists(Path.Combine(mProps.BackupDataDir, "Android", "Data.vdi")));

            Assert.Equal(0, Call(New("DeployProduct"), "StartDeployment"));
            string android = Path.Combine(mProps.DataDir, "Android");
            Assert.Equal("old user data", File.ReadAllText(Path.Combine(android, "Data.vdi")));
            string bstk = File.ReadAllText(Path.Combine(android, "Android.bstk"));
            Assert.Contains("uuid=\"" + OldMachine + "\"", bstk);
            Assert.Contains("<Image uuid=\"" + OldDataDisk + "\"", bstk);
            Assert.DoesNotContain("@@", bstk);
            Assert.Contains(OldMachine, File.ReadAllText(Path.Combine(mProps.DataDir, "Manager", "BstkGlobal.xml")));
            Assert.True(File.Exists(Path.Combine(mProps.DataDir, "UserData", "Gadget", "apps_Android.json")));
            Assert.Equal("core", File.ReadAllText(Path.Combine(mProps.DataDir, "Logs", "Core_2.50.0.1.log")));
            Assert.Equal("rotated", File.ReadAllText(Path.Combine(mProps.DataDir, "Logs", "Core_1.0.log")));
            string userData = Path.Combine(mProps.DataDir, "UserData");
            Assert.True(File.Exists(Path.Combine(userData, "Library", "lib.txt")));
            Assert.False(Directory.Exists(Path.Combine(userData, "Library", "My Apps")));
            Assert.True(File.Exists(Path.Combine(userData, "InputMapper", "UserFiles", "game.cfg")));
            Assert.False(File.Exists(Path.Combine(userData, "InputMapper", "UserFiles", "Profiles.zip")));
            Assert.Equal(ProductDefinition.VERSION, RegistryManager.Instance.Version);

            InstallerUtils.DeleteBackUpPostUpgrade(mProps.BackupInstallDir, mProps.BackupDataDir, RegistryManager.Instance.BaseKeyPath);
            Assert.False(Directory.Exists(mProps.BackupDataDir));
            Assert.False(Directory.Exists(mProps.BackupInstallDir));
        }

        [Fact]
        public void PartialUpgradePointsTheUpdateDiskIntoTheVmFolder()
        {
            mProps.IsPartialUpgrade = true;
            Assert.Equal(0, Call(New("CreateBackup"), "CreateProductBackUp"));
            Assert.Equal(0, Call(New("DeployProduct"), "StartDeployment"));
            string updateDisk = RegistryManager.Instance.mVmKeys["Android"].BlockDevice4Path;
            Assert.StartsWith(mProps.DataDir, updateDisk);
            Assert.EndsWith(Path.Combine("Android", "Update.vdi"), updateDisk);
        }

        /// <summary>
        /// The installer's own upgrade run (its install worker), where the deployment fails.
        /// </summary>
        [Fact]
        public void FailedUpgradeIsRolledBackFromTheBackup()
        {
            Directory.Delete(Path.Combine(PayloadDir, "ProgramFiles"), true);
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Install", 1);
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version", "4.8.03761");
            SetValue(Registry.CurrentUser, @"Software\BrilaLix", "Host", "http://127.0.0.1:9");
            Type type = Installer.GetType("BrilaLix.renviNo.Installer.InstallerUi");
            object ui = FormatterServices.GetUninitializedObject(type);
            GC.SuppressFinalize(ui);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            type.GetField("installerProperties", flags).SetValue(ui, mProps);
            type.GetField("bwInstallProduct", flags).SetValue(ui, mWorker);
            type.GetMethod("BWInstallProductDoWork", flags).Invoke(ui, new object[] { null, null });

            Assert.Equal(-2, type.GetField("result", flags).GetValue(ui));
            Assert.Contains("\"Version\"=\"2.50.0.1\"", Exported(RegistryManager.Instance.BaseKeyPath));
            Assert.Equal("old player", File.ReadAllText(Path.Combine(mProps.InstallDir, "BrilaLix.exe")));
            Assert.Equal("old user data", File.ReadAllText(Path.Combine(mProps.DataDir, "Android", "Data.vdi")));
            Assert.False(Directory.Exists(mProps.BackupDataDir));
        }
    }
}
