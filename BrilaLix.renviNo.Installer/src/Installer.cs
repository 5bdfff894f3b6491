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
		public static Mutex sInstallerLock;

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool SetProcessDPIAware();

		[STAThread]
		private static void Main(string[] args)
		{
			string text = "";
			InstallerProperties installerProperties = new InstallerProperties();
			Init(installerProperties, text);
			string localeFilesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData\\Locales");
			Locale.Strings.InitLocalization(localeFilesDir);
			CheckIfUpgrade(installerProperties);
			SetCloudHost(installerProperties);
			if (installerProperties.IsUpgradeScenario)
			{
				installerProperties.VmList = RegistryManager.Instance.VmList;
				installerProperties.GenerateID = InstallerUtils.InstallerUtils.GetPreviousGenerateIdValue() == 1;
			}
			else
			{
				installerProperties.GenerateID = true;
			}
			InstallerUtils.InstallerUtils.SetGenerateIdValue(installerProperties.GenerateID ? 1 : 0);
			List<string> list = ParseArgs(args, installerProperties);
			if (installerProperties.IsUpgradeScenario)
			{
				installerProperties.InstallDir = RegistryManager.Instance.InstallDir.TrimEnd('\\');
				Logger.Info("The path returned  for installdir is {0}", installerProperties.InstallDir);
				if (string.IsNullOrEmpty(installerProperties.InstallDir) || !IsValidDrive(installerProperties.InstallDir))
				{
					string currentExePath = AppDomain.CurrentDomain.BaseDirectory;
					installerProperties.InstallDir = GetInstallDirPath(currentExePath, false);
					Logger.Info("changing install dir path to {0}", installerProperties.InstallDir);
				}
				installerProperties.DataDir = RegistryManager.Instance.DataDir.TrimEnd('\\');
				Logger.Info("The path returned  for datadir is {0}", installerProperties.DataDir);
				if (string.IsNullOrEmpty(installerProperties.DataDir) || !IsValidDrive(installerProperties.DataDir))
				{
					string currentExePath2 = AppDomain.CurrentDomain.BaseDirectory;
					installerProperties.DataDir = GetDataDirPath(currentExePath2, false);
					Logger.Info("changing install dir path to {0}", installerProperties.DataDir);
				}
			}
			else
			{
				ParseArgsForInstallDirNDataDir(list, installerProperties);
			}
			if (installerProperties.IsRecoverMode)
			{
				if (installerProperties.IsPartialUpgrade)
				{
					Logger.Info("Cant Use Recover Mode with partial Upgrade");
					InstallationalStats.ReportFailure(-34, installerProperties, text);
					Environment.Exit(-34);
				}
				Logger.Info("Installer running in recover mode , marking isUpgradeScenario Property to false");
				installerProperties.IsUpgradeScenario = false;
			}
			else
			{
				AbortIfAlreadyInstalled();
			}
			if (installerProperties.IsPartialUpgrade && !CheckAndroidFilesForPartialUpgrade(installerProperties))
			{
				Logger.Error("installing partial upgrade and adroid files are missing, exiting");
				InstallationalStats.ReportFailure(-35, installerProperties, text);
				Environment.Exit(-35);
			}
			ServicePointManager.DefaultConnectionLimit = 10;
			ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, new RemoteCertificateValidationCallback(ValidateRemoteCertificate));
			Logger.Info("Getting GUID");
			UUID.GetGuidAndMakeBackup(out var finalGuid, out var isNewGuid);
			Logger.Info("The guid value returned is {0}, and is it a new guid: {1}", finalGuid, isNewGuid);
			installerProperties.IsNewGuid = isNewGuid;
			if (Oem.Instance.IsSendInstallationStats)
			{
				InstallationalStats.SendInstallEventAsync(InstallType.INSTALL.ToString(), InstallStatus.COMPLETED.ToString(), installerProperties, text);
			}
			if (!Utils.IsOSWinXP())
			{
				SetProcessDPIAware();
			}
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(defaultValue: false);
			InstallerUi installerUi = new InstallerUi(installerProperties);
			System.Windows.Forms.Application.Run();
		}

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
			catch (Exception arg)
			{
				Logger.Error("Exception in checking if IsValidDrive: {0}, error: {1}", path, arg);
				return false;
			}
			return true;
		}

		private static bool CheckAndroidFilesForPartialUpgrade(InstallerProperties installerProperties)
		{
			Logger.Info("CheckAndroidFilesForPartialUpgrade start");
			string text = Path.Combine(installerProperties.DataDir, "Android\\Root.fs");
			string text2 = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.fs");
			string text3 = Path.Combine(installerProperties.DataDir, "Android\\Root.vdi");
			string text4 = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.vdi");
			if (!File.Exists(text) || !File.Exists(text2))
			{
				Logger.Info("Fs type android files {0} and {1} do not exists, check for vdi files", text, text2);
				if (!File.Exists(text3) || !File.Exists(text4))
				{
					Logger.Info("Vdi type {0} and {1} android files also do not exists", text3, text4);
					return false;
				}
			}
			Logger.Info("CheckAndroidFilesForPartialUpgrade end");
			return true;
		}

		private static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors policyErrors)
		{
			return policyErrors == SslPolicyErrors.None;
		}

		private static void CheckIfUpgrade(InstallerProperties installerProperties)
		{
			string text = (string)InstallerUtils.InstallerUtils.GetBrilaLixRegistryHKLMValue("Version", "", null);
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			string text2 = text.Substring(0, text.LastIndexOf('.')) + ".0";
			string text3 = "2.60.84.3414".Substring(0, "2.60.84.3414".LastIndexOf('.')) + ".0";
			Version version = new Version(text2);
			Version version2 = new Version(text3);
			Logger.Info("Installed Version: {0}, new version: {1}", text, "2.60.84.3414");
			if (version2 > version)
			{
				if (RegistryManager.Instance.DataDir == RegistryManager.Instance.InstallDir)
				{
					try
					{
						if (ServiceController.GetServices().FirstOrDefault((ServiceController s) => s.ServiceName == "BstHdAndroidSvc") == null)
						{
							Logger.Info("BstHdAndroidSvc is not installed in previous version");
						}
						else
						{
							string localizedString = Locale.Strings.GetLocalizedString("INSTALL_DIR_DATA_DIR_UPGRADE_FAILURE");
							string localizedString2 = Locale.Strings.GetLocalizedString("UPGRADE_FAILED");
							DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(localizedString, localizedString2, MessageBoxButtons.OK, MessageBoxIcon.Hand);
							if (dialogResult == DialogResult.OK)
							{
								Logger.Info("Cleanup failed in case of user deny to upgrade.");
								Environment.Exit(-22);
							}
						}
						Logger.Info("DataDir and InstallDir is same");
						InstallerUtils.InstallerUtils.DeleteBrilaLixFolders(RegistryManager.Instance.InstallDir, RegistryManager.Instance.DataDir);
						Utils.BackUpToTemp(RegistryManager.Instance.UserGuid, Strings.UserGuidBackupFileName);
						InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
						RegistryManager.Instance = null;
					}
					catch (Exception ex2)
					{
						Logger.Info("Cleanup failed in case of same DataDir and InstallDir while upgrading. With error: " + ex2.ToString());
						Environment.Exit(-39);
					}
				}
				else
				{
					Version version3 = new Version(Strings.LAST_NONUNIFIED_ENGINE_VERSION);
					if (version < version3)
					{
						installerProperties.IsUpgradeFromNonUnifiedBuild = true;
					}
					installerProperties.IsUpgradeScenario = true;
					Logger.Info("Setting upgrade ver property to {0}", text);
					installerProperties.UpgradeVer = text;
					string androidDataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData\\Android");
					installerProperties.IsPartialUpgrade = CheckIfBuildIsPartialUpgrade(androidDataDir);
					installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess = CheckIfPreviousInstallationRegistryHadFullAccessControl();
				}
				if (ServiceManager.ServiceIsInstalled(Strings.GetHDPlusAndroidServiceName("Android")))
				{
					installerProperties.DoesHDPlusSvcExist = true;
				}
			}
		}

		private static bool CheckIfPreviousInstallationRegistryHadFullAccessControl()
		{
			using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.BaseKeyPath))
			if (registryKey != null)
			{
				RegistrySecurity accessControl = registryKey.GetAccessControl();
				foreach (RegistryAccessRule item in accessControl.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(System.Security.Principal.NTAccount)))
				{
					string text = item.IdentityReference.ToString();
					if (!text.Equals("Everyone", StringComparison.OrdinalIgnoreCase) && !text.Equals("BUILTIN\\Users", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					string value = item.RegistryRights.ToString();
					Logger.Info("the registry rights for User: Everyone is {0}", value);
					if (value.Equals("FullControl", StringComparison.OrdinalIgnoreCase))
					{
						Logger.Info("Returing true from CheckIfPreviousInstallationRegistryHadFullAccessControl");
						return true;
					}
				}
			}
			Logger.Info("Returing false from CheckIfPreviousInstallationRegistryHadFullAccessControl");
			return false;
		}

		private static bool CheckIfBuildIsPartialUpgrade(string androidDataDir)
		{
			try
			{
				string path = Path.Combine(androidDataDir, "Update.vdi");
				Logger.Info("Looking for the update.fs/update.vdi file at location {0}", path);
				if (File.Exists(path))
				{
					Logger.Info("Check for the size of the file, if size is greater than 0kb, mark for partial update");
					long num = new FileInfo(path).Length;
					if (num == 0)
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

		private static void AbortIfAlreadyInstalled()
		{
			try
			{
				string version = RegistryManager.Instance.Version;
				if (!string.IsNullOrEmpty(version))
				{
					string text = version.Substring(0, version.LastIndexOf('.')) + ".0";
					string text2 = "2.60.84.3414".Substring(0, "2.60.84.3414".LastIndexOf('.')) + ".0";
					Version version2 = new Version(text);
					Version version3 = new Version(text2);
					Logger.Info("Installed Version: {0}, new version: {1}", version, "2.60.84.3414");
					if (version3 <= version2)
					{
						Logger.Info("IMP: version: {0} is already installed. Starting GameManager installation...", version);
						if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
						{
							System.Windows.Forms.MessageBox.Show(string.Format("{0} is already installed on this machine.", Strings.ProductDisplayName), "Already installed.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
						Logger.Info("Brilalix is already installed on this machine, exiting installation, version downgrade not allowed");
						Environment.Exit(-17);
					}
					else if (version2.Major == 0 && version2.Minor == 7)
					{
						Logger.Info("Gingerbread is installed. Will not upgrade");
						string upgradeNotSupported = Strings.UpgradeNotSupported;
						if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
						{
							System.Windows.Forms.MessageBox.Show(upgradeNotSupported, string.Format("{0} Installer", Strings.ProductDisplayName), MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
						Logger.Info("Upgrade from gingerBread not supported, exiting installation");
						Environment.Exit(-18);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to check for version. err: " + ex.ToString());
			}
		}

		private static void CreateTagTextFile()
		{
			Logger.Info("CreateTagTextFile start");
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Logger.Info("the tag File  directory is " + baseDirectory);
			string text = Path.Combine(baseDirectory, "tag.txt");
			if (File.Exists(text))
			{
				File.Delete(text);
			}
			TextWriter textWriter = File.CreateText(text);
			textWriter.Write("_" + Oem.Instance.OEM);
			Logger.Info("creating tag file with _{0} as text", Oem.Instance.OEM);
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
			bool flag = Utils.IsAdministrator();
			Logger.Info("IsAdministrator: {0}", flag);
			if (!flag)
			{
				Logger.Info("the process does not have admin privilages, exiting");
				int num = -31;
				if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
				{
					System.Windows.Forms.MessageBox.Show("Please retry with Admin privileges. Quitting for now.");
				}
				InstallationalStats.ReportFailure(num, installerProperties, vmName);
				Environment.Exit(num);
			}
			System.Windows.Forms.Application.ThreadException += delegate (object obj, ThreadExceptionEventArgs evt)
			{
				Logger.Error("Unhandled Thread Exception:");
				Logger.Error(evt.Exception.ToString());
				InstallationalStats.ReportFailure(-23, installerProperties, vmName);
				if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
				{
					InstallerUi.HideInstallaterForm();
					System.Windows.Forms.MessageBox.Show(string.Format("Failed to install {0}. Error: {1}", Strings.ProductDisplayName, evt.Exception.Message));
				}
				Environment.Exit(-23);
			};
			System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += delegate (object obj, UnhandledExceptionEventArgs evt)
			{
				Logger.Error("Unhandled Application Exception:");
				Logger.Error(evt.ExceptionObject.ToString());
				InstallationalStats.ReportFailure(-24, installerProperties, vmName);
				if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
				{
					InstallerUi.HideInstallaterForm();
					System.Windows.Forms.MessageBox.Show(string.Format("Failed to install {0}. Error: {1}", Strings.ProductDisplayName, ((Exception)evt.ExceptionObject).Message));
				}
				Environment.Exit(-24);
			};
			if (Utils.IsAlreadyRunning(Strings.InstallerLockName, out sInstallerLock))
			{
				Logger.Info(Process.GetCurrentProcess().ProcessName + " already running");
				Environment.Exit(-40);
			}
		}

		private static void SetCloudHost(InstallerProperties installerProperties)
		{
			string text = string.Empty;
			string text2 = string.Empty;
			if (installerProperties.IsUpgradeScenario)
			{
				text = RegistryManager.Instance.Host;
				text2 = RegistryManager.Instance.Host2;
			}
			else
			{
				text = (string)InstallerUtils.InstallerUtils.GetBrilaLixRegistryHKCUValue("Host", "", Strings.CloudHost);
				text2 = (string)InstallerUtils.InstallerUtils.GetBrilaLixRegistryHKCUValue("Host2", "", Strings.CloudHost2);
				Logger.Info("Setting Host: {0} and Host2: {1}", text, text2);
			}
			installerProperties.CloudHost = text;
			installerProperties.CloudHost2 = text2;
		}

		private static List<string> ParseArgs(string[] args, InstallerProperties installerProperties)
		{
			Logger.Info("ParseArgs start");
			List<string> list = new List<string>();
			string[] array = args;
			foreach (string text in array)
			{
				if (text.Equals("/s", StringComparison.OrdinalIgnoreCase) || text.Equals("-s", StringComparison.OrdinalIgnoreCase) || text.Equals(":s", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer running under silent mode");
					installerProperties.IsLaunchAppPlayerOnInstallation = false;
				}
				else if (text.Equals("/r", StringComparison.OrdinalIgnoreCase) || text.Equals("-r", StringComparison.OrdinalIgnoreCase) || text.Equals(":r", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer running under recover mode");
					installerProperties.IsRecoverMode = true;
				}
				else if (text.StartsWith("/in", StringComparison.OrdinalIgnoreCase) || text.StartsWith("-in", StringComparison.OrdinalIgnoreCase) || text.StartsWith(":in", StringComparison.OrdinalIgnoreCase))
				{
					int num = text.LastIndexOf(':');
					installerProperties.InstallerExeName = text.Substring(num + 1).Replace(".exe", "");
					Logger.Info("the installer parent process name is {0}", installerProperties.InstallerExeName);
				}
				else if (text.Equals("/d", StringComparison.OrdinalIgnoreCase) || text.Equals("-d", StringComparison.OrdinalIgnoreCase) || text.Equals(":d", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer running in dummy rollback mode");
					installerProperties.IsDummyRollBackScenario = true;
				}
				else if (text.Equals("/c", StringComparison.OrdinalIgnoreCase) || text.Equals("-c", StringComparison.OrdinalIgnoreCase) || text.Equals(":c", StringComparison.OrdinalIgnoreCase))
				{
					Logger.Info("installer is started by client");
					installerProperties.IsStartedByClient = true;
				}
				else
				{
					Logger.Info("Adding arg {0} to argsList", text);
					list.Add(text);
				}
			}
			Logger.Info("ParseArgs end");
			return list;
		}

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
				installerProperties.InstallDir = GetInstallDirPath(baseDirectory, false);
				Logger.Info("changing install dir path to {0}", installerProperties.InstallDir);
			}
			if (string.IsNullOrEmpty(installerProperties.DataDir) || !IsValidDrive(installerProperties.DataDir))
			{
				Logger.Info("data dir is not correct");
				if (Oem.Instance.IsInstallationForBGP)
				{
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

		private static string GetDataDirPath(string currentExePath, bool IsUseProgramFilesAsInstallDir)
		{
			Logger.Info("GetDataDirPath start");
			string text;
			if (IsUseProgramFilesAsInstallDir || Oem.Instance.IsUseProgramFilesAsInstallDir)
			{
				string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				text = Path.Combine(folderPath, "BrilaLix");
			}
			else
			{
				text = Path.Combine(currentExePath, "ProgramData");
			}
			Logger.Info("dataDirPath is {0}", text);
			Logger.Info("GetDataDirPath end");
			return text;
		}

		private static string GetInstallDirPath(string currentExePath, bool IsUseProgramFilesAsInstallDir)
		{
			Logger.Info("GetInstallDirPath start");
			string text;
			if (IsUseProgramFilesAsInstallDir || Oem.Instance.IsUseProgramFilesAsInstallDir)
			{
				string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				text = Path.Combine(folderPath, "BrilaLix");
			}
			else
			{
				text = Path.Combine(currentExePath, "ProgramFiles");
			}
			Logger.Info("the bluestacskInstallationDir path returned is {0}", text);
			Logger.Info("GetInstallDirPath end");
			return text;
		}
	}
}
