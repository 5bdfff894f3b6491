/*
 * Runs as the entry point of a Windows Forms installer: it sets up logging and failure handlers,
 * refuses to run without admin rights or beside another instance, then decides between a fresh
 * install, an upgrade, a recover run and a partial upgrade. It compares the registry's installed
 * version with ProductDefinition.VERSION, reads command-line switches, and resolves the install
 * and data directories from the registry, the arguments or defaults, checking that their drives
 * exist. One InstallerProperties object is filled step by step by the static helpers and then
 * handed to InstallerUi before the message loop starts. The call order in Main matters because
 * later steps read flags set by earlier ones, and many failure paths end the process with an
 * InstallerCodes exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.Interop;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Installer
{
	internal class Installer
	{
		/// <summary>
		/// Receives the single-instance mutex from Utils.IsAlreadyRunning in Init; a static field
		/// keeps it referenced for the life of the process.
		/// </summary>
		public static Mutex sInstallerLock;

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool SetProcessDPIAware();

		[STAThread]
		private static void Main(string[] args)
		{
			// Stays empty and is only passed through to the failure and install-event reports.
			string vmName = "";
			InstallerProperties installerProperties = new InstallerProperties();
			// Must run first: it opens the log, exits without admin rights, installs the exception
			// handlers and takes the instance lock before anything else touches the system.
			Init(installerProperties, vmName);
			string localeFilesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData\\Locales");
			// Loaded before CheckIfUpgrade, which can show localized message boxes.
			Locale.Strings.InitLocalization(localeFilesDir);
			CheckIfUpgrade(installerProperties);
			// Runs after CheckIfUpgrade because it reads IsUpgradeScenario to choose between the
			// existing registry hosts and the HKCU defaults.
			SetCloudHost(installerProperties);
			if (installerProperties.IsUpgradeScenario)
			{
				installerProperties.VmList = RegistryManager.Instance.VmList;
				// On upgrade the previous setting is kept only if it was stored as 1; a fresh
				// install always turns it on, and the result is written back on the next line in
				// both cases.
				installerProperties.GenerateID = InstallerUtils.InstallerUtils.GetPreviousGenerateIdValue() == 1;
			}
			else
			{
				installerProperties.GenerateID = true;
			}
			InstallerUtils.InstallerUtils.SetGenerateIdValue(installerProperties.GenerateID ? 1 : 0);
			// Switches such as recover or silent mode are consumed here; only the unrecognized
			// arguments come back, and they are read later as directory paths.
			List<string> modifiedArgs = ParseArgs(args, installerProperties);
			if (installerProperties.IsUpgradeScenario)
			{
				// On upgrade the existing directories come from the registry and any command-line
				// paths are ignored; a missing or empty value, or one on a drive that no longer
				// exists, falls back to the default beside the installer.
				installerProperties.InstallDir = RegistryManager.Instance.InstallDir.TrimEnd('\\');
				Logger.Info("The path returned  for installdir is {0}", installerProperties.InstallDir);
				if (string.IsNullOrEmpty(installerProperties.InstallDir) || !IsValidDrive(installerProperties.InstallDir))
				{
					installerProperties.InstallDir = GetInstallDirPath(AppDomain.CurrentDomain.BaseDirectory, false);
					Logger.Info("changing install dir path to {0}", installerProperties.InstallDir);
				}
				installerProperties.DataDir = RegistryManager.Instance.DataDir.TrimEnd('\\');
				Logger.Info("The path returned  for datadir is {0}", installerProperties.DataDir);
				if (string.IsNullOrEmpty(installerProperties.DataDir) || !IsValidDrive(installerProperties.DataDir))
				{
					installerProperties.DataDir = GetDataDirPath(AppDomain.CurrentDomain.BaseDirectory, false);
					Logger.Info("changing install dir path to {0}", installerProperties.DataDir);
				}
			}
			else
			{
				ParseArgsForInstallDirNDataDir(modifiedArgs, installerProperties);
			}
			// Recover mode is known only after ParseArgs, so directories chosen above on an
			// upgrade stay as read from the registry even though the upgrade flag is cleared here.
			if (installerProperties.IsRecoverMode)
			{
				if (installerProperties.IsPartialUpgrade)
				{
					Logger.Info("Cant Use Recover Mode with partial Upgrade");
					InstallationalStats.ReportFailure((int)InstallerCodes.BS_CANT_USE_RECOVER_AND_PARTIAL, installerProperties, vmName);
					Environment.Exit((int)InstallerCodes.BS_CANT_USE_RECOVER_AND_PARTIAL);
				}
				Logger.Info("Installer running in recover mode , marking isUpgradeScenario Property to false");
				installerProperties.IsUpgradeScenario = false;
			}
			else
			{
				// Skipped in recover mode, which lets an equal or older version be reinstalled
				// over the current one.
				AbortIfAlreadyInstalled();
			}
			// Needs DataDir, so it runs only after the directories have been resolved above.
			if (installerProperties.IsPartialUpgrade && !CheckAndroidFilesForPartialUpgrade(installerProperties))
			{
				Logger.Error("installing partial upgrade and adroid files are missing, exiting");
				InstallationalStats.ReportFailure((int)InstallerCodes.BS_PARTIAL_UPGRADE_NO_ANDROID_FILES, installerProperties, vmName);
				Environment.Exit((int)InstallerCodes.BS_PARTIAL_UPGRADE_NO_ANDROID_FILES);
			}
			// Raises the per-host limit on simultaneous HTTP connections for this process's
			// outgoing requests.
			ServicePointManager.DefaultConnectionLimit = 10;
			// Added with += so any callback already registered still runs alongside this one.
			ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
			Logger.Info("Getting GUID");
			// The isNewGuid flag is copied onto the properties so later steps can tell a reused
			// identifier from a fresh one.
			UUID.GetGuidAndMakeBackup(out var finalGuid, out var isNewGuid);
			Logger.Info("The guid value returned is {0}, and is it a new guid: {1}", finalGuid, isNewGuid);
			installerProperties.IsNewGuid = isNewGuid;
			if (Oem.Instance.IsSendInstallationStats)
			{
				InstallationalStats.SendInstallEventAsync(InstallType.INSTALL.ToString(), InstallStatus.COMPLETED.ToString(), installerProperties, vmName);
			}
			// The DPI call is skipped when Utils.IsOSWinXP reports XP.
			if (!Utils.IsOSWinXP())
			{
				SetProcessDPIAware();
			}
			// Both settings must be applied before the first window is created;
			// SetCompatibleTextRenderingDefault throws once a window exists.
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(defaultValue: false);
			// No reference is kept and no form is passed to Run, so the message loop keeps running
			// until something calls Application.Exit or ends the process.
			new InstallerUi(installerProperties);
			System.Windows.Forms.Application.Run();
		}

		/// <summary>
		/// Checks only that the root of the path exists, e.g. "D:\Games" is valid only while "D:\"
		/// exists; a relative path has an empty root and so counts as invalid, and a root that
		/// throws is logged and treated as invalid.
		/// </summary>
		private static bool IsValidDrive(string path)
		{
			try
			{
				string pathRoot = Path.GetPathRoot(path);
				if (!Directory.Exists(pathRoot))
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Exception in checking if IsValidDrive: {0}, error: {1}", path, ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Passes when both .fs images exist or, failing that, both .vdi images exist; a mixed pair
		/// such as Root.fs with Prebundled.vdi returns false.
		/// </summary>
		private static bool CheckAndroidFilesForPartialUpgrade(InstallerProperties installerProperties)
		{
			Logger.Info("CheckAndroidFilesForPartialUpgrade start");
			string rootFs = Path.Combine(installerProperties.DataDir, "Android\\Root.fs");
			string prebundledFs = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.fs");
			string rootVdi = Path.Combine(installerProperties.DataDir, "Android\\Root.vdi");
			string prebundledVdi = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.vdi");
			if (!File.Exists(rootFs) || !File.Exists(prebundledFs))
			{
				Logger.Info("Fs type android files {0} and {1} do not exists, check for vdi files", rootFs, prebundledFs);
				if (!File.Exists(rootVdi) || !File.Exists(prebundledVdi))
				{
					Logger.Info("Vdi type {0} and {1} android files also do not exists", rootVdi, prebundledVdi);
					return false;
				}
			}
			Logger.Info("CheckAndroidFilesForPartialUpgrade end");
			return true;
		}

		/// <summary>
		/// Accepts a server certificate only when the platform found no chain, name or availability
		/// error.
		/// </summary>
		private static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors policyErrors)
		{
			return policyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Does nothing when HKLM has no installed version, and changes nothing either when the new
		/// build is not newer; AbortIfAlreadyInstalled handles that case later.
		/// </summary>
		private static void CheckIfUpgrade(InstallerProperties installerProperties)
		{
			string installedVersion = (string)InstallerUtils.InstallerUtils.GetBrilaLixRegistryHKLMValue("Version", "", null);
			if (string.IsNullOrEmpty(installedVersion))
			{
				return;
			}
			Version version = new Version(installedVersion.Substring(0, installedVersion.LastIndexOf('.')) + ".0");
			Version newVersion = new Version(ProductDefinition.VERSION.Substring(0, ProductDefinition.VERSION.LastIndexOf('.')) + ".0");
			Logger.Info("Installed Version: {0}, new version: {1}", installedVersion, ProductDefinition.VERSION);
			if (newVersion > version)
			{
				// When data and install directories are the same folder the old install is not
				// upgraded in place: it is wiped and the run continues as a fresh install.
				if (RegistryManager.Instance.DataDir == RegistryManager.Instance.InstallDir)
				{
					try
					{
						// The message box is shown only when that service is registered; pressing
						// OK exits the installer, otherwise the code falls through to the cleanup
						// below.
						if (ServiceController.GetServices().FirstOrDefault((ServiceController s) => s.ServiceName == "BstHdAndroidSvc") == null)
						{
							Logger.Info("BstHdAndroidSvc is not installed in previous version");
						}
						else
						{
							string message = Locale.Strings.GetLocalizedString("INSTALL_DIR_DATA_DIR_UPGRADE_FAILURE");
							string caption = Locale.Strings.GetLocalizedString("UPGRADE_FAILED");
							if (System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Hand) == DialogResult.OK)
							{
								Logger.Info("Cleanup failed in case of user deny to upgrade.");
								Environment.Exit((int)InstallerCodes.BS_USER_FORM_CLOSE);
							}
						}
						Logger.Info("DataDir and InstallDir is same");
						// Folders are deleted and the user GUID is backed up to temp before the
						// registry is deleted, because both values are read through
						// RegistryManager, whose instance is then dropped.
						InstallerUtils.InstallerUtils.DeleteBrilaLixFolders(RegistryManager.Instance.InstallDir, RegistryManager.Instance.DataDir);
						Utils.BackUpToTemp(RegistryManager.Instance.UserGuid, Strings.UserGuidBackupFileName);
						InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
						RegistryManager.Instance = null;
					}
					catch (Exception ex)
					{
						Logger.Info("Cleanup failed in case of same DataDir and InstallDir while upgrading. With error: " + ex.ToString());
						Environment.Exit((int)InstallerCodes.BS_FAILED_IN_CLEANUP_WHILE_UPGRADE);
					}
				}
				else
				{
					// Only the "older than" check sets this flag; builds at or above
					// LAST_NONUNIFIED_ENGINE_VERSION leave it unset.
					if (version < new Version(Strings.LAST_NONUNIFIED_ENGINE_VERSION))
					{
						installerProperties.IsUpgradeFromNonUnifiedBuild = true;
					}
					installerProperties.IsUpgradeScenario = true;
					Logger.Info("Setting upgrade ver property to {0}", installedVersion);
					installerProperties.UpgradeVer = installedVersion;
					string androidDataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData\\Android");
					// Looks in the new package's own ProgramData\Android folder, not in the
					// installed data directory.
					installerProperties.IsPartialUpgrade = CheckIfBuildIsPartialUpgrade(androidDataDir);
					installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess = CheckIfPreviousInstallationRegistryHadFullAccessControl();
				}
				// Runs for both upgrade branches, including the wipe-and-reinstall path.
				if (ServiceManager.ServiceIsInstalled(Strings.GetHDPlusAndroidServiceName("Android")))
				{
					installerProperties.DoesHDPlusSvcExist = true;
				}
			}
		}

		/// <summary>
		/// Returns true when an access rule for Everyone or BUILTIN\Users on the base key has
		/// rights of exactly FullControl; a missing key or no such rule gives false.
		/// </summary>
		private static bool CheckIfPreviousInstallationRegistryHadFullAccessControl()
		{
			using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.BaseKeyPath))
			if (registryKey != null)
			{
				// Both explicit and inherited rules are read, translated to account names so they
				// can be compared as text.
				foreach (RegistryAccessRule rule in registryKey.GetAccessControl().GetAccessRules(includeExplicit: true, includeInherited: true, typeof(System.Security.Principal.NTAccount)))
				{
					string identity = rule.IdentityReference.ToString();
					if (!identity.Equals("Everyone", StringComparison.OrdinalIgnoreCase) && !identity.Equals("BUILTIN\\Users", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					string rights = rule.RegistryRights.ToString();
					Logger.Info("the registry rights for User: Everyone is {0}", rights);
					// The enum's text equals "FullControl" only for that exact value; a partial
					// set such as ReadKey does not match.
					if (rights.Equals("FullControl", StringComparison.OrdinalIgnoreCase))
					{
						Logger.Info("Returing true from CheckIfPreviousInstallationRegistryHadFullAccessControl");
						return true;
					}
				}
			}
			Logger.Info("Returing false from CheckIfPreviousInstallationRegistryHadFullAccessControl");
			return false;
		}

		/// <summary>
		/// Returns true only for an existing Update.vdi larger than zero bytes; a missing file, an
		/// empty file or any exception gives false.
		/// </summary>
		private static bool CheckIfBuildIsPartialUpgrade(string androidDataDir)
		{
			try
			{
				string path = Path.Combine(androidDataDir, "Update.vdi");
				Logger.Info("Looking for the update.fs/update.vdi file at location {0}", path);
				if (File.Exists(path))
				{
					Logger.Info("Check for the size of the file, if size is greater than 0kb, mark for partial update");
					if (new FileInfo(path).Length == 0)
					{
						Logger.Info("the update.fs/update.vdi file exists but the size if zero bytes, returning false for partial Upgrade");
						return false;
					}
					Logger.Info("the update is with partial upgrade");
					return true;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("caught exception err:{0}", ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Exits with BS_VERSION_DOWNGRADE when the new build is not newer than the installed one,
		/// using the same last-part-dropping comparison as CheckIfUpgrade, and also exits when the
		/// installed version is 0.7.x.
		/// </summary>
		private static void AbortIfAlreadyInstalled()
		{
			try
			{
				string version = RegistryManager.Instance.Version;
				if (!string.IsNullOrEmpty(version))
				{
					Version installedVersion = new Version(version.Substring(0, version.LastIndexOf('.')) + ".0");
					Version newVersion = new Version(ProductDefinition.VERSION.Substring(0, ProductDefinition.VERSION.LastIndexOf('.')) + ".0");
					Logger.Info("Installed Version: {0}, new version: {1}", version, ProductDefinition.VERSION);
					if (newVersion <= installedVersion)
					{
						Logger.Info("IMP: version: {0} is already installed. Starting GameManager installation...", version);
						if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
						{
							System.Windows.Forms.MessageBox.Show(string.Format("{0} is already installed on this machine.", Strings.ProductDisplayName), "Already installed.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
						Logger.Info("Brilalix is already installed on this machine, exiting installation, version downgrade not allowed");
						Environment.Exit((int)InstallerCodes.BS_VERSION_DOWNGRADE);
					}
					else if (installedVersion.Major == 0 && installedVersion.Minor == 7)
					{
						Logger.Info("Gingerbread is installed. Will not upgrade");
						if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
						{
							System.Windows.Forms.MessageBox.Show(Strings.UpgradeNotSupported, string.Format("{0} Installer", Strings.ProductDisplayName), MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
						Logger.Info("Upgrade from gingerBread not supported, exiting installation");
						Environment.Exit((int)InstallerCodes.BS_UPGRADE_FROM_GINGERBREAD_NOT_SUPPORTED);
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception during the check is only logged, so installation then carries on
				// as if nothing were installed.
				Logger.Error("Failed to check for version. err: " + ex.ToString());
			}
		}

		/// <summary>
		/// Writes "_" followed by the OEM value to tag.txt beside the installer, replacing any
		/// earlier file, then copies it into the ProgramFiles subfolder with overwrite.
		/// </summary>
		private static void CreateTagTextFile()
		{
			Logger.Info("CreateTagTextFile start");
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Logger.Info("the tag File  directory is " + baseDirectory);
			string tagFilePath = Path.Combine(baseDirectory, "tag.txt");
			if (File.Exists(tagFilePath))
			{
				File.Delete(tagFilePath);
			}
			TextWriter textWriter = File.CreateText(tagFilePath);
			textWriter.Write("_" + Oem.Instance.OEM);
			Logger.Info("creating tag file with _{0} as text", Oem.Instance.OEM);
			// The writer has to be closed before File.Copy so the text is flushed and the file is
			// no longer held open.
			textWriter.Close();
			File.Copy(Path.Combine(baseDirectory, "tag.txt"), Path.Combine(baseDirectory, "ProgramFiles\\tag.txt"), overwrite: true);
			Logger.Info("tag.txt file is copied to program files");
			Logger.Info("CreateTagTextFile end");
		}

		private static void Init(InstallerProperties installerProperties, string vmName)
		{
			string installerLogPath = InstallerUtils.InstallerUtils.GetInstallerLogPath();
			Logger.InitLogAtPath(installerLogPath, "Installer", false);
			installerProperties.LogFilePath = installerLogPath;
			Logger.Info("CLR version {0}", Environment.Version);
			bool isAdministrator = Utils.IsAdministrator();
			Logger.Info("IsAdministrator: {0}", isAdministrator);
			// This check happens right after logging starts, so the failure is both logged and
			// reported before exit.
			if (!isAdministrator)
			{
				Logger.Info("the process does not have admin privilages, exiting");
				if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
				{
					System.Windows.Forms.MessageBox.Show("Please retry with Admin privileges. Quitting for now.");
				}
				InstallationalStats.ReportFailure((int)InstallerCodes.BS_INSUFFICIENT_PRIVILEGES, installerProperties, vmName);
				Environment.Exit((int)InstallerCodes.BS_INSUFFICIENT_PRIVILEGES);
			}
			// Both handlers capture installerProperties, so a crash is reported with whatever
			// state had been filled in at that moment, then exit with a distinct code.
			System.Windows.Forms.Application.ThreadException += delegate (object obj, ThreadExceptionEventArgs evt)
			{
				Logger.Error("Unhandled Thread Exception:");
				Logger.Error(evt.Exception.ToString());
				InstallationalStats.ReportFailure((int)InstallerCodes.BS_UNHANDLED_THREAD_EXCEPTION, installerProperties, vmName);
				if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
				{
					InstallerUi.HideInstallerForm();
					System.Windows.Forms.MessageBox.Show(string.Format("Failed to install {0}. Error: {1}", Strings.ProductDisplayName, evt.Exception.Message));
				}
				Environment.Exit((int)InstallerCodes.BS_UNHANDLED_THREAD_EXCEPTION);
			};
			// CatchException sends UI-thread exceptions to the ThreadException handler above, and
			// must be set before any window is created.
			System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += delegate (object obj, UnhandledExceptionEventArgs evt)
			{
				Logger.Error("Unhandled Application Exception:");
				Logger.Error(evt.ExceptionObject.ToString());
				InstallationalStats.ReportFailure((int)InstallerCodes.BS_UNHANDLED_APPLICATION_EXCEPTION, installerProperties, vmName);
				if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
				{
					InstallerUi.HideInstallerForm();
					System.Windows.Forms.MessageBox.Show(string.Format("Failed to install {0}. Error: {1}", Strings.ProductDisplayName, ((Exception)evt.ExceptionObject).Message));
				}
				Environment.Exit((int)InstallerCodes.BS_UNHANDLED_APPLICATION_EXCEPTION);
			};
			// The lock is taken last, after the handlers are in place; a second instance exits
			// with PROCESS_ALREADY_RUNNING.
			if (Utils.IsAlreadyRunning(Strings.InstallerLockName, out sInstallerLock))
			{
				Logger.Info(Process.GetCurrentProcess().ProcessName + " already running");
				Environment.Exit((int)InstallerCodes.PROCESS_ALREADY_RUNNING);
			}
		}

		private static void SetCloudHost(InstallerProperties installerProperties)
		{
			string host;
			string host2;
			if (installerProperties.IsUpgradeScenario)
			{
				host = RegistryManager.Instance.Host;
				host2 = RegistryManager.Instance.Host2;
			}
			else
			{
				// On a fresh install the hosts come from HKCU, falling back to the Strings
				// defaults when unset.
				host = (string)InstallerUtils.InstallerUtils.GetBrilaLixRegistryHKCUValue("Host", "", Strings.CloudHost);
				host2 = (string)InstallerUtils.InstallerUtils.GetBrilaLixRegistryHKCUValue("Host2", "", Strings.CloudHost2);
				Logger.Info("Setting Host: {0} and Host2: {1}", host, host2);
			}
			installerProperties.CloudHost = host;
			installerProperties.CloudHost2 = host2;
		}

		/// <summary>
		/// Each switch is matched without case in three spellings, with a "/", "-" or ":" prefix;
		/// everything else is kept in its original order for ParseArgsForInstallDirNDataDir.
		/// </summary>
		private static List<string> ParseArgs(string[] args, InstallerProperties installerProperties)
		{
			Logger.Info("ParseArgs start");
			List<string> modifiedArgs = new List<string>();
			foreach (string arg in args)
			{
				if (arg.Equals("/s", StringComparison.OrdinalIgnoreCase) || arg.Equals("-s", StringComparison.OrdinalIgnoreCase) || arg.Equals(":s", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer running under silent mode");
					installerProperties.IsLaunchAppPlayerOnInstallation = false;
				}
				else if (arg.Equals("/r", StringComparison.OrdinalIgnoreCase) || arg.Equals("-r", StringComparison.OrdinalIgnoreCase) || arg.Equals(":r", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer running under recover mode");
					installerProperties.IsRecoverMode = true;
				}
				else if (arg.StartsWith("/in", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-in", StringComparison.OrdinalIgnoreCase) || arg.StartsWith(":in", StringComparison.OrdinalIgnoreCase))
				{
					// Any argument beginning with that prefix matches; the name is the text after
					// the last ':' with ".exe" removed, so "/in:setup.exe" yields "setup".
					installerProperties.InstallerExeName = arg.Substring(arg.LastIndexOf(':') + 1).Replace(".exe", "");
					Logger.Info("the installer parent process name is {0}", installerProperties.InstallerExeName);
				}
				else if (arg.Equals("/d", StringComparison.OrdinalIgnoreCase) || arg.Equals("-d", StringComparison.OrdinalIgnoreCase) || arg.Equals(":d", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer running in dummy rollback mode");
					installerProperties.IsDummyRollBackScenario = true;
				}
				else if (arg.Equals("/c", StringComparison.OrdinalIgnoreCase) || arg.Equals("-c", StringComparison.OrdinalIgnoreCase) || arg.Equals(":c", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer is started by client");
					installerProperties.IsStartedByClient = true;
				}
				else
				{
					Logger.Info("Adding arg {0} to argsList", arg);
					modifiedArgs.Add(arg);
				}
			}
			Logger.Info("ParseArgs end");
			return modifiedArgs;
		}

		/// <summary>
		/// Exactly two leftover arguments are taken as install then data directory; any other
		/// count, including one or three, uses the defaults beside the installer.
		/// </summary>
		private static void ParseArgsForInstallDirNDataDir(List<string> modifiedArgs, InstallerProperties installerProperties)
		{
			Logger.Info("ParseArgsForInstallDirNDataDir start");
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			if (modifiedArgs.Count == 2)
			{
				if (Oem.Instance.IsInstallationForBGP)
				{
					installerProperties.InstallDir = modifiedArgs[0];
					installerProperties.DataDir = modifiedArgs[1];
				}
				else
				{
					// Outside the BGP case the given paths are parent folders, e.g. "D:\X" and
					// "E:\Y" become "D:\X\ProgramFiles" and "E:\Y\ProgramData".
					installerProperties.InstallDir = Path.Combine(modifiedArgs[0], "ProgramFiles");
					installerProperties.DataDir = Path.Combine(modifiedArgs[1], "ProgramData");
				}
			}
			else
			{
				installerProperties.InstallDir = GetInstallDirPath(baseDirectory, false).TrimEnd('\\');
				installerProperties.DataDir = GetDataDirPath(baseDirectory, false).TrimEnd('\\');
			}
			Logger.Info("the value of installDir is {0} and dataDir is {1}", installerProperties.InstallDir, installerProperties.DataDir);
			if (string.IsNullOrEmpty(installerProperties.InstallDir) || !IsValidDrive(installerProperties.InstallDir))
			{
				Logger.Info("Install dir is not correct.");
				// Falls back with the OEM setting only, so the new path can still lie beside the
				// installer.
				installerProperties.InstallDir = GetInstallDirPath(baseDirectory, false);
				Logger.Info("changing install dir path to {0}", installerProperties.InstallDir);
			}
			if (string.IsNullOrEmpty(installerProperties.DataDir) || !IsValidDrive(installerProperties.DataDir))
			{
				Logger.Info("data dir is not correct");
				if (Oem.Instance.IsInstallationForBGP)
				{
					// Unlike the install directory, the data fallback forces the common
					// application data folder, adding an Engine subfolder for BGP.
					installerProperties.DataDir = Path.Combine(GetDataDirPath(baseDirectory, true), "Engine");
				}
				else
				{
					installerProperties.DataDir = GetDataDirPath(baseDirectory, true);
				}
				Logger.Info("changing install dir path to {0}", installerProperties.DataDir);
			}
			Logger.Info("ParseArgsForInstallDirNDataDir end");
		}

		/// <summary>
		/// The caller's flag or the OEM setting selects the shared application data folder;
		/// otherwise the path is ProgramData under the given directory, which keeps any trailing
		/// backslash it had.
		/// </summary>
		private static string GetDataDirPath(string currentExePath, bool isUseProgramFilesAsInstallDir)
		{
			Logger.Info("GetDataDirPath start");
			string dataDirPath;
			if (isUseProgramFilesAsInstallDir || Oem.Instance.IsUseProgramFilesAsInstallDir)
			{
				string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				dataDirPath = Path.Combine(folderPath, "BrilaLix");
			}
			else
			{
				dataDirPath = Path.Combine(currentExePath, "ProgramData");
			}
			Logger.Info("dataDirPath is {0}", dataDirPath);
			Logger.Info("GetDataDirPath end");
			return dataDirPath;
		}

		/// <summary>
		/// Mirrors GetDataDirPath: the flag or the OEM setting selects the Program Files folder,
		/// otherwise ProgramFiles under the given directory.
		/// </summary>
		private static string GetInstallDirPath(string currentExePath, bool isUseProgramFilesAsInstallDir)
		{
			Logger.Info("GetInstallDirPath start");
			string installDirPath;
			if (isUseProgramFilesAsInstallDir || Oem.Instance.IsUseProgramFilesAsInstallDir)
			{
				string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				installDirPath = Path.Combine(folderPath, "BrilaLix");
			}
			else
			{
				installDirPath = Path.Combine(currentExePath, "ProgramFiles");
			}
			Logger.Info("the installDir path returned is {0}", installDirPath);
			Logger.Info("GetInstallDirPath end");
			return installDirPath;
		}
	}
}
