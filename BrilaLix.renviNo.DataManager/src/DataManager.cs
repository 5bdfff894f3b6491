/*
 * Runs a one-shot maintenance job on a virtual machine's user data while a progress window is
 * shown: backup, restore or factory reset, then optional RAM and CPU changes and a relaunch. Main
 * takes a single-instance mutex, parses the command line into the shared static sOpt, and sets the
 * VM name. It then starts PreferenceManage on a BackgroundWorker and runs the ProgressForm message
 * loop on the STA thread. The worker stops the running instance, performs the chosen operation,
 * applies settings, and ends the whole process with Environment.Exit. Folder dialogs and the
 * restart are marshalled onto the form's UI thread through UIHelper.RunOnUIThread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Locale;
using BrilaLix.renviNo.VmInstanceCommon;
using Microsoft.Win32;

namespace BrilaLix.renviNo.DataManager
{
	/// <summary>
	/// Holds only static members; no instance of this Form is created here, and the window on
	/// screen is ProgressForm.
	/// </summary>
	public class DataManager : Form
	{
		/// <summary>
		/// Written by Main before the worker starts, then read by the worker thread for every
		/// decision it makes.
		/// </summary>
		public static Opt sOpt;
		/// <summary>
		/// Kept in a static field so the mutex stays referenced for the process lifetime and a
		/// second launch sees it as taken.
		/// </summary>
		public static Mutex sDataManagerLock;
		/// <summary>
		/// Parse fills these from the arguments; unset flags stay false and unset ints stay 0,
		/// which PreferenceManage reads as "not requested".
		/// </summary>
		public class Opt : GetOpt
		{
			public bool restore;

			public bool backup;

			/// <summary>
			/// Megabytes handed to modifyvm --memory; 0 leaves RAM unchanged.
			/// </summary>
			public int setRam;

			public int setCpu;

			public bool relaunch;

			public bool factoryReset;

			/// <summary>
			/// When null, Backup and Restore ask for a folder with a dialog instead.
			/// </summary>
			public string path;

			/// <summary>
			/// Copied to DataManagerUtils.hideUI.
			/// </summary>
			public bool s;

			/// <summary>
			/// Selects the per-instance HTTP stop/start path instead of quitting and restarting the
			/// whole application.
			/// </summary>
			public bool c;

			/// <summary>
			/// Copied into MultiInstanceStrings.VmName, which picks the per-VM registry subkey used
			/// everywhere below.
			/// </summary>
			public string vmname = "Android";
		}
		[STAThread]
		public static void Main(string[] args)
		{
			string progressStyle;
			if (Utils.IsAlreadyRunning(BrilaLix.renviNo.Common.Strings.DataManagerLock, out sDataManagerLock))
			{
				Logger.Info(Process.GetCurrentProcess().ProcessName + " already running");
				Environment.Exit(0);
			}
			// Installed before parsing, so any later unhandled exception is logged and the process
			// exits with -1.
			InitExceptionHandlers();
			sOpt = new Opt();
			sOpt.Parse(args);
			// Set before the worker starts because every registry lookup on mVmKeys is indexed by
			// this name.
			MultiInstanceStrings.VmName = sOpt.vmname;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += PreferenceManage;
			backgroundWorker.RunWorkerAsync();
			// Backup and restore get a continuous bar; stopping, reset and settings changes get a
			// marquee.
			if (sOpt.restore || sOpt.backup)
			{
				progressStyle = "continuous";
			}
			else
			{
				progressStyle = "marquee";
			}
			DataManagerUtils.hideUI = sOpt.s;
			ProgressForm.Instance = new ProgressForm(progressStyle);
			// Blocks until the message loop ends; normally the worker's Environment.Exit ends the
			// process while still inside this call.
			Application.Run(ProgressForm.Instance);
			// Covers the case where the loop ends first, for example after Application.Exit, by
			// polling every 2 seconds until the worker finishes.
			while (backgroundWorker.IsBusy)
			{
				Thread.Sleep(2000);
			}
		}
		private static void InitExceptionHandlers()
		{
			Logger.InitUserLog();
			Logger.Info("CLR version {0}", Environment.Version);
			Logger.Info("IsAdministrator: {0}", Utils.IsAdministrator());
			Logger.Info("DataManager : Starting process at PID {0}", Process.GetCurrentProcess().Id);
			// Exceptions on the UI thread arrive here because CatchException is set below; each
			// one is logged and ends the process with -1.
			Application.ThreadException += delegate(object obj, ThreadExceptionEventArgs evt)
			{
				Logger.Error("BrilaLix Downloader : Unhandled Exception");
				Logger.Error(evt.Exception.ToString());
				Environment.Exit(-1);
			};
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			// Catches exceptions from other threads, including the BackgroundWorker, with the same
			// log-and-exit handling.
			AppDomain.CurrentDomain.UnhandledException += delegate(object obj, UnhandledExceptionEventArgs evt)
			{
				Logger.Error("BrilaLix Downloader : Unhandled Exception");
				Logger.Error(evt.ExceptionObject.ToString());
				Environment.Exit(-1);
			};
		}
		/// <summary>
		/// Writes the new size to the registry, then starts the external tool without waiting for
		/// it; any failure is only logged. With vmname "Android" and 2048 the arguments are:
		/// modifyvm "Android" --memory 2048.
		/// </summary>
		private static void SetRam(int newRamSize)
		{
			Logger.Info("In SetRam");
			try
			{
				RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].Memory = newRamSize;
				if (File.Exists(Path.Combine(RegistryManager.Instance.InstallDir, "BstkVMMgr.exe")))
				{
					new Process
					{
						StartInfo = 
						{
							FileName = Path.Combine(RegistryManager.Instance.InstallDir, "BstkVMMgr.exe"),
							Arguments = "modifyvm \"" + MultiInstanceStrings.VmName + "\" --memory " + newRamSize
						}
					}.Start();
				}
				else
				{
					Logger.Error("Could not update RAM in Bstk file. BstkVMMgr.exe does not exists.");
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Error Occured, Err: {0}", ex.ToString());
			}
		}
		/// <summary>
		/// Only updates the registry value; unlike SetRam it has no exception handling, so a
		/// failure reaches the domain handler and exits with -1.
		/// </summary>
		private static void SetCpu(int cpu)
		{
			Logger.Info("In SetCpu");
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].VCPUs = cpu;
		}
		/// <summary>
		/// A null path opens a folder dialog on the UI thread; Cancel ends the process with -1.
		/// dirPath is captured by the delegate so the selected folder can be read afterwards.
		/// </summary>
		private static void BackUp(string dataDir, string path = null)
		{
			Logger.Info("In backup");
			string dirPath = path;
			if (path == null)
			{
				UIHelper.RunOnUIThread(ProgressForm.Instance, delegate
				{
					FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
					folderBrowserDialog.Description = BrilaLix.renviNo.Locale.Strings.GetLocalizedString("SelectBackupText");
					DialogResult dialogResult = folderBrowserDialog.ShowDialog();
					if (dialogResult == DialogResult.Cancel)
					{
						Environment.Exit(-1);
					}
					dirPath = folderBrowserDialog.SelectedPath;
				});
			}
			// An empty string, whether passed in or returned by the dialog, also ends the process
			// with -1.
			if (!string.IsNullOrEmpty(dirPath))
			{
				DataManagerUtils.BackupData(dataDir, dirPath);
				Logger.Info("Backup successfully taken");
				return;
			}
			Logger.Error("Path is empty");
			Environment.Exit(-1);
		}
		/// <summary>
		/// Prompts like BackUp, but also requires that the source folder exists; otherwise it shows
		/// a localized error and exits with -1.
		/// </summary>
		private static void Restore(string dataDir, string dirPath = null)
		{
			if (dirPath == null)
			{
				UIHelper.RunOnUIThread(ProgressForm.Instance, delegate
				{
					FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
					folderBrowserDialog.Description = BrilaLix.renviNo.Locale.Strings.GetLocalizedString("SelectRestoreText");
					DialogResult dialogResult = folderBrowserDialog.ShowDialog();
					if (dialogResult == DialogResult.Cancel)
					{
						Environment.Exit(-1);
					}
					dirPath = folderBrowserDialog.SelectedPath;
				});
			}
			if (!string.IsNullOrEmpty(dirPath))
			{
				if (Directory.Exists(dirPath))
				{
					DataManagerUtils.RestoreData(dirPath, dataDir);
					Logger.Info("Data Successfully Restored");
					return;
				}
				DataManagerUtils.ShowErrorMsg(BrilaLix.renviNo.Locale.Strings.GetLocalizedString("IncorrectPathText"), BrilaLix.renviNo.Locale.Strings.GetLocalizedString("RestoreFailureText"));
				Environment.Exit(-1);
				return;
			}
			else
			{
				Logger.Error("Path is empty");
				Environment.Exit(-1);
				return;
			}
		}
		/// <summary>
		/// Runs the VM manager executable with "factoryreset" and waits for it. The runas verb
		/// requests elevation on systems other than XP. Only exit code 0 clears the cache and
		/// resets the registry. Other failures are logged and the method returns normally, so
		/// PreferenceManage still continues and exits with 0.
		/// </summary>
		private static void FactoryReset(string dataDir)
		{
			Logger.Info("Factory resetting user device");
			try
			{
				Logger.Info("starting VmManager exe for factory reset");
				string path = Path.Combine(RegistryManager.Instance.InstallDir, BrilaLix.renviNo.Common.Strings.VmManagerExe);
				Process process = new Process();
				process.StartInfo.FileName = path;
				process.StartInfo.Arguments = "factoryreset";
				if (!Utils.IsOSWinXP())
				{
					process.StartInfo.Verb = "runas";
				}
				process.Start();
				process.WaitForExit();
				if (process.ExitCode == 0)
				{
					// Deletes the contents of the cache folder but keeps the folder itself; a
					// deletion error is logged and ResetRegistry still runs.
					string cacheDir = Path.Combine(RegistryManager.Instance.GMInstallDir, "UserData\\Cache");
					Logger.Info("Deleting cache from " + cacheDir);
					try
					{
						DirectoryInfo directoryInfo = new DirectoryInfo(cacheDir);
						foreach (FileInfo file in directoryInfo.GetFiles())
						{
							file.Delete();
						}
						foreach (DirectoryInfo directory in directoryInfo.GetDirectories())
						{
							directory.Delete(true);
						}
					}
					catch (Exception ex)
					{
						Logger.Error("Failed to delete cache... Err : " + ex.ToString());
					}
					ResetRegistry();
				}
				else
				{
					Logger.Error("Error in doing Factory reset");
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to reset data/sdcard... Err : " + ex.ToString());
			}
		}
		/// <summary>
		/// Restores first-launch defaults under HKLM. It deletes saved window geometry and
		/// preference values, resets per-VM flags and GPS settings, recomputes feature bits from
		/// OEM defaults, and rewrites the appsfeatures and DPI tokens in the boot parameters.
		/// </summary>
		private static void ResetRegistry()
		{
			string baseKeyPath = "Software\\BrilaLix" + BrilaLix.renviNo.Common.Strings.GetOemTag();
			Logger.Info("changing gm config");
			string gmConfigPath = string.Format("{0}\\BrilaLixGameManager\\Config", baseKeyPath);
			RegistryManager.Instance.IsFirstTimeLaunch = 1;
			RegistryManager.Instance.OneTimeSetupDone = 0;
			DeleteRegistry(gmConfigPath, "GMLeft");
			DeleteRegistry(gmConfigPath, "GMTop");
			DeleteRegistry(gmConfigPath, "GMHeight");
			DeleteRegistry(gmConfigPath, "GMWidth");
			DeleteRegistry(gmConfigPath, "BTVLeft");
			DeleteRegistry(gmConfigPath, "BTVTop");
			DeleteRegistry(gmConfigPath, "BTVHeight");
			DeleteRegistry(gmConfigPath, "BTVWidth");
			DeleteRegistry(gmConfigPath, "ChatLeft");
			DeleteRegistry(gmConfigPath, "ChatTop");
			DeleteRegistry(gmConfigPath, "ChatHeight");
			DeleteRegistry(gmConfigPath, "ChatWidth");
			DeleteRegistry(gmConfigPath, "DefaultLauncher");
			Logger.Info("changing gm preference");
			string gmPreferencesPath = string.Format("{0}\\BrilaLixGameManager\\Preferences", baseKeyPath);
			DeleteRegistry(gmPreferencesPath, "Locale");
			DeleteRegistry(gmPreferencesPath, "KeyboardLayout");
			DeleteRegistry(gmPreferencesPath, "HideBTVWindow");
			DeleteRegistry(gmPreferencesPath, "NotificationData");
			DeleteRegistry(gmPreferencesPath, "Hidetabs");
			DeleteRegistry(gmPreferencesPath, "AutomaticUpdate");
			DeleteRegistry(gmPreferencesPath, "ShowLeftToolBar");
			DeleteRegistry(gmPreferencesPath, "BrilaLixCloseWarning");
			DeleteRegistry(gmPreferencesPath, "EnableGamepad");
			DeleteRegistry(gmPreferencesPath, "IsWorkingModeDesktop");
			DeleteRegistry(gmPreferencesPath, "AndroidDPI");
			DeleteRegistry(gmPreferencesPath, "KeepGMRunning");
			DeleteRegistry(gmPreferencesPath, "DisablePowerPlanSwitching");
			Logger.Info("changing guest config");
			string guestConfigPath = string.Format("{0}\\Guests\\" + MultiInstanceStrings.VmName + "\\Config", baseKeyPath);
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].ConfigSynced = 0;
			uint featuresHigh;
			uint features;
			// Splits the OEM feature value into high and low 32-bit halves, stored as ints in the
			// registry.
			Features.GetHighLowFeatures(Oem.Instance.WindowsOEMFeatures, out featuresHigh, out features);
			RegistryManager.Instance.Features = (int)features;
			RegistryManager.Instance.FeaturesHigh = (int)featuresHigh;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsLatitude = "";
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsLongitude = "";
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsMode = 1;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsSource = 0;
			DeleteRegistry(guestConfigPath, "ImeSelected");
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].IsFrontendFirstLaunch = 1;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].ServiceStoppedGracefully = 1;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].SoftControlBarHeightLandscape = 0;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].SoftControlBarHeightPortrait = 0;
			// Deleted rather than set, so the stored CPU count is removed.
			DeleteRegistry(guestConfigPath, "VCPUs");
			Logger.Info("Setting boot params");
			string bootParams = RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters;
			string appsFeaturesKey = "appsfeatures";
			uint appsFeatures = 0u;
			// Boot parameters are space-separated key=value tokens. For "x=1 appsfeatures=5
			// DPI=240" the appsfeatures token becomes "appsfeatures=<OEM bits>". Only the first
			// match is changed, and nothing is added when the key is absent.
			foreach (string param in bootParams.Split(' '))
			{
				if (param.Split('=')[0].Equals(appsFeaturesKey))
				{
					Logger.Info("the current apps feature bits are " + param);
					appsFeatures = Convert.ToUInt32(Oem.Instance.AppsOEMFeaturesBits);
					Logger.Info("the original feature bits is {0}", appsFeatures);
					string newBootParams = string.Format("{0}={1}", appsFeaturesKey, appsFeatures);
					bootParams = bootParams.Replace(param, newBootParams);
					Logger.Info("the new bootParams are {0}", bootParams);
					RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters = bootParams;
					Logger.Info("new bootparams set in registry");
					break;
				}
			}
			// Re-read so the DPI edit starts from the value just written.
			bootParams = RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters;
			string dpiKey = null;
			foreach (string param in bootParams.Split(' '))
			{
				// Matches case-insensitively. For "DPI=240" the token becomes "DPI=160", or
				// "DPI=<CustomDPI>" when the OEM sets one; dpiKey only records that a token was
				// found.
				if (param.StartsWith("DPI=", StringComparison.OrdinalIgnoreCase))
				{
					dpiKey = param.Split('=')[0];
					Logger.Info("current dpi value is : " + dpiKey);
					string currentDpi = param.Split('=')[1];
					string newDpi = "";
					if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
					{
						newDpi = string.Format("DPI={0}", Oem.Instance.CustomDPI);
					}
					else
					{
						newDpi = "DPI=160";
					}
					Logger.Info("new dpi value is " + newDpi);
					string oldDpi = string.Format("DPI={0}", currentDpi);
					RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters = bootParams.Replace(oldDpi, newDpi);
					break;
				}
			}
			// With no DPI token, one is appended after a space, for example "x=1 appsfeatures=7
			// DPI=160".
			if (dpiKey == null)
			{
				string dpi = "DPI=160";
				if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
				{
					dpi = string.Format("DPI={0}", Oem.Instance.CustomDPI);
				}
				RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters = string.Format("{0} {1}", bootParams, dpi);
			}
			Logger.Info("Resetting registry done");
		}
		/// <summary>
		/// A missing value is ignored because throwOnMissingValue is false. A missing key makes
		/// OpenSubKey return null, and the resulting exception is caught and logged, as is a denied
		/// write.
		/// </summary>
		private static void DeleteRegistry(string path, string val)
		{
			try
			{
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(path, true);
				registryKey.DeleteValue(val, false);
				registryKey.Flush();
				registryKey.Close();
			}
			catch
			{
				Logger.Info("Failed to delete value : " + val + " at path : " + path);
			}
		}
		/// <summary>
		/// The worker body. The instance is stopped before any data is touched. Restore takes
		/// priority over backup, and backup over factory reset. RAM and CPU changes are applied
		/// after any of these, or alone. The final Environment.Exit(0) also ends the UI loop, while
		/// failing branches exit with -1 earlier.
		/// </summary>
		private static void PreferenceManage(object sender, DoWorkEventArgs e)
		{
			Logger.Info("In Preference Manage");
			if (sOpt.c)
			{
				StopClientInstance();
			}
			else
			{
				DataManagerUtils.QuitBrilaLix();
			}
			string dataDir = RegistryManager.Instance.DataDir;
			// Set only after quitting finishes, so readers of this flag can tell the running
			// instance is down.
			DataManagerUtils.sQuittingDone = true;
			if (sOpt.restore)
			{
				if (sOpt.path == null)
				{
					Restore(dataDir, null);
				}
				else
				{
					Restore(dataDir, sOpt.path);
				}
			}
			else
			{
				if (sOpt.backup)
				{
					if (sOpt.path == null)
					{
						BackUp(dataDir, null);
					}
					else
					{
						BackUp(dataDir, sOpt.path);
					}
				}
				else
				{
					if (sOpt.factoryReset)
					{
						FactoryReset(dataDir);
					}
				}
			}
			if (sOpt.setRam != 0)
			{
				SetRam(sOpt.setRam);
			}
			if (sOpt.setCpu != 0)
			{
				SetCpu(sOpt.setCpu);
			}
			if (sOpt.relaunch)
			{
				if (sOpt.c)
				{
					StartClientInstance();
				}
				else
				{
					CloseAndRestart();
				}
			}
			Logger.Info("Exiting with error code 0");
			Environment.Exit(0);
		}
		/// <summary>
		/// Pings the local partner server for this VM. If the reply contains "true", it asks the
		/// server to start the instance, and a failure there is only logged. A different reply or a
		/// ping exception falls back to a full restart.
		/// </summary>
		private static void StartClientInstance()
		{
			Logger.Info("Starting client");
			try
			{
				string uri = string.Format("http://127.0.0.1:{0}/{1}", RegistryManager.Instance.PartnerServerPort, "ping");
				string response = BrilaLix.renviNo.Common.HTTP.Client.Get(uri, null, false, sOpt.vmname);
				Logger.Info("response for ping from : " + sOpt.vmname + " resp : " + response);
				if (response.Contains("true"))
				{
					string startUri = string.Format("http://127.0.0.1:{0}/{1}", RegistryManager.Instance.PartnerServerPort, BrilaLix.renviNo.Common.Strings.StartInstanceUri);
					try
					{
						BrilaLix.renviNo.Common.HTTP.Client.Post(startUri, null, null, false, sOpt.vmname);
					}
					catch (Exception ex)
					{
						Logger.Error("Failed to start instance...Err : " + ex.ToString());
					}
				}
				else
				{
					CloseAndRestart();
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Failed in pinging client... Err : " + ex.ToString());
				CloseAndRestart();
			}
		}
		/// <summary>
		/// A failed stop request is only logged; the host is still polled up to 20 times, one
		/// second apart. If it is still running after that, the process exits with -1 so that data
		/// is never changed under a live instance.
		/// </summary>
		private static void StopClientInstance()
		{
			string uri = string.Format("http://127.0.0.1:{0}/{1}", RegistryManager.Instance.PartnerServerPort, BrilaLix.renviNo.Common.Strings.StopInstanceUri);
			try
			{
				Logger.Info("killing instance url : " + uri);
				BrilaLix.renviNo.Common.HTTP.Client.Get(uri, null, false, sOpt.vmname);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to kill instance : " + sOpt.vmname + "...Err : " + ex.ToString());
			}
			for (int i = 0; i < 20; i++)
			{
				if (!Utils.CheckPlusHost(sOpt.vmname))
				{
					Logger.Info("DataManager: Plus Host process stopped");
					break;
				}
				Logger.Info("DataManager: Plus Host process not stopped yet");
				Thread.Sleep(1000);
			}
			if (Utils.CheckPlusHost(sOpt.vmname))
			{
				Logger.Error("Plus Host process not stopped yet...Exiting data manager");
				Environment.Exit(-1);
			}
		}
		public static void CloseDataManager()
		{
			Logger.Info("All done. Data Manager is closing now");
			// Ends the message loop, so Main returns from Application.Run and waits for the
			// worker.
			Application.Exit();
		}
		/// <summary>
		/// Runs on the UI thread: it hides the progress window, launches the partner executable
		/// with the quoted VM name, and ends the message loop. The calling worker then goes on to
		/// its own Environment.Exit(0).
		/// </summary>
		public static void CloseAndRestart()
		{
			Logger.Info("restarting now...");
			UIHelper.RunOnUIThread(ProgressForm.Instance, delegate
			{
				ProgressForm.Instance.Hide();
				new Process
				{
					StartInfo = 
					{
						FileName = Utils.GetPartnerExecutablePath(),
						Arguments = "\"" + MultiInstanceStrings.VmName + "\"",
						UseShellExecute = false
					}
				}.Start();
				Application.Exit();
			});
		}
	}
}
