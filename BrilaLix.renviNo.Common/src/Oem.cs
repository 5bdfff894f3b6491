using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The OEM's settings, read once from the plain file Oem.cfg beside the program: one
    /// "Name=Value" a line, "#" starts a comment, bools as true/false, lists comma-separated. A
    /// setting the file lacks (or a missing file) takes its default.
    /// </summary>
    public class Oem
    {
        public const string DefaultOem = "gamemanager";
        public const string FileName = "Oem.cfg";

        private static Oem sInstance;
        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Oem Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new Oem(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName));
                }
                return sInstance;
            }
        }

        public Oem(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int idx = text.IndexOf('=');
                if (text.StartsWith("#") || idx <= 0)
                {
                    continue;
                }
                mValues[text.Substring(0, idx).Trim()] = text.Substring(idx + 1).Trim();
            }
        }

        private string Get(string name, string def)
        {
            string value;
            return mValues.TryGetValue(name, out value) ? value : def;
        }

        private bool Get(string name, bool def)
        {
            return bool.Parse(Get(name, def.ToString()));
        }

        public string OEM { get { return Get("OEM", DefaultOem); } }
        public bool IsSendInstallationStats { get { return Get("IsSendInstallationStats", true); } }
        public bool IsShowUIDuringInstallationUninstallation { get { return Get("IsShowUIDuringInstallationUninstallation", true); } }
        public bool IsInstallationForBGP { get { return Get("IsInstallationForBGP", false); } }
        public bool IsUseProgramFilesAsInstallDir { get { return Get("IsUseProgramFilesAsInstallDir", false); } }
        public bool IsAddMessagingSupport { get { return Get("IsAddMessagingSupport", false); } }
        public bool IsRestoreDataFailureUpgradeFailure { get { return Get("IsRestoreDataFailureUpgradeFailure", false); } }
        public bool IsRestoreAndSaveAndroidData { get { return Get("IsRestoreAndSaveAndroidData", true); } }
        public bool IsRunDirectoryPermissionOnBrilaLixFolder { get { return Get("IsRunDirectoryPermissionOnBrilaLixFolder", true); } }
        public bool IsCreateControlPanelUninstallEntry { get { return Get("IsCreateControlPanelUninstallEntry", true); } }
        public bool IsKeepAgentAlive { get { return Get("IsKeepAgentAlive", false); } }
        public bool IsLookForPartnerFile { get { return Get("IsLookForPartnerFile", false); } }
        public bool IsTagTextFilePresentForOem { get { return Get("IsTagTextFilePresentForOem", false); } }
        public bool IsRestoreUserInfoFromTemp { get { return Get("IsRestoreUserInfoFromTemp", true); } }
        public bool IsUninstallationPromptEnabled { get { return Get("IsUninstallationPromptEnabled", true); } }
        public bool IsCreateDesktopIconForApp { get { return Get("IsCreateDesktopIconForApp", true); } }
        public bool IsLocalAppDataToBeCleanedUp { get { return Get("IsLocalAppDataToBeCleanedUp", true); } }
        public string DesktopShortcutFileName { get { return Get("DesktopShortcutFileName", "BrilaLix.lnk"); } }
        public string EnginePreference { get { return Get("EnginePreference", "legacy"); } }
        public ulong WindowsOEMFeatures { get { return ulong.Parse(Get("WindowsOEMFeatures", "0")); } }
        public uint AndroidFeatureBits { get { return uint.Parse(Get("AndroidFeatureBits", "0")); } }
        public uint AppsOEMFeaturesBits { get { return uint.Parse(Get("AppsOEMFeaturesBits", "0")); } }
        public string DNSValue { get { return Get("DNSValue", ""); } }
        public string CustomDPI { get { return Get("CustomDPI", ""); } }

        public BindingList<string> DeleteDesktopShortcutFileNames
        {
            get
            {
                BindingList<string> names = new BindingList<string>();
                foreach (string name in Get("DeleteDesktopShortcutFileNames", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    names.Add(name.Trim());
                }
                return names;
            }
        }
    }
}
