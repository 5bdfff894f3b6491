using System;
using System.IO;
using BrilaLix.renviNo.Common;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// Checks the machine before anything is installed: the Windows version, memory, registry
    /// editing, the .NET Framework (through the DotnetChecker chain), the temp folder and disk
    /// space. Answers 0, or the InstallerCodes value of the first check that fails.
    /// </summary>
    public class PreInstallChecks
    {
        private const ulong MinPhysicalMemoryMb = 1024;
        private const long MinFreeDiskSpaceMb = 2048;
        private const string DotnetSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        private readonly InstallerProperties mInstallerProperties;
        private readonly string mInstallDir;
        private readonly string mDataDir;

        public PreInstallChecks(InstallerProperties installerProperties, string installDir, string dataDir)
        {
            mInstallerProperties = installerProperties;
            mInstallDir = installDir;
            mDataDir = dataDir;
        }

        public int PerformPreInstallChecks()
        {
            Logger.Info("PerformPreInstallChecks start for {0} and {1}", mInstallDir, mDataDir);
            try
            {
                int result = CheckWindowsVersion();
                if (result == 0 && new ComputerInfo().TotalPhysicalMemory / (1024 * 1024) < MinPhysicalMemoryMb)
                {
                    result = (int)InstallerCodes.INSUFFICIENT_PHYSICALMEMORY;
                }
                if (result == 0 && IsRegistryEditingDisabled())
                {
                    result = (int)InstallerCodes.REGISTRY_EDITING_DISABLED;
                }
                if (result == 0 && !IsDotnetInstalled())
                {
                    result = (int)InstallerCodes.DOTNET45_REQUIRED;
                }
                if (result == 0 && !Utils.CheckWritePermissionForFolder(Path.GetTempPath()))
                {
                    result = (int)InstallerCodes.TEMP_FOLDER_PERMISSION;
                }
                if (result == 0 && !HasFreeDiskSpace())
                {
                    result = (int)InstallerCodes.INSUFFICIENT_DISKSPACE;
                }
                Logger.Info("PerformPreInstallChecks end: {0}", (InstallerCodes)result);
                return result;
            }
            catch (Exception e)
            {
                Logger.Error("Pre-install checks failed: {0}", e.ToString());
                return (int)InstallerCodes.OTHER_EXCEPTION;
            }
        }

        private static int CheckWindowsVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
            {
                return 0;
            }
            if (os.Version.Major == 5 && os.Version.Minor == 2 && Environment.Is64BitOperatingSystem)
            {
                return (int)InstallerCodes.WINXP64_UNSUPPORTED;
            }
            if (os.Version.Major == 5 && os.Version.Minor == 1 && string.Compare(os.ServicePack, "Service Pack 3", StringComparison.Ordinal) < 0)
            {
                return (int)InstallerCodes.WINXPSP3_REQUIRED;
            }
            if (os.Version.Major == 6 && os.Version.Minor == 0 && string.Compare(os.ServicePack, "Service Pack 2", StringComparison.Ordinal) < 0)
            {
                return (int)InstallerCodes.WINVISTASP2_REQUIRED;
            }
            return 0;
        }

        private static bool IsRegistryEditingDisabled()
        {
            object value = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableRegistryTools", 0);
            return value != null && Convert.ToInt32(value) != 0;
        }

        /// <summary>
        /// .NET 4.5 or later, else 4 full, else 3.5 with a service pack.
        /// </summary>
        private static bool IsDotnetInstalled()
        {
            using (RegistryKey ndp = Registry.LocalMachine.OpenSubKey(DotnetSetupKey))
            {
                if (ndp == null)
                {
                    Logger.Error("No .NET Framework setup key");
                    return false;
                }
                DotnetCheckerBase dotnet45 = new CheckDotnet45Full();
                DotnetCheckerBase dotnet4 = new CheckDotnet4Full();
                dotnet45.SetSuccessor(dotnet4);
                dotnet4.SetSuccessor(new CheckDotnet35Full());
                return dotnet45.CheckDotnetSetup(ndp);
            }
        }

        private bool HasFreeDiskSpace()
        {
            string root = Path.GetPathRoot(Path.GetFullPath(mInstallDir));
            long freeMb = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
            Logger.Info("Free space on {0}: {1} MB", root, freeMb);
            return freeMb >= MinFreeDiskSpaceMb;
        }
    }
}
