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
	public class DataManager : Form
	{
		public static DataManager.Opt sOpt;
		public static Mutex sDataManagerLock;
		public class Opt : GetOpt
		{
			public bool restore;

			public bool backup;

			public int setRam;

			public int setCpu;

			public bool relaunch;

			public bool factoryReset;

			public string path;

			public bool s;

			public bool c;

			public string vmname = "Android";
		}
		[STAThread]
		public static void Main(string[] args)
		{
			string text = null;
			if (Utils.IsAlreadyRunning(BrilaLix.renviNo.Common.Strings.DataManagerLock, out DataManager.sDataManagerLock))
			{
				Logger.Info(Process.GetCurrentProcess().ProcessName + " already running");
				Environment.Exit(0);
			}
			DataManager.InitExceptionHandlers();
			DataManager.sOpt = new DataManager.Opt();
			DataManager.sOpt.Parse(args);
			MultiInstanceStrings.VmName = DataManager.sOpt.vmname;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += new DoWorkEventHandler(DataManager.PreferenceManage);
			backgroundWorker.RunWorkerAsync();
			if (DataManager.sOpt.restore || DataManager.sOpt.backup)
			{
				text = "continuous";
			}
			else
			{
				text = "marquee";
			}
			DataManagerUtils.hideUI = DataManager.sOpt.s;
			ProgressForm.Instance = new ProgressForm(text);
			Application.Run(ProgressForm.Instance);
			while (backgroundWorker.IsBusy)
			{
				Thread.Sleep(2000);
			}
		}
		private static void InitExceptionHandlers()
		{
			Logger.InitUserLog();
			Logger.Info("CLR version {0}", new object[]
			{
				Environment.Version
			});
			Logger.Info("IsAdministrator: {0}", new object[]
			{
				Utils.IsAdministrator()
			});
			Logger.Info("DataManager : Starting process at PID {0}", new object[]
			{
				Process.GetCurrentProcess().Id
			});
			Application.ThreadException += delegate(object obj, ThreadExceptionEventArgs evt)
			{
				Logger.Error("BrilaLix Downloader : Unhandled Exception");
				Logger.Error(evt.Exception.ToString());
				Environment.Exit(-1);
			};
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += delegate(object obj, UnhandledExceptionEventArgs evt)
			{
				Logger.Error("BrilaLix Downloader : Unhandled Exception");
				Logger.Error(evt.ExceptionObject.ToString());
				Environment.Exit(-1);
			};
		}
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
							Arguments = string.Concat(new object[]
							{
								"modifyvm \"",
								MultiInstanceStrings.VmName,
								"\" --memory ",
								newRamSize
							})
						}
					}.Start();
				}
				else
				{
					Logger.Error("Could not update RAM in Bstk file. BstkVMMgr.exe does not exists.");
				}
			}
			catch (Exception newExceptionSeen)
			{
				Logger.Error("Error Occured, Err: {0}", new object[]
				{
					newExceptionSeen.ToString()
				});
			}
		}
		private static void SetCpu(int cpu)
		{
			Logger.Info("In SetCpu");
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].VCPUs = cpu;
		}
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
			if (!string.IsNullOrEmpty(dirPath))
			{
				DataManagerUtils.BackupData(dataDir, dirPath);
				Logger.Info("Backup successfully taken");
				return;
			}
			Logger.Error("Path is empty");
			Environment.Exit(-1);
		}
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
				int exitCode = process.ExitCode;
				if (exitCode == 0)
				{
					string path2 = Path.Combine(RegistryManager.Instance.GMInstallDir, "UserData\\Cache");
					Logger.Info("Deleting cache from " + path2);
					try
					{
						DirectoryInfo directoryInfo = new DirectoryInfo(path2);
						FileInfo[] files = directoryInfo.GetFiles();
						for (int i = 0; i < files.Length; i++)
						{
							FileInfo fileInfo = files[i];
							fileInfo.Delete();
						}
						DirectoryInfo[] directories = directoryInfo.GetDirectories();
						for (int j = 0; j < directories.Length; j++)
						{
							DirectoryInfo directoryInfo2 = directories[j];
							directoryInfo2.Delete(true);
						}
					}
					catch (Exception newExceptionSeen)
					{
						Logger.Error("Failed to delete cache... Err : " + newExceptionSeen.ToString());
					}
					DataManager.ResetRegistry();
				}
				else
				{
					Logger.Error("Error in doing Factory reset");
				}
			}
			catch (Exception newExceptionSeen)
			{
				Logger.Error("Failed to reset data/sdcard... Err : " + newExceptionSeen.ToString());
			}
		}
		private static void ResetRegistry()
		{
			string str = "Software\\BrilaLix" + BrilaLix.renviNo.Common.Strings.GetOemTag();
			Logger.Info("changing gm config");
			string text = string.Format("{0}\\BrilaLixGameManager\\Config", str);
			RegistryManager.Instance.IsFirstTimeLaunch = 1;
			RegistryManager.Instance.OneTimeSetupDone = 0;
			DataManager.DeleteRegistry(text, "GMLeft");
			DataManager.DeleteRegistry(text, "GMTop");
			DataManager.DeleteRegistry(text, "GMHeight");
			DataManager.DeleteRegistry(text, "GMWidth");
			DataManager.DeleteRegistry(text, "BTVLeft");
			DataManager.DeleteRegistry(text, "BTVTop");
			DataManager.DeleteRegistry(text, "BTVHeight");
			DataManager.DeleteRegistry(text, "BTVWidth");
			DataManager.DeleteRegistry(text, "ChatLeft");
			DataManager.DeleteRegistry(text, "ChatTop");
			DataManager.DeleteRegistry(text, "ChatHeight");
			DataManager.DeleteRegistry(text, "ChatWidth");
			DataManager.DeleteRegistry(text, "DefaultLauncher");
			Logger.Info("changing gm preference");
			string text2 = string.Format("{0}\\BrilaLixGameManager\\Preferences", str);
			DataManager.DeleteRegistry(text2, "Locale");
			DataManager.DeleteRegistry(text2, "KeyboardLayout");
			DataManager.DeleteRegistry(text2, "HideBTVWindow");
			DataManager.DeleteRegistry(text2, "NotificationData");
			DataManager.DeleteRegistry(text2, "Hidetabs");
			DataManager.DeleteRegistry(text2, "AutomaticUpdate");
			DataManager.DeleteRegistry(text2, "ShowLeftToolBar");
			DataManager.DeleteRegistry(text2, "BrilaLixCloseWarning");
			DataManager.DeleteRegistry(text2, "EnableGamepad");
			DataManager.DeleteRegistry(text2, "IsWorkingModeDesktop");
			DataManager.DeleteRegistry(text2, "AndroidDPI");
			DataManager.DeleteRegistry(text2, "KeepGMRunning");
			DataManager.DeleteRegistry(text2, "DisablePowerPlanSwitching");
			Logger.Info("changing guest config");
			string text3 = string.Format("{0}\\Guests\\" + MultiInstanceStrings.VmName + "\\Config", str);
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].ConfigSynced = 0;
			ulong customWindowsOEMFeatures = Oem.Instance.WindowsOEMFeatures;
			uint customOem;
			uint num;
			Features.GetHighLowFeatures(customWindowsOEMFeatures, out customOem, out num);
			RegistryManager.Instance.Features = (int)num;
			RegistryManager.Instance.FeaturesHigh = (int)customOem;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsLatitude = "";
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsLongitude = "";
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsMode = 1;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].GpsSource = 0;
			DataManager.DeleteRegistry(text3, "ImeSelected");
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].IsFrontendFirstLaunch = 1;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].ServiceStoppedGracefully = 1;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].SoftControlBarHeightLandscape = 0;
			RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].SoftControlBarHeightPortrait = 0;
			DataManager.DeleteRegistry(text3, "VCPUs");
			Logger.Info("Setting boot params");
			string text4 = RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters;
			string[] array = text4.Split(new char[]
			{
				' '
			});
			string str2 = "appsfeatures";
			uint num2 = 0u;
			string[] array2 = array;
			for (int i = 0; i < array2.Length; i++)
			{
				string text5 = array2[i];
				string[] array3 = text5.Split(new char[]
				{
					'='
				});
				if (array3[0].Equals(str2))
				{
					string text6 = text5;
					Logger.Info("the current apps feature bits are " + text6);
					num2 = Convert.ToUInt32(Oem.Instance.AppsOEMFeaturesBits);
					Logger.Info("the original feature bits is {0}", new object[]
					{
						num2
					});
					string newBootParams = string.Format("{0}={1}", str2, num2);
					text4 = text4.Replace(text6, newBootParams);
					Logger.Info("the new bootParams are {0}", new object[]
					{
						text4
					});
					RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters = text4;
					Logger.Info("new bootparams set in registry");
					break;
				}
			}
			text4 = RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters;
			array = text4.Split(new char[]
			{
				' '
			});
			string dpiKey = null;
			string[] array4 = array;
			for (int j = 0; j < array4.Length; j++)
			{
				string text7 = array4[j];
				if (text7.StartsWith("DPI=", StringComparison.OrdinalIgnoreCase))
				{
					dpiKey = text7.Split(new char[]
					{
						'='
					})[0];
					Logger.Info("current dpi value is : " + dpiKey);
					string text8 = text7.Split(new char[]
					{
						'='
					})[1];
					string text9 = "";
					if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
					{
						text9 = string.Format("DPI={0}", Oem.Instance.CustomDPI);
					}
					else
					{
						text9 = "DPI=160";
					}
					Logger.Info("new dpi value is " + text9);
					string text10 = string.Format("DPI={0}", text8);
					string text11 = text4.Replace(text10, text9);
					RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters = text11;
					break;
				}
			}
			if (dpiKey == null)
			{
				string str3 = "DPI=160";
				if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
				{
					str3 = string.Format("DPI={0}", Oem.Instance.CustomDPI);
				}
				string value = string.Format("{0} {1}", text4, str3);
				RegistryManager.Instance.mVmKeys[MultiInstanceStrings.VmName].BootParameters = value;
			}
			Logger.Info("Resetting registry done");
		}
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
		private static void PreferenceManage(object sender, DoWorkEventArgs e)
		{
			Logger.Info("In Preference Manage");
			if (DataManager.sOpt.c)
			{
				DataManager.StopClinetInstance();
			}
			else
			{
				DataManagerUtils.QuitBrilaLix();
			}
			string dataDir = RegistryManager.Instance.DataDir;
			DataManagerUtils.sQuittingDone = true;
			if (DataManager.sOpt.restore)
			{
				if (DataManager.sOpt.path == null)
				{
					DataManager.Restore(dataDir, null);
				}
				else
				{
					DataManager.Restore(dataDir, DataManager.sOpt.path);
				}
			}
			else
			{
				if (DataManager.sOpt.backup)
				{
					if (DataManager.sOpt.path == null)
					{
						DataManager.BackUp(dataDir, null);
					}
					else
					{
						DataManager.BackUp(dataDir, DataManager.sOpt.path);
					}
				}
				else
				{
					if (DataManager.sOpt.factoryReset)
					{
						DataManager.FactoryReset(dataDir);
					}
				}
			}
			if (DataManager.sOpt.setRam != 0)
			{
				DataManager.SetRam(DataManager.sOpt.setRam);
			}
			if (DataManager.sOpt.setCpu != 0)
			{
				DataManager.SetCpu(DataManager.sOpt.setCpu);
			}
			if (DataManager.sOpt.relaunch)
			{
				if (DataManager.sOpt.c)
				{
					DataManager.StartClientInstance();
				}
				else
				{
					DataManager.CloseAndRestart();
				}
			}
			Logger.Info("Exiting with error code 0");
			Environment.Exit(0);
		}
		private static void StartClientInstance()
		{
			Logger.Info("Starting client");
			try
			{
				string uri = string.Format("http://127.0.0.1:{0}/{1}", RegistryManager.Instance.PartnerServerPort, "ping");
				string text = BrilaLix.renviNo.Common.HTTP.Client.Get(uri, null, false, DataManager.sOpt.vmname);
				Logger.Info("response for ping from : " + DataManager.sOpt.vmname + " resp : " + text);
				if (text.Contains("true"))
				{
					string uri2 = string.Format("http://127.0.0.1:{0}/{1}", RegistryManager.Instance.PartnerServerPort, BrilaLix.renviNo.Common.Strings.StartInstanceUri);
					try
					{
						BrilaLix.renviNo.Common.HTTP.Client.Post(uri2, null, null, false, DataManager.sOpt.vmname);
					}
					catch (Exception newExceptionSeen)
					{
						Logger.Error("Failed to start instance...Err : " + newExceptionSeen.ToString());
					}
				}
				else
				{
					DataManager.CloseAndRestart();
				}
			}
			catch (Exception newExceptionSeen2)
			{
				Logger.Error("Failed in pinging client... Err : " + newExceptionSeen2.ToString());
				DataManager.CloseAndRestart();
			}
		}
		private static void StopClinetInstance()
		{
			string uri = string.Format("http://127.0.0.1:{0}/{1}", RegistryManager.Instance.PartnerServerPort, BrilaLix.renviNo.Common.Strings.StopInstanceUri);
			try
			{
				Logger.Info("killing instance url : " + uri);
				BrilaLix.renviNo.Common.HTTP.Client.Get(uri, null, false, DataManager.sOpt.vmname);
			}
			catch (Exception newExceptionSeen)
			{
				Logger.Error("Failed to kill instance : " + DataManager.sOpt.vmname + "...Err : " + newExceptionSeen.ToString());
			}
			for (int i = 0; i < 20; i++)
			{
				if (!Utils.CheckPlusHost(DataManager.sOpt.vmname))
				{
					Logger.Info("DataManager: Plus Host process stopped");
					break;
				}
				Logger.Info("DataManager: Plus Host process not stopped yet");
				Thread.Sleep(1000);
			}
			if (Utils.CheckPlusHost(DataManager.sOpt.vmname))
			{
				Logger.Error("Plus Host process not stopped yet...Exiting data manager");
				Environment.Exit(-1);
			}
		}
		public static void CloseDataManager()
		{
			Logger.Info("All done. Data Manager is closing now");
			Application.Exit();
		}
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
