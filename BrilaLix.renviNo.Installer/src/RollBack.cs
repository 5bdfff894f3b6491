/*
 * Undoes a failed installation in one of two ways, chosen by the caller. A fresh-install rollback
 * stops the product, removes its services and COM registration, parks any restored disk images in
 * the temp folder, and then deletes the registry and folders. An upgrade rollback puts the
 * backed-up registry and folders back in place and reinstalls the services and firewall rule that
 * the previous build had. Both methods report progress through the shared worker at the same two
 * stages. Both return false on the failures they check and true otherwise.
 */
using System;
using System.Linq;
using System.ComponentModel;
using BrilaLix.renviNo.InstallerUtils;
using System.IO;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.Installer
{
    class RollBack
    {
        /// <summary>
        /// The worker owned by the caller. Each rollback step reports a stage through it, so it
        /// must allow progress reporting, or ReportProgress throws InvalidOperationException.
        /// </summary>
        private BackgroundWorker bwInstallProduct;
        ///<Summary>
        /// An instance , of the class that encapsulates properties of the 
        /// Installer.
        ///</Summary>
        private InstallerProperties installerProperties;
        /// <summary>
        /// Only stores the two references, with no null checks. A null worker fails at the first
        /// ReportProgress call in either rollback method.
        /// </summary>
        public RollBack(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }
        /// <summary>
        /// Contains all the functions organized
        /// and specifically designed for the rollback on 
        /// fresh installation
        /// </summary>
        internal bool RollBackFreshInstall()
        {
            Logger.Info("Inside RollBackFreshInstall");
            ///<Summary>
            /// bwInstallProduct is the BackGround Worker which 
            /// is used to handle the work of updating the progess bar.
            /// So we are using it here to update the progress bar after 
            /// every step in the rollback.
            ///</Summary>
            bwInstallProduct.ReportProgress((int)InstallerStages.ROLLBACK_DELETE_SERVICE, InstallerStages.ROLLBACK_DELETE_SERVICE.ToString());
            // When the OEM build expects tag.txt beside the running executable and the file is
            // missing, the method returns false before anything is stopped or removed, so the
            // installation is left as it is.
            if (Oem.Instance.IsTagTextFilePresentForOem)
            {
                string currDirectory = AppDomain.CurrentDomain.BaseDirectory;
                Logger.Info("the tag File  directory is " + currDirectory);
                string tagFile = Path.Combine(currDirectory, "tag.txt");
                if (!File.Exists(tagFile))
                {
                    Logger.Info("Unable to find the tag file so RollBack will not work.");
                    return false;
                }
            }

            // Stops the product before its services are uninstalled and its files are deleted
            // further down.
            InstallerUtils.InstallerUtils.QuitBrilalixHard();

            // Brilalix Service Management and Cleanup.
            BrilalixServices bsServices = new BrilalixServices(installerProperties);
            bsServices.UninstallBrilalixServices();

            // A failure to deregister COM components is only logged, and the rollback carries on.
            try
            {
                Utils.DeregisterComComponents(installerProperties.InstallDir);
            }
            catch (Exception)
            {
                Logger.Error("Error in deregisterComComponent");
            }

            // If the data disk image had been restored earlier, it goes back to the temp folder so
            // that it survives the folder deletion below. For example, a DataDir of D:\Data makes
            // the source D:\Data\Android\Data.vdi and the target the temp path joined with
            // Strings.TmpVdiData.
            if (installerProperties.DataFileRestoreSuccess)
            {
                Logger.Info("inside data rollback back to temp");
                string c_dataVdiPath = Path.Combine(installerProperties.DataDir, "Android\\Data.vdi");
                string c_tempDataVdiPath = Path.GetTempPath();
                c_tempDataVdiPath = Path.Combine(c_tempDataVdiPath,Strings.TmpVdiData);
                InstallerUtils.InstallerUtils.FileMoveThenCopy(c_dataVdiPath, c_tempDataVdiPath, installerProperties);
            }
            // Does the same for the SD card image, using Android\SDCard.vdi and
            // Strings.TmpVdiSDCard.
            if (installerProperties.SdCardFileRestoreSuccess)
            {
                Logger.Info("inside sdcard rollback back to temp");
                string c_sdCardVdiPath = Path.Combine(installerProperties.DataDir, "Android\\SDCard.vdi");
                string c_tempsdCardVdiPath = Path.GetTempPath();
                c_tempsdCardVdiPath = Path.Combine(c_tempsdCardVdiPath, Strings.TmpVdiSDCard);
                InstallerUtils.InstallerUtils.FileMoveThenCopy(c_sdCardVdiPath, c_tempsdCardVdiPath, installerProperties);
            }

            bwInstallProduct.ReportProgress((int)InstallerStages.ROLLBACK_DELETE_FILES_FOLDERS, InstallerStages.ROLLBACK_DELETE_FILES_FOLDERS.ToString());

            // The registry is deleted before the folders. An exception from either call is logged
            // and makes the method return false, and a throw in the registry step means the
            // folders are never deleted.
            try
            {
                InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
                InstallerUtils.InstallerUtils.DeleteBrilaLixFolders(installerProperties.InstallDir, installerProperties.DataDir);
                Logger.Info("Done RollBackFreshInstall");
            }
            catch (Exception ex)
            {
                Logger.Info("Ignoring error in deleting registries and brilalix folders ex :{0}", ex.ToString());
                return false;
            }

            return true;
        }
        /// <summary>
        /// Contains all the functions organized
        /// and specifically designed for the rollback on 
        /// upgradeinstallation
        /// </summary>
        internal bool RollBackUpgrade()
        {
            // Every step runs inside one try block. Any exception is logged in the catch and
            // returns false, and the steps already done are not undone.
            try
            {
                Logger.Info("Inside RollBackUpgrade");
                bwInstallProduct.ReportProgress((int)InstallerStages.ROLLBACK_DELETE_SERVICE, InstallerStages.ROLLBACK_DELETE_SERVICE.ToString());
                InstallerUtils.InstallerUtils.QuitBrilalixHard();
                // The current product registry key is deleted only when a backup of it exists. The
                // backup is then restored, honouring whether the previous installation's key had
                // full-access permissions, and a failed restore ends the rollback with false.
                if (InstallerUtils.InstallerUtils.BackUpRegistryExists(RegistryManager.Instance.BaseKeyPath))
                {
                    InstallerUtils.InstallerUtils.DeleteBrilalixRegistry(false, RegistryManager.Instance.BaseKeyPath);
                }
                //If the permissions were not full access on the user's registry key, we will restore it without the given ACL
                if (InstallerUtils.InstallerUtils.RestoreRegistry(RegistryManager.Instance.BaseKeyPath, installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess))
                {
                    Logger.Info("Restore Registry Successful ");
                }
                else
                {
                    Logger.Error("RestoreRegistry failed");
                    return false;
                }

                bwInstallProduct.ReportProgress((int)InstallerStages.ROLLBACK_DELETE_FILES_FOLDERS, InstallerStages.ROLLBACK_DELETE_FILES_FOLDERS.ToString());

                // The data folder is moved back from its backup before the install folder. A
                // failed move returns false, and every later step is skipped. The result of
                // setting the folder permissions is only logged.
                if (Directory.Exists(installerProperties.BackupDataDir))
                {
                    if (!InstallerUtils.InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupDataDir, installerProperties.DataDir))
                    {
                        Logger.Error("move operation failed");
                        return false;
                    }
                    if (InstallerUtils.InstallerUtils.SetFolderPermissions(installerProperties.DataDir))
                    {
                        Logger.Info("Operation Successful");
                    }
                }

                if (Directory.Exists(installerProperties.BackupInstallDir))
                {
                    if (!InstallerUtils.InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupInstallDir, installerProperties.InstallDir))
                    {
                        Logger.Error("move operation failed");
                        return false;
                    }
                }

                // Rolling back to a non-unified build reinstalls the LogRotator service, and
                // failing to do so returns false. It then swaps the firewall rule, removing the
                // old one named by the service string and adding one for HD-Plus-Service.exe. The
                // results of the firewall calls are not checked.
                if (installerProperties.IsUpgradeFromNonUnifiedBuild)
                {
                    Logger.Info("Upgrade is from a non-unified build, attempting to install LogRotator service");
                    if (!InstallerUtils.InstallerUtils.InstallLogRotatorService(installerProperties.InstallDir))
                    {
                        Logger.Error("Couldn't install LogRotator service, failing");
                        return false;
                    }

                    Logger.Info("Removing old {0} firewall rule and adding for Plus-Service", Strings.BrilalixServiceString);
                    InstallerUtils.InstallerUtils.RemoveFirewallRule(Strings.BrilalixServiceString);
                    InstallerUtils.InstallerUtils.AddFirewallRuleForPlusService(Strings.BrilalixServiceString, Path.Combine(installerProperties.InstallDir, "HD-Plus-Service.exe"));
                }

                // This runs after the install folder has been moved back, because the executable
                // is expected there. It applies only when the previous build had the Plus-Service,
                // and a missing executable returns false.
                if (installerProperties.DoesHDPlusSvcExist)
                {
                    Logger.Info("Plus-Service existed in the previous build, attempting to install");
                    string sourceHDPlusSvcExe = Path.Combine(installerProperties.InstallDir, "HD-Plus-Service.exe");

                    if (File.Exists(sourceHDPlusSvcExe))
                    {
                        Logger.Info("File found at source, installing service");
                        ServiceManager.Install(Strings.GetHDPlusAndroidServiceName("Android"), Strings.GetAndroidPlusServiceDisplayName("Android"), sourceHDPlusSvcExe);
                    }
                    else
                    {
                        Logger.Error("Couldn't install Plus-Service, failing");
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err : {0} ", ex.ToString()));
                return false;
            }


            // Reached only when every checked step has succeeded.
            return true;
        }


    }
}
