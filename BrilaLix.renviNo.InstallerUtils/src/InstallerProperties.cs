/*
 * Holds installer settings and results as a set of mutable properties, each reading and writing
 * its own backing field with no checks, so any value, including null, is stored as given and
 * returned unchanged. Most fields start at the type default (null, false or zero). VmList,
 * IsLaunchAppPlayerOnInstallation, AppComm and both cloud hosts start with preset values instead.
 * TimeZone and Locale are read-only and are computed from the machine and the calling thread at
 * each read rather than stored. No order of calls is enforced, so reading a value before it is set
 * gives its default.
 */
using System;

namespace BrilaLix.renviNo.InstallerUtils
{
    public class InstallerProperties
    {
		private string installDir;
		private bool sdCardFileRestoreSuccess;
		private bool isPrevInstallationRegistryPermissionWithFullAccess;
		private bool dataFileRestoreSuccess;
		/// <summary>
		/// Stored as a long, so counts beyond int.MaxValue fit without overflow.
		/// </summary>
		private long androidDataSize;
		private int preInstallCheckResults;
		private string dataDir;
		private bool isUpgradeScenario;
		private bool isPartialUpgrade;
		private bool isNewGuid;
		private bool isRecoverMode;
		private string logFilePath;
		private string installerExeName;
		private string backupInstallDir;
		private string backupDataDir;
		private bool isSystemInfoStatsSent;
		private bool generateID;
		/// <summary>
		/// GlMode and GlRenderMode are raw ints with no range check, and zero is what a reader sees
		/// until a caller sets them.
		/// </summary>
		private int glMode;
		private int glRenderMode;
		private string glVendor;
		private string glRenderer;
		private string glVersion;
		private string upgradeVer;
		/// <summary>
		/// Defaults to a one-element array. The getter hands out that same array, so changing an
		/// element through VmList changes the stored list. The setter accepts null.
		/// </summary>
		private string[] vmList = new string[] { "Android" };

		public string[] VmList
		{
			get { return vmList; }
			set { vmList = value; }
		}
		public string InstallDir
		{
			get { return installDir; }
			set { installDir = value; }
		}

		public bool SdCardFileRestoreSuccess
		{
			get { return sdCardFileRestoreSuccess; }
			set { sdCardFileRestoreSuccess = value; }
		}
			
		public bool IsPrevInstallationRegistryPermissionWithFullAccess
		{
			get { return isPrevInstallationRegistryPermissionWithFullAccess; }
			set { isPrevInstallationRegistryPermissionWithFullAccess = value; }
		}

		public bool DataFileRestoreSuccess
		{
			get { return dataFileRestoreSuccess; }
			set { dataFileRestoreSuccess = value; }
		}

		public long AndroidDataSize
		{
			get { return androidDataSize; }
			set { androidDataSize = value; }
		}

		public int PreInstallCheckResults
		{
			get { return preInstallCheckResults; }
			set { preInstallCheckResults = value; }
		}

		public string DataDir
		{
			get { return dataDir; }
			set { dataDir = value; }
		}

		public bool IsUpgradeScenario
		{
			get { return isUpgradeScenario; }
			set { isUpgradeScenario = value; }
		}

		public bool IsPartialUpgrade
		{
			get { return isPartialUpgrade; }
			set { isPartialUpgrade = value; }
		}

		public bool IsNewGuid
		{
			get { return isNewGuid; }
			set { isNewGuid = value; }
		}

		public bool IsRecoverMode
		{
			get { return isRecoverMode; }
			set { isRecoverMode = value; }
		}

        /// <summary>
        /// Defaults to true, so launching stays on unless a caller clears it.
        /// </summary>
        private bool isLaunchAppPlayerOnInstallation = true;

        public bool IsLaunchAppPlayerOnInstallation
        {
            get
            {
                return isLaunchAppPlayerOnInstallation;
            }
            set
            {
                isLaunchAppPlayerOnInstallation = value;
            }
        }

		public string LogFilePath
		{
			get { return logFilePath; }
			set { logFilePath = value; }
		}

        public string InstallerExeName
        {
            get { return installerExeName; }
            set { installerExeName = value; }
        }

		public string BackupInstallDir
		{
			get { return backupInstallDir; }
			set { backupInstallDir = value; }
		}

		public string BackupDataDir
		{
			get { return backupDataDir; }
			set { backupDataDir = value; }
		}

		public bool IsSystemInfoStatsSent
		{
			get { return isSystemInfoStatsSent; }
			set { isSystemInfoStatsSent = value; }
		}

		public bool GenerateID
		{
			get { return generateID; }
			set { generateID = value; }
		}

		public int GlMode
		{
			get { return glMode; }
			set { glMode = value; }
		}

		public int GlRenderMode
		{
			get { return glRenderMode; }
			set { glRenderMode = value; }
		}

		public string GlVendor
		{
			get { return glVendor; }
			set { glVendor = value; }
		}

		public string GlRenderer
		{
			get { return glRenderer; }
			set { glRenderer = value; }
		}

		public string GlVersion
		{
			get { return glVersion; }
			set { glVersion = value; }
		}

		public string UpgradeVer
		{
			get { return upgradeVer; }
			set { upgradeVer = value; }
		}

        /// <summary>
        /// Also defaults to true, unlike the flags declared without an initializer, which start
        /// false.
        /// </summary>
        private bool appComm = true;

        public bool AppComm
        {
			get { return appComm; }
			set { appComm = value; }
        }
		
		public string TimeZone
		{
			// Computed from System.TimeZone.CurrentTimeZone at each read. It returns the
			// standard-time name even while daylight saving time is in effect, and it has no
			// setter.
			get { return System.TimeZone.CurrentTimeZone.StandardName; }
		}

		public string Locale
		{
			// Reads the culture of the thread that calls the getter, so one instance can return
			// different names, for example en-US, on different threads.
			get { return System.Threading.Thread.CurrentThread.CurrentCulture.Name; }
		}

		private bool isDummyRollBackScenario;

		public bool IsDummyRollBackScenario
		{
			get 
			{ 
			    return isDummyRollBackScenario; 
			}
			set 
			{ 
			    isDummyRollBackScenario = value; 
			}
		}

		private bool mIsStartedByClient;

		public bool IsStartedByClient
		{
			get 
			{ 
				return mIsStartedByClient; 
			}
			set 
			{ 
				mIsStartedByClient = value; 
			}
		}

		/// <summary>
		/// Starts with a preset host string that any caller may overwrite. The getter returns
		/// whatever was last set, null included.
		/// </summary>
		private String mCloudHost = "https://cloud-service.example";

		public string CloudHost
		{
			get 
			{ 
				return mCloudHost; 
			}
			set 
			{ 
				mCloudHost = value; 
			}
		}

		/// <summary>
		/// A second host with its own preset default, kept independent of CloudHost, so setting one
		/// leaves the other unchanged.
		/// </summary>
		private String mCloudHost2 = "https://203.0.113.10";
				
		public string CloudHost2
		{
			get 
			{ 
				return mCloudHost2; 
			}
			set 
			{ 
				mCloudHost2 = value; 
			}
		}

		private bool mIsUpgradeFromNonUnifiedBuild;
		
		public bool IsUpgradeFromNonUnifiedBuild
		{
			get 
			{ 
			    return mIsUpgradeFromNonUnifiedBuild; 
			}
			set 
			{ 
			    mIsUpgradeFromNonUnifiedBuild = value; 
			}
		}

		private bool mDoesHDPlusSvcExist;
				
		public bool DoesHDPlusSvcExist
		{
			get 
			{ 
				return mDoesHDPlusSvcExist; 
			}
			set 
			{ 
				mDoesHDPlusSvcExist = value; 
			}
		}

		private bool mGLES3;

		public bool GLES3
		{
			get
			{
				return mGLES3;
			}
			set
			{
				mGLES3 = value;
			}
		}
    }
}
