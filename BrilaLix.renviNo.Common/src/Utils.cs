using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Helpers the programs share: running tools, copying folders, temp-folder backups and the
    /// values the install statistics send.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Writes value to the file fileName in the temp folder, replacing an older one.
        /// </summary>
        public static void BackUpToTemp(string value, string fileName)
        {
            string path = Path.Combine(Path.GetTempPath(), fileName);
            Logger.Info("Backing up to {0}", path);
            File.WriteAllText(path, value ?? "");
        }

        /// <summary>
        /// Converts the sparse image folder into a vdi image with the given uuid by running the
        /// block device tool; true when the tool succeeds.
        /// </summary>
        public static bool ConvertSparseToVdi(string toolPath, string sparseDir, string vdiPath, string uuid)
        {
            string args = string.Format("sparse-to-vdi \"{0}\" \"{1}\" \"{2}\"", sparseDir, vdiPath, uuid);
            return RunCmd(toolPath, args) == 0;
        }

        /// <summary>
        /// Copies the folder src with all it holds into dst, overwriting files; a missing src copies nothing.
        /// </summary>
        public static void CopyRecursive(string src, string dst)
        {
            CopyRecursive(src, dst, null);
        }

        /// <summary>
        /// As CopyRecursive, but leaves out every folder named "My Apps".
        /// </summary>
        public static void CopyRecursiveEscapeMyApps(string src, string dst)
        {
            CopyRecursive(src, dst, "My Apps");
        }

        private static void CopyRecursive(string src, string dst, string skipDir)
        {
            if (!Directory.Exists(src))
            {
                Logger.Info("Nothing to copy, {0} does not exist", src);
                return;
            }
            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
            {
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(src))
            {
                string name = Path.GetFileName(dir);
                if (!name.Equals(skipDir, StringComparison.OrdinalIgnoreCase))
                {
                    CopyRecursive(dir, Path.Combine(dst, name), skipDir);
                }
            }
        }

        /// <summary>
        /// The memory in MB given to a VM: the first VM gets more on a machine with more memory,
        /// every other VM 1024.
        /// </summary>
        public static int GetAndroidVMMemory(bool isFirstVm)
        {
            if (!isFirstVm)
            {
                return 1024;
            }
            ulong totalMb = new ComputerInfo().TotalPhysicalMemory / (1024 * 1024);
            if (totalMb >= 8192)
            {
                return 2048;
            }
            return totalMb >= 4096 ? 1536 : 1024;
        }

        /// <summary>
        /// The URL the install statistics go to, on the cloud host the product's settings name
        /// (HKLM), else the one the user's settings name (HKCU\Software\BrilaLix Host), else the default.
        /// </summary>
        public static string GetInstallStatsUrl()
        {
            string host = RegistryManager.Instance.Host;
            if (string.IsNullOrEmpty(host))
            {
                host = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\BrilaLix", "Host", null);
            }
            if (string.IsNullOrEmpty(host))
            {
                host = Strings.CloudHost;
            }
            return host + "/" + Strings.BsInstallStatsUrl;
        }

        /// <summary>
        /// The fields every statistics call carries about the machine and the product.
        /// </summary>
        public static Dictionary<string, string> GetUserData()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("os_ver", Environment.OSVersion.VersionString);
            data.Add("oem", Oem.Instance.OEM);
            data.Add("prod_ver", RegistryManager.Instance.Version ?? "");
            return data;
        }

        public static string GetUserGUID()
        {
            return RegistryManager.Instance.UserGuid ?? "";
        }

        /// <summary>
        /// Runs exe with args, waits for it and logs what it printed; returns its exit code, or -1
        /// when it could not be started.
        /// </summary>
        public static int RunCmd(string exe, string args)
        {
            return Run(exe, args, true, null, false);
        }

        public static int RunCmdNoLog(string exe, string args)
        {
            return Run(exe, args, false, null, false);
        }

        /// <summary>
        /// As RunCmdNoLog, with what the command prints written to outFile (appended when append is set).
        /// </summary>
        public static int RunCmdNoLog(string exe, string args, string outFile, bool append)
        {
            return Run(exe, args, false, outFile, append);
        }

        private static int Run(string exe, string args, bool log, string outFile, bool append)
        {
            try
            {
                if (log)
                {
                    Logger.Info("Running {0} {1}", exe, args);
                }
                ProcessStartInfo info = new ProcessStartInfo(exe, args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (log)
                    {
                        Logger.Info("{0} exited with {1}: {2}{3}", exe, process.ExitCode, output, error.Result);
                    }
                    if (outFile != null)
                    {
                        if (append)
                        {
                            File.AppendAllText(outFile, output);
                        }
                        else
                        {
                            File.WriteAllText(outFile, output);
                        }
                    }
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not run {0} {1}: {2}", exe, args, e.Message);
                return -1;
            }
        }

        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Takes the named mutex; true when another process (or an earlier call) already holds it.
        /// </summary>
        public static bool IsAlreadyRunning(string name, out Mutex mutex)
        {
            bool createdNew;
            mutex = new Mutex(true, name, out createdNew);
            return !createdNew;
        }

        public static bool IsOSWinXP()
        {
            Version version = Environment.OSVersion.Version;
            return Environment.OSVersion.Platform == PlatformID.Win32NT && version.Major == 5 && version.Minor >= 1;
        }

        public static bool IsOs64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True when the registry names an installed version of the product.
        /// </summary>
        public static bool IsBrilaLixInstalled()
        {
            return !string.IsNullOrEmpty(RegistryManager.Instance.Version);
        }

        /// <summary>
        /// True when a file can be created in folder (which is created when missing).
        /// </summary>
        public static bool CheckWritePermissionForFolder(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                Logger.Info("No write permission for {0}: {1}", folder, e.Message);
                return false;
            }
        }

        public static Icon GetApplicationIcon()
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        public static int GetSystemHeight()
        {
            return Screen.PrimaryScreen.Bounds.Height;
        }

        /// <summary>
        /// The codes the guest boots with: those an earlier install backed up in the temp folder
        /// (empty where none), and the user's country.
        /// </summary>
        public static void GetCodesAndCountryInfo(out string caCode, out string pCode, out string country, out string caSelector,
            out string noDroidG, string lang, string referralString, string enginePref)
        {
            caCode = ReadTempBackup(Strings.CaCodeBackUpFileName);
            pCode = ReadTempBackup(Strings.PCodeBackUpFileName);
            caSelector = ReadTempBackup(Strings.CaSelectorBackUpFileName);
            noDroidG = "";
            country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            Logger.Info("Codes for lang {0}, referral '{1}', engine '{2}': caCode '{3}', pcode '{4}', country {5}",
                lang, referralString, enginePref, caCode, pCode, country);
        }

        private static string ReadTempBackup(string fileName)
        {
            string path = Path.Combine(Path.GetTempPath(), fileName);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        /// <summary>
        /// Reserves the HTTP URLs of the product's local servers for every user (netsh http add urlacl).
        /// </summary>
        public static bool ReserveHTTPPorts()
        {
            int[] ports = { RegistryManager.Instance.AgentServerPort, RegistryManager.Instance.PartnerServerPort };
            foreach (int port in ports)
            {
                string url = string.Format("http://*:{0}/", port);
                RunCmd("netsh.exe", string.Format("http delete urlacl url={0}", url));
                if (RunCmd("netsh.exe", string.Format("http add urlacl url={0} user=Everyone", url)) != 0)
                {
                    Logger.Error("Could not reserve {0}", url);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unregisters the COM servers among the libraries of installDir.
        /// </summary>
        public static void DeregisterComComponents(string installDir)
        {
            foreach (string dll in Directory.GetFiles(installDir, "Bstk*.dll"))
            {
                RunCmd("regsvr32.exe", string.Format("/s /u \"{0}\"", dll));
            }
        }

        /// <summary>
        /// Ends the running player and starts it again; false when it could not be started.
        /// </summary>
        public static bool RestartBrilaLix()
        {
            try
            {
                foreach (Process player in Process.GetProcessesByName("BrilaLix"))
                {
                    player.Kill();
                    player.WaitForExit(10000);
                }
                string exe = Path.Combine(RegistryManager.Instance.InstallDir ?? "", "BrilaLix.exe");
                ProcessStartInfo info = new ProcessStartInfo(exe, "\"" + VmInstanceCommon.MultiInstanceStrings.VmName + "\"");
                info.UseShellExecute = false;
                Process.Start(info);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Could not restart the player: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the shortcut file lnkPath points at a program named exeName (the name stands
        /// in the link's target path, as ANSI or UTF-16 text).
        /// </summary>
        public static bool IsTargetForShortcut(string lnkPath, string exeName)
        {
            byte[] link = File.ReadAllBytes(lnkPath);
            string ansi = Encoding.Default.GetString(link);
            string unicode = Encoding.Unicode.GetString(link);
            return ansi.IndexOf(exeName, StringComparison.OrdinalIgnoreCase) >= 0
                || unicode.IndexOf(exeName, StringComparison.OrdinalIgnoreCase) >= 0
                || Encoding.Unicode.GetString(link, 1, link.Length - 1).IndexOf(exeName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True while the process that hosts the VM vmName (HD-Plus-Service.exe with the VM's name) runs.
        /// </summary>
        public static bool CheckPlusHost(string vmName)
        {
            foreach (Process host in Process.GetProcessesByName("HD-Plus-Service"))
            {
                try
                {
                    string commandLine = File.ReadAllText(string.Format("/proc/{0}/cmdline", host.Id));
                    if (commandLine.Contains(vmName))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The partner client, the product's player.
        /// </summary>
        public static string GetPartnerExecutablePath()
        {
            return Path.Combine(RegistryManager.Instance.InstallDir ?? "", "BrilaLix.exe");
        }
    }
}
