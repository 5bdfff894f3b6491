using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.VmInstanceCommon;

namespace BrilaLix.renviNo.DataManager
{
    /// <summary>
    /// Backs up and restores the user's data, the same data an uninstall keeps: the VM's Data and
    /// SDCard images and the folders of UserData, between the data folder and a folder the user chooses.
    /// </summary>
    public static class DataManagerUtils
    {
        public static bool sQuittingDone;
        public static bool hideUI;

        private static readonly string[] sUserDataFolders = { "Gadget", "appSync", "Library", "SharedFolder", "InputMapper" };

        public static void BackupData(string dataDir, string dir)
        {
            Logger.Info("Backing up {0} to {1}", dataDir, dir);
            CopyUserData(dataDir, dir, "BackupFailureText");
        }

        public static void RestoreData(string dir, string dataDir)
        {
            Logger.Info("Restoring {0} from {1}", dataDir, dir);
            CopyUserData(dir, dataDir, "RestoreFailureText");
        }

        private static void CopyUserData(string from, string to, string failureTitle)
        {
            string vmDir = MultiInstanceStrings.VmName;
            List<string> disks = new List<string> { Path.Combine(vmDir, "Data.vdi"), Path.Combine(vmDir, "SDCard.vdi") };
            try
            {
                foreach (string disk in disks)
                {
                    if (File.Exists(Path.Combine(from, disk)))
                    {
                        Directory.CreateDirectory(Path.Combine(to, vmDir));
                        File.Copy(Path.Combine(from, disk), Path.Combine(to, disk), true);
                    }
                }
                foreach (string folder in sUserDataFolders)
                {
                    Utils.CopyRecursive(Path.Combine(from, "UserData", folder), Path.Combine(to, "UserData", folder));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Copying the data from {0} to {1} failed: {2}", from, to, e.ToString());
                ShowErrorMsg(e.Message, Locale.Strings.GetLocalizedString(failureTitle));
            }
        }

        /// <summary>
        /// Shows the message in a box over the progress window, unless -s hides the UI; always logs it.
        /// </summary>
        public static void ShowErrorMsg(string msg, string title)
        {
            Logger.Error("{0}: {1}", title, msg);
            if (!hideUI)
            {
                UIHelper.RunOnUIThread(ProgressForm.Instance, delegate
                {
                    MessageBox.Show(ProgressForm.Instance, msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
        }

        /// <summary>
        /// Ends the product's running programs, so that the data is not in use.
        /// </summary>
        public static void QuitBrilaLix()
        {
            InstallerUtils.InstallerUtils.QuitBrilalixHard();
        }
    }
}
