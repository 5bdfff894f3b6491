using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.Locale
{
    /// <summary>
    /// The texts the programs show, from the plain locale file i18n.&lt;culture&gt;.txt (one
    /// "Key=Value" a line; en-US when the user's culture has none) in the Locales folder.
    /// A key without a text reads as the key itself.
    /// </summary>
    public static class Strings
    {
        private const string DefaultCulture = "en-US";
        private static Dictionary<string, string> sLocalizedString;

        /// <summary>
        /// Loads the texts from localeDir, or from the Locales folder of the installed data folder
        /// when localeDir is null, and returns them.
        /// </summary>
        public static Dictionary<string, string> InitLocalization(string localeDir)
        {
            if (localeDir == null)
            {
                localeDir = Path.Combine(RegistryManager.Instance.DataDir ?? "", "Locales");
            }
            Dictionary<string, string> texts = new Dictionary<string, string>();
            string path = Path.Combine(localeDir, "i18n." + CultureInfo.CurrentUICulture.Name + ".txt");
            if (!File.Exists(path))
            {
                path = Path.Combine(localeDir, "i18n." + DefaultCulture + ".txt");
            }
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int idx = line.IndexOf('=');
                    if (idx > 0 && !line.StartsWith("#"))
                    {
                        texts[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                    }
                }
            }
            else
            {
                Logger.Error("No locale file in {0}", localeDir);
            }
            sLocalizedString = texts;
            return texts;
        }

        public static string GetLocalizedString(string key)
        {
            if (sLocalizedString == null)
            {
                InitLocalization(null);
            }
            string text;
            return sLocalizedString.TryGetValue(key, out text) ? text : key;
        }

        public static string AndroidDataBackUpFailed { get { return GetLocalizedString("AndroidDataBackUpFailed"); } }
        public static string PreserveBSDataOnUninstall { get { return GetLocalizedString("PreserveBSDataOnUninstall"); } }
        public static string UninstallProductConfirmation { get { return GetLocalizedString("UninstallProductConfirmation"); } }
        public static string UninstallationFormMsg { get { return GetLocalizedString("UninstallationFormMsg"); } }
    }
}
