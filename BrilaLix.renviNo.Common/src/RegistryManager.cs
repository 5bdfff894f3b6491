using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The product's settings in the registry, under HKLM\&lt;BaseKeyPath&gt;: install values at the
    /// key itself, program settings under Config, each VM's settings under Guests\&lt;vm&gt;\Config
    /// (through mVmKeys). Every property reads or writes the registry at once; a missing value reads
    /// as its default. Bools are kept as DWORD 0/1, lists as multi-strings.
    /// </summary>
    public class RegistryManager
    {
        private static RegistryManager sInstance;

        public Dictionary<string, InstanceRegistry> mVmKeys = new Dictionary<string, InstanceRegistry>();

        /// <summary>
        /// Set to null to have the next read load the settings again.
        /// </summary>
        public static RegistryManager Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new RegistryManager();
                }
                return sInstance;
            }
            set { sInstance = value; }
        }

        private RegistryManager()
        {
            BaseKeyPath = @"Software\BrilaLix" + Strings.GetOemTag();
            ReInit(VmList);
        }

        public string BaseKeyPath { get; private set; }

        /// <summary>
        /// Makes mVmKeys hold one entry for each VM of vmList.
        /// </summary>
        public void ReInit(string[] vmList)
        {
            mVmKeys.Clear();
            foreach (string vmName in vmList)
            {
                mVmKeys[vmName] = new InstanceRegistry(BaseKeyPath, vmName);
            }
        }

        /// <summary>
        /// Gives the users' group read and write access (full control when fullControl is set) to
        /// the product's key. Where the registry has no access control, this is logged and skipped.
        /// </summary>
        public void SetAccessPermissions(bool fullControl)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BaseKeyPath))
                {
                    RegistrySecurity security = key.GetAccessControl();
                    SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    RegistryRights rights = fullControl ? RegistryRights.FullControl : RegistryRights.ReadKey | RegistryRights.WriteKey;
                    security.AddAccessRule(new RegistryAccessRule(users, rights, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    key.SetAccessControl(security);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not set permissions on {0}: {1}", BaseKeyPath, e.Message);
            }
        }

        private string GetString(string sub, string name, string def) { return RegistryStore.GetString(BaseKeyPath, sub, name, def); }
        private int GetInt(string sub, string name, int def) { return RegistryStore.GetInt(BaseKeyPath, sub, name, def); }
        private bool GetBool(string sub, string name, bool def) { return RegistryStore.GetInt(BaseKeyPath, sub, name, def ? 1 : 0) != 0; }
        private string[] GetStrings(string sub, string name, string[] def) { return RegistryStore.GetStrings(BaseKeyPath, sub, name, def); }
        private void SetValue(string sub, string name, object value) { RegistryStore.SetValue(BaseKeyPath, sub, name, value); }

        public string InstallDir { get { return GetString("", "InstallDir", null); } set { SetValue("", "InstallDir", value); } }
        public string DataDir { get { return GetString("", "DataDir", null); } set { SetValue("", "DataDir", value); } }
        public string UserDefinedDir { get { return GetString("", "UserDefinedDir", null); } set { SetValue("", "UserDefinedDir", value); } }
        public string LogDir { get { return GetString("", "LogDir", null); } set { SetValue("", "LogDir", value); } }
        public string InstallPlatform { get { return GetString("", "InstallPlatform", null); } set { SetValue("", "InstallPlatform", value); } }
        public string Version { get { return GetString("", "Version", null); } set { SetValue("", "Version", value); } }
        public int VersionMajor { get { return GetInt("", "VersionMajor", 0); } set { SetValue("", "VersionMajor", value); } }
        public int VersionMinor { get { return GetInt("", "VersionMinor", 0); } set { SetValue("", "VersionMinor", value); } }
        public int VersionPatch { get { return GetInt("", "VersionPatch", 0); } set { SetValue("", "VersionPatch", value); } }
        public int VersionBuild { get { return GetInt("", "VersionBuild", 0); } set { SetValue("", "VersionBuild", value); } }
        public string UserGuid { get { return GetString("", "UserGuid", null); } set { SetValue("", "UserGuid", value); } }
        public string Oem { get { return GetString("", "Oem", null); } set { SetValue("", "Oem", value); } }
        public bool IsUpgrade { get { return GetBool("", "IsUpgrade", false); } set { SetValue("", "IsUpgrade", value); } }

        public string[] VmList { get { return GetStrings("Config", "VmList", new string[] { "Android" }); } set { SetValue("Config", "VmList", value); } }
        public string Host { get { return GetString("Config", "Host", null); } set { SetValue("Config", "Host", value); } }
        public string Host2 { get { return GetString("Config", "Host2", null); } set { SetValue("Config", "Host2", value); } }
        public int Features { get { return GetInt("Config", "Features", 0); } set { SetValue("Config", "Features", value); } }
        public int FeaturesHigh { get { return GetInt("Config", "FeaturesHigh", 0); } set { SetValue("Config", "FeaturesHigh", value); } }
        public bool GLES3 { get { return GetBool("Config", "GLES3", false); } set { SetValue("Config", "GLES3", value); } }
        public int GlLegacyTransportConfig { get { return GetInt("Config", "GlLegacyTransportConfig", 0); } set { SetValue("Config", "GlLegacyTransportConfig", value); } }
        public int GlPlusTransportConfig { get { return GetInt("Config", "GlPlusTransportConfig", 0); } set { SetValue("Config", "GlPlusTransportConfig", value); } }
        public int AgentServerPort { get { return GetInt("Config", "AgentServerPort", 2861); } set { SetValue("Config", "AgentServerPort", value); } }
        public int PartnerServerPort { get { return GetInt("Config", "PartnerServerPort", 2881); } set { SetValue("Config", "PartnerServerPort", value); } }
        public int SendBotsCheckStats { get { return GetInt("Config", "SendBotsCheckStats", 0); } set { SetValue("Config", "SendBotsCheckStats", value); } }
        public int SystemInfoStats2 { get { return GetInt("Config", "SystemInfoStats2", 0); } set { SetValue("Config", "SystemInfoStats2", value); } }
        public int SystemStats { get { return GetInt("Config", "SystemStats", 0); } set { SetValue("Config", "SystemStats", value); } }
        public int IsTimelineStatsEnabled { get { return GetInt("Config", "IsTimelineStatsEnabled", 0); } set { SetValue("Config", "IsTimelineStatsEnabled", value); } }
        public int TroubleshooterDuration { get { return GetInt("Config", "TroubleshooterDuration", 0); } set { SetValue("Config", "TroubleshooterDuration", value); } }
        public int TroubleshooterFrequency { get { return GetInt("Config", "TroubleshooterFrequency", 0); } set { SetValue("Config", "TroubleshooterFrequency", value); } }
        public string UpdaterManifestUrl { get { return GetString("Config", "UpdaterManifestUrl", null); } set { SetValue("Config", "UpdaterManifestUrl", value); } }
        public int LogRotatorBacklogCount { get { return GetInt("Config", "LogRotatorBacklogCount", 0); } set { SetValue("Config", "LogRotatorBacklogCount", value); } }
        public int LogRotatorInterval { get { return GetInt("Config", "LogRotatorInterval", 60); } set { SetValue("Config", "LogRotatorInterval", value); } }
        public int LogRotatorMaxSize { get { return GetInt("Config", "LogRotatorMaxSize", 0); } set { SetValue("Config", "LogRotatorMaxSize", value); } }
        public string[] LogRotatorRules { get { return GetStrings("Config", "LogRotatorRules", null); } set { SetValue("Config", "LogRotatorRules", value); } }
        public int IsFirstTimeLaunch { get { return GetInt("Config", "IsFirstTimeLaunch", 0); } set { SetValue("Config", "IsFirstTimeLaunch", value); } }
        public int OneTimeSetupDone { get { return GetInt("Config", "OneTimeSetupDone", 0); } set { SetValue("Config", "OneTimeSetupDone", value); } }
        public string WelcomePageUrl { get { return GetString("Config", "WelcomePageUrl", null); } set { SetValue("Config", "WelcomePageUrl", value); } }
        public string DeviceCaps { get { return GetString("Config", "DeviceCaps", null); } set { SetValue("Config", "DeviceCaps", value); } }
        public string CurrentEngine { get { return GetString("Config", "CurrentEngine", null); } set { SetValue("Config", "CurrentEngine", value); } }
        public string EnginePreference { get { return GetString("Config", "EnginePreference", null); } set { SetValue("Config", "EnginePreference", value); } }
        public string RegisteredEmail { get { return GetString("Config", "RegisteredEmail", null); } set { SetValue("Config", "RegisteredEmail", value); } }
        public string Token { get { return GetString("Config", "Token", null); } set { SetValue("Config", "Token", value); } }
        public bool IsPremium { get { return GetBool("Config", "IsPremium", false); } set { SetValue("Config", "IsPremium", value); } }
        public string CampaignName { get { return GetString("Config", "CampaignName", null); } set { SetValue("Config", "CampaignName", value); } }

        /// <summary>
        /// The game manager's folder (its data, the cache under UserData\Cache, sits in the data folder unless it says otherwise).
        /// </summary>
        public string GMInstallDir { get { return GetString("BrilaLixGameManager", "InstallDir", DataDir); } set { SetValue("BrilaLixGameManager", "InstallDir", value); } }
    }

    /// <summary>
    /// One VM's settings, under &lt;BaseKeyPath&gt;\Guests\&lt;vm&gt;\Config.
    /// </summary>
    public class InstanceRegistry
    {
        private readonly string mBaseKeyPath;
        private readonly string mConfigKey;

        public InstanceRegistry(string baseKeyPath, string vmName)
        {
            mBaseKeyPath = baseKeyPath;
            mConfigKey = @"Guests\" + vmName + @"\Config";
        }

        private string GetString(string sub, string name, string def) { return RegistryStore.GetString(mBaseKeyPath, sub, name, def); }
        private int GetInt(string sub, string name, int def) { return RegistryStore.GetInt(mBaseKeyPath, sub, name, def); }
        private string[] GetStrings(string sub, string name, string[] def) { return RegistryStore.GetStrings(mBaseKeyPath, sub, name, def); }
        private void SetValue(string sub, string name, object value) { RegistryStore.SetValue(mBaseKeyPath, sub, name, value); }

        public string BlockDevice0Name { get { return GetString(mConfigKey, "BlockDevice0Name", null); } set { SetValue(mConfigKey, "BlockDevice0Name", value); } }
        public string BlockDevice0Path { get { return GetString(mConfigKey, "BlockDevice0Path", null); } set { SetValue(mConfigKey, "BlockDevice0Path", value); } }
        public string BlockDevice1Name { get { return GetString(mConfigKey, "BlockDevice1Name", null); } set { SetValue(mConfigKey, "BlockDevice1Name", value); } }
        public string BlockDevice1Path { get { return GetString(mConfigKey, "BlockDevice1Path", null); } set { SetValue(mConfigKey, "BlockDevice1Path", value); } }
        public string BlockDevice2Name { get { return GetString(mConfigKey, "BlockDevice2Name", null); } set { SetValue(mConfigKey, "BlockDevice2Name", value); } }
        public string BlockDevice2Path { get { return GetString(mConfigKey, "BlockDevice2Path", null); } set { SetValue(mConfigKey, "BlockDevice2Path", value); } }
        public string BlockDevice3Name { get { return GetString(mConfigKey, "BlockDevice3Name", null); } set { SetValue(mConfigKey, "BlockDevice3Name", value); } }
        public string BlockDevice3Path { get { return GetString(mConfigKey, "BlockDevice3Path", null); } set { SetValue(mConfigKey, "BlockDevice3Path", value); } }
        public string BlockDevice4Name { get { return GetString(mConfigKey, "BlockDevice4Name", null); } set { SetValue(mConfigKey, "BlockDevice4Name", value); } }
        public string BlockDevice4Path { get { return GetString(mConfigKey, "BlockDevice4Path", null); } set { SetValue(mConfigKey, "BlockDevice4Path", value); } }
        public string BootParameters { get { return GetString(mConfigKey, "BootParameters", null); } set { SetValue(mConfigKey, "BootParameters", value); } }
        public int BstAndroidPort { get { return GetInt(mConfigKey, "BstAndroidPort", 0); } set { SetValue(mConfigKey, "BstAndroidPort", value); } }
        public int Camera { get { return GetInt(mConfigKey, "Camera", 0); } set { SetValue(mConfigKey, "Camera", value); } }
        public int ConfigSynced { get { return GetInt(mConfigKey, "ConfigSynced", 0); } set { SetValue(mConfigKey, "ConfigSynced", value); } }
        public int Depth { get { return GetInt(mConfigKey, "Depth", 0); } set { SetValue(mConfigKey, "Depth", value); } }
        public int DisableDWM { get { return GetInt(mConfigKey, "DisableDWM", 0); } set { SetValue(mConfigKey, "DisableDWM", value); } }
        public int DisablePcIme { get { return GetInt(mConfigKey, "DisablePcIme", 0); } set { SetValue(mConfigKey, "DisablePcIme", value); } }
        public int DisableRobustness { get { return GetInt(mConfigKey, "DisableRobustness", 0); } set { SetValue(mConfigKey, "DisableRobustness", value); } }
        public int EnableBSTVC { get { return GetInt(mConfigKey, "EnableBSTVC", 0); } set { SetValue(mConfigKey, "EnableBSTVC", value); } }
        public int FenceSyncType { get { return GetInt(mConfigKey, "FenceSyncType", 0); } set { SetValue(mConfigKey, "FenceSyncType", value); } }
        public int FileSystem { get { return GetInt(mConfigKey, "FileSystem", 0); } set { SetValue(mConfigKey, "FileSystem", value); } }
        public int ForceVMLegacyMode { get { return GetInt(mConfigKey, "ForceVMLegacyMode", 0); } set { SetValue(mConfigKey, "ForceVMLegacyMode", value); } }
        public int FrontendNoClose { get { return GetInt(mConfigKey, "FrontendNoClose", 0); } set { SetValue(mConfigKey, "FrontendNoClose", value); } }
        public int FrontendServerPort { get { return GetInt(mConfigKey, "FrontendServerPort", 0); } set { SetValue(mConfigKey, "FrontendServerPort", value); } }
        public int GlHotAttach { get { return GetInt(mConfigKey, "GlHotAttach", 0); } set { SetValue(mConfigKey, "GlHotAttach", value); } }
        public int GlMode { get { return GetInt(mConfigKey, "GlMode", 0); } set { SetValue(mConfigKey, "GlMode", value); } }
        public int GlPort { get { return GetInt(mConfigKey, "GlPort", 0); } set { SetValue(mConfigKey, "GlPort", value); } }
        public int GlRenderMode { get { return GetInt(mConfigKey, "GlRenderMode", 0); } set { SetValue(mConfigKey, "GlRenderMode", value); } }
        public string GpsLatitude { get { return GetString(mConfigKey, "GpsLatitude", null); } set { SetValue(mConfigKey, "GpsLatitude", value); } }
        public string GpsLongitude { get { return GetString(mConfigKey, "GpsLongitude", null); } set { SetValue(mConfigKey, "GpsLongitude", value); } }
        public int GpsMode { get { return GetInt(mConfigKey, "GpsMode", 0); } set { SetValue(mConfigKey, "GpsMode", value); } }
        public int GpsSource { get { return GetInt(mConfigKey, "GpsSource", 0); } set { SetValue(mConfigKey, "GpsSource", value); } }
        public int GrabKeyboard { get { return GetInt(mConfigKey, "GrabKeyboard", 0); } set { SetValue(mConfigKey, "GrabKeyboard", value); } }
        public int GuestHeight { get { return GetInt(mConfigKey, "GuestHeight", 0); } set { SetValue(mConfigKey, "GuestHeight", value); } }
        public int GuestWidth { get { return GetInt(mConfigKey, "GuestWidth", 0); } set { SetValue(mConfigKey, "GuestWidth", value); } }
        public int HScroll { get { return GetInt(mConfigKey, "HScroll", 0); } set { SetValue(mConfigKey, "HScroll", value); } }
        public int HideBootProgress { get { return GetInt(mConfigKey, "HideBootProgress", 0); } set { SetValue(mConfigKey, "HideBootProgress", value); } }
        public int HostSensorPort { get { return GetInt(mConfigKey, "HostSensorPort", 0); } set { SetValue(mConfigKey, "HostSensorPort", value); } }
        public string Initrd { get { return GetString(mConfigKey, "Initrd", null); } set { SetValue(mConfigKey, "Initrd", value); } }
        public int IsFrontendFirstLaunch { get { return GetInt(mConfigKey, "IsFrontendFirstLaunch", 0); } set { SetValue(mConfigKey, "IsFrontendFirstLaunch", value); } }
        public string Kernel { get { return GetString(mConfigKey, "Kernel", null); } set { SetValue(mConfigKey, "Kernel", value); } }
        public int Memory { get { return GetInt(mConfigKey, "Memory", 0); } set { SetValue(mConfigKey, "Memory", value); } }
        public string[] NetworkInboundRules { get { return GetStrings(mConfigKey, "NetworkInboundRules", null); } set { SetValue(mConfigKey, "NetworkInboundRules", value); } }
        public int NetworkRedirectTcp5555 { get { return GetInt(mConfigKey, "NetworkRedirectTcp5555", 0); } set { SetValue(mConfigKey, "NetworkRedirectTcp5555", value); } }
        public int NetworkRedirectTcp6666 { get { return GetInt(mConfigKey, "NetworkRedirectTcp6666", 0); } set { SetValue(mConfigKey, "NetworkRedirectTcp6666", value); } }
        public int NetworkRedirectTcp7777 { get { return GetInt(mConfigKey, "NetworkRedirectTcp7777", 0); } set { SetValue(mConfigKey, "NetworkRedirectTcp7777", value); } }
        public int NetworkRedirectTcp9999 { get { return GetInt(mConfigKey, "NetworkRedirectTcp9999", 0); } set { SetValue(mConfigKey, "NetworkRedirectTcp9999", value); } }
        public int NetworkRedirectUdp12000 { get { return GetInt(mConfigKey, "NetworkRedirectUdp12000", 0); } set { SetValue(mConfigKey, "NetworkRedirectUdp12000", value); } }
        public int ServiceStoppedGracefully { get { return GetInt(mConfigKey, "ServiceStoppedGracefully", 0); } set { SetValue(mConfigKey, "ServiceStoppedGracefully", value); } }
        public string SharedFolder0Name { get { return GetString(mConfigKey, "SharedFolder0Name", null); } set { SetValue(mConfigKey, "SharedFolder0Name", value); } }
        public string SharedFolder0Path { get { return GetString(mConfigKey, "SharedFolder0Path", null); } set { SetValue(mConfigKey, "SharedFolder0Path", value); } }
        public int SharedFolder0Writable { get { return GetInt(mConfigKey, "SharedFolder0Writable", 0); } set { SetValue(mConfigKey, "SharedFolder0Writable", value); } }
        public string SharedFolder1Name { get { return GetString(mConfigKey, "SharedFolder1Name", null); } set { SetValue(mConfigKey, "SharedFolder1Name", value); } }
        public string SharedFolder1Path { get { return GetString(mConfigKey, "SharedFolder1Path", null); } set { SetValue(mConfigKey, "SharedFolder1Path", value); } }
        public int SharedFolder1Writable { get { return GetInt(mConfigKey, "SharedFolder1Writable", 0); } set { SetValue(mConfigKey, "SharedFolder1Writable", value); } }
        public string SharedFolder2Name { get { return GetString(mConfigKey, "SharedFolder2Name", null); } set { SetValue(mConfigKey, "SharedFolder2Name", value); } }
        public string SharedFolder2Path { get { return GetString(mConfigKey, "SharedFolder2Path", null); } set { SetValue(mConfigKey, "SharedFolder2Path", value); } }
        public int SharedFolder2Writable { get { return GetInt(mConfigKey, "SharedFolder2Writable", 0); } set { SetValue(mConfigKey, "SharedFolder2Writable", value); } }
        public string SharedFolder3Name { get { return GetString(mConfigKey, "SharedFolder3Name", null); } set { SetValue(mConfigKey, "SharedFolder3Name", value); } }
        public string SharedFolder3Path { get { return GetString(mConfigKey, "SharedFolder3Path", null); } set { SetValue(mConfigKey, "SharedFolder3Path", value); } }
        public int SharedFolder3Writable { get { return GetInt(mConfigKey, "SharedFolder3Writable", 0); } set { SetValue(mConfigKey, "SharedFolder3Writable", value); } }
        public string SharedFolder4Name { get { return GetString(mConfigKey, "SharedFolder4Name", null); } set { SetValue(mConfigKey, "SharedFolder4Name", value); } }
        public string SharedFolder4Path { get { return GetString(mConfigKey, "SharedFolder4Path", null); } set { SetValue(mConfigKey, "SharedFolder4Path", value); } }
        public int SharedFolder4Writable { get { return GetInt(mConfigKey, "SharedFolder4Writable", 0); } set { SetValue(mConfigKey, "SharedFolder4Writable", value); } }
        public string SharedFolder5Name { get { return GetString(mConfigKey, "SharedFolder5Name", null); } set { SetValue(mConfigKey, "SharedFolder5Name", value); } }
        public string SharedFolder5Path { get { return GetString(mConfigKey, "SharedFolder5Path", null); } set { SetValue(mConfigKey, "SharedFolder5Path", value); } }
        public int SharedFolder5Writable { get { return GetInt(mConfigKey, "SharedFolder5Writable", 0); } set { SetValue(mConfigKey, "SharedFolder5Writable", value); } }
        public int SoftControlBarHeightLandscape { get { return GetInt(mConfigKey, "SoftControlBarHeightLandscape", 0); } set { SetValue(mConfigKey, "SoftControlBarHeightLandscape", value); } }
        public int SoftControlBarHeightPortrait { get { return GetInt(mConfigKey, "SoftControlBarHeightPortrait", 0); } set { SetValue(mConfigKey, "SoftControlBarHeightPortrait", value); } }
        public int StopZygoteOnClose { get { return GetInt(mConfigKey, "StopZygoteOnClose", 0); } set { SetValue(mConfigKey, "StopZygoteOnClose", value); } }
        public int TriggerMemoryTrimThreshold { get { return GetInt(mConfigKey, "TriggerMemoryTrimThreshold", 0); } set { SetValue(mConfigKey, "TriggerMemoryTrimThreshold", value); } }
        public int TriggerMemoryTrimTimerInterval { get { return GetInt(mConfigKey, "TriggerMemoryTrimTimerInterval", 0); } set { SetValue(mConfigKey, "TriggerMemoryTrimTimerInterval", value); } }
        public int UpdatedVersion { get { return GetInt(mConfigKey, "UpdatedVersion", 0); } set { SetValue(mConfigKey, "UpdatedVersion", value); } }
        public int VCPUs { get { return GetInt(mConfigKey, "VCPUs", 0); } set { SetValue(mConfigKey, "VCPUs", value); } }
        public string VirtType { get { return GetString(mConfigKey, "VirtType", null); } set { SetValue(mConfigKey, "VirtType", value); } }
        public int WindowHeight { get { return GetInt(mConfigKey, "WindowHeight", 0); } set { SetValue(mConfigKey, "WindowHeight", value); } }
        public int WindowWidth { get { return GetInt(mConfigKey, "WindowWidth", 0); } set { SetValue(mConfigKey, "WindowWidth", value); } }
    }

    /// <summary>
    /// Reads and writes single values under HKLM\&lt;baseKey&gt;\&lt;sub&gt;.
    /// </summary>
    internal static class RegistryStore
    {
        private static object Get(string baseKey, string sub, string name)
        {
            string path = string.IsNullOrEmpty(sub) ? baseKey : baseKey + "\\" + sub;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        internal static string GetString(string baseKey, string sub, string name, string def)
        {
            object value = Get(baseKey, sub, name);
            return value == null ? def : value.ToString();
        }

        internal static int GetInt(string baseKey, string sub, string name, int def)
        {
            object value = Get(baseKey, sub, name);
            return value == null ? def : Convert.ToInt32(value);
        }

        internal static string[] GetStrings(string baseKey, string sub, string name, string[] def)
        {
            string[] value = Get(baseKey, sub, name) as string[];
            return value ?? def;
        }

        internal static void SetValue(string baseKey, string sub, string name, object value)
        {
            string path = string.IsNullOrEmpty(sub) ? baseKey : baseKey + "\\" + sub;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                if (value is bool)
                {
                    key.SetValue(name, (bool)value ? 1 : 0, RegistryValueKind.DWord);
                }
                else
                {
                    key.SetValue(name, value ?? "");
                }
            }
        }
    }
}
