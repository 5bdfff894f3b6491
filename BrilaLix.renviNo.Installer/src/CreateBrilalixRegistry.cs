/*
 * Writes the installer's configuration into the registry, mostly through the RegistryManager
 * singleton, and registers shell integration. CreateRegistry first sets global values and builds
 * one kernel boot-parameter string. It then walks the VM list and gives each VM disk images,
 * memory, ports, display size and shared folders. Along the way it queries a remote stats endpoint
 * and may restore saved user info from a temp file. Two further public methods write an autorun
 * value and the APK file association, using the install directory from the properties held by the
 * constructor. Order matters where a value is read back: Host must be set before the stats query
 * reads it.
 */
namespace BrilaLix.renviNo.Installer
{
    using System;
    using System.IO;
    using System.Globalization;
    using Microsoft.Win32;
    using CodeTitans.JSon;
    using BrilaLix.renviNo.InstallerUtils;
    using BrilaLix.renviNo.Common;
    using BrilaLix.renviNo.Common.Interop;
    using BrilaLix.renviNo.VmInstanceCommon;
    
    internal class CreateBrilalixRegistry
    {
        /// <summary>
        /// Used by SetAutorunReg and SetApkHandlerOpenWithRegistry. CreateRegistry takes its own
        /// parameter of the same name, which hides this field inside that method.
        /// </summary>
        InstallerProperties installerProperties;
        /// <summary>
        /// Shell folder IDs passed to InstallerUtils.GetFolderPath to find the all-users Documents
        /// and Pictures folders, which become VM shared folders.
        /// </summary>
        const int CSIDL_COMMON_DOCUMENTS = 0x2e;
        const int CSIDL_COMMON_PICTURES = 0x36;

        public CreateBrilalixRegistry(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }
       
        /// <summary>
        /// Returns true once every value is assigned and access permissions are set. Any exception,
        /// including one from parsing the version, the VM name suffix, or reading the user-info
        /// temp file, is logged and turned into false.
        /// </summary>
        public bool CreateRegistry(InstallerProperties installerProperties)
        {
            try
            {
                string guid = string.Empty;
                bool isNewGuid = false;
                // The isNewGuid flag is stored on the properties for later steps. The GUID itself
                // goes both into the registry and onto the boot line as GUID=.
                UUID.GetGuidAndMakeBackup(out guid, out isNewGuid);
                installerProperties.IsNewGuid = isNewGuid;

                string logDir = Path.Combine(installerProperties.DataDir, "Logs\\");
                string dataDir = installerProperties.DataDir;
                string installDir = installerProperties.InstallDir;
                // The user-defined directory is the parent of the data directory. For example,
                // C:\P\Engine gives C:\P, while a data directory ending in a backslash would give
                // the data directory itself.
                string userDefinedDir = Directory.GetParent(dataDir).ToString();
                // VERSION must have at least four dot-separated integer parts, read in order as
                // major, minor, patch and build. Fewer parts or a non-numeric part throw, and the
                // whole method returns false.
                string[] tokens = ProductDefinition.VERSION.Split('.');

                // The install and data directories are stored with an added trailing backslash.
                // The log directory already ends in one from the combined "Logs\" segment.
                RegistryManager.Instance.InstallDir = installDir + "\\";
                RegistryManager.Instance.DataDir = dataDir + "\\";
                RegistryManager.Instance.UserDefinedDir = userDefinedDir;
                RegistryManager.Instance.LogDir = logDir;
                RegistryManager.Instance.InstallPlatform = "Desktop";
                RegistryManager.Instance.Version = ProductDefinition.VERSION;
                RegistryManager.Instance.VersionMajor = int.Parse(tokens[0]);
                RegistryManager.Instance.VersionMinor = int.Parse(tokens[1]);
                RegistryManager.Instance.VersionPatch = int.Parse(tokens[2]);
                RegistryManager.Instance.VersionBuild = int.Parse(tokens[3]);
                RegistryManager.Instance.UserGuid = guid;
                RegistryManager.Instance.IsUpgrade = installerProperties.IsUpgradeScenario;
                RegistryManager.Instance.Host = installerProperties.CloudHost;
                RegistryManager.Instance.Host2 = installerProperties.CloudHost2;
                RegistryManager.Instance.TroubleshooterDuration = 10;
                RegistryManager.Instance.TroubleshooterFrequency = 2;
                // Runs only when the OEM setting requests it. The restored email, premium flag and
                // token then overwrite whatever the registry manager held.
                if (Oem.Instance.IsRestoreUserInfoFromTemp)
                {
                    RestoreUserInfoRegistry();
                }
                RegistryManager.Instance.AgentServerPort = 2861;
                RegistryManager.Instance.SystemInfoStats2 = 1;
                RegistryManager.Instance.SystemStats = installerProperties.IsSystemInfoStatsSent ? 1 : 0;
                RegistryManager.Instance.Oem = Oem.Instance.OEM;
                RegistryManager.Instance.VmList = installerProperties.VmList;
                RegistryManager.Instance.GlLegacyTransportConfig = 0;
                RegistryManager.Instance.GlPlusTransportConfig = (int)GlTransport.NAMED_PIPE;
                // Reads RegistryManager.Instance.Host, so it must stay after Host is assigned
                // above. Any failure in the request or parsing yields the disabled status rather
                // than an exception.
                int sendBotsCheckStats = IsSendBotsCheckStats();
                RegistryManager.Instance.SendBotsCheckStats = sendBotsCheckStats;
                RegistryManager.Instance.CurrentEngine = EngineState.LEGACY.ToString();
                Logger.Info("Setting engine preference to {0}", Oem.Instance.EnginePreference);
                RegistryManager.Instance.EnginePreference = Oem.Instance.EnginePreference;
                RegistryManager.Instance.IsTimelineStatsEnabled = 0; 
                UInt64 featuresInfos = Oem.Instance.WindowsOEMFeatures;
                uint featuresHigh;
                uint features;
                // Splits the 64-bit OEM feature value into two uint parts. The unchecked casts to
                // int keep the bits, so a part above int.MaxValue is stored as a negative number.
                Features.GetHighLowFeatures(featuresInfos, out featuresHigh, out features);
                RegistryManager.Instance.Features = (int)features;
                RegistryManager.Instance.FeaturesHigh = (int)featuresHigh;
                // The device-capabilities JSON is fixed here: legacy engine, an empty legacy
                // reason, CPU virtualization enabled and BIOS virtualization disabled. None of
                // these values is probed from the machine in this method.
                JSonWriter devCaps = new JSonWriter();
                devCaps.WriteObjectBegin();
                devCaps.WriteMember("engine_enabled", EngineState.LEGACY.ToString());
                devCaps.WriteMember("legacy_reason", "");
                devCaps.WriteMember("cpu_hvm", CpuHvmState.ENABLED.ToString());
                devCaps.WriteMember("bios_hvm", BiosHvmState.DISABLED.ToString());
                devCaps.WriteObjectEnd();
                RegistryManager.Instance.DeviceCaps = devCaps.ToString();

                if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
                {
                    RegistryManager.Instance.CampaignName = installerProperties.InstallerExeName;
                }

                // Base kernel command line. The segments below are appended after it in a fixed
                // order, each separated by one space.
                string bootParams = "ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 SDCARD=/dev/sdc1 PREBUNDLEDAPPSFS=/dev/sdd1 armApps=true HOST=WIN bstandroidport=9999 GlMode=1";
                const string armSwitch = "true";
                string version = ProductDefinition.VERSION;
                string guestOem = Oem.Instance.OEM;
                string lang = CultureInfo.CurrentCulture.Name;
                // When this feature flag is set, the language is forced to zh-CN instead of the
                // current culture name. The chosen language goes both to the code lookup and onto
                // the boot line.
                if (Features.IsFeatureEnabled(4194304UL))
                {
                    lang = "zh-CN";
                }

                string caCode;
                string pCode;
                string country;
                string caSelector = "";
                string noDroidG = "";
                string referralString = "";
                string enginePref = "";
                // On an upgrade the lookup receives the referral string "upgrade"; otherwise it
                // receives an empty string. The engine preference passed in is always empty here.
                if (installerProperties.IsUpgradeScenario)
                {
                    referralString = "upgrade";
                }
                Utils.GetCodesAndCountryInfo(out caCode, out pCode, out country, out caSelector, out noDroidG, lang, referralString, enginePref);
                string dns = Oem.Instance.DNSValue;
                string androidOEMFeatures = Oem.Instance.AndroidFeatureBits.ToString();

                bootParams = string.Format("{0} armSwitch={1} VERSION={2} OEM={3} LANG={4} country={5} caCode={6} pcode={7} OEMFEATURES={8} DNS2={9} GUID={10}",
                    bootParams, armSwitch, version, guestOem, lang, country, caCode, pCode, androidOEMFeatures, dns, guid);
                // caSelector and noDroidG are appended only when the lookup returned non-empty
                // strings. noDroidG is written under the key noChangesDroidG.
                if (!caSelector.Equals(""))
                {
                    Logger.Info("caSelector value present, appending in bootparams");
                    bootParams = string.Format("{0} caSelector={1}", bootParams, caSelector);
                }

                if (!noDroidG.Equals(""))
                {
                    Logger.Info("noDroidG value present, appending in bootparams");
                    bootParams = string.Format("{0} noChangesDroidG={1}", bootParams, noDroidG);
                }

                bootParams = string.Format("{0} appsfeatures={1}", bootParams, Oem.Instance.AppsOEMFeaturesBits.ToString());
                bootParams = string.Format("{0} nosmap nosmep", bootParams);
                // A partial upgrade adds an UPGRADE disk as sde1 here and also registers sde1 as
                // block device 4 in each VM key below. The two must stay in step.
                if (installerProperties.IsPartialUpgrade)
                {
                    bootParams = string.Format("{0} UPGRADE=/dev/sde1", bootParams);
                }

                if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
                {
                    bootParams = string.Format("{0} DPI={1}", bootParams, Oem.Instance.CustomDPI);
                }

                bootParams = string.Format("{0} GlTransport=3", bootParams);
                // GLES3 is marked in two places: as a bare flag on the boot line and as a registry
                // value.
                if (installerProperties.GLES3)
                {
                    bootParams = string.Format("{0} GLES3", bootParams);
                    RegistryManager.Instance.GLES3 = true;
                }

                // Only the first VM in the list passes true to GetAndroidVMMemory; every later VM
                // passes false.
                bool first = true;
                // Every VM receives the identical boot string built above. What differs per VM is
                // the disk paths, the memory argument and the ports derived from the name.
                foreach (string vmName in installerProperties.VmList)
                {
                    // A backslash is appended after combining, so the disk images below, which are
                    // added by string concatenation, land inside this VM's folder.
                    string android = Path.Combine(dataDir, vmName);

                    
                    android += "\\";
                    string initrdImage = Path.Combine(android, "initrd.img");
                    string kernelImage = Path.Combine(android, "kernel.elf");

                    RegistryManager.Instance.mVmKeys[vmName].BootParameters = bootParams;
                    RegistryManager.Instance.mVmKeys[vmName].Memory = Utils.GetAndroidVMMemory(first);
                    RegistryManager.Instance.mVmKeys[vmName].Kernel = kernelImage;
                    RegistryManager.Instance.mVmKeys[vmName].Initrd = initrdImage;
                    RegistryManager.Instance.mVmKeys[vmName].DisableRobustness = 1;
                    RegistryManager.Instance.mVmKeys[vmName].VirtType = "legacy";
                    first = false;

                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice0Name = "sda1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice0Path = android + "Root.vdi";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice1Name = "sdb1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice1Path = android + "Data.vdi";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice2Name = "sdc1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice2Path = android + "SDCard.vdi";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice3Name = "sdd1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice3Path = android + "Prebundled.vdi";
                    if (installerProperties.IsPartialUpgrade)
                    {
                        Logger.Info("Making partial upgrade block device 4");
                        // The update image path comes from the per-VM directory given by
                        // Common.Strings, not from the data directory used for the other four
                        // disks.
                        string baseFilePath = Path.Combine(Common.Strings.GetBstAndroidDir(vmName), "Update.vdi");
                        RegistryManager.Instance.mVmKeys[vmName].BlockDevice4Name = "sde1";
                        RegistryManager.Instance.mVmKeys[vmName].BlockDevice4Path = baseFilePath;
                    }

                    // The index is the text after the first underscore. For example, "Name_2"
                    // gives 2, and a name without an underscore gives 0. A non-numeric suffix
                    // throws and makes the whole method return false.
                    int bstIndex = 0;
                    if (vmName.Contains("_"))
                    {
                        bstIndex = Convert.ToInt32(vmName.Split('_')[1]);
                    }

                    // Every port base shifts by 10 per index. For index 2 the results are: android
                    // 10019, adb 5575, 6686, 7797, UDP 12020, sensor 3886 and GL 3921.
                    int androidPort = 9999 + bstIndex * 10;
                    int adbPort = 5555 + bstIndex * 10;
                    int tcp6666bindPort = 6666 + bstIndex * 10;
                    int tcp7777bindPort = 7777 + bstIndex * 10;
                    int udpPort = 12000 + bstIndex * 10;
                    int hostSensorPort = 3866 + bstIndex * 10;
                    int hostGlPort = 3901 + bstIndex * 10;
                    Logger.Info("the android Port is {0} adbPort is {1} tcp6666 port is {2} tcp7777 port is {3} udpPort is {4} hostSensorPort is {5} hostGlPort is {6}",
                        androidPort, adbPort, tcp6666bindPort, tcp7777bindPort, udpPort, hostSensorPort, hostGlPort);
                    RegistryManager.Instance.mVmKeys[vmName].GlRenderMode = installerProperties.GlRenderMode;
                    RegistryManager.Instance.mVmKeys[vmName].GlMode = installerProperties.GlMode;
                    RegistryManager.Instance.mVmKeys[vmName].Camera = 1;
                    RegistryManager.Instance.mVmKeys[vmName].ConfigSynced = 0;
                    RegistryManager.Instance.mVmKeys[vmName].HScroll = 1;
                    RegistryManager.Instance.mVmKeys[vmName].GpsMode = 1;
                    RegistryManager.Instance.mVmKeys[vmName].FileSystem = 1;
                    RegistryManager.Instance.mVmKeys[vmName].StopZygoteOnClose = 0;
                    RegistryManager.Instance.mVmKeys[vmName].FenceSyncType = 1;
                    RegistryManager.Instance.mVmKeys[vmName].FrontendNoClose = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GpsSource = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GpsLatitude = "";
                    RegistryManager.Instance.mVmKeys[vmName].GpsLongitude = "";
                    RegistryManager.Instance.mVmKeys[vmName].GlPort = hostGlPort;
                    RegistryManager.Instance.mVmKeys[vmName].HostSensorPort = hostSensorPort;
                    RegistryManager.Instance.mVmKeys[vmName].SoftControlBarHeightLandscape = 0;
                    RegistryManager.Instance.mVmKeys[vmName].SoftControlBarHeightPortrait = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GrabKeyboard = 0;
                    RegistryManager.Instance.mVmKeys[vmName].DisableDWM = 0;
                    RegistryManager.Instance.mVmKeys[vmName].DisablePcIme = 0;
                    RegistryManager.Instance.mVmKeys[vmName].EnableBSTVC = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GlHotAttach = 0;
                    RegistryManager.Instance.mVmKeys[vmName].ForceVMLegacyMode = 1;
                    RegistryManager.Instance.mVmKeys[vmName].FrontendServerPort = 2871;

                    RegistryManager.Instance.mVmKeys[vmName].BstAndroidPort = androidPort;
                    RegistryManager.Instance.mVmKeys[vmName].TriggerMemoryTrimThreshold = 700;
                    RegistryManager.Instance.mVmKeys[vmName].TriggerMemoryTrimTimerInterval = 60000;
                    int width;
                    int height;
                    int guestWidth;
                    int guestHeight;
                    // The screen resolution is queried on each pass of the loop. The host values
                    // become the window size, and the guest values become the guest size.
                    InstallerUtils.GetScreenResolution(out width, out height, out guestWidth, out guestHeight);
                    RegistryManager.Instance.mVmKeys[vmName].Depth = 16;
                    RegistryManager.Instance.mVmKeys[vmName].HideBootProgress = 1;
                    RegistryManager.Instance.mVmKeys[vmName].WindowWidth = width;
                    RegistryManager.Instance.mVmKeys[vmName].WindowHeight = height;
                    RegistryManager.Instance.mVmKeys[vmName].GuestWidth = guestWidth;
                    RegistryManager.Instance.mVmKeys[vmName].GuestHeight = guestHeight;
                    // Each rule pairs a fixed port with its index-shifted port, such as
                    // tcp:5555:5575 for index 2. The NetworkRedirect values below repeat the same
                    // pairs, so they must be changed together with these rules.
                    RegistryManager.Instance.mVmKeys[vmName].NetworkInboundRules = new string[] {
                        "tcp:5555:" + adbPort.ToString(), 
                        "tcp:6666:" + tcp6666bindPort.ToString(), 
                        "tcp:7777:" + tcp7777bindPort.ToString(), 
                        "tcp:9999:" + androidPort.ToString(), 
                        "udp:12000:" + udpPort.ToString()
                    };
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp5555 = adbPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp6666 = tcp6666bindPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp7777 = tcp7777bindPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp9999 = androidPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectUdp12000 = udpPort;
                    // Six writable shared folders are registered under fixed names. Two sit under
                    // the data directory's UserData folder (SharedFolder and InputMapper); the
                    // other four are the user's and the public Pictures and Documents folders.
                    string sharedFolderPath = Path.Combine(dataDir, "UserData\\SharedFolder\\");

                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Name = "BstSharedFolder";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Path = sharedFolderPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Writable = 1;

                    string picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Name = "Pictures";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Path = picturesPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Writable = 1;

                    string publicPicturesPath = InstallerUtils.GetFolderPath(CSIDL_COMMON_PICTURES);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Name = "PublicPictures";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Path = publicPicturesPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Writable = 1;

                    string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Name = "Documents";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Path = documentsPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Writable = 1;

                    string publicDocumentsPath = InstallerUtils.GetFolderPath(CSIDL_COMMON_DOCUMENTS);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Name = "PublicDocuments";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Path = publicDocumentsPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Writable = 1;

                    string inputMapperPath = Path.Combine(dataDir, "UserData\\InputMapper");
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Name = "InputMapper";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Path = inputMapperPath;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Writable = 1;
                }
                RegistryManager.Instance.LogRotatorBacklogCount = 5;
                RegistryManager.Instance.LogRotatorMaxSize = 8192;
                // Each rule has three pipe-separated fields: the log file name, the rotated-name
                // pattern containing %NUM%, and one or more named events separated by commas.
                RegistryManager.Instance.LogRotatorRules = new string[] {
                    "Core.log|Core-%NUM%.log|EVENT:Global\\BrilaLix_Core_Service_LogRotate_Event"
                    ,"BrilaLixUsers.log|BrilaLixUsers-%NUM%.log|EVENT:Global\\BrilaLix_LogRotate_Frontend,Global\\BrilaLix_LogRotate_Agent"
                    ,"BrilaLixUpdater.log|BrilaLixUpdater-%NUM%.log|EVENT:Global\\BrilaLix_LogRotate_Updater"
                };
                RegistryManager.Instance.LogRotatorInterval = 1;

                // A feature flag chooses between two updater manifest hosts. Either way, the URL
                // ends with manifest_, the product version, an underscore and the OEM name.
                if (Features.IsFeatureEnabled(536870912UL))
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://cdn.updates-cn.example/updates/manifest_" + ProductDefinition.VERSION + "_" + Oem.Instance.OEM;
                }
                else
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://cdn3.updates.example/updates/manifest_" + ProductDefinition.VERSION + "_" + Oem.Instance.OEM;
                }

                // Called only after every value above has been assigned. If it throws, the method
                // still returns false through the catch.
                RegistryManager.Instance.SetAccessPermissions(false);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Got error in creating registry err:{0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the enabled status only when the response's success member, trimmed, is exactly
        /// "true". A failed request, unparsable JSON or a missing member throws inside the try and
        /// falls through to the disabled status.
        /// </summary>
        private int IsSendBotsCheckStats()
        {
            try
            {
                string botsUrl = RegistryManager.Instance.Host + "/stats/enable_btstats";
                string sendBotsStats = Common.HTTP.Client.Get(botsUrl, null, false, 2000, "Android");
                Logger.Info("enable_btStats response is {0}", sendBotsStats);
                JSonReader jsonReader = new JSonReader();
                IJSonObject jsonObj = jsonReader.ReadAsJSonObject(sendBotsStats);
                string success = jsonObj["success"].StringValue.Trim();
                if (success == "true")
                {
                    return (int)BotsDetectionStatus.BUNDLE_ENABLED;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Got exception in checking bots check stats {0}", e.ToString());
            }

            return (int)BotsDetectionStatus.BUNDLE_DISABLED;
        }


        /// <summary>
        /// Writes a per-user Run value, named from the product display name plus " Agent", that
        /// points at HD-Agent.exe in the install directory. An existing value with that name is
        /// replaced. Errors are logged at info level and not returned, so the caller cannot tell
        /// whether the write succeeded.
        /// </summary>
        public void SetAutorunReg()
        {
            Logger.Info("SetAutorunReg called");
            try
            {
                string subKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
                string runValue = Path.Combine(installerProperties.InstallDir, "HD-Agent.exe");
                string runKey = string.Format("{0} Agent", Common.Strings.ProductDisplayName);

                RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
                regKey.SetValue(runKey, runValue);
                regKey.Close();
            }
            catch (Exception e)
            {
                Logger.Info(e.ToString());
            }
            Logger.Info("SetAutorunReg end.");
        }

        /// <summary>
        /// Registers the APK file class under HKEY_CLASSES_ROOT in order: the description, the
        /// default icon, open as the default verb, the verb's label, and the command line. This
        /// method has no try/catch, so a registry failure reaches the caller.
        /// </summary>
        public void SetApkHandlerOpenWithRegistry()
        {
            Logger.Info("SetApkHanderOpenWithRegistry start");
            string baseKey = Common.Strings.ApkHandlerBaseKeyName;

            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey))
            {
                regKey.SetValue("", string.Format("{0} Android Package File", Common.Strings.ProductDisplayName));
            }

            //apk DefaultIcon registry
            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + "\\" + "DefaultIcon"))
            {
                regKey.SetValue("", Common.Strings.ProductIconCompletePath);
            }

            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + "\\" + "Shell"))
            {
                regKey.SetValue("", "open");
            }

            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + "\\" + "Shell" + "\\" + "open"))
            {
                regKey.SetValue("", string.Format("Open with {0} APK Installer", Common.Strings.ProductDisplayName));
            }

            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + "\\" + "Shell" + "\\" + "open" + "\\" + "command"))
            {
                string path = System.IO.Path.Combine(installerProperties.InstallDir, "HD-ApkHandler.exe");
                // Both the executable path and %1 are quoted so that paths with spaces arrive as
                // single arguments, for example "C:\P\HD-ApkHandler.exe" "%1".
                string openWithCommand = string.Format("\"{0}\" \"%1\"",path);
                regKey.SetValue("", openWithCommand);
            }
            Logger.Info("SetApkHanderOpenWithRegistry end");
        }

        /// <summary>
        /// Reads lines of the form name, space, value from the temp backup file and applies three
        /// known names; other names are ignored. The value is only the second space-separated word.
        /// The file is deleted only after all lines are handled. A line with no space, or an
        /// IsPremium value that is not true or false, throws; the error is logged and the file
        /// stays. A read failure happens outside this try and makes CreateRegistry return false.
        /// </summary>
        private void RestoreUserInfoRegistry()
        {
            string tempFolder = Path.GetTempPath();
            string tempUserInfoFile = Path.Combine(tempFolder, Common.Strings.UserInfoBackupFileName);
            if (File.Exists(tempUserInfoFile))
            {
                Logger.Info("the user info temp file exists : " + tempUserInfoFile);
                string[] lineList = System.IO.File.ReadAllLines(tempUserInfoFile);
                try
                {
                    foreach (string line in lineList)
                    {
                        string[] words = line.Split(' ');
                        string registryName = words[0];
                        string registryValue = words[1];
                        switch (registryName)
                        {
                            case "RegisteredEmail":
                                RegistryManager.Instance.RegisteredEmail = registryValue;
                                Logger.Info("email : " + registryValue);
                                break;
                            case "IsPremium":
                                RegistryManager.Instance.IsPremium = Convert.ToBoolean(registryValue);
                                Logger.Info("ispremium : " + registryValue);
                                break;
                            case "Token":
                                RegistryManager.Instance.Token = registryValue;
                                Logger.Info("token restored");
                                break;
                        }
                    }
                    File.Delete(tempUserInfoFile);
                }
                catch (Exception e)
                {
                    Logger.Info(String.Format("Error Occured, Err: {0}", e.ToString()));
                }
            }
            else
            {
                Logger.Info("the user info file does not exist : " + tempUserInfoFile);
            }
        }
    }
}
