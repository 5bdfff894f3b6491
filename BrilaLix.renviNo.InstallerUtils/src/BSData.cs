/*
 * Moves, copies and restores an emulator install's user data around an uninstall or an upgrade,
 * using the temp folder or a caller-given backup folder as the holding place. Before uninstall,
 * PreserveAndroidUserData and PreserveGadgerUserData copy disk images and UserData subfolders into
 * the temp folder under fixed backup names, and BackUpUserInfo and BackUpCaCodePCodeNCaSelector
 * write account values there. After reinstall, RestoreAndroidUserData and RestoreGadgetUserData
 * look for those backups by name, so the names used on both sides must match. During upgrade,
 * BackUpPreviousFoldersDuringUpgrade moves the whole data folder aside, and the DuringUpgrade
 * methods copy logs, app lists, user folders and cache back from it.
 */
namespace BrilaLix.renviNo.InstallerUtils
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using CodeTitans.JSon;
    using BrilaLix.renviNo.Common;

    /// <summary>
    /// Class that handles backup and restore of user data.
    /// </summary>
    public class BSData
    {
        /// <summary>
        /// Moves srcFolder to dstFolder after deleting any existing dstFolder, so only the folder
        /// just moved ends up there. Returns false without touching anything when srcFolder is
        /// missing; otherwise the result is whatever InstallerUtils.MoveDirectory reports.
        /// </summary>
        public bool BackUpPreviousFoldersDuringUpgrade(string srcFolder, string dstFolder)
        {
            Logger.Info("BackUpPreviousFoldersDuringUpgrade start for srcFolder {0} and dstFolder {1}", 
                            srcFolder, dstFolder);
            
            if (!Directory.Exists(srcFolder))
            {
                Logger.Info("The source folder {0} does not exists, " +
                            "not backing up data, ignoring", srcFolder);
                return false;
            }

            if (Directory.Exists(dstFolder))
            {
                Logger.Info("The destination directory already exists, deleting it first");
                InstallerUtils.DeleteDirectory(dstFolder);
            }            

            return InstallerUtils.MoveDirectory(srcFolder, dstFolder);
        }

        /// <summary>
        /// Backs up the data and SD card images from dataDir\Android into the temp folder in one
        /// format only. Flat .fs files win over sparse folders, which win over .vdi files. Flat
        /// images are converted and stored under the sparse backup names, so the backup is always
        /// sparse or vdi. Returns true when the backup succeeds or no image exists. When a sparse
        /// or vdi copy fails, the partial backup is deleted and the answer from
        /// PreserveAndroidUserDataFailed is returned, where true means carry on.
        /// </summary>
        public bool PreserveAndroidUserData(string dataDir)
        {
            Logger.Info("PreserveAndroidUserData Start");

            string androidDir = Path.Combine(dataDir, "Android");
            string tempPath = Path.GetTempPath();

            const string strDataFlatName = "Data.fs";
            const string strSDCardFlatName = "SDCard.fs";
            const string strDataSparseName = "Data.sparsefs";
            const string strSDCardSparseName = "SDCard.sparsefs";
            const string strDataVdiName = "Data.vdi";
            const string strSDCardVdiName = "SDCard.vdi";

            string pathToFlatData = Path.Combine(androidDir, strDataFlatName);
            string pathToFlatSDCard = Path.Combine(androidDir, strSDCardFlatName);
            string pathToSparseData = Path.Combine(androidDir, strDataSparseName);
            string pathToSparseSDCard = Path.Combine(androidDir, strSDCardSparseName);
            string pathToVdiData = Path.Combine(androidDir, strDataVdiName);
            string pathToVdiSDCard = Path.Combine(androidDir, strSDCardVdiName);

            // A format counts as present if either of its two images exists. For example, a lone
            // Data.vdi sets vdi to true, so the SDCard.vdi copy below throws and leads to the
            // failure prompt.
            bool flat = File.Exists(pathToFlatData) || File.Exists(pathToFlatSDCard);
            // Sparse images are directories, not files, which is why Directory.Exists is used
            // here.
            bool sparse = Directory.Exists(pathToSparseData) || Directory.Exists(pathToSparseSDCard);
            bool vdi = File.Exists(pathToVdiData) || File.Exists(pathToVdiSDCard);            

            const string strDataSparseBackupName = "BST_Data.sparsefs_backup";
            const string strSDCardSparseBackupName = "BST_SDCard.sparsefs_backup";
            const string strDataVdiBackupName = "Data.vdi_backup";
            const string strSDCardVdiBackupName = "SDCard.vdi_backup";

            string pathToSparseDataBak = Path.Combine(tempPath, strDataSparseBackupName);
            string pathToSparseSDCardBak = Path.Combine(tempPath, strSDCardSparseBackupName);
            string pathToVdiDataBak = Path.Combine(tempPath, strDataVdiBackupName);
            string pathToVdiSDCardBak = Path.Combine(tempPath, strSDCardVdiBackupName);

            InstallerUtils.SetGenerateIdValue(InstallerUtils.GetPreviousGenerateIdValue());
            if (flat)
            {
                // Conversion writes to temp paths that carry the plain sparse names, and the
                // folders are then renamed to the backup names. Any stale backup is deleted first
                // because Directory.Move throws when the target already exists.
                string pathToTmpSparseData = Path.Combine(tempPath, strDataSparseName);
                string pathToTmpSparseSDCard = Path.Combine(tempPath, strSDCardSparseName);

                // ConvertFlatToSparse catches errors from the tool. If no sparse folder was
                // produced, the Directory.Move below throws for the missing source, and that
                // exception leaves this method uncaught.
                ConvertFlatToSparse(pathToFlatData, pathToTmpSparseData);
                ConvertFlatToSparse(pathToFlatSDCard, pathToTmpSparseSDCard);
                if (Directory.Exists(pathToSparseDataBak))
                {
                    Logger.Info("Deleting stale folder: " + pathToSparseDataBak);
                    Directory.Delete(pathToSparseDataBak, true);
                }
                Directory.Move(pathToTmpSparseData, pathToSparseDataBak);
                if (Directory.Exists(pathToSparseSDCardBak))
                {
                    Logger.Info("Deleting stale folder: " + pathToSparseSDCardBak);
                    Directory.Delete(pathToSparseSDCardBak, true);
                }
                Directory.Move(pathToTmpSparseSDCard, pathToSparseSDCardBak);                
            }
            else if (sparse)
            {
                // status carries the first failure forward: the SD card folder is copied only
                // after the data folder copy succeeded, and either failure reaches the prompt.
                bool status = InstallerUtils.CopyDir(pathToSparseData, pathToSparseDataBak, false);
                if (status)
                {
                    status = InstallerUtils.CopyDir(pathToSparseSDCard, pathToSparseSDCardBak, false);
                }
                if (!status)
                {
                    // The user is asked before cleanup, and the answer is kept and returned after
                    // both partial backup folders are removed. Each delete has its own try, so a
                    // missing folder does not keep the other one from being deleted.
                    bool result = PreserveAndroidUserDataFailed();
                    try
                    {
                        Directory.Delete(pathToSparseDataBak, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }
                    try
                    {
                        Directory.Delete(pathToSparseSDCardBak, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }
                    return result;
                }
            }
            else if (vdi)
            {
                try
                {
                    // Both copies overwrite older backups. If either copy throws, both backup
                    // files are deleted; File.Delete does not throw for a missing file, so a
                    // failure on the first copy still cleans up.
                    File.Copy(pathToVdiData, pathToVdiDataBak, true);        
                    File.Copy(pathToVdiSDCard, pathToVdiSDCardBak, true);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                    bool result = PreserveAndroidUserDataFailed();
                    try
                    {
                        File.Delete(pathToVdiDataBak);
                        File.Delete(pathToVdiSDCardBak);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message);
                    }
                    return result;   
                }
            }
            // Reached after a flat conversion, after a successful copy, or when no image format
            // was found at all.
            return true;
        }

        /// <summary>
        /// Gets the three codes from InstallerUtils.GetCaAndPCodesNCaSelector and stores each one
        /// through Utils.BackUpToTemp under its own file name from Strings.
        /// </summary>
        public void BackUpCaCodePCodeNCaSelector()
        {
            Logger.Info("BackUpCaCodePCodeCaSelector Start");
             string caCode, pCode, caSelector;
             InstallerUtils.GetCaAndPCodesNCaSelector(out caCode, out pCode, out caSelector);           
             Utils.BackUpToTemp(caCode, Strings.CaCodeBackUpFileName);
             Utils.BackUpToTemp(pCode, Strings.PCodeBackUpFileName);
             Utils.BackUpToTemp(caSelector, Strings.CaSelectorBackUpFileName);
             Logger.Info("BackUpCaCodePCodeCaSelector End");
        }

        /// <summary>
        /// Writes the registered email, token and premium flag from RegistryManager to a text file
        /// in the temp folder, overwriting any earlier one. Each line is the key, a space, then the
        /// value, and the bool is formatted as True or False, for example "IsPremium True".
        /// </summary>
        public void BackUpUserInfo()
        {
            Logger.Info("BackUpUSerInfo start");
            string userName = RegistryManager.Instance.RegisteredEmail;
            string token = RegistryManager.Instance.Token;
            bool isPremium = RegistryManager.Instance.IsPremium;
            string tempPath = Path.GetTempPath();           
            string tempPathToUserInfoBakFile = Path.Combine(tempPath, Strings.UserInfoBackupFileName);
            TextWriter swTempFile = new StreamWriter(tempPathToUserInfoBakFile);
            swTempFile.Write(string.Format("RegisteredEmail {0}", userName));
            swTempFile.WriteLine();
            swTempFile.Write(string.Format("Token {0}", token));
            swTempFile.WriteLine();
            swTempFile.Write(string.Format("IsPremium {0}", isPremium));
            swTempFile.WriteLine();
            swTempFile.Close();
            Logger.Info("BackUpUSerInfo end");
        }

        /// <summary>
        /// Shows a Yes/No error dialog with No as the default button, so pressing Enter aborts. Yes
        /// returns true, meaning continue without the backup; any other answer returns false.
        /// </summary>
        internal bool PreserveAndroidUserDataFailed()
        {
            Logger.Info("PreserveAndroidUserDataFailed Start");
            DialogResult result = MessageBox.Show(Locale.Strings.AndroidDataBackUpFailed, "Confirmation?",
                                                  MessageBoxButtons.YesNo,
                                                  MessageBoxIcon.Error,
                                                  MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                Logger.Info("User chose to continue uninstall. We will delete incomplete backup");
                Logger.Info("PreserveAndroidUserDataFailed End");
                return true;
            }
            else
            {
                Logger.Info("User chose to abort uninstall");
                Logger.Info("PreserveAndroidUserDataFailed End");
                return false;
            }
        }

        /// <summary>
        /// Copies the Gadget files and the appSync, Library, SharedFolder and InputMapper folders
        /// from dataDir\UserData into the temp folder as BST_&lt;name&gt;_backup, the names
        /// RestoreGadgetUserData looks for. Nothing at all is backed up when the Gadget folder is
        /// missing, even if the other folders exist.
        /// </summary>
        public void PreserveGadgerUserData(string dataDir)
        {
            Logger.Info("PreserveGadgetUserData Start");

            string userDataDir = Path.Combine(dataDir, "UserData");
            string inputMapperDir = Path.Combine(userDataDir, "InputMapper");
            string gadgetDir = Path.Combine(userDataDir, "Gadget");
            string appSyncDir = Path.Combine(userDataDir, "appSync");
            string libraryDir = Path.Combine(userDataDir, "Library");
            string sharedFolder = Path.Combine(userDataDir, "SharedFolder");

            string tempPath = Path.GetTempPath();
            // Each backup path is the temp path joined by string concatenation with the name
            // InstallerUtils.GetDir returns. RestoreGadgetUserData builds the same strings, so
            // both methods must change together.
            string pathToAppSyncBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(appSyncDir) + "_backup";
            string pathToLibraryBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(libraryDir) + "_backup";
            string pathToSharedFolderBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(sharedFolder) + "_backup";
            string pathToInputMapperBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(inputMapperDir) + "_backup";

            if (!Directory.Exists(gadgetDir))
            {
                Logger.Info("Directory does not exist: " + gadgetDir);
                return;
            }

            // Gadget files are copied one by one, flat, into the temp folder; for example,
            // apps.json becomes BST_apps.json_backup. An older copy is deleted first because
            // File.Copy without overwrite throws when the target exists.
            foreach (string file in Directory.GetFiles(gadgetDir))
            {
                string srcFile = file;
                string dstFile = tempPath + "\\BST_" + Path.GetFileName(file) + "_backup";
                if (File.Exists(dstFile))
                {
                    Logger.Info("Deleting stale gadget file " + dstFile);
                    File.Delete(dstFile);
                }
                Logger.Info("Copy: " + srcFile + " -> " + dstFile);
                try
                {
                    // A failed copy is logged and skipped, so the loop goes on and the Gadget
                    // backup can end up partial.
                    File.Copy(srcFile, dstFile);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception when copying. Ignoring.");
                    Logger.Error(e.Message);
                }
            }
            // Folder copy results are ignored, so a missing or failing folder neither stops the
            // other copies nor changes the outcome.
            InstallerUtils.CopyDir(appSyncDir, pathToAppSyncBackup, false);
            InstallerUtils.CopyDir(libraryDir, pathToLibraryBackup, false);
            InstallerUtils.CopyDir(sharedFolder, pathToSharedFolderBackup, false);
            InstallerUtils.CopyDir(inputMapperDir, pathToInputMapperBackup, false);       
        }       
        
        /// <summary>
        /// Runs HD-BlockDeviceTool.exe from the running program's base directory with
        /// flat-to-sparse and the two quoted paths, after removing any stale output folder.
        /// Exceptions from RunCmd are logged and not rethrown, so a caller learns of a failure only
        /// from the output folder being absent.
        /// </summary>
        private void ConvertFlatToSparse(string pathToFlat, string pathToSparse)
        {            
            Logger.Info("ConvertFlatToSparse start");
            Logger.Info("Convert: " + pathToFlat + " -> " + pathToSparse);
            if (Directory.Exists(pathToSparse))
            {
                Logger.Info("Deleting stale folder: " + pathToSparse);
                Directory.Delete(pathToSparse, true);
            }
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string devToPath = Path.Combine(baseDir, "HD-BlockDeviceTool.exe");
            string strArgs = string.Format("flat-to-sparse \"{0}\" \"{1}\"", pathToFlat, pathToSparse);
            try
            {
                InstallerUtils.RunCmd(devToPath, strArgs);
            }
            catch (Exception e)
            {
                Logger.Error("Caught exception in converting flat to sparse err : {0}", e.ToString());
            }
            Logger.Info("ConvertFlatToSparse end");
        }

        /// <summary>
        /// Restores what PreserveGadgerUserData left in the temp folder. The Gadget files go first,
        /// through RestoreAppsJsonFiles in non-upgrade mode, and then the four folders are copied
        /// back. Returns false only if the Gadget step returns false or throws; the folder copy
        /// results are not checked.
        /// </summary>
        public bool RestoreGadgetUserData(string dataDir)
        {
            Logger.Info("RestoreGadgetUserData start.");
            string tempPath = Path.GetTempPath();
            string userDataDir = Path.Combine(dataDir, "UserData");
            try
            {
                string destGadgetDataDir = Path.Combine(userDataDir, "Gadget\\");                
                bool status = RestoreAppsJsonFiles(tempPath, destGadgetDataDir, false);

                if (!status)
                {
                    Logger.Info("RestoreAppsJsonFiles returns false");                
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                return false;
            }

            string appSyncDir = Path.Combine(userDataDir, "appSync");
            string pathToAppSyncBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(appSyncDir) + "_backup";
            InstallerUtils.CopyDir(pathToAppSyncBackup, appSyncDir, true);

            string libraryDir = Path.Combine(userDataDir, "Library");
            string pathToLibraryBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(libraryDir) + "_backup";
            InstallerUtils.CopyDir(pathToLibraryBackup, libraryDir, true);

            string sharedFolder = Path.Combine(userDataDir, "SharedFolder");
            string pathToSharedFolderBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(sharedFolder) + "_backup";
            InstallerUtils.CopyDir(pathToSharedFolderBackup, sharedFolder, true);

            string inputMapperDir = Path.Combine(userDataDir, "InputMapper");
            string pathToInputMapperBackup = tempPath + "\\BST_" + InstallerUtils.GetDir(inputMapperDir) + "_backup";
            InstallerUtils.CopyDir(pathToInputMapperBackup, inputMapperDir, true);

            Logger.Info("RestoreGadgetUserData end.");

            return true;
        }

        /// <summary>
        /// Reads the whole file and parses it with CodeTitans' JSonReader as a JSON object. Any
        /// exception, whether a read or a parse error, counts as invalid, and in that case the file
        /// is deleted before false is returned.
        /// </summary>
        private static bool CheckIfValidJsonFile(string jsonFileName)
        {
            try
            {
                Logger.Info("Checking if {0} is a valid json file", jsonFileName);
                IJSonReader reader = new JSonReader();
                reader.ReadAsJSonObject(File.ReadAllText(jsonFileName));
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                Logger.Error("{0} may be corrupt, deleting", jsonFileName);
                File.Delete(jsonFileName);
                return false;
            }
        }

        /// <summary>
        /// Copies app list files from sourceDir into destGadgetDataDir. Non-upgrade mode takes only
        /// BST_&lt;name&gt;_backup files and strips the prefix and suffix. Upgrade mode keeps names
        /// but deletes and skips apps_android* files that fail to parse. A final name of apps.json
        /// is checked with CheckIfValidJsonFile and saved as apps_Android.json, systemApps.json is
        /// skipped, and other files keep their names. Errors on a single file are logged and
        /// skipped.
        /// </summary>
        private static bool RestoreAppsJsonFiles(string sourceDir, string destGadgetDataDir, bool isUpgrade)
        {
            Logger.Info("In method RestoreAppsJsonFiles");

            string destAppsJsonFile = "apps_Android.json";

            if (File.Exists(Path.Combine(destGadgetDataDir, destAppsJsonFile)))
            {
                FileInfo destFileInfo = new FileInfo(Path.Combine(destGadgetDataDir, destAppsJsonFile));
                // A destination apps_Android.json larger than 20 bytes stops the method before any
                // copy. The dialog's only button is OK, so false is returned.
                if (destFileInfo.Length > 20)
                {
                    DialogResult result = MessageBox.Show("Json file should be empty", "Json file",
                                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (result == DialogResult.OK)
                    {
                        return false;
                    }
                }
            }

            // get folder path
            DirectoryInfo di = new DirectoryInfo(sourceDir);

            foreach (FileInfo fi in di.GetFiles())
            {
                try
                {
                    Logger.Info(fi.FullName + " {0}", DateTime.Now);

                    string fileName = fi.Name;
                    string directoryName = fi.DirectoryName;

                    if (!(isUpgrade))
                    {
                        // file name pattern is BST_xxx_backup
                        if (fileName.StartsWith("BST_") && fileName.EndsWith("_backup"))
                        {
                            // Replace removes every occurrence, not just the prefix and suffix.
                            // For example, BST_apps.json_backup becomes apps.json, which is then
                            // handled by the apps.json branch below.
                            if (fileName.IndexOf("BST_") >= 0)
                            {
                                fileName = fileName.Replace("BST_", string.Empty);
                            }
                            if (fileName.IndexOf("_backup") >= 0)
                            {
                                fileName = fileName.Replace("_backup", string.Empty);
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {                        
                        // In upgrade mode the name is kept as it is. Only files whose names start
                        // with apps_android, in any case, are parsed; a corrupt one is removed
                        // from the backup folder and skipped.
                        if (fileName.ToLower().StartsWith("apps_android"))
                        {
                            string sfileToBeCopied = Path.Combine(directoryName, fileName);
                            Logger.Info("Source apps json file path to be moved/copied : " + sfileToBeCopied);

                            if (!CheckIfValidJsonFile(sfileToBeCopied))
                            {
                                File.Delete(sfileToBeCopied);
                                continue;
                            }
                        }
                    }

                    // Both modes reach this point with the final name. The validity check reads
                    // the source file itself, and the file is copied under the name
                    // apps_Android.json, overwriting any existing file.
                    if (fileName.Equals("apps.json"))
                    {
                        string sfileToBeCopied = fi.FullName;
                        Logger.Info("Source apps json file path to be moved/copied : " + sfileToBeCopied);
                        if (!CheckIfValidJsonFile(sfileToBeCopied))
                        {
                            File.Delete(sfileToBeCopied);
                            continue;                            
                        }
                        fi.CopyTo(Path.Combine(destGadgetDataDir, destAppsJsonFile), true);
                    }
                    // ignore system app json file
                    else if (fileName.Equals("systemApps.json"))
                    {
                        continue;
                    }
                    else
                    {
                        // Every other file, with its name already stripped in non-upgrade mode, is
                        // copied with overwrite.
                        fi.CopyTo(Path.Combine(destGadgetDataDir, fileName), true);
                    }
                }
                catch (Exception e)
                {
                    // A failure on one file does not stop the others and does not change the true
                    // result below.
                    Logger.Error("Error while copying Gadget files :{0} {1}", fi.Name, e.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the Android images in installerProperties.DataDir\Android from the temp
        /// backups. vdi backups win: when both exist, they are placed with FileMoveThenCopy and the
        /// success flags on installerProperties are set one at a time. Otherwise both sparse
        /// folders are converted with the HD-BlockDeviceTool.exe in InstallDir. Returns false on
        /// any failure and deletes the backups only after success.
        /// </summary>
        public bool RestoreAndroidUserData(InstallerProperties installerProperties)
        {
            Logger.Info("RestoreAndroidUserData called.");

            string tempPath = Path.GetTempPath();
            try
            {
                bool copyVdi = false;
                bool status = true;
                string androidDir = Path.Combine(installerProperties.DataDir, "Android");
                string pathToVdiData = Path.Combine(androidDir, "Data.vdi");
                string pathToVdiSDCard = Path.Combine(androidDir, "SDCard.vdi");

                string pathToSparseDataBak = Path.Combine(tempPath, Strings.TmpSparseDataBackUpName);
                string pathToSparseSDCardBak = Path.Combine(tempPath, Strings.TmpSparseSDCardBackUpName);
                string pathToTmpVdiDataBak = Path.Combine(tempPath, Strings.TmpVdiData);
                string pathToTmpVdiSDCardBak = Path.Combine(tempPath, Strings.TmpVdiSDCard);                

                // A restore needs a full pair. For example, a sparse data folder with no SD card
                // folder and no vdi pair returns true and does nothing.
                if (!Directory.Exists(pathToSparseDataBak) ||
                    !Directory.Exists(pathToSparseSDCardBak))
                {
                    if (!File.Exists(pathToTmpVdiDataBak) || !File.Exists(pathToTmpVdiSDCardBak))
                    {
                        Logger.Info("No data backup");
                        return true;
                    }
                }

                if (File.Exists(pathToTmpVdiDataBak) && File.Exists(pathToTmpVdiSDCardBak))
                {
                    copyVdi = true;
                }

                if (!copyVdi)
                {   
                    string devToPath = Path.Combine(installerProperties.InstallDir, "HD-BlockDeviceTool.exe");
                    Logger.Info("block device path is {0}", devToPath);
                
                    // The SD card conversion runs only if the data conversion succeeded, and each
                    // call is passed its own UUID value from Strings.
                    status = Utils.ConvertSparseToVdi(devToPath, pathToSparseDataBak, pathToVdiData, Strings.DataVdiUUID);
                    if (status)
                    {
                        status = Utils.ConvertSparseToVdi(devToPath, pathToSparseSDCardBak, pathToVdiSDCard, Strings.SDCardVdiUUID);
                    }
                }
                else if (InstallerUtils.FileMoveThenCopy(pathToTmpVdiDataBak, pathToVdiData, installerProperties))
                {
                    // DataFileRestoreSuccess is set before the SD card move, so after a false
                    // return a caller can still see that the data file was restored.
                    installerProperties.DataFileRestoreSuccess = true;
                    Logger.Info("Data File moved successfully");
                    if (InstallerUtils.FileMoveThenCopy(pathToTmpVdiSDCardBak, pathToVdiSDCard, installerProperties))
                    {
                        installerProperties.SdCardFileRestoreSuccess = true;
                    }
                    else
                    {
                        Logger.Info("FileMoveThenCopy Failed");
                        return false;
                    }
                }
                else
                {
                    Logger.Info("FileMoveThenCopy failed");
                    return false;
                }

                // status changes only on the sparse path; on the vdi path it stays true.
                if (!status)
                {
                    Logger.Error("Failed to convert sparse files into vdi files");
                    return false;
                }

                try
                {
                    // Each delete is guarded by an existence check, since only one of the two
                    // formats was used. A delete failure is logged, and the method still returns
                    // true.
                    if (File.Exists(pathToTmpVdiDataBak))
                    {
                        File.Delete(pathToTmpVdiDataBak);
                    }
                    if (File.Exists(pathToTmpVdiSDCardBak))
                    {
                        File.Delete(pathToTmpVdiSDCardBak);
                    }
                    if (Directory.Exists(pathToSparseDataBak))
                    {
                        Directory.Delete(pathToSparseDataBak, true);
                    }
                    if (Directory.Exists(pathToSparseSDCardBak))
                    {
                        Directory.Delete(pathToSparseSDCardBak, true);
                    }
                }
                catch (Exception e)
                {
                     Logger.Error("Error while deleting backup....Err : " + e.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                return false;
            }
            Logger.Info("RestoreAndroiUserData end.");
            return true;
        }

        /// <summary>
        /// Moves every file from backUpDataDir\Logs into dataDir\Logs. Names without an underscore
        /// get installerProperties.UpgradeVer added; with UpgradeVer X, Core.log becomes
        /// Core_X.log. Any exception, such as a missing Logs folder or File.Move meeting an
        /// existing target, ends the loop, leaves the later files unmoved and returns false.
        /// </summary>
        public bool RestoreOldLogsDuringUpgrade(string backUpDataDir, string dataDir, InstallerProperties installerProperties)
        {
            Logger.Info("RestoreOldLogsDuringUpgrade start");
            try
            {
                string backuppedLogsDir = Path.Combine(backUpDataDir, "Logs");
                string hostLogsDir = Path.Combine(dataDir, "Logs");

                string[] filePaths = Directory.GetFiles(backuppedLogsDir);
                foreach (string filePath in filePaths)
                {
                    FileInfo fiLogFile = new FileInfo(filePath);
                    string name = fiLogFile.Name;
                    string fileName;

                    if (!name.Contains("_"))
                    {
                        // Requiring an index above 1 means .log at index 0 or 1 takes the else
                        // branch. For example, a.log becomes a.log_X.log, and a name with no .log,
                        // such as Core, becomes Core_X.log.
                        if (name.IndexOf(".log") > 1)
                        {
                            fileName = name.Substring(0, name.IndexOf(".log")) + "_" +
                                       installerProperties.UpgradeVer + ".log";
                        }
                        else
                        {
                            fileName = name + "_" + installerProperties.UpgradeVer + ".log";
                        }
                    }
                    else
                    {
                        fileName = name;
                    }

                    string fileToBeCopied = Path.Combine(hostLogsDir, fileName);

                    Logger.Info("Moving log file from {0} to {1}", filePath, fileToBeCopied);
                    File.Move(filePath, fileToBeCopied);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Got exception when restoring err:{0}", e.ToString());
                return false;
            }
            Logger.Info("RestoreOldLogsDuringUpgrade end");
            return true;
        }

        /// <summary>
        /// Restores the Gadget app lists from the upgrade backup through RestoreAppsJsonFiles in
        /// upgrade mode, then copies AppSync, Library, SharedFolder and InputMapper\UserFiles into
        /// dataDir\UserData. Library goes through Utils.CopyRecursiveEscapeMyApps and the others
        /// through Utils.CopyRecursive. Any exception skips the remaining copies and returns false.
        /// </summary>
        public bool RestoreGadgetUserDataDuringUpgrade(string backUpDataDir, string dataDir)
        {
            Logger.Info("RestoreHostUserData start");
            string backedGadgetUserDataDir = Path.Combine(backUpDataDir, "UserData");
            string srcGadgetUserDataDir = Path.Combine(dataDir, "UserData");

            try
            {
                string srcGadgetDataDir = Path.Combine(backedGadgetUserDataDir, "Gadget");
                string destGadgetDataDir = Path.Combine(srcGadgetUserDataDir, "Gadget");
                bool status = RestoreAppsJsonFiles(srcGadgetDataDir, destGadgetDataDir, true);

                if (!status)
                {
                    Logger.Info("RestoreAppsJsonFiles returns false");                
                    return false;
                }

                string appSyncPath = Path.Combine(backedGadgetUserDataDir, "AppSync");
                string destAppSyncPath = Path.Combine(srcGadgetUserDataDir, "AppSync");
                Utils.CopyRecursive(appSyncPath, destAppSyncPath);

                string libraryPath = Path.Combine(backedGadgetUserDataDir, "Library");
                string destLibraryPath = Path.Combine(srcGadgetUserDataDir, "Library");
                Utils.CopyRecursiveEscapeMyApps(libraryPath, destLibraryPath);

                string sharedFolderPath = Path.Combine(backedGadgetUserDataDir, "SharedFolder");
                string destSharedFolderPath = Path.Combine(srcGadgetUserDataDir, "SharedFolder");
                Utils.CopyRecursive(sharedFolderPath, destSharedFolderPath);

                string inputMapperPath = Path.Combine(backedGadgetUserDataDir, @"InputMapper\UserFiles");
 
                // A Profiles.zip in the backup's InputMapper\UserFiles is deleted before the copy,
                // so it is not carried into the new install.
                string ProfilesZip = Path.Combine(inputMapperPath, "Profiles.zip");
                if(File.Exists(ProfilesZip))
                {
                    Logger.Info ("Profiles Zip Path exists at older location {0}", ProfilesZip);
                    File.Delete(ProfilesZip);
                    Logger.Info ("the older profiles zip path is deleted");
                }

                string destInputMapperPath = Path.Combine(srcGadgetUserDataDir, @"InputMapper\UserFiles");
                Utils.CopyRecursive(inputMapperPath, destInputMapperPath);
            }
            catch (Exception e)
            {
                Logger.Info(e.ToString());
                return false;
            }
            return true;
        }

        //1. Restores cache folder during UPGRADE
        public bool RestoreGameManagerDataDuringUpgrade(string backupDataDir, string dataDir)
        {
            // Copy errors are logged and ignored, so this always returns true and the caller
            // cannot tell whether UserData\Cache was restored.
            Logger.Info("RestoreGameManagerData");

            string backedGadgetUserDataDir = Path.Combine(backupDataDir, "UserData");
            string srcGadgetUserDataDir = Path.Combine(dataDir, "UserData");
            string srcCachePath = Path.Combine(backedGadgetUserDataDir, "Cache");
            string destCachePath = Path.Combine(srcGadgetUserDataDir, "Cache");
            try
            {
                Utils.CopyRecursive(srcCachePath, destCachePath);
            }
            catch (Exception e)
            {
                Logger.Error("Error when copying {0} to {1}", srcCachePath, destCachePath);
                Logger.Error(e.ToString());
            }
            return true;
        }
    }
}
