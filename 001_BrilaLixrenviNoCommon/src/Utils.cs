using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    }
}
