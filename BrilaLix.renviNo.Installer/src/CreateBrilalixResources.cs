/*
 * Removes old desktop and Start Menu shortcuts and creates new ones. CreateResources first deletes
 * each shortcut named in the Oem delete list, plus two fixed Start Menu names. It then creates a
 * desktop shortcut to HD-RunApp.exe in the install folder and, only if that succeeds, a matching
 * Start Menu shortcut. CreateGameManagerShortcutsAndIcons pairs the same two steps for
 * BrilaLix.exe in a given folder. Both methods place the desktop shortcut on the all-users desktop
 * through the CSIDL constant.
 */
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using System;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;

namespace BrilaLix.renviNo.Installer
{
    class CreateBrilalixResources
    {
        /// <summary>
        /// Shell folder identifiers passed to GetFolderPath; the common desktop value selects the
        /// all-users desktop rather than the current user's.
        /// </summary>
        const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019,
                      CSIDL_COMMON_STARTMENU = 0x0016;

        internal void CreateGameManagerShortcutsAndIcons(string gameManagerDir)
        {
            // Any failure in the folder lookup or in creating either shortcut is logged and
            // swallowed, so callers never see an exception from this method.
            try
            {
                var sFinalIconLocation = Strings.ProductIconCompletePath;
                string sTargetFile = Path.Combine(gameManagerDir, "BrilaLix.exe");
                // create desktop shortcut
                var desktopShortcutName = Oem.Instance.DesktopShortcutFileName;
                var desktopPath = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                string desktopSConfigPath = Path.Combine(desktopPath, desktopShortcutName);

                // The Start Menu call receives the full desktop shortcut path here, while
                // CreateResources passes only the shortcut file name.
                if (InstallerUtils.InstallerUtils.CreateShortcut(sTargetFile, desktopSConfigPath, sFinalIconLocation))
                {
                    // create start menu shortcut only if desktop shortcut is created successfully.
                    InstallerUtils.InstallerUtils.CreateStartMenuShortcut(desktopSConfigPath);
                }
            }
            catch (Exception e)
            {
                Logger.Error("got exception in creating gamemanager shortcuts, ignoring the errors err:{0}", e.ToString());
            }
        }

        internal void CreateResources(string installDir, string dataDir)
        {
            Logger.Info("CreateResources start");

            BindingList<string> deleteShortcutFilenameList =
            Oem.Instance.DeleteDesktopShortcutFileNames;
            if (deleteShortcutFilenameList.Count > 0)
            {
                // Each name is removed from both the launcher and Start Menu locations. Exceptions
                // here are not caught, so they reach the caller, unlike the two fixed deletes
                // below.
                foreach (string shortcutName in deleteShortcutFilenameList)
                {
                    Logger.Info("Deleting shortcut: " + shortcutName);
                    InstallerUtils.InstallerUtils.DeleteStartLauncherShortcut(shortcutName);
                    InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(shortcutName);
                }
            }
            //delete the default HD-StartLauncher shortcut from start menu.. if any
            try
            {
                // Both the Start Menu root name and the Programs\BrilaLix relative name are tried.
                // A failure in either is logged, and shortcut creation continues.
                Logger.Info("Deleting HD-StartLauncer shortcut from Start Menu");
                InstallerUtils.InstallerUtils.DeleteStartMenuShortcut("Start BrilaLix.lnk");
                InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(@"Programs\BrilaLix\Start BrilaLix.lnk");
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete hd start launcher shortcut...Err : " + e.ToString());
            }

            Logger.Info("Creating shortcuts for non GM installation");
            string desktopShortcutName = Oem.Instance.DesktopShortcutFileName;
            // A null or empty Oem name skips both the desktop shortcut and the Start Menu
            // shortcut.
            if (!String.IsNullOrEmpty(desktopShortcutName))
            {
                var desktopPath = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                string desktopSConfigPath = Path.Combine(desktopPath, desktopShortcutName);

                string desktopSConfigIconLoc = installDir + "\\ProductLogo.ico";
                string sTargetFile = Path.Combine(installDir, "HD-RunApp.exe");

                if (InstallerUtils.InstallerUtils.CreateShortcut(sTargetFile, desktopSConfigPath, desktopSConfigIconLoc))
                {
                    Logger.Info("the desktop shortcut created successfully, Now trying to create the start menu shortcut");
                    InstallerUtils.InstallerUtils.CreateStartMenuShortcut(desktopShortcutName);
                }
            }

        }
    }

}
