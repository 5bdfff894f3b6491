/*
 * Entry point of the uninstaller executable. It sets up logging and crash handlers, installs a
 * certificate check that passes only error-free certificates, and parses the switches. With the
 * temp switch it relaunches a copy of itself from the temp folder and exits. Otherwise it makes
 * the process DPI aware and runs the WinForms loop with UninstallationForm. The static flags set
 * by ParseArgs are forwarded to the relaunched copy, given to the form, and read by the crash
 * handlers to hide error dialogs during an upgrade.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using System.Net.Security;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Uninstaller
{
    internal static class Uninstaller
    {
        /// <summary>
        /// Set only by ParseArgs, which runs before anything reads these flags.
        /// </summary>
        static bool sIsUninstallDuringUpgrade = false;
        static bool sIsCopyToTempAndRun = false;
        static bool sIsToKeepAppData = false;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // Comes first so logging and the crash handlers are in place while the arguments are
            // parsed.
            Init();

            // Passes a certificate only when there are no policy errors, so any chain or name
            // mismatch fails the HTTPS request.
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            ParseArgs(args);
            // This path ends with Environment.Exit and never returns to set up the form.
            if (sIsCopyToTempAndRun)
            {
                Logger.Info("copy and run installer from temp set to true");
                CopyAndRunUninstallerFromTemp();
            }

            // SetProcessDPIAware does not exist on Windows XP, so the call is skipped there.
            if(!Utils.IsOSWinXP())
            {
                SetProcessDPIAware();
            }

            // Setup Windows form.
            Application.EnableVisualStyles();
            // Has to run before any window is created, otherwise it throws.
            Application.SetCompatibleTextRenderingDefault(false);

            UninstallationForm dlg = new UninstallationForm(sIsUninstallDuringUpgrade, sIsToKeepAppData);
            // Run gets no main form, so the loop ends only when Application.Exit is called or the
            // process exits.
            Application.Run();

            Logger.Info("the uinstaller is returing with exit code 0");
            return 0;
        }

        /// <summary>
        /// Copies the uninstaller exe, its config, tag.txt, the product image and two DLLs into the
        /// temp folder. Any source file that is missing is skipped. The copy is started with the
        /// upgrade and keep flags but not the temp switch, so it does not relaunch itself again.
        /// This process then exits with code 0.
        /// </summary>
        static void CopyAndRunUninstallerFromTemp()
        {
            Logger.Info("CopyAndRunUninstallerFromTemp Start");

            string tempPath = Path.GetTempPath();
            string brilalixInstallDir = RegistryManager.Instance.InstallDir;

            string srcPath = Path.Combine(brilalixInstallDir, Common.Strings.BrilalixUninstallerExeName);
            string destPath = Path.Combine(tempPath, Common.Strings.BrilalixUninstallerExeName);
            string uninstallerTempPath = destPath;
            FileCopyToTemp(srcPath, destPath);

            srcPath = Path.Combine(brilalixInstallDir, Common.Strings.BrilalixUninstallerExeConfigName);
            destPath = Path.Combine(tempPath, Common.Strings.BrilalixUninstallerExeConfigName);
            FileCopyToTemp(srcPath, destPath);

            srcPath = Path.Combine(brilalixInstallDir, "tag.txt");
            destPath = Path.Combine(tempPath, "tag.txt");
            FileCopyToTemp(srcPath, destPath);

            srcPath = Common.Strings.ProductImageCompletePath;
            destPath = Path.Combine(tempPath, Common.Strings.ProductImageName);
            FileCopyToTemp(srcPath, destPath);

            srcPath = Path.Combine(brilalixInstallDir, "HD-InstallerUtils.dll");
            destPath = Path.Combine(tempPath, "HD-InstallerUtils.dll");
            FileCopyToTemp(srcPath, destPath);

            srcPath = Path.Combine(brilalixInstallDir, "HD-Common-x86.dll");
            destPath = Path.Combine(tempPath, "HD-Common-x86.dll");
            FileCopyToTemp(srcPath, destPath);            

            Logger.Info("All files copied, starting File exectuion from temp path");
            Process process = new Process();
            process.StartInfo.FileName = uninstallerTempPath;
            // Rebuilds the flags. Upgrade plus keep gives "/u Keep_App", keep alone gives
            // "Keep_App", and neither gives an empty string.
            process.StartInfo.Arguments = (sIsUninstallDuringUpgrade ? "/u " : "") + (sIsToKeepAppData ? "Keep_App" : "");
            Logger.Info("Starting uninstaller process from temp path");
            process.Start();
            Logger.Info("CopyAndRunUninstallerFromTemp End");
            Logger.Info("Unistall process started , exiting");
            Environment.Exit(0);
        }

        /// <summary>
        /// The existing target is deleted first because File.Copy without overwrite throws when the
        /// file is already there.
        /// </summary>
        static void FileCopyToTemp(string srcFilePath, string destFilePath)
        {
            if(!File.Exists(srcFilePath))
            {
                Logger.Info("srcfile does not exists {0}", srcFilePath);
                return;
            }

            Logger.Info("Copying file {0} to location {1}", srcFilePath, destFilePath);
            if(File.Exists(destFilePath))
            {
                Logger.Info("File already exists at {0}, deleting it now", destFilePath);
                File.Delete(destFilePath);
            }
            File.Copy(srcFilePath, destFilePath);
        }

        /// <summary>
        /// Matching ignores case, and each switch takes a slash, dash or colon prefix. Unknown
        /// arguments are ignored, and repeats just set the same flag again.
        /// </summary>
        static void ParseArgs(string[] args)
        {
            Logger.Info("Parsing args to installer");
            foreach(string arg in args)
            {
                if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("-u", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals(":u", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("The uninstall for upgrading process");
                    sIsUninstallDuringUpgrade = true;
                    continue;
                }
                else if (arg.Equals("/tmp", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("-tmp", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals(":tmp", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Argument provided to copy and run uninstaller from temp folder");
                    sIsCopyToTempAndRun = true;
                }
                if (arg.Equals("Keep_App",StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Argument provided to save the app data");
                    sIsToKeepAppData = true;
                }
            }
        }

        /// <summary>
        /// Used as the global HTTPS certificate check for the process.
        /// </summary>
        static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        static void Init()
        {
            // The log path comes from the installer helpers, and the log is opened with the
            // "Installer" tag.
            string logPath = InstallerUtils.InstallerUtils.GetUnInstallerLogPath();
            Logger.InitLogAtPath(logPath, "Installer", false);
            Logger.Info("CLR version {0}", Environment.Version);
            Logger.Info("IsAdministrator: {0}", Utils.IsAdministrator());
            // Handles UI-thread exceptions. The process ends with -2, after showing a message box
            // only when the OEM allows UI and this is not an upgrade.
            Application.ThreadException += (obj, evt) =>
            {
                Logger.Error("Unhandled Thread Exception:");
                Logger.Error(evt.Exception.ToString());
                if (Common.Oem.Instance.IsShowUIDuringInstallationUninstallation && !sIsUninstallDuringUpgrade)
                {
                    MessageBox.Show("Failed to Uninstall BrilaLix. error: " + evt.Exception.Message);
                }
                Environment.Exit(-2);
            };

            // Sends UI-thread exceptions to the ThreadException handler above instead of the
            // default dialog. This must be set before any window exists.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Handles exceptions from other threads, ending with -3. Together with -2 above, this
            // separates crashes from the normal exit code 0.
            AppDomain.CurrentDomain.UnhandledException += (obj, evt) =>
            {
                Logger.Error("Unhandled Application Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                if (Common.Oem.Instance.IsShowUIDuringInstallationUninstallation && !sIsUninstallDuringUpgrade)
                {
                    MessageBox.Show("Failed to Uninstall BrilaLix. error: " + ((Exception)(evt.ExceptionObject)).Message);
                }
                Environment.Exit(-3);
            };
            
        }
    }
}
