/*
 * Runs the product removal on a BackgroundWorker and reports each stage through it.
 * StartUninstallation may first open a feedback page and send a start event. It then reads the
 * install and data directories from the registry, force-quits the product and may back up user
 * data. Next it removes services, COM class keys, shortcuts, registry entries and folders, and
 * finally sends a completion event. installDir and dataDir stay unset until
 * AssignBrilalixEnviroment runs, so the backup and folder deletion have to follow that call.
 * isUninstallDuringUpgrade turns off the stats events and folder deletion, and together with
 * isToKeepAppData it decides whether data preservation runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ComponentModel;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.Interop;
using BrilaLix.renviNo.InstallerUtils;

namespace BrilaLix.renviNo.Uninstaller
{
    class ProductUninstall
    {
        private const int PROC_KILL_TIMEOUT = 10000;
        /// <summary>
        /// Filled from the registry by AssignBrilalixEnviroment; null until then.
        /// </summary>
        string installDir;
        string dataDir;
        bool isUninstallDuringUpgrade;
        bool isToKeepAppData;
        /// <summary>
        /// Supplied by the caller and used for every stage update, so it has to allow progress
        /// reporting or ReportProgress throws.
        /// </summary>
        BackgroundWorker bwUninstallProduct = null;

        public ProductUninstall(
            bool isUninstallDuringUpgrade,
            bool isToKeepAppData,
            BackgroundWorker bwUninstallProduct)
        {
            this.isUninstallDuringUpgrade = isUninstallDuringUpgrade;
            this.isToKeepAppData = isToKeepAppData;
            this.bwUninstallProduct = bwUninstallProduct;
        }

        /// <summary>
        /// Returns true only when the user picks Yes. No, or a disabled OEM UI, gives false. Cancel
        /// ends the whole process with exit code 0 and never returns. The default button is the
        /// second one, No, so pressing Enter discards the data.
        /// </summary>
        bool AskUserForPreservingBSData()
        {
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                // The localized text holds literal backslash-n sequences, which are turned into
                // real line breaks for the dialog.
                DialogResult promptResult = MessageBox.Show(Locale.Strings.PreserveBSDataOnUninstall.Replace("\\n", "\n"),
                    Strings.ProductDisplayName,
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button2);

                if (promptResult == DialogResult.Yes)
                {

                    Logger.Info("User wants to preseve BSData");
                    return true;
                }
                else if (promptResult == DialogResult.Cancel)
                {
                    Logger.Info("the user choose to exit installation, exiting unistallation");
                    // Exits from inside the uninstall run before any service, registry or folder
                    // removal, so nothing is removed.
                    Environment.Exit(0);
                }
                else
                {
                    Logger.Info("continuing uninstallation without preserving bsData");
                }
            }
            return false;
        }

        /// <summary>
        /// Opens a URL of the form {host}/uninstallfeedback?guid={guid}&amp;ver={version} through
        /// the shell. Any failure, such as having no handler for the URL, is logged and swallowed
        /// so the uninstall continues.
        /// </summary>
        void AskForFeedback()
        {
            Logger.Info("Asking for feedback");
            try
            {
                Process.Start(
                    String.Format(
                        "{0}/uninstallfeedback?guid={1}&ver={2}",
                        RegistryManager.Instance.Host,
                        RegistryManager.Instance.UserGuid,
                        ProductDefinition.VERSION));
            }
            catch (Exception ex)
            {
                Logger.Error("Looks like there is no browser available");
                Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Runs only when the OEM allows data restore. The keep flag skips the prompt. Gadger data
        /// is preserved only if preserving the Android data returned true, while user info is
        /// backed up whenever this branch runs. When nothing is kept, only the id file in temp is
        /// deleted.
        /// </summary>
        void BSDataPreserve()
        {
            if (Oem.Instance.IsRestoreAndSaveAndroidData)
            {
                if (isToKeepAppData || AskUserForPreservingBSData())
                {
                    Logger.Info("Preserve Android User Data");
                    InstallerUtils.BSData bsData = new InstallerUtils.BSData();
                    bwUninstallProduct.ReportProgress((int)UninstallationStages.BACKINGUP_BRILALIX_DATA, UninstallationStages.BACKINGUP_BRILALIX_DATA.ToString());
                    // dataDir must already be set by AssignBrilalixEnviroment or this receives
                    // null.
                    if (bsData.PreserveAndroidUserData(dataDir))
                    {
                        bsData.PreserveGadgerUserData(dataDir);
                    }

                    bsData.BackUpUserInfo();
                }
                else
                {
                    InstallerUtils.InstallerUtils.DeleteIdFileFromTemp();
                }
            }
        }
        /// <summary>
        /// Returns true on every path that completes. Failures in the COM key and shortcut steps
        /// are logged and skipped, but exceptions from the other helpers reach the worker.
        /// </summary>
        public Boolean StartUninstallation()
        {
            if (Oem.Instance.IsUninstallationPromptEnabled)
            {
                AskForFeedback();
            }

            InstallerProperties iProperties = new InstallerProperties();
            iProperties.VmList = RegistryManager.Instance.VmList;
            // Stays empty and is sent as the OS type in both the start and the completion event.
            string OSType = "";
            if (Oem.Instance.IsSendInstallationStats == true && !isUninstallDuringUpgrade)
            {
                Dictionary<string, string> customData = new Dictionary<string, string>();
                string timezone = TimeZone.CurrentTimeZone.DaylightName;
                string locale = Thread.CurrentThread.CurrentCulture.Name;
                // The start event uses the async sender, while the completion event further down
                // uses the synchronous one.
                InstallerUtils.InstallationalStats.SendInstallEventAsync(InstallType.UNINSTALL.ToString(), InstallStatus.STARTED.ToString(), OSType);
            }
            bwUninstallProduct.ReportProgress((int)UninstallationStages.STOPPING_BRILALIX, UninstallationStages.STOPPING_BRILALIX.ToString());
            // Must come before BSDataPreserve and DeleteBrilaLixFolders, which read the
            // directories set here.
            AssignBrilalixEnviroment();

            if (Oem.Instance.IsAddMessagingSupport)
            {
                InstallerUtils.InstallerUtils.AddMessagingSupport();
            }
            Logger.Info("Running HD-Quit");
            // Stops the product before its data is backed up and its services and folders are
            // removed.
            InstallerUtils.InstallerUtils.QuitBrilalixHard();
            // A normal uninstall always reaches preservation. During an upgrade it runs only with
            // the keep flag. For example, "/u" alone skips it and "/u Keep_App" runs it without
            // prompting.
            if (!isUninstallDuringUpgrade || isToKeepAppData)
            {
                BSDataPreserve();
            }
            bwUninstallProduct.ReportProgress((int)UninstallationStages.REMOVING_BRILALIX_SERVICES, UninstallationStages.REMOVING_BRILALIX_SERVICES.ToString());
            // Uses the VM list read from the registry before any entries are deleted.
            BrilalixServices bsServices = new BrilalixServices(iProperties);
            bsServices.UninstallBrilalixServices();
            
                try
                {
                    // Opened writable under HKLM. A failure to open it lands in the outer catch,
                    // and each key below has its own try so one failed delete doesn't block the
                    // other.
                    using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey(@"Software\Classes\CLSID", true))
                    {
                        try
                        {
                            Logger.Info("Removing vbox dll registry");
                            // Checked first because DeleteSubKeyTree throws when the subkey is
                            // absent.
                            if (null != localKey.OpenSubKey(Strings.VBoxDLLRegistryKey))
                            {
                                localKey.DeleteSubKeyTree(Strings.VBoxDLLRegistryKey);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Faield to delete registry... Err: " + ex.ToString());
                        }

                        try
                        {
                            Logger.Info("Removing vbox process registry");

                            if (null != localKey.OpenSubKey(Strings.VBoxProcessRegistryKey))
                            {
                                localKey.DeleteSubKeyTree(Strings.VBoxProcessRegistryKey);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Faield to delete registry... Err: " + ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to delete registry... Err : " + ex.ToString());
                }
            bwUninstallProduct.ReportProgress((int)UninstallationStages.REMOVING_BRILALIX_FOLDERS, UninstallationStages.REMOVING_BRILALIX_FOLDERS.ToString());
                    
                    // Each OEM-listed name is removed from both the launcher and the start menu.
                    BindingList<string> desktopShortcutFileNames = Oem.Instance.DeleteDesktopShortcutFileNames;
                    if (desktopShortcutFileNames.Count > 0)
                    {
                        foreach (string fileName in desktopShortcutFileNames)
                        {
                            InstallerUtils.InstallerUtils.DeleteStartLauncherShortcut(fileName);
                            InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(fileName);
                        }
                    }

            string[] lnkFilePathCollection;
            try
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Scans the desktop and all its subfolders. One exception while reading or
                // deleting stops the remaining deletions, and it is only logged as a warning.
                lnkFilePathCollection = Directory.GetFiles(path, "*.lnk", SearchOption.AllDirectories);
                // Shortcuts to HD-RunApp.exe are removed only when the OEM creates app icons.
                // Shortcuts to Brilalix.exe are removed in every case.
                if (Oem.Instance.IsCreateDesktopIconForApp)
                {
                    foreach (string lnkFilePath in lnkFilePathCollection)
                    {
                        if (Common.Utils.IsTargetForShortcut(lnkFilePath, "HD-RunApp.exe"))
                        {
                            File.Delete(lnkFilePath);
                        }
                    }
                }
                foreach (string lnkFilePath in lnkFilePathCollection)
                {
                    if (Common.Utils.IsTargetForShortcut(lnkFilePath, "Brilalix.exe"))
                    {
                        File.Delete(lnkFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Ignoring exception while deleting game shortcuts. " + ex.ToString());
            }

            if (Oem.Instance.IsLocalAppDataToBeCleanedUp)
            {
                InstallerUtils.InstallerUtils.CleanUpLocalAppData();
            }
            // Registry entries are removed even during an upgrade, but folders are deleted only on
            // a full uninstall, so an upgrade keeps the installed files and data.
            InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
            if (!isUninstallDuringUpgrade)
            {
                InstallerUtils.InstallerUtils.DeleteBrilaLixFolders(installDir, dataDir);
            }
            if (Oem.Instance.IsCreateControlPanelUninstallEntry)
            {
                InstallerUtils.InstallerUtils.DeleteControlPanelRegistry();
                InstallerUtils.InstallerUtils.DeleteMSIEntryInRegistryIfExists();
            }
            else
            {
                Logger.Info("Not deleting control panel registry as oem is not gamemanager or brilalix");
            }
            
            if(Oem.Instance.IsSendInstallationStats == true && !isUninstallDuringUpgrade)
            {
                Dictionary<string, string> customData = new Dictionary<string, string>();
                string timezone = TimeZone.CurrentTimeZone.DaylightName;
                string locale = Thread.CurrentThread.CurrentCulture.Name;
                // Sent synchronously, so the run does not return until the completion event
                // finishes.
                InstallerUtils.InstallationalStats.SendInstallEvent(InstallType.UNINSTALL.ToString(), InstallStatus.COMPLETED.ToString(), OSType);
            }

            return true;
        }

        /// <summary>
        /// Finds a top-level window by exact class and title and sends it message 1033 with zero
        /// parameters. SendMessage blocks until that window handles the message. A missing window
        /// is logged and ignored, and errors are logged, not thrown.
        /// </summary>
        static void NotifyUninstallationCompletedToParentWindow(string className, string windowName)
        {
            Logger.Info("Sending UNINSTALL_COMPLETED message to class = {0}, window = {1}", className, windowName);
            try
            {
                IntPtr hwnd = Window.FindWindow(className, windowName);
                if (hwnd == IntPtr.Zero)
                {
                    Logger.Info("Unable to find window : {0}", className);
                    return;
                }

                Window.SendMessage(hwnd, 1033u, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Reads both directories from the registry into the fields used later by data preservation
        /// and folder deletion.
        /// </summary>
        public void AssignBrilalixEnviroment()
        {
            Logger.Info("AssignBrilalixEnvironment start");
            
            installDir = RegistryManager.Instance.InstallDir; 
            dataDir = RegistryManager.Instance.DataDir;

            Logger.Info(string.Format(
                "bluetacksProgramFiles = {0}, brilalixProgramData = {1}",
                installDir,
                dataDir));

            Logger.Info("AssignBrilalixEnvironment end");
        }
    }
}
