/*
 * Installs and removes the emulator's kernel driver and services, and writes the manager and VM
 * XML files by filling placeholders in templates. InstallServices is the entry point for setup: it
 * calls InstallPlusDriver, which installs the driver, replacing one registered from another
 * folder, and then builds the manager and VM configuration files unless this is an upgrade. After
 * that it removes the per-VM and log-rotator services. UninstallBrilalixServices tears everything
 * down, and CheckForBrilaLixServicesMarkForDeletion reads the registry's DeleteFlag to report a
 * pending reboot. Every method here logs failures and reports them through a return value instead
 * of throwing.
 */
using System;
using System.IO;
using System.Security;
using System.Xml;
using System.ServiceProcess;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.InstallerUtils
{
    public class BrilalixServices
    {
        /// <summary>
        /// Supplies the install and data folders, the VM list and the upgrade flags that decide
        /// which steps run.
        /// </summary>
        InstallerProperties installerProperties;

        public BrilalixServices(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Gets the folder of a service binary from its registry ImagePath, or returns null when
        /// neither ".sys" nor ".exe" appears. For a driver, Substring(4, idx) skips a
        /// four-character prefix such as \??\ and ends just after ".sys". For example,
        /// "\??\C:\A\BstkDrv.sys" has idx 16, so Substring(4,16) gives "C:\A\BstkDrv.sys" and the
        /// folder "C:\A".
        /// </summary>
        private string GetInstallDirOfService(string servicePath)
        {
            //check if path is driver path
            var idx = servicePath.IndexOf(".sys");
            if (idx != -1)
            {
                var path = servicePath.Substring(4, idx);
                var installDir = Path.GetDirectoryName(path);
                return installDir;
            }

            idx = servicePath.IndexOf(".exe");
            if (idx == -1)
            {
                return null;
            }

            // Keeps everything up to and including ".exe" and drops quotes, so "\"C:\P\svc.exe\"
            // -x" becomes "C:\P\svc.exe" and then "C:\P".
            var newServicePath = servicePath.Substring(0, idx + 4).Replace("\"", "");
            var installDirPath = Path.GetDirectoryName(newServicePath);
            return installDirPath;
        }

        /// <summary>
        /// Reads ImagePath under HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;. A missing key
        /// makes OpenSubKey return null, and the resulting exception is caught, so the method
        /// returns null.
        /// </summary>
        private string GetImagePathOfService(string serviceName)
        {
            try
            {
                Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
                string registryPath = @"system\CurrentControlSet\services";
                string subkeyPath = Path.Combine(registryPath, serviceName);
                using (Microsoft.Win32.RegistryKey regKeyOfService = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkeyPath))
                return (string)regKeyOfService.GetValue("ImagePath");
            }
            catch (Exception ex)
            {
                Logger.Error("Could not get the image path for service {0} : ex:{1}", serviceName, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the registered binary sits in the current install folder. A
        /// missing ImagePath counts as a mismatch, so the caller reinstalls.
        /// </summary>
        private bool CheckIfInstalledServicePathAndInstallDirPathMatch(string serviceName)
        {
            Logger.Info("Checking install dir path for {0}", serviceName);

            var imagePath = GetImagePathOfService(serviceName);
            if (imagePath == null)
            {
                Logger.Error("The code checking image path of service returned null");
                return false;
            }

            var serviceInstallPath = GetInstallDirOfService(imagePath);

            //if existing service path is not same as current , return false
            if (serviceInstallPath != installerProperties.InstallDir)
            {
                Logger.Error("Service {0} is already installed but at incorrect path {1}, required path is {2}",
                    serviceName, serviceInstallPath, installerProperties.InstallDir);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A true result means the service exists and points into the install folder, so
        /// installation can be skipped. A false result covers a service that is absent, one at
        /// another path, or one whose check threw; InstallDriver then stops and uninstalls it
        /// before installing again. Names match without regard to case.
        /// </summary>
        private bool IsServiceAlreadyExists(ServiceController[] services, string serviceName, bool startService)
        {
            Logger.Info("Checking if service with name already exists {0} on user machine", serviceName);
            try
            {
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("service {0} already exists would skip service creation", serviceName);

                        //If service exists and path is incorrect, delete it and reinstall , otherwise nothing to do
                        if (!CheckIfInstalledServicePathAndInstallDirPathMatch(service.ServiceName))
                        {
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("Caught exception in checking if service {0} is installed ex:{1}", serviceName, e.ToString());
                return false;
            }

            return false;
        }
        /// <summary>
        /// Returns 0 or an InstallerCodes value. When the driver file is not in the install folder,
        /// the driver step is skipped and only the old services are removed.
        /// </summary>
        public int InstallServices()
        {
            string installDir = installerProperties.InstallDir;
            string dataDir = installerProperties.DataDir;
            Logger.Info("In InstallServicesAndCreateResources");
            // GetDevices lists driver services only, which is what InstallPlusDriver searches for
            // the driver name.
            ServiceController[] drvServices = ServiceController.GetDevices();
            if (File.Exists(Path.Combine(installDir, "BstkDrv.sys")))
            {
                int legacyReason = 0;

                try
                {
                    legacyReason = InstallPlusDriver(installDir, dataDir, drvServices);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error in plus deployment production... Err : " + ex.Message);
                    legacyReason = (int)InstallerCodes.BS_INSTALL_DRIVER_FAILED;
                }

                Logger.Info("legacy reason : " + legacyReason);

                if (legacyReason != 0)
                {
                    try
                    {
                        // Casting an undefined number to the enum does not throw; ToString then
                        // prints the number itself.
                        InstallerCodes _reason = (InstallerCodes)legacyReason;
                        Logger.Info("Install failed due to : " + _reason.ToString());
                    }
                    catch
                    {
                    }

                    // A failure returns here, before the older services are removed.
                    return legacyReason;
                }
            }

            UninstallingOlderServices();

            return 0;
        }

        /// <summary>
        /// Stops and removes the per-VM services, named by Strings.GetHDPlusAndroidServiceName for
        /// each entry in VmList, and then the log rotator. StopAndUninstallService already swallows
        /// its own errors, so the outer catch only handles failures while building the names or
        /// walking the list.
        /// </summary>
        private void UninstallingOlderServices()
        {
            string serviceName = null;

            //Remove old services
            try
            {
                foreach (var vmName in installerProperties.VmList)
                {
                    serviceName = Strings.GetHDPlusAndroidServiceName(vmName);
                    Logger.Info("Uninstalling {0}", serviceName);
                    StopAndUninstallService(serviceName);
                }

                //UnInstall Log Rotator
                {
                    //Attempt to stop the rotator
                    string logRotatorServiceName = Strings.BstLogRotatorServiceName;
                    StopAndUninstallService(logRotatorServiceName);
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Failed to uninstall Plus Service with err: {0}", ex.ToString());
            }
        }

        public bool InstallVirtualBoxConfig(string dataDir)
        {
            Logger.Info("InstallVirtualBoxConfig()");
            string managerDataDir = Path.Combine(dataDir, "Manager");
            string managerRootDir = Path.Combine(dataDir, "Manager");

            // Path of template BstkGlobal.xml
            string inFileName = Path.Combine(managerRootDir, "BstkGlobal.xml.in");

            // Path of final BstkGlobal.xml
            string outFileName = Path.Combine(managerDataDir, "BstkGlobal.xml");

            // Read xml template
            string xmlText = null;
            try
            {
                using (StreamReader streamReader = new StreamReader(inFileName))
                {
                    xmlText = streamReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot read '" + inFileName + "': " + e);
                return false;
            }

            // Apply various substitutions
            string inFileContent = xmlText;
            inFileContent = inFileContent.Replace("@@USER_DEFINED_DIR@@", SecurityElement.Escape(dataDir + "\\"));
            // Write final xml
            try
            {
                using (StreamWriter writer = new StreamWriter(outFileName))
                {
                    writer.Write(inFileContent);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot write '" + outFileName + "': " + e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds Android\Android.bstk from Android.bstk.in under the data folder. Unlike the
        /// global file, an existing descriptor is kept and the method returns true at once, so VM
        /// settings already on disk are never overwritten.
        /// </summary>
        public bool InstallVmConfig(string installDir, string dataDir)
        {
            Logger.Info("InstallVmConfig()");

            string vmDataDir = Path.Combine(dataDir, "Android");

            // Path of VM descriptor (android.bstk)
            string vmConfigFileName = Path.Combine(vmDataDir, "Android.bstk");

            // Path of VM descriptor template (android.bstk.in)
            string vmConfigInFileName = Path.Combine(vmDataDir, "Android.bstk.in");

            string xmlText = null;

            // Read VM descriptor (android.bstk.in)
            // Skip if it was already created
            if (File.Exists(vmConfigFileName))
            {
                Logger.Info("Android.bstk file already present for default vm...not creating it");
                return true;
            }
            try
            {
                using (StreamReader streamReader = new StreamReader(vmConfigInFileName))
                {
                    xmlText = streamReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Info("Cannot read '" + vmConfigInFileName + "': " + e);
                return false;
            }

            // Apply various substitutions
            string inFileContent = xmlText;
            string devicesDllPath = Path.Combine(installDir, "HD-Plus-Devices.dll");
            // SecurityElement.Escape turns XML special characters such as & and " into entities,
            // so a path containing them stays valid inside an attribute.
            inFileContent = inFileContent.Replace("@@HD_PLUS_DEVICES_DLL_PATH@@", SecurityElement.Escape(devicesDllPath));
            string myDocumentsPath = @Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // When the Documents folder can't be resolved, its placeholder is replaced with
            // nothing and no shared folder is declared. The Pictures block below works the same
            // way.
            if (!string.IsNullOrEmpty(myDocumentsPath))
            {
                string sharedDocFolder = string.Format("<SharedFolder name=\"Documents\" hostPath=\"{0}\" writable=\"true\" autoMount=\"false\"/>",
                        SecurityElement.Escape(myDocumentsPath));
                inFileContent = inFileContent.Replace("@@USER_DOCUMENTS_FOLDER@@", sharedDocFolder);
            }
            else
            {
                inFileContent = inFileContent.Replace("@@USER_DOCUMENTS_FOLDER@@", "");
            }
            string mypicturesPath = @Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (!string.IsNullOrEmpty(mypicturesPath))
            {
                string sharedPicturesFolder = string.Format("<SharedFolder name=\"Pictures\" hostPath=\"{0}\" writable=\"true\" autoMount=\"false\"/>",
                        SecurityElement.Escape(mypicturesPath));
                inFileContent = inFileContent.Replace("@@USER_PICTURES_FOLDER@@", sharedPicturesFolder);
            }
            else
            {
                inFileContent = inFileContent.Replace("@@USER_PICTURES_FOLDER@@", "");
            }
            string inputMapperPath = Path.Combine(dataDir, @"UserData\InputMapper");
            inFileContent = inFileContent.Replace("@@INPUT_MAPPER_FOLDER@@", SecurityElement.Escape(inputMapperPath));
            string bstSharedFolder = Path.Combine(dataDir, @"UserData\SharedFolder");
            inFileContent = inFileContent.Replace("@@BST_SHARED_FOLDER@@", SecurityElement.Escape(bstSharedFolder));
            // The memory size comes from Utils.GetAndroidVMMemory and is written into the template
            // as text.
            inFileContent = inFileContent.Replace("@@BST_VM_MEMORY_SIZE@@", SecurityElement.Escape(Utils.GetAndroidVMMemory(true).ToString()));

            string hddToRemove, deviceToRemove;
            int startIndex, lastIndex;
            string hddToAdd, deviceToAdd;
            try
            {
                // On a partial upgrade, an extra disk entry is added to the disk list and a
                // matching attached device is added after the last existing one. Both use the same
                // uuid.
                if (installerProperties.IsPartialUpgrade)
                {
                    hddToRemove = "<HardDisks>";
                    deviceToRemove = "</AttachedDevice>";
                    // Each offset lands one character past the end of its marker, which skips the
                    // character that follows the marker.
                    startIndex = inFileContent.IndexOf(hddToRemove) + hddToRemove.Length + 1;
                    lastIndex = inFileContent.LastIndexOf(deviceToRemove) + deviceToRemove.Length + 1;
                    hddToAdd = "\n\t\t<HardDisk uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\" location=\"Update.vdi\" format=\"VDI\" type=\"Normal\"/>";
                    deviceToAdd = "\n\t\t<AttachedDevice type=\"HardDisk\" port=\"5\" device=\"0\">\n\t\t  <Image uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\"/>\n\t\t</AttachedDevice>";
                    // The later position is filled first, because inserting text before it would
                    // shift lastIndex. Inserting there leaves startIndex unchanged.
                    inFileContent = inFileContent.Insert(lastIndex, deviceToAdd);
                    inFileContent = inFileContent.Insert(startIndex, hddToAdd);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to insert strings in android.bstk file. Err : " + e.ToString());
                return false;
            }
            // Write final xml
            try
            {
                // Parsing the text before saving means a template that is no longer well-formed
                // after substitution makes LoadXml throw, and no descriptor is written.
                var doc = new XmlDocument();
                doc.LoadXml(inFileContent);
                doc.Save(vmConfigFileName);
            }
            catch (Exception e)
            {
                Logger.Info("Cannot write '" + vmConfigFileName + "': " + e);
                return false;
            }

            return true;
        }

        
        /// <summary>
        /// Returns 0 or the InstallerCodes value for the first step that fails. The driver is
        /// handled first, then the global configuration, then the VM descriptor, and the two
        /// configuration steps are skipped on an upgrade.
        /// </summary>
        private int InstallPlusDriver(string installDir, string dataDir, ServiceController [] drvServices)
        {
            Logger.Info("In InstallPlusServices");

            string driverName = Strings.BstHDPlusDrvName;
            string driverDisplayName = Strings.BstHDPlusDrvDisplayName;
            string driverPath = Path.Combine(installDir, "BstkDrv.sys");
            if (!File.Exists(driverPath))
            {
                Logger.Error(String.Format("No File : {0}", driverPath));
                Logger.Info("Ignoring this case as will switch to hd build");
                return (int)InstallerCodes.BS_PLUS_DRIVER_DOESNT_EXIST;
            }
            Logger.Info("the driver name is {0} and driverDisplayName is {1}", driverPath, driverDisplayName);

            // An existing driver in the right folder is left untouched, and success is logged
            // either way.
            if (!IsServiceAlreadyExists(drvServices, driverName, false))
            {
                Logger.Info("Installing Driver (HD Plus)");
                if (!InstallDriver(driverName, driverPath, driverDisplayName))
                {
                    Logger.Info("Failed to install plus driver");
                    return (int)InstallerCodes.BS_INSTALL_DRIVER_FAILED;
                }
            }

            Logger.Info("Successfully Installed Driver");

            // Do not create new android VM on upgrade
            if (!installerProperties.IsUpgradeScenario)
            {
                Logger.Info("Installing BstkGlobalXmlConfig");
                if (!InstallVirtualBoxConfig(dataDir))
                {
                    Logger.Info("Throwing error cannot create bstkglobal from in file");
                    return (int)InstallerCodes.BS_FAILED_TO_CREATE_BSTKGLOBAL;
                }
            }

            if (!installerProperties.IsUpgradeScenario)
            {
                Logger.Info("Installing VMConfig");
                if (!InstallVmConfig(installDir, dataDir))
                {
                    Logger.Info("Throwing error cannot create android.bstk from in file");
                    return (int)InstallerCodes.BS_FAILED_TO_CREATE_VMCONFIG;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns true only if the kernel driver was registered. Any old registration is stopped
        /// and removed first; failures there are ignored, because a driver that is not installed is
        /// the normal case. If StopService throws, for example because the service is missing, the
        /// uninstall call is skipped and installation goes ahead.
        /// </summary>
        private bool InstallDriver(string driverName, string driverPath, string driverDisplayName)
        {
            Logger.Info("Install Driver start");
            try
            {
                this.StopService(driverName);
                this.UninstallService(driverName, true);
            }
            catch (Exception e)
            {
                Logger.Info("Ignore Error, when stopping and uninstalling driver ex : {0}", e.ToString());
            }
            try
            {
                ServiceManager.InstallKernelDriver(driverName, driverDisplayName, driverPath);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Removes the services and drivers one by one: the log rotator, the old updater, the
        /// hypervisor driver, then the COM server process, and last the HD-Plus driver.
        /// StopAndUninstallService swallows its own errors, so one failure does not stop the later
        /// removals.
        /// </summary>
        public void UninstallBrilalixServices()
        {
            Logger.Info("UninstallBrilalixServices Start");
            string serviceName = null;

            //UnInstall Log Rotator
            {
                //Attempt to stop the rotator
                string logRotatorServiceName = Strings.BstLogRotatorServiceName;
                Logger.Info("Uninstalling {0}", logRotatorServiceName);
                this.StopAndUninstallService(logRotatorServiceName);
            }

            //Remove old updater service if present
            serviceName = Strings.OldBstUpdaterServiceName;
            Logger.Info("Uninstalling {0}", serviceName);
            StopAndUninstallService(serviceName);

            // Remove plain driver
            serviceName = Strings.BstHypervisorDrvName;
            Logger.Info("Uninstalling {0}", serviceName );
            StopAndUninstallService(serviceName);

            //Kill the COM server
            try
            {
                // A failure here is only logged, so removing the HD-Plus driver still runs.
                InstallerUtils.KillComServer();
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception when kill com server , ex: {0}", ex.ToString());
            }
            // Remove HD-Plus virtual driver
            serviceName = Strings.BstHDPlusDrvName;
            Logger.Info("Uninstalling {0}", serviceName);
            StopAndUninstallService(serviceName);
            Logger.Info("UninstallBrilalixServices End");
        }

        /// <summary>
        /// Stops a service and then unregisters it, flagging the two driver names as kernel drivers
        /// for ServiceManager.Uninstall. Every exception is logged and ignored. An exception from
        /// StopService, such as one for a service that does not exist, means UninstallService is
        /// not called.
        /// </summary>
        private void StopAndUninstallService(string serviceName)
        {
            Logger.Info("Uninstalling service {0}", serviceName);
            try
            {
                this.StopService(serviceName);
                //kernel drivers are uninstalled as such
                bool isKernelDriverService = false;
                // Any other name is treated as an ordinary service.
                if (serviceName == Strings.BstHDPlusDrvName || serviceName == Strings.BstHypervisorDrvName)
                {
                    isKernelDriverService = true;
                }
                this.UninstallService(serviceName, isKernelDriverService);
            }
            catch (Exception e)
            {
                Logger.Info("Ignoring exception when uninstalling service {0} ex : {1}", serviceName, e.ToString());
            }
        }

        /// <summary>
        /// Reading Status for a service that does not exist throws. That read is outside the try,
        /// so the exception reaches the caller, which logs it.
        /// </summary>
        private void StopService(string serviceName)
        {
            Logger.Info("StopService start for service {0}", serviceName);
            using (ServiceController sc = new ServiceController(serviceName))
            {
                // A service that is already stopping is waited on instead of being sent another stop.
                // WaitForStatus without a timeout blocks until the service reaches Stopped.
                if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    Logger.Info("Service {0} already stopped", serviceName);
                    Logger.Info("StopService end");
                    return;
                }

                try
                {
                    Logger.Info("Service is running , stoping the service {0} now", serviceName);
                    sc.Stop();
                    // If the service never reaches Stopped, this call waits indefinitely, since no
                    // timeout is given.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    Logger.Info("Service stopped successfully");
                    Logger.Info("StopService end");
                }
                catch(Exception ex)
                {
                    Logger.Error("got exception when stopping service {0} err:{1}", serviceName, ex.ToString());
                    Logger.Info("StopService end");
                }
            }
        }

        private void UninstallService(string name, bool isKernelDriverService = false)
        {
            ServiceManager.Uninstall(name, isKernelDriverService);
        }

        /// <summary>
        /// Returns BS_SERVICE_MARKED_FOR_DELETION if the HD-Plus driver or the log rotator is still
        /// marked for deletion, or 0 otherwise. It stops at the first hit, and both cases return
        /// the same code. The method is static, so it can run without InstallerProperties.
        /// </summary>
        public static int CheckForBrilaLixServicesMarkForDeletion()
        {
            Logger.Info("CheckForBrilaLixServicesMarkForDeletion start");
            
            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstHDPlusDrvName))
            {
                return (int)InstallerCodes.BS_SERVICE_MARKED_FOR_DELETION;
            }
            
            if(CheckIfServiceHasBeenMarkedForDeletion(Strings.BstLogRotatorServiceName))
            {
                return (int)InstallerCodes.BS_SERVICE_MARKED_FOR_DELETION;
            }
            Logger.Info("CheckForBrilaLixServicesMarkForDeletion end");
            return 0;
        }

        /// <summary>
        /// Returns true only if the service key exists and its DeleteFlag value equals 1. A missing
        /// key, a missing value or a value that is not an int raises an exception that is caught,
        /// and the result is false.
        /// </summary>
        private static bool CheckIfServiceHasBeenMarkedForDeletion(string serviceName)
        {
            try
            {
                Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
                
                string registryPath = @"system\CurrentControlSet\services";
                string subkeyPath = Path.Combine(registryPath, serviceName);
                using (Microsoft.Win32.RegistryKey regKeyOfService = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkeyPath))
                {
                    // GetValue returns null when DeleteFlag is absent, and casting that null to int
                    // throws, which lands in the catch.
                    int deleteFlag = (int)regKeyOfService.GetValue("DeleteFlag");
                    if (deleteFlag == 1)
                    {
                        Logger.Info("the  service {0} has been marked for deletion, returning", serviceName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Ignore Exception, trying to check DeleteFlag for service which tells if service is marked for deletion, will get exception if service cleanly deleted , ex:{0}", ex.ToString());
            }

            return false;
        }
    }

}
