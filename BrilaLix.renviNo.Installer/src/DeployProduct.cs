/*
 * Runs the installer's deployment steps in a fixed order on a BackgroundWorker and reports each
 * stage as progress. The steps are: stop the product, copy the bundled ProgramFiles and
 * ProgramData folders, rebuild the registry and symlinks, add firewall rules, place the
 * architecture-specific driver files, install services, and re-register COM. After that come data
 * restore, shortcuts, HTTP port reservation, permissions, the uninstall entry and autorun.
 * StartDeployment returns 0 on success, or the code of the first step it treats as fatal; other
 * steps log their errors and continue. createBrilalixRegistry is built during the registry stage
 * and reused later, so the apk handler and autorun calls must stay after it.
 */
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;

namespace BrilaLix.renviNo.Installer
{
    class DeployProduct
    {
        /// <summary>
        /// Supplies the settings shared by every step: install and data folders, the upgrade flag,
        /// the VM list and the backup folder.
        /// </summary>
        InstallerProperties installerProperties;
        BackgroundWorker bwInstallProduct;
        /// <summary>
        /// Stays null until StartDeployment reaches the registry stage.
        /// </summary>
        CreateBrilalixRegistry createBrilalixRegistry;

        public DeployProduct(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }

        public int StartDeployment()
        {
            // Only a fresh install forces running product processes to quit here; an upgrade skips
            // this call.
            if (!installerProperties.IsUpgradeScenario)
            {
                InstallerUtils.InstallerUtils.QuitBrilalixHard();
            }

            if (Oem.Instance.IsAddMessagingSupport)
            {
                InstallerUtils.InstallerUtils.AddMessagingSupport();
            }

            // The stage enum's number goes in as the percent argument and its name as the user
            // state, so the progress handler receives a stage, not a real percentage.
            bwInstallProduct.ReportProgress((int)InstallerStages.COPY_BRILALIX_FILES_FOLDERS, InstallerStages.COPY_BRILALIX_FILES_FOLDERS.ToString());
            if (!CopyBrilalixFilesAndData())
            {
                return (int)InstallerCodes.BS_COPYBRILALIXFOLDERS_FAILED;
            }

            bwInstallProduct.ReportProgress((int)InstallerStages.CREATE_BRILALIX_REGISTRY, InstallerStages.CREATE_BRILALIX_REGISTRY.ToString());

            // The existing registry is deleted before ReInit and CreateRegistry, so keys are
            // rebuilt rather than merged. The upgrade branch's BackUpRegistryValue call later runs
            // against this rebuilt key.
            InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
            RegistryManager.Instance.ReInit(installerProperties.VmList);
            createBrilalixRegistry = new CreateBrilalixRegistry(installerProperties);
            if (!createBrilalixRegistry.CreateRegistry(installerProperties))
            {
                return (int)InstallerCodes.BS_REGISTRY_CREATION_FAILED;
            }

            //Creating Symlinks
            Logger.Info("Creating Symlink for registries");
            // A symlink failure aborts deployment, whereas a failure in the apk handler step below
            // is only logged.
            try
            {
                Logger.Info("Calling method SymlinkCreator");
                RegistrySymlinkUtils.SymlinkCreator();
            }
            catch (Exception ex)
            {
                Logger.Error("Caught exception when creating symlink abort installation, err:{0}", ex.ToString());
                return (int)InstallerCodes.BS_REGISTRY_SYMLINK_FAILED;
            }
            Logger.Info("Successfully Created Symlink");

            try
            {
                createBrilalixRegistry.SetApkHandlerOpenWithRegistry();
            }
            catch (Exception e)
            {
                Logger.Info("Caught exception when setting apkhandler registry {0}", e.ToString());
                // Ignoring this and proceeding with installation.
            }

            bwInstallProduct.ReportProgress((int)InstallerStages.CREATE_BRILALIX_SERVICES, InstallerStages.CREATE_BRILALIX_SERVICES.ToString());
            // Removing the rule first leaves a single rule under the service name when the product
            // is reinstalled over itself.
            InstallerUtils.InstallerUtils.RemoveFirewallRule(Common.Strings.BrilalixServiceString);
            InstallerUtils.InstallerUtils.AddFirewallRuleForPlusService(Common.Strings.BrilalixServiceString,
                Path.Combine(installerProperties.InstallDir, "HD-Player.exe"));

            // Runs before InstallServices. Any nonzero code is returned unchanged as the
            // deployment result.
            int hdPlusRetVal = SetupHDPlusDriverFiles();
            if(hdPlusRetVal != 0)
            {
                Logger.Info("SetupHDPlusDriverFiles failed, returning with error code {0}", hdPlusRetVal);
                return hdPlusRetVal;
            }
		
            int serviceFailedToStart;
            InstallerUtils.BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
            // Any nonzero value from InstallServices is passed up directly as the deployment
            // result.
            serviceFailedToStart = brilalixServices.InstallServices();
            if (serviceFailedToStart != 0)
            {
                Logger.Info("Install Service method failed, returning with error code {0}", serviceFailedToStart);
                return serviceFailedToStart;
            }

            try
            {
                // The FixOle result is only logged; false or an exception does not stop
                // installation.
                if (InstallerUtils.FixUpOle.FixOle(null))
                {
                    Logger.Info("Oleaut Validation successful");
                }
                else
                {
                    Logger.Info("Oleaut Validation failed.. continuing anyway");
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed in fixup ole... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("starting process unregregcom");
                // Runs HD-UnRegRegCom.exe without a window and blocks until it exits. Its exit
                // code is only logged, and a launch failure is logged and ignored.
                Process process = new Process();
                process.StartInfo.FileName = Path.Combine(installerProperties.InstallDir, "HD-UnRegRegCom.exe");
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.WaitForExit();
                int exitCode = process.ExitCode;
                process.Close();
                Logger.Info("exit code : " + exitCode);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to execute process unregregcom... Err : " + e.ToString());
            }
	
            bwInstallProduct.ReportProgress((int)InstallerStages.RESTORE_BRILALIX_BACKUP, InstallerStages.RESTORE_BRILALIX_BACKUP.ToString());

            BSData bsData = new BSData();

            // Three paths follow. An upgrade restores from BackupDataDir. A non-upgrade with the
            // Oem restore setting restores from a temporary backup. Otherwise, as on a fresh
            // install, nothing is restored.
            if (installerProperties.IsUpgradeScenario)
            {
                InstallerUtils.InstallerUtils.BackUpRegistryValue(RegistryManager.Instance.BaseKeyPath, installerProperties.BackupDataDir);
                Logger.Info("Restoring data in upgrade process");
                // doing UpgradeToLatestBootHDAndUserDataStructure here
                UpgradeWithLatestBstkFileStructure upgradeObj = new UpgradeWithLatestBstkFileStructure();
                // Gadget data and old logs are restored only when the Android data restore
                // succeeds.
                if (upgradeObj.HandleUpgrade(installerProperties))
                {
                    Logger.Info("restore of android user data is successful, now start restoring gadget user data");
                    bsData.RestoreGadgetUserDataDuringUpgrade(installerProperties.BackupDataDir, installerProperties.DataDir);
                    bsData.RestoreOldLogsDuringUpgrade(installerProperties.BackupDataDir, installerProperties.DataDir, installerProperties);
                }
                else
                {
                    // The disk-full flag is checked before the Oem rollback setting, so a full
                    // disk returns BS_DISK_SPACE_FULL even when rollback is also enabled. If
                    // neither applies, the failure is ignored.
                    if (InstallerUtils.InstallerUtils.sDiskFullFlag)
                    {
                        Logger.Info("Throwing error for disk space is full");
                        return (int)InstallerCodes.BS_DISK_SPACE_FULL;
                    }
                    else if (Common.Oem.Instance.IsRestoreDataFailureUpgradeFailure)
                    {
                        Logger.Error("Restoring android data failed, rolling back");
                        return (int)InstallerCodes.BS_RESTORE_DATA_FAILED;
                    }
                    else
                    {
                        Logger.Info("Igoring restorebackup data error");
                    }
                }

            }
            else if (Common.Oem.Instance.IsRestoreAndSaveAndroidData)
            {
                //Trying to retrieve boot/user data from temp backup
                Logger.Info("Trying to restore BS data from temp backup");
                // Gadget data is restored only after Android user data is restored. A failure
                // without the rollback setting continues silently.
                if (bsData.RestoreAndroidUserData(installerProperties))
                {
                    bsData.RestoreGadgetUserData(installerProperties.DataDir);
                }
                else if (Common.Oem.Instance.IsRestoreDataFailureUpgradeFailure)
                {
                    Logger.Error("Restoring android data failed, rolling back");
                    return (int)InstallerCodes.BS_RESTORE_DATA_FAILED;
                }
            } 
            else
            {
                //Fresh install
                Logger.Info("Not an upgrade and no need to check for back up data in temp");
            }

            bwInstallProduct.ReportProgress((int)InstallerStages.CREATE_SHORTCUTS, InstallerStages.CREATE_SHORTCUTS.ToString());
	        // Exceptions from CreateResources' delete-list loop are not caught here, so they leave
	        // StartDeployment without a return code.
	        CreateBrilalixResources createBrilalixResources = new CreateBrilalixResources();
            createBrilalixResources.CreateResources(installerProperties.InstallDir, installerProperties.DataDir);

            Logger.Info("Registering ports");
            if (!Common.Utils.ReserveHTTPPorts())
            {
                return (int)InstallerCodes.BS_RESERVE_HTTP_PORTS_FAILED;
            }
            Logger.Info("Successfully registered ports");

            //Get the brilalix setup path
            string commonApplicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // CommonApplicationData is the all-users application data folder. BrilaLixSetup is
            // created there whether or not the permission step below runs.
            string setupDir = Path.Combine(commonApplicationDataFolderPath, "BrilaLixSetup");
            Logger.Info("the path of setupDir is {0}", setupDir);
            if (!Directory.Exists(setupDir))
            {
                Logger.Info("Setup directory does not exists creating it");
                Directory.CreateDirectory(setupDir);
            }

            if (Common.Oem.Instance.IsRunDirectoryPermissionOnBrilaLixFolder)
            {
                Logger.Info("Setting directory permission for: {0}", setupDir);
                // The setup and data folders get the Everyone variant, while the install folder
                // gets the AllUsers variant.
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForEveryone(setupDir);

                Logger.Info("Setting directory permission for: {0}", installerProperties.DataDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForEveryone(installerProperties.DataDir);

                Logger.Info("Setting AllUsers directory permission for: {0}", installerProperties.InstallDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForAllUsers(installerProperties.InstallDir);
            }
            else
            {
                Logger.Info("not running Directory permission");
            }

            if (Common.Oem.Instance.IsCreateControlPanelUninstallEntry)
            {
                Logger.Info("Deleting control panel registry just in case it still exists");
                // Existing uninstall and MSI entries are removed first so the new entry starts
                // from none. Only failure to create the new entry is fatal.
                InstallerUtils.InstallerUtils.DeleteControlPanelRegistry();

                InstallerUtils.InstallerUtils.DeleteMSIEntryInRegistryIfExists();

                if (!InstallerUtils.InstallerUtils.CreateControlPanelRegistry())
                {
                    return (int)InstallerCodes.BS_CREATE_CONTROL_PANEL_REGISTRY_FAILED;
                }
            }
            else
            {
                Logger.Info("Not creating ControlPanel Registry");
            }

            if (Oem.Instance.IsKeepAgentAlive)
            {
                // Relies on createBrilalixRegistry having been set in the registry stage, which
                // every path reaching this line has passed.
                createBrilalixRegistry.SetAutorunReg();
            }

            Logger.Info("Returning succss exit code");
            return 0;
        }

        /// <summary>
        /// Picks the amd64 or x86 subfolder of the install folder by OS bitness and moves each
        /// top-level file up into the install folder. If a move fails, for example because the
        /// target file exists, it copies with overwrite. A failed copy returns
        /// BS_PLUS_FILE_MOVE_FAILED immediately, leaving files already moved in place. If the
        /// subfolder is missing, GetFiles throws and nothing here catches it.
        /// </summary>
        private int SetupHDPlusDriverFiles()
        {
            string sourceDir = "";
            if (Utils.IsOs64Bit())
            {
                // 64 bit
                Logger.Info("64 bit system");
                sourceDir = Path.Combine(installerProperties.InstallDir, "amd64");
            }
            else
            {
                // 32 bit
                Logger.Info("32 bit system");
                sourceDir = Path.Combine(installerProperties.InstallDir, "x86");
            }

            DirectoryInfo directory = new DirectoryInfo(sourceDir);
            foreach (FileInfo file in directory.GetFiles())
            {
                // Logs the file's full path followed by the current time.
                Logger.Info(file.FullName + "{0}", System.DateTime.Now);
                try
                {
                    // Try moving first.. if move fails, we try copying...
                    file.MoveTo(Path.Combine(installerProperties.InstallDir, file.Name));
                }
                catch (Exception)
                {
                    Logger.Info("Error in move: Copying instead..");
                    try
                    {
                        //Copy instead..
                        file.CopyTo(Path.Combine(installerProperties.InstallDir, file.Name), true);
                    }
                    catch (Exception e2)
                    {
                        Logger.Info("Exception in file copy: {0}", e2.ToString());
                        return (int)InstallerCodes.BS_PLUS_FILE_MOVE_FAILED;
                    }
                }
            }
            // Try deleting useless folders
            try
            {
                // Both deletes share one try, so if deleting x86 throws, amd64 is not deleted
                // either.
                Directory.Delete(Path.Combine(installerProperties.InstallDir, "x86"), true);
                Directory.Delete(Path.Combine(installerProperties.InstallDir, "amd64"), true);
            }
            catch (Exception)
            {
                Logger.Info("Error in delete: Ignoring");
            }
            return 0;
        }

        /// <summary>
        /// BaseDirectory ends with a separator, and GetDirectoryName strips it: "C:\Setup\" becomes
        /// "C:\Setup". The ProgramFiles and ProgramData folders beside the installer are then
        /// copied to InstallDir and DataDir. Any exception yields false.
        /// </summary>
        private bool CopyBrilalixFilesAndData()
        {
            try
            {
                Logger.Info("Assigning BrilaLix Environment");
                string CurrentPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                string filesPath = Path.Combine(CurrentPath, "ProgramFiles");
                string dataPath = Path.Combine(CurrentPath, "ProgramData");
                Logger.Info("the value of filespath is -->{0} and dataPath is -->{1}", filesPath, dataPath );

                //Reading the TGP.txt file
                if (Common.Oem.Instance.IsLookForPartnerFile)
                {
                    // The relative name resolves against the process's current directory, not the
                    // installer folder, and the file's content is only logged.
                    string filename = "TGP.txt";
                    if (File.Exists(filename))
                    {
                        Logger.Info("TGP file Content: {0}", File.ReadAllText(filename));
                    }
                    else
                    {
                        Logger.Info("Could not find the file: {0}\\{1}", System.IO.Directory.GetCurrentDirectory(), filename);
                    }
                }

                // Both source folders must exist before either is copied, so a missing one leaves
                // the destinations untouched.
                if (!Directory.Exists(filesPath) || !Directory.Exists(dataPath))
                {
                    Logger.Error("ProgramFiles or ProgramData folder does not exist in along with installer");
                    return false;
                }

                if (!CopyBrilalixFolder(filesPath, installerProperties.InstallDir))
                {
                    return false;
                }

                if (!CopyBrilalixFolder(dataPath, installerProperties.DataDir))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", e.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Trims trailing backslashes before comparing, so "C:\X\" and "C:\X" count as the same
        /// path and nothing is done. The compare is case-sensitive, but the drive-root compare
        /// below is not. Example: srcDir "D:\Setup\ProgramFiles" and dstDir "C:\Program Files\X"
        /// have roots "D:\" and "C:\", so the folder is copied. Same-root folders are moved, and
        /// that move's result is returned. The copy's outcome is not checked, so it yields true
        /// unless it throws.
        /// </summary>
        public bool CopyBrilalixFolder(string srcDir, string dstDir)
        {
            string trmSrc = srcDir.TrimEnd('\\');
            string trmDst = dstDir.TrimEnd('\\');
            if (String.Compare(trmSrc, trmDst) != 0)
            {
                Logger.Info("the srcDir {0} and dstDir {1} have different path", srcDir, dstDir);
                if (String.Compare(Directory.GetDirectoryRoot(srcDir), Directory.GetDirectoryRoot(dstDir), true) == 0)
                {
                    Logger.Info("Moving srcDir {0} to dstDir {1}", srcDir, dstDir);
                    return InstallerUtils.InstallerUtils.MoveDirectory(srcDir, dstDir);
                }
                else
                {
                    Logger.Info("The srcDir {0} and dstDir {1} have separate root Dirs copying instead of moving", srcDir, dstDir);
                    Utils.CopyRecursive(srcDir, dstDir);
                }
            }
            else
            {
                Logger.Info("the srcDir {0} and dstDir {1} are exactly same path not doing anything", srcDir, dstDir);
            }
            return true;
        }
    }
}
