/*
 * Backs up an installed product before an upgrade. The public entry point reports the backup stage
 * through the background worker and stops running processes. It then saves codes and user info
 * through a BSData object, writes a registry backup file, and copies the install and data folders
 * to their backup paths. Each later step can fail and return its own error code, and any failure
 * stops the sequence. So the folders are copied only after the registry backup succeeds, and the
 * data folder only after the install folder.
 */
namespace BrilaLix.renviNo.Installer
{
    using System.ComponentModel;
    using BrilaLix.renviNo.Common;
    using BrilaLix.renviNo.InstallerUtils;

    public class CreateBackup
    {
        BackgroundWorker bwInstallProduct;
        InstallerProperties installerProperties;

        public CreateBackup(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }

        bool CreateRegFileBackup()
        {
            Logger.Info("CreateRegFileBackup start");
            // Backs up the registry from the key path held by the shared RegistryManager instance,
            // passing the previous-install permission flag. A false result makes
            // CreateProductBackUp return its registry error code.
            if (!InstallerUtils.BackUpRegFile(RegistryManager.Instance.BaseKeyPath, installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess))
            {
                Logger.Error("RegistryBackup step failed");
                return false;
            }
            Logger.Info("CreateRegFileBackup end");
            return true;
        }

        /// <summary>
        /// Backup of product during Upgrade.
        /// </summary>
        /// <returns>0 on success, otherwise an error code.</returns>
        public int CreateProductBackUp()
        {
            Logger.Info("CreateProductBackUpAndUninstall start");

            // Make a backup of the installed files and folders.
            bwInstallProduct.ReportProgress((int)InstallerStages.CREATE_BACKUP, InstallerStages.CREATE_BACKUP.ToString());
            InstallerUtils.QuitBrilalixHard();
            BSData bsData = new BSData();
            // Neither of these two backup calls has its result checked here, so they cannot stop
            // the sequence.
            bsData.BackUpCaCodePCodeNCaSelector();
            bsData.BackUpUserInfo();
            if (!CreateRegFileBackup())
                return (int)InstallerCodes.BS_CREATE_REGISTRY_BACKUP_FAILED;
            if (!bsData.BackUpPreviousFoldersDuringUpgrade(installerProperties.InstallDir, installerProperties.BackupInstallDir))
                return (int)InstallerCodes.BS_CREATE_INSTALLDIR_BACKUP_FAILED;
            if (!bsData.BackUpPreviousFoldersDuringUpgrade(installerProperties.DataDir, installerProperties.BackupDataDir))
                return (int)InstallerCodes.BS_CREATE_DATADIR_BACKUP_FAILED;

            Logger.Info("CreateProductBackUpAndUninstall end");
            return (int) InstallerCodes.SUCCESS;
        }
    }
}
