using System;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Fixed names the programs share: services and drivers, registry paths, stats URLs and the
    /// names of the backup files left in the temp folder between an uninstall and the next install.
    /// </summary>
    public static class Strings
    {
        public const string BstHDPlusDrvName = "BstHdPlusDrv";
        public const string BstHDPlusDrvDisplayName = "BrilaLix Hypervisor";
        public const string BstHypervisorDrvName = "BstHdDrv";
        public const string BstLogRotatorServiceName = "BstHdLogRotatorSvc";
        public const string OldBstUpdaterServiceName = "BstHdUpdaterSvc";
        public const string ProductDisplayName = "BrilaLix";
        public const string InstallerLockName = "BrilaLixInstallerLock";
        public const string DataManagerLock = "BrilaLixDataManagerLock";
        public const string VmManagerExe = "HD-VmManager.exe";
        // The partner client's HTTP endpoints (on PartnerServerPort) that stop and start a VM instance.
        public const string StartInstanceUri = "startinstance";
        public const string StopInstanceUri = "stopinstance";
        public const string BrilalixUninstallerExeName = "BrilaLixUninstaller.exe";
        public const string BrilalixUninstallerExeConfigName = "BrilaLixUninstaller.exe.config";
        public const string BrilalixServiceString = "BrilaLix Service";
        public const string ProductImageName = "ProductLogo.png";
        // The CLSID keys the VM engine's COM servers register (in-process library and server process).
        public const string VBoxDLLRegistryKey = "{3B788A31-AC0F-4E8E-A9F0-72F0C1F4C8A1}";
        public const string VBoxProcessRegistryKey = "{0B1C9E2A-5D47-4F3E-8A61-94C2D7E1B05F}";
        public const string ApkHandlerBaseKeyName = "BrilaLix.Apk";
        public const string LAST_NONUNIFIED_ENGINE_VERSION = "2.0.0.0";
        public const string UpgradeNotSupported = "Upgrading from this version of BrilaLix is not supported. Please uninstall it first and then run this installer again.";
        public const string UserGuidBackupFileName = "BstUserGuid.txt";
        public const string CloudHost = "https://cloud-service.example";
        public const string CloudHost2 = "https://203.0.113.10";
        public const string BsInstallStatsUrl = "stats/installstats";
        public const string ClientRegistry32BitPath = @"Software\BrilaLix\BrilaLixGameManager";

        public const string CaCodeBackUpFileName = "BstCaCode.txt";
        public const string PCodeBackUpFileName = "BstPCode.txt";
        public const string CaSelectorBackUpFileName = "BstCaSelector.txt";
        public const string UserInfoBackupFileName = "BstUserInfo.txt";

        public const string DataVdiUUID = "{a8d2f6c1-3b7e-4d19-9c52-6e0f4b8a1d27}";
        public const string SDCardVdiUUID = "{5c1e9b74-08a3-4f6d-b2e5-91d7c3a60f48}";

        // The names BSData.PreserveAndroidUserData gives its backups in the temp folder.
        public const string TmpSparseDataBackUpName = "BST_Data.sparsefs_backup";
        public const string TmpSparseSDCardBackUpName = "BST_SDCard.sparsefs_backup";
        public const string TmpVdiData = "Data.vdi_backup";
        public const string TmpVdiSDCard = "SDCard.vdi_backup";

        /// <summary>
        /// The product's icon in the install folder.
        /// </summary>
        public static string ProductIconCompletePath
        {
            get { return Path.Combine(RegistryManager.Instance.InstallDir ?? "", "ProductLogo.ico"); }
        }

        /// <summary>
        /// The product's image in the install folder.
        /// </summary>
        public static string ProductImageCompletePath
        {
            get { return Path.Combine(RegistryManager.Instance.InstallDir ?? "", ProductImageName); }
        }

        /// <summary>
        /// The folder of the VM vmName in the data folder.
        /// </summary>
        public static string GetBstAndroidDir(string vmName)
        {
            return Path.Combine(RegistryManager.Instance.DataDir ?? "", vmName);
        }

        public static string GetAndroidPlusServiceDisplayName(string vmName)
        {
            return "BrilaLix Android Service (" + vmName + ")";
        }

        public static string GetHDPlusAndroidServiceName(string vmName)
        {
            return "BstHdPlus" + vmName + "Svc";
        }

        /// <summary>
        /// The suffix of the product's registry key: empty for the default OEM, "_&lt;oem&gt;" for another.
        /// </summary>
        public static string GetOemTag()
        {
            string oem = Oem.Instance.OEM;
            return oem.Equals(Oem.DefaultOem, StringComparison.OrdinalIgnoreCase) ? "" : "_" + oem;
        }
    }
}
