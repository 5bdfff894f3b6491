/*
 * Reports installer outcomes to a stats service and gathers diagnostic files after a failed
 * install. SendInstallEvent builds a form from user data, the user GUID, optional installer
 * properties and a campaign name, then posts it and logs any post failure; the Async overloads run
 * it on a new thread. ReportFailure first calls CollectGuestAndHostInfo, which stages registry
 * exports, directory listings, bstk files, Manager folder copies and logs under the temp folder's
 * InstallFailData directory and can zip them to InstallFailData.zip. Then, unless the client
 * started the install, it uploads a failure form with the zip attached, or with the installer log
 * when no zip file exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.InstallerUtils
{
    public class InstallationalStats
    {
        # region Install statistics
        /// <summary>
        /// Overload without installer properties, so SendInstallEvent takes the campaign name from
        /// the registry and the URL from Utils.GetInstallStatsUrl.
        /// </summary>
        public static void SendInstallEventAsync(string type, string status, string vmName)
        {
            SendInstallEventAsync(type, status, null, vmName);
        }

        /// <summary>
        /// Returns as soon as the thread starts; the caller does not wait for the post and gets no
        /// result from it.
        /// </summary>
        public static void SendInstallEventAsync(string type, string status, InstallerProperties installerProperties, string vmName)
        {
            // IsBackground is not set, so this is a foreground thread and the process stays alive
            // until the event has been sent or has failed.
            System.Threading.Thread installStats = new System.Threading.Thread(() =>
                {
                    Logger.Info("Starting sendInstallEvent async");
                    SendInstallEvent(type, status, installerProperties, vmName);
                }); 
            installStats.Start();
        }

        /// <summary>
        /// Synchronous overload without installer properties; it blocks until the post returns or
        /// fails.
        /// </summary>
        public static void SendInstallEvent(string type, string status, string vmName)
        {
            SendInstallEvent(type, status, null, vmName);
        }

        public static void SendInstallEvent(string type, string status, InstallerProperties installerProperties, string vmName)
        {
            Dictionary<string, string> keyValues = new Dictionary<string, string>();

            // Every later Add goes into the dictionary returned by Utils.GetUserData, and
            // Dictionary.Add throws if a key of the same name is already present.
            keyValues = Utils.GetUserData();
            keyValues.Add("install_status", status);
            keyValues.Add("guid", Utils.GetUserGUID());


            if (installerProperties != null)
            {
                // Booleans are lowercased here, so True is sent as "true"; ReportFailure sends the
                // same fields without lowercasing.
                keyValues.Add("is_new_guid", installerProperties.IsNewGuid.ToString().ToLower());
                // is_new_data is the inverse of IsUpgradeScenario, so an upgrade sends "false".
                keyValues.Add("is_new_data", (!installerProperties.IsUpgradeScenario).ToString().ToLower());
                if(!string.IsNullOrEmpty(installerProperties.UpgradeVer))
                {
                    keyValues.Add("upgrade_ver", installerProperties.UpgradeVer);
                }
                keyValues.Add("timezone", installerProperties.TimeZone);
                keyValues.Add("locale", installerProperties.Locale);
                // app_comm is sent only when status equals the COMPLETED enum name, compared
                // case-sensitively.
                if (status.Equals(InstallStatus.COMPLETED.ToString()))
                {
                    keyValues.Add("app_comm", installerProperties.AppComm.ToString());
                }
                if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
                {
                    keyValues.Add("campaign_name", installerProperties.InstallerExeName);
                }
            }
            // This condition is the exact opposite of the one that added campaign_name from
            // InstallerExeName, so the key is added at most once: from the exe name if set,
            // otherwise from the registry if that is non-empty.
            if (installerProperties == null || string.IsNullOrEmpty(installerProperties.InstallerExeName))
            {
                string campaignName = RegistryManager.Instance.CampaignName;
                if (!string.IsNullOrEmpty(campaignName))
                {
                    keyValues.Add("campaign_name", campaignName);
                }
            }

            // Only the TI_INSTALL enum name is rewritten, to "ti-install"; every other type is
            // sent as passed.
            if (type.Equals(InstallType.TI_INSTALL.ToString()))
                type = "ti-install";
            
            keyValues.Add("install_type", type);

            // The OEM name is compared ignoring case, so "GameManager" also sets is_gamemanager.
            if (Common.Oem.Instance.OEM.Equals("gamemanager", StringComparison.OrdinalIgnoreCase))
                keyValues.Add("is_gamemanager", "true");
            Logger.Info("Sending {0} {1} stats", type, status);
            try
            {
                // Post always receives an empty vmName, whatever the caller passed.
                vmName = "";
                // With installer properties the URL is CloudHost, a slash, then
                // Strings.BsInstallStatsUrl; without them the default stats URL is used.
                string url = installerProperties == null ? Utils.GetInstallStatsUrl() : installerProperties.CloudHost + "/" + Strings.BsInstallStatsUrl;
                Common.HTTP.Client.Post(url, keyValues, null, false, 10000, vmName);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to send install event: " + e.Message);
            }
            // This is logged after a failed post too, because the catch does not return.
            Logger.Info("Sent {0} {1} stats", type, status);

        }

        # endregion

# region Install Failure Reports
        /// <summary>
        /// Collection always runs, but the zip is built and uploaded only when the install was not
        /// started by the client; for client-started installs the files are only staged in the temp
        /// directory.
        /// </summary>
        public static void ReportFailure(int retCode, InstallerProperties installerProperties, string vmName)
        {
            string zipFilePath = CollectGuestAndHostInfo(installerProperties, "after", !installerProperties.IsStartedByClient);
            if (!installerProperties.IsStartedByClient)
            {
                Dictionary<string, string> keyValues = new Dictionary<string, string>();

                keyValues = Utils.GetUserData();
                keyValues.Add("install_status", InstallStatus.FAILED.ToString());
                keyValues.Add("guid", Utils.GetUserGUID());

                if (installerProperties != null)
                {
                    // Unlike SendInstallEvent, these booleans keep .NET casing, "True" or "False".
                    keyValues.Add("is_new_guid", installerProperties.IsNewGuid.ToString());
                    keyValues.Add("is_new_data", (!installerProperties.IsUpgradeScenario).ToString());
                    if (!string.IsNullOrEmpty(installerProperties.UpgradeVer))
                    {
                        keyValues.Add("upgrade_ver", installerProperties.UpgradeVer);
                    }

                    // The type comes from InstallerUtils.GetInstallType, not from a caller
                    // argument, and gets no "ti-install" rewrite.
                    string type = InstallerUtils.GetInstallType(installerProperties);
                    keyValues.Add("install_type", type);
                }

                // Example: retCode 5 with PreInstallCheckResults 3 sends "5 , 3"; when the
                // pre-install check equals SUCCESS only "5" is sent.
                if (installerProperties.PreInstallCheckResults != (int)InstallerCodes.SUCCESS)
                {
                    keyValues.Add("failure_reason", string.Format("{0} , {1}", retCode, installerProperties.PreInstallCheckResults));
                }
                else
                {
                    keyValues.Add("failure_reason", retCode.ToString());
                }

                string retVal;
                try
                {
                    vmName = "";
                    retVal = "";
                    // If staging could not start, the returned path is the InstallFailData
                    // directory, for which File.Exists is false, so the installer log is uploaded
                    // as plain text instead; the same happens when no zip was created.
                    if (File.Exists(zipFilePath))
                    {
                        retVal = BrilaLix.renviNo.Common.HTTP.Client.HTTPGaeFileUploader(Utils.GetInstallStatsUrl(), keyValues, null, zipFilePath, "application/zip", false, vmName);
                    }
                    else
                    {
                        retVal = BrilaLix.renviNo.Common.HTTP.Client.HTTPGaeFileUploader(Utils.GetInstallStatsUrl(), keyValues, null, installerProperties.LogFilePath, "text/plain", false, vmName);
                    }

                    Logger.Info("HTTPGaeFileUploader response: " + retVal);
                }
                catch (Exception e)
                {
                    // Upload failures are logged at Info level and not rethrown, so a failed
                    // report never stops the installer.
                    Logger.Info("Exception when trying to report install failure");
                    Logger.Info(e.ToString());
                }
            }
        }

        /// <summary>
        /// Each collection step has its own try block, so one failing export or copy does not stop
        /// the later ones. The tag suffixes every staged file name, and only the tag "error" (any
        /// case) adds the .old data directory. Returns zipDirectory when staging cannot begin,
        /// otherwise zipPath whether or not a zip was made.
        /// </summary>
        public static string CollectGuestAndHostInfo(InstallerProperties installerProperties, string tag, bool uploadZip)
        {
            Logger.Info("CreateZipFile start for tag : " + tag);
            string tempPath = Path.GetTempPath();
            // The application's base directory is where CreateZip looks for HD-zip.exe.
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string zipDirectory = Path.Combine(tempPath, "InstallFailData");
            string zipPath = Path.Combine(tempPath, "InstallFailData.zip");
            try
            {
                Logger.Info("Creating zip directory");
                if (!Directory.Exists(zipDirectory))
                    Directory.CreateDirectory(zipDirectory);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to create zip directory at : " + zipDirectory + " ... Err : " + e.ToString());
                // Gives up before writing anything; the directory path is returned instead of the
                // zip path.
                return zipDirectory;
            }
            string installFileList = Path.Combine(zipDirectory, "InstallDirList_" + tag + ".txt");
            string dataFileList = Path.Combine(zipDirectory, "DataDirList_" + tag + ".txt");
            string oldDataFileList = Path.Combine(zipDirectory, "OldDataDirList_" + tag + ".txt");
            string hklmBrilaLix = Path.Combine(zipDirectory, "HKLMBrilaLix_" + tag + ".txt");
            string hklmBrilaLixGP = Path.Combine(zipDirectory, "HKLMBrilaLixGP_" + tag + ".txt");
            string bstkCoreLog = Path.Combine(zipDirectory, "BstkCore_" + tag + ".log");
            string managerPath = Path.Combine(zipDirectory, "Manager_" + tag);
            string oldManagerPath = Path.Combine(zipDirectory, "OldManager_" + tag);
            string installerLogDir = Path.Combine(zipDirectory, "Installer Logs");
            string engineInstallerLog = Path.Combine(zipDirectory, "engineinstaller.log");
            try
            {
                // The || chain stops at the first file that cannot be deleted and the method
                // returns, so no run writes over or appends to a stale file it could not clear.
                // The Manager copies are not cleared here.
                if (!DeleteFile(installFileList) ||
                    !DeleteFile(dataFileList) ||
                    !DeleteFile(hklmBrilaLix) ||
                    !DeleteFile(hklmBrilaLixGP) ||
                    !DeleteFile(bstkCoreLog) ||
                    !DeleteFile(engineInstallerLog) ||
                    !DeleteFile(oldDataFileList))
                    return zipDirectory;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete previous file... Err : " + e.ToString());
                return zipDirectory;
            }

            string[] cmdArgs;
            string regEngineKey = "Software\\BrilaLix";
            try
            {
                Logger.Info("Extracting engine registry to : " + hklmBrilaLix);
                // Builds, for example, EXPORT HKLM\Software\BrilaLix
                // "<temp>\InstallFailData\HKLMBrilaLix_after.txt"; the output path is quoted
                // because the temp path can contain spaces.
                cmdArgs = new string[] { "EXPORT", "HKLM\\" + regEngineKey, "\"" + hklmBrilaLix + "\"" };
                Utils.RunCmdNoLog("reg.exe", string.Join(" ", cmdArgs));
            }
            catch (Exception e)
            {
                Logger.Error("Failed to extract engine registry... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Extracting client registry to : " + hklmBrilaLixGP);
                // Same export for the client key from Strings.ClientRegistry32BitPath into the GP
                // file.
                cmdArgs = new string[] { "EXPORT", "HKLM\\" + Strings.ClientRegistry32BitPath, "\"" + hklmBrilaLixGP + "\"" };
                Utils.RunCmdNoLog("reg.exe", string.Join(" ", cmdArgs));
            }
            catch (Exception e)
            {
                Logger.Error("Failed to extract client registry... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Fetching directory listing of installDir");
                string installDir = null;
                // A missing key only logs and skips the listing; InstallDir may also be absent or
                // empty, which skips it as well.
                using (RegistryKey hklmGPRegKey = Registry.LocalMachine.OpenSubKey("Software\\BrilaLix"))
                {
                    if (hklmGPRegKey != null)
                        installDir = (string)hklmGPRegKey.GetValue("InstallDir", null);
                    else
                        Logger.Info("InstallDir registry does not exists...maybe fresh install");
                }
				
                if (!String.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                {
                    // Runs cmd /c dir on the quoted install directory, passing the install list
                    // path and true to RunCmdNoLog.
                    cmdArgs = new string[] { "/c", "dir", "\"" + installDir + "\"" };
                    Utils.RunCmdNoLog("cmd", string.Join(" ", cmdArgs), installFileList, true);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to fetch directory listing of InstallDir... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Fetching directory listing of datadir");
                string dataDir = null;
                string oldDataDir = null;
                using (RegistryKey hklmGPRegKey = Registry.LocalMachine.OpenSubKey("Software\\BrilaLix"))
                {
                    if (hklmGPRegKey != null)
                        dataDir = (string)hklmGPRegKey.GetValue("DataDir", null);
                    else
                        Logger.Info("DataDir registry does not exists...maybe fresh install");
                }
				
                // The .old path is derived only for the "error" tag. Example: DataDir "C:\Data\"
                // loses its trailing backslash to give "C:\Data", then becomes "C:\Data.old", so
                // the suffix joins the folder name rather than following a separator.
                if (!String.IsNullOrEmpty(dataDir) && tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                {
                    string dataDirBiffer = dataDir.TrimEnd('\\');
                    oldDataDir = dataDirBiffer.TrimEnd('/');
                    oldDataDir = String.Format("{0}.old", oldDataDir);
                }
                Logger.Error("Data dir path is : " + dataDir + " and old data dir is : " + oldDataDir);
                if (!String.IsNullOrEmpty(dataDir) && Directory.Exists(dataDir))
                {
                    cmdArgs = new string[] { "/c", "dir", "\"" + dataDir + "\"" };
                    Utils.RunCmdNoLog("cmd", string.Join(" ", cmdArgs), dataFileList, true);
                }
                
                if(!String.IsNullOrEmpty(oldDataDir) && Directory.Exists(oldDataDir) && tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                {
                    cmdArgs = new string[] { "/c", "dir", "\"" + oldDataDir + "\"" };
                    Utils.RunCmdNoLog("cmd", string.Join(" ", cmdArgs), oldDataFileList, true);
                }
                string[] vmList = null;
                // Any failure to read VmList, including a missing Config key or a value that is
                // not a string array, is swallowed and leaves vmList null, which then defaults to
                // the single VM "Android".
                using (RegistryKey config = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\{1}", regEngineKey, "Config")))
                {
                    try
                    {
                        vmList = (string[])config.GetValue("VmList");
                    }
                    catch
                    {
                    }
                    if (vmList == null)
                        vmList = new string[] { "Android" };
                }

                // For each VM: a recursive listing of its data folder is passed with the data list
                // path, its bstk file is copied, and for the "error" tag the same is done for the
                // matching folder under the .old directory with the "Old" prefix.
                foreach (var vmName in vmList)
                {
                    string androidPath = Path.Combine(dataDir, vmName);
                    if (Directory.Exists(androidPath))
                    {
                        cmdArgs = new string[] { "/c", "dir", "\"" + androidPath + "\"", "/s" };
                        Utils.RunCmdNoLog("cmd", string.Join(" ", cmdArgs), dataFileList, true);
                    }
                    CopyBstkFile(tag, zipDirectory, vmName, androidPath);

                    if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(oldDataDir) && Directory.Exists(oldDataDir))
                    {
                        string oldAndroidPath = Path.Combine(oldDataDir, vmName);
                        if (Directory.Exists(oldAndroidPath))
                        {
                            cmdArgs = new string[] { "/c", "dir", "\"" + oldAndroidPath + "\"", "/s" };
                            Utils.RunCmdNoLog("cmd", string.Join(" ", cmdArgs), oldDataFileList, true);
                        }
                        if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                        {
                            CopyBstkFile(tag, zipDirectory, vmName, oldAndroidPath, "Old");
                        }
                        
                        if (vmName.Equals("Android"))
                        {
                            // Only the VM named exactly "Android" has its old Logs\BstkCore.log
                            // copied, overwriting any staged BstkCore file of this tag.
                            string oldbstkCorePath = Path.Combine(oldAndroidPath, "Logs\\BstkCore.log");
                            if (File.Exists(oldbstkCorePath))
                            {
                                try
                                {
                                    File.Copy(oldbstkCorePath, bstkCoreLog, true);
                                }
                                catch (Exception e)
                                {
                                    Logger.Info("Failed to copy bstkcore file for tag : " + tag + "... Err : " + e.ToString());
                                }
                            }
                        }
                    }
                }

                // Manager is listed recursively with the data list path and copied whole into
                // Manager_<tag> inside the staging directory.
                string managerDataPath = Path.Combine(dataDir, "Manager");
                if (Directory.Exists(managerDataPath))
                {
                    cmdArgs = new string[] { "/c", "dir", "\"" + managerDataPath + "\"", "/s" };
                    Utils.RunCmdNoLog("cmd", string.Join(" ", cmdArgs), dataFileList, true);
                    try
                    {
                        Logger.Info("Copying manager directory path");
                        Utils.CopyRecursive(managerDataPath, managerPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Could not copy manager dir... Err : + " + e.ToString());
                    }
                }

                // For the "error" tag the old data directory's Manager folder is handled the same
                // way, into OldManager_<tag>.
                if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(oldDataDir) && Directory.Exists(oldDataDir))
                {
                    string oldManagerDataPath = Path.Combine(oldDataDir, "Manager");
                    if (Directory.Exists(oldManagerDataPath))
                    {
                        cmdArgs = new string[] { "/c", "dir", "\"" + oldManagerDataPath + "\"", "/s" };
                        Utils.RunCmdNoLog("cmd", string.Join(" ", cmdArgs), oldDataFileList, true);
                        try
                        {
                            Logger.Info("Copying manager directory path");
                            Utils.CopyRecursive(oldManagerDataPath, oldManagerPath);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Could not copy manager dir... Err : + " + e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to fetch directory listing of DataDir... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Copying installer log file");
                // File.Copy is called without overwrite; the earlier delete of engineinstaller.log
                // is what lets this copy succeed on a repeat run.
                File.Copy(installerProperties.LogFilePath, engineInstallerLog);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to copy installer log file path... Err : " + e.ToString());
            }

            // With uploadZip false the staged files stay in the temp directory, no zip is built,
            // and the LocalAppData logs are not copied.
            if (uploadZip)
            {
                try
                {
                    Logger.Info("Copying installer logs directory from LocalAppData BrilaLix folder");
                    string localDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string loggerDir = Path.Combine(localDir, "BrilaLix");
                    if (Directory.Exists(loggerDir))
                    {
                        Utils.CopyRecursive(loggerDir, installerLogDir);
                    }
                }
                catch (Exception e)
                {
                    Logger.Info("Failed in copying installer logs directory... Err : " + e.ToString());
                }

                try
                {
                    // CreateZip also deletes the staging directory, so a later run starts from an
                    // empty one.
                    CreateZip(currentDir, zipDirectory, zipPath);
                }
                catch (Exception e)
                {
                    Logger.Error("zip was not successfully created... Err : " + e.ToString());
                }
            }
            Logger.Info("CreateZipFile end for tag : " + tag);
            // Returned whether or not the zip was created; callers must check that the file
            // exists.
            return zipPath;
        }

        /// <summary>
        /// Prefers Android.bstk, then &lt;vmName&gt;.bstk, copied to
        /// &lt;prefix&gt;&lt;vmName&gt;_&lt;tag&gt;.bstk; for example prefix "Old", VM "Android"
        /// and tag "error" give OldAndroid_error.bstk. Nothing is copied if an old copy cannot be
        /// deleted, because File.Copy here does not overwrite.
        /// </summary>
        private static void CopyBstkFile(string tag, string zipDirectory, string vmName, string androidPath, string prefix = null)
        {
            string bstkPath = Path.Combine(androidPath, "Android.bstk");

            string vmBstkPath = Path.Combine(androidPath, vmName + ".bstk");

            string bstkCopyPath = Path.Combine(zipDirectory, vmName + "_" + tag + ".bstk");
            if(!string.IsNullOrEmpty(prefix))
            {
                bstkCopyPath = Path.Combine(zipDirectory, prefix + vmName + "_" + tag + ".bstk");
            }
            
            if (DeleteFile(bstkCopyPath))
            {
                if (File.Exists(bstkPath))
                {
                    try
                    {
                        File.Copy(bstkPath, bstkCopyPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Failed to copy bstk file for tag : " + tag + "... Err : " + e.ToString());
                    }
                }
                else if (File.Exists(vmBstkPath))
                {
                    try
                    {
                        File.Copy(vmBstkPath, bstkCopyPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Failed to copy bstk file for tag : " + tag + "... Err : " + e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// zipFilePath is the staging directory, not a file. The process-wide current directory is
        /// switched to it so that "*" and the relative archive.zip resolve inside it, and is
        /// restored in finally; any other thread using relative paths meanwhile resolves them
        /// against the staging directory.
        /// </summary>
        private static void CreateZip(string currentDir, string zipFilePath, string zipFullName)
        {
            Logger.Info("Creating zip start");
            string oldCurrDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = zipFilePath;
            Logger.Info("current dir : " + Environment.CurrentDirectory);
            Logger.Info("zip file path : " + zipFilePath);
            Logger.Info("zip file name : " + zipFullName);
            try
            {
                string hdzipPath = System.IO.Path.Combine(currentDir, "HD-zip.exe");
                // HD-zip.exe runs from the application base directory with "-r archive.zip *"; the
                // next lines expect archive.zip in the staging directory afterwards.
                Utils.RunCmd(hdzipPath, "-r archive.zip *");
                // File.Move throws when the target exists, so an older InstallFailData.zip is
                // removed first.
                if (File.Exists(zipFullName))
                {
                    File.Delete(zipFullName);
                }
                File.Move("archive.zip", zipFullName);
                // Resets attributes on the moved file to Normal so it carries no read-only or
                // hidden flags into later reads or deletes.
                File.SetAttributes(zipFullName, FileAttributes.Normal);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to create zip... Err : " + e.ToString());
            }
            finally
            {
                Environment.CurrentDirectory = oldCurrDir;
                try
                {
                    // The staging directory is removed on success and on failure; errors are
                    // ignored since the zip, if created, already lives outside it in the temp
                    // root.
                    Directory.Delete(zipFilePath, true);
                }
                catch { }
            }
            Logger.Info("Creating zip end");
        }

        /// <summary>
        /// Returns true when the file is absent or was deleted, and false only when deletion
        /// throws; callers treat false as "leave this target alone".
        /// </summary>
        private static bool DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

# endregion
    }
}
