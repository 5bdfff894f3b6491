using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// File, folder and process helpers of the installer and the uninstaller.
    /// </summary>
    public static class InstallerUtils
    {
        private const int ERROR_HANDLE_DISK_FULL = 0x27;
        private const int ERROR_DISK_FULL = 0x70;
        private const string GenerateIdFileName = "BstGenerateId.txt";
        private const string RegistryBackupFileName = "BrilaLixRegistryBackup.reg";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string ControlPanelKeyName = "BrilaLix";
        private static readonly string[] sProductProcesses = { "BrilaLix", "HD-Player", "HD-Agent", "HD-Plus-Service", "BstkSVC" };

        /// <summary>
        /// Set when a file move or copy failed because the disk is full.
        /// </summary>
        public static bool sDiskFullFlag;

        /// <summary>
        /// Copies the folder src with all it holds into dst, overwriting files; with deleteSource
        /// set, src is removed afterwards. Returns false when src is missing or a step fails.
        /// </summary>
        public static bool CopyDir(string src, string dst, bool deleteSource)
        {
            Logger.Info("CopyDir {0} -> {1}", src, dst);
            if (!Directory.Exists(src))
            {
                Logger.Info("Source folder {0} does not exist", src);
                return false;
            }
            try
            {
                Utils.CopyRecursive(src, dst);
                if (deleteSource)
                {
                    Directory.Delete(src, true);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to copy {0} to {1}: {2}", src, dst, e.ToString());
                return false;
            }
        }

        public static void DeleteDirectory(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete {0}: {1}", dir, e.Message);
            }
        }

        /// <summary>
        /// Moves the folder src to dst, by copying and deleting where a move is not possible.
        /// </summary>
        public static bool MoveDirectory(string src, string dst)
        {
            Logger.Info("MoveDirectory {0} -> {1}", src, dst);
            try
            {
                Directory.Move(src, dst);
                return true;
            }
            catch (Exception e)
            {
                Logger.Info("Move failed ({0}), copying instead", e.Message);
                return CopyDir(src, dst, true);
            }
        }

        /// <summary>
        /// Moves the file src to dst (replacing dst), copying and deleting where a move is not possible.
        /// A full disk sets sDiskFullFlag.
        /// </summary>
        public static bool FileMoveThenCopy(string src, string dst, InstallerProperties installerProperties)
        {
            Logger.Info("FileMoveThenCopy {0} -> {1}", src, dst);
            try
            {
                if (File.Exists(dst))
                {
                    File.Delete(dst);
                }
                File.Move(src, dst);
                return true;
            }
            catch (Exception e)
            {
                Logger.Info("Move failed ({0}), copying instead", e.Message);
            }
            try
            {
                File.Copy(src, dst, true);
                File.Delete(src);
                return true;
            }
            catch (IOException e)
            {
                int code = e.HResult & 0xFFFF;
                if (code == ERROR_DISK_FULL || code == ERROR_HANDLE_DISK_FULL)
                {
                    sDiskFullFlag = true;
                }
                Logger.Error("Failed to copy {0} to {1}: {2}", src, dst, e.ToString());
            }
            catch (Exception e)
            {
                Logger.Error("Failed to copy {0} to {1}: {2}", src, dst, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// The name of the last folder of path.
        /// </summary>
        public static string GetDir(string path)
        {
            return new DirectoryInfo(path.TrimEnd('\\', '/')).Name;
        }

        /// <summary>
        /// The caCode, pcode and caSelector the Android VM boots with (its boot parameters); empty
        /// for each one that is not there.
        /// </summary>
        public static void GetCaAndPCodesNCaSelector(out string caCode, out string pCode, out string caSelector)
        {
            caCode = pCode = caSelector = "";
            string bootParameters = RegistryManager.Instance.mVmKeys["Android"].BootParameters ?? "";
            foreach (string param in bootParameters.Split(' '))
            {
                string[] pair = param.Split(new char[] { '=' }, 2);
                if (pair.Length != 2)
                {
                    continue;
                }
                if (pair[0] == "caCode")
                {
                    caCode = pair[1];
                }
                else if (pair[0] == "pcode")
                {
                    pCode = pair[1];
                }
                else if (pair[0] == "caSelector")
                {
                    caSelector = pair[1];
                }
            }
        }

        /// <summary>
        /// The generate-id value kept in the id file in the temp folder (which outlives an
        /// uninstall); 0 when there is none.
        /// </summary>
        public static int GetPreviousGenerateIdValue()
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), GenerateIdFileName);
                return File.Exists(path) ? int.Parse(File.ReadAllText(path).Trim()) : 0;
            }
            catch (Exception e)
            {
                Logger.Error("Could not read the generate id value: {0}", e.Message);
                return 0;
            }
        }

        public static void SetGenerateIdValue(int value)
        {
            Utils.BackUpToTemp(value.ToString(), GenerateIdFileName);
        }

        public static string GetInstallType(InstallerProperties installerProperties)
        {
            if (installerProperties.IsPartialUpgrade)
            {
                return InstallType.PARTAIL_UPGRADE.ToString();
            }
            return installerProperties.IsUpgradeScenario ? InstallType.UPGRADE.ToString() : InstallType.INSTALL.ToString();
        }

        /// <summary>
        /// Ends the VM engine's COM server process.
        /// </summary>
        public static void KillComServer()
        {
            foreach (Process process in Process.GetProcessesByName("BstkSVC"))
            {
                Logger.Info("Killing {0} ({1})", process.ProcessName, process.Id);
                process.Kill();
            }
        }

        public static int RunCmd(string exe, string args)
        {
            return Utils.RunCmd(exe, args);
        }

        /// <summary>
        /// Ends every running program of the product.
        /// </summary>
        public static void QuitBrilalixHard()
        {
            foreach (string name in sProductProcesses)
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        Logger.Info("Killing {0} ({1})", name, process.Id);
                        process.Kill();
                        process.WaitForExit(10000);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Could not kill {0}: {1}", name, e.Message);
                    }
                }
            }
        }

        public static void DeleteBrilalixRegistry()
        {
            DeleteBrilalixRegistry(true, RegistryManager.Instance.BaseKeyPath);
        }

        /// <summary>
        /// Deletes the product's key HKLM\baseKey; with deleteBackup set, its backup file too.
        /// </summary>
        public static void DeleteBrilalixRegistry(bool deleteBackup, string baseKey)
        {
            Logger.Info("Deleting HKLM\\{0}", baseKey);
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(baseKey, false);
                if (deleteBackup && File.Exists(RegistryBackupPath))
                {
                    File.Delete(RegistryBackupPath);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete the registry: {0}", e.ToString());
            }
        }

        public static void DeleteBrilaLixFolders(string installDir, string dataDir)
        {
            Logger.Info("Deleting {0} and {1}", installDir, dataDir);
            foreach (string dir in new string[] { installDir, dataDir })
            {
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    DeleteDirectory(dir);
                }
            }
        }

        private static string RegistryBackupPath
        {
            get { return Path.Combine(Path.GetTempPath(), RegistryBackupFileName); }
        }

        /// <summary>
        /// Exports HKLM\baseKey into the registry backup file (reg export).
        /// </summary>
        public static bool BackUpRegFile(string baseKey, bool isFullAccess)
        {
            Logger.Info("Backing up HKLM\\{0} (full access: {1})", baseKey, isFullAccess);
            return Utils.RunCmd("reg.exe", string.Format("export \"HKLM\\{0}\" \"{1}\" /y", baseKey, RegistryBackupPath)) == 0;
        }

        public static bool BackUpRegistryExists(string baseKey)
        {
            return File.Exists(RegistryBackupPath);
        }

        /// <summary>
        /// Exports HKLM\baseKey into the folder dir, as a copy kept with the old data.
        /// </summary>
        public static bool BackUpRegistryValue(string baseKey, string dir)
        {
            return Utils.RunCmd("reg.exe", string.Format("export \"HKLM\\{0}\" \"{1}\" /y", baseKey, Path.Combine(dir, RegistryBackupFileName))) == 0;
        }

        /// <summary>
        /// Imports the registry backup file (reg import); with isFullAccess, gives the users full
        /// control of the key again.
        /// </summary>
        public static bool RestoreRegistry(string baseKey, bool isFullAccess)
        {
            if (!File.Exists(RegistryBackupPath) || Utils.RunCmd("reg.exe", string.Format("import \"{0}\"", RegistryBackupPath)) != 0)
            {
                return false;
            }
            RegistryManager.Instance = null;
            RegistryManager.Instance.SetAccessPermissions(isFullAccess);
            return true;
        }

        /// <summary>
        /// After a finished upgrade: removes the old folders and the registry backup.
        /// </summary>
        public static void DeleteBackUpPostUpgrade(string installBackupDir, string dataBackupDir, string baseKey)
        {
            DeleteBrilaLixFolders(installBackupDir, dataBackupDir);
            if (File.Exists(RegistryBackupPath))
            {
                File.Delete(RegistryBackupPath);
            }
        }

        /// <summary>
        /// Puts the backup folder back in place of dir.
        /// </summary>
        public static bool MoveBackUpFoldersToOrigin(string backupDir, string dir)
        {
            if (Directory.Exists(dir))
            {
                DeleteDirectory(dir);
            }
            return MoveDirectory(backupDir, dir);
        }

        public static bool SetFolderPermissions(string dir)
        {
            return ModifyDirectoryPermissions(dir, WellKnownSidType.WorldSid, FileSystemRights.FullControl);
        }

        public static void ModifyDirectoryPermissionsForEveryone(string dir)
        {
            ModifyDirectoryPermissions(dir, WellKnownSidType.WorldSid, FileSystemRights.FullControl);
        }

        public static void ModifyDirectoryPermissionsForAllUsers(string dir)
        {
            ModifyDirectoryPermissions(dir, WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute | FileSystemRights.Write);
        }

        private static bool ModifyDirectoryPermissions(string dir, WellKnownSidType who, FileSystemRights rights)
        {
            try
            {
                DirectorySecurity security = Directory.GetAccessControl(dir);
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(who, null), rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(dir, security);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Could not set permissions on {0}: {1}", dir, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Lets the program exe through the firewall (netsh advfirewall).
        /// </summary>
        public static void AddFirewallRuleForPlusService(string ruleName, string exe)
        {
            Utils.RunCmd("netsh.exe", string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow program=\"{1}\" enable=yes", ruleName, exe));
        }

        public static void RemoveFirewallRule(string ruleName)
        {
            Utils.RunCmd("netsh.exe", string.Format("advfirewall firewall delete rule name=\"{0}\"", ruleName));
        }

        /// <summary>
        /// Makes the shortcut lnkPath to target through the Windows shell's COM object; false where
        /// there is none.
        /// </summary>
        public static bool CreateShortcut(string target, string lnkPath, string iconPath)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    Logger.Error("No shell to create the shortcut {0}", lnkPath);
                    return false;
                }
                object shell = Activator.CreateInstance(shellType);
                object shortcut = shellType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type shortcutType = shortcut.GetType();
                shortcutType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { target });
                shortcutType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { iconPath });
                shortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Could not create the shortcut {0}: {1}", lnkPath, e.Message);
                return false;
            }
        }

        private static string StartMenuDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", Strings.ProductDisplayName); }
        }

        /// <summary>
        /// Puts a copy of the shortcut (a path, or a name on the desktop) into the product's start menu folder.
        /// </summary>
        public static void CreateStartMenuShortcut(string shortcut)
        {
            try
            {
                string lnk = Path.IsPathRooted(shortcut) ? shortcut : Path.Combine(GetFolderPath(0x19), shortcut);
                Directory.CreateDirectory(StartMenuDir);
                File.Copy(lnk, Path.Combine(StartMenuDir, Path.GetFileName(lnk)), true);
            }
            catch (Exception e)
            {
                Logger.Error("Could not create the start menu shortcut {0}: {1}", shortcut, e.Message);
            }
        }

        public static void DeleteStartMenuShortcut(string name)
        {
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), name));
            DeleteFile(Path.Combine(StartMenuDir, name));
        }

        public static void DeleteStartLauncherShortcut(string name)
        {
            DeleteFile(Path.Combine(GetFolderPath(0x19), name));
        }

        private static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    Logger.Info("Deleting {0}", path);
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not delete {0}: {1}", path, e.Message);
            }
        }

        /// <summary>
        /// The entry of the product in the control panel's programs list.
        /// </summary>
        public static bool CreateControlPanelRegistry()
        {
            try
            {
                string installDir = RegistryManager.Instance.InstallDir;
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + "\\" + ControlPanelKeyName))
                {
                    key.SetValue("DisplayName", Strings.ProductDisplayName);
                    key.SetValue("DisplayVersion", ProductDefinition.VERSION);
                    key.SetValue("Publisher", Strings.ProductDisplayName);
                    key.SetValue("DisplayIcon", Strings.ProductIconCompletePath);
                    key.SetValue("InstallLocation", installDir);
                    key.SetValue("UninstallString", "\"" + Path.Combine(installDir, Strings.BrilalixUninstallerExeName) + "\"");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Could not create the control panel entry: {0}", e.ToString());
                return false;
            }
        }

        public static void DeleteControlPanelRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "\\" + ControlPanelKeyName, false);
        }

        /// <summary>
        /// Removes a Windows Installer (MSI) entry of the product from the programs list.
        /// </summary>
        public static void DeleteMSIEntryInRegistryIfExists()
        {
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey, true))
            {
                if (uninstall == null)
                {
                    return;
                }
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    bool isMsiEntry;
                    using (RegistryKey entry = uninstall.OpenSubKey(name))
                    {
                        isMsiEntry = Strings.ProductDisplayName.Equals(entry.GetValue("DisplayName") as string)
                            && Convert.ToInt32(entry.GetValue("WindowsInstaller", 0)) == 1;
                    }
                    if (isMsiEntry)
                    {
                        Logger.Info("Deleting MSI entry {0}", name);
                        uninstall.DeleteSubKeyTree(name);
                    }
                }
            }
        }

        /// <summary>
        /// The shell folder with the CSIDL number csidl (the numbers Environment.SpecialFolder uses).
        /// </summary>
        public static string GetFolderPath(int csidl)
        {
            return Environment.GetFolderPath((Environment.SpecialFolder)csidl);
        }

        /// <summary>
        /// The player window's size (three quarters of the screen's height, 16:9) and the guest's
        /// screen size.
        /// </summary>
        public static void GetScreenResolution(out int width, out int height, out int guestWidth, out int guestHeight)
        {
            guestWidth = 1280;
            guestHeight = 720;
            int screenHeight = 768;
            try
            {
                screenHeight = Screen.PrimaryScreen.Bounds.Height;
            }
            catch (Exception e)
            {
                Logger.Error("Could not read the screen size: {0}", e.Message);
            }
            height = Math.Min(guestHeight, screenHeight * 3 / 4);
            width = height * 16 / 9;
        }

        public static object GetBrilaLixRegistryHKLMValue(string name, string subKey, object defaultValue)
        {
            return GetRegistryValue(Registry.LocalMachine, name, subKey, defaultValue);
        }

        public static object GetBrilaLixRegistryHKCUValue(string name, string subKey, object defaultValue)
        {
            return GetRegistryValue(Registry.CurrentUser, name, subKey, defaultValue);
        }

        private static object GetRegistryValue(RegistryKey root, string name, string subKey, object defaultValue)
        {
            string path = string.IsNullOrEmpty(subKey) ? @"Software\BrilaLix" : @"Software\BrilaLix\" + subKey;
            using (RegistryKey key = root.OpenSubKey(path))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        private static string LogFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaLix"); }
        }

        public static string GetInstallerLogPath()
        {
            return Path.Combine(LogFolder, "Installer.log");
        }

        /// <summary>
        /// Starts the installed player.
        /// </summary>
        public static void LaunchAppPlayer()
        {
            string player = Path.Combine(RegistryManager.Instance.InstallDir, "BrilaLix.exe");
            Logger.Info("Launching {0}", player);
            try
            {
                Process.Start(new ProcessStartInfo(player) { UseShellExecute = false });
            }
            catch (Exception e)
            {
                Logger.Error("Could not start the player: {0}", e.Message);
            }
        }

        /// <summary>
        /// Sends the machine's description to the cloud host once; marks it sent on success.
        /// </summary>
        public static void PrepareAndSendSystemInfoStats(InstallerProperties installerProperties)
        {
            Dictionary<string, string> data = Utils.GetUserData();
            data.Add("guid", Utils.GetUserGUID());
            data.Add("processor_count", Environment.ProcessorCount.ToString());
            data.Add("ram_mb", (new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024 * 1024)).ToString());
            data.Add("is_64bit", Utils.IsOs64Bit().ToString().ToLower());
            data.Add("gl_vendor", installerProperties.GlVendor ?? "");
            data.Add("gl_renderer", installerProperties.GlRenderer ?? "");
            data.Add("gl_version", installerProperties.GlVersion ?? "");
            try
            {
                Common.HTTP.Client.Post(installerProperties.CloudHost + "/stats/systeminfostats", data, null, false, 10000, "");
                installerProperties.IsSystemInfoStatsSent = true;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to send the system info stats: {0}", e.Message);
            }
        }

        /// <summary>
        /// Removes the installed version's programs, services and registry before the same
        /// version is installed again (recover mode); its folders stay, to be replaced.
        /// </summary>
        public static void UninstallPreviousVersion()
        {
            Logger.Info("Uninstalling the previous version");
            QuitBrilalixHard();
            new BrilalixServices(new InstallerProperties { VmList = RegistryManager.Instance.VmList }).UninstallBrilalixServices();
            DeleteControlPanelRegistry();
            DeleteBrilalixRegistry();
            RegistryManager.Instance = null;
        }

        public static bool InstallLogRotatorService(string installDir)
        {
            try
            {
                ServiceManager.Install(Strings.BstLogRotatorServiceName, Strings.ProductDisplayName + " Log Rotator Service",
                    Path.Combine(installDir, "HD-LogRotatorService.exe"));
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Could not install the log rotator service: {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Turns on the product's messaging for the user (HKCU\Software\BrilaLix MessagingSupport).
        /// </summary>
        public static void AddMessagingSupport()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\BrilaLix"))
            {
                key.SetValue("MessagingSupport", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The uninstaller's log, in the temp folder: the uninstaller may remove the folder of the other logs.
        /// </summary>
        public static string GetUnInstallerLogPath()
        {
            return Path.Combine(Path.GetTempPath(), "BrilaLixUninstaller.log");
        }

        /// <summary>
        /// Removes the product's folder in the user's local application data (its logs and caches).
        /// </summary>
        public static void CleanUpLocalAppData()
        {
            if (Directory.Exists(LogFolder))
            {
                DeleteDirectory(LogFolder);
            }
        }

        /// <summary>
        /// Removes the id file that an uninstall keeps in the temp folder for the next install.
        /// </summary>
        public static void DeleteIdFileFromTemp()
        {
            DeleteFile(Path.Combine(Path.GetTempPath(), GenerateIdFileName));
        }
    }
}
