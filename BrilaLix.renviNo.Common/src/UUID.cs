using System;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The user's id: the one the registry holds, else the one backed up in the temp folder by an
    /// earlier install or upgrade, else a new one.
    /// </summary>
    public static class UUID
    {
        /// <summary>
        /// Gives the id (isNewGuid when it was made now) and backs it up to the temp folder.
        /// </summary>
        public static void GetGuidAndMakeBackup(out string guid, out bool isNewGuid)
        {
            isNewGuid = false;
            guid = RegistryManager.Instance.UserGuid;
            string backup = Path.Combine(Path.GetTempPath(), Strings.UserGuidBackupFileName);
            if (string.IsNullOrEmpty(guid) && File.Exists(backup))
            {
                guid = File.ReadAllText(backup).Trim();
            }
            if (string.IsNullOrEmpty(guid))
            {
                guid = Guid.NewGuid().ToString();
                isNewGuid = true;
            }
            Utils.BackUpToTemp(guid, Strings.UserGuidBackupFileName);
        }
    }
}
