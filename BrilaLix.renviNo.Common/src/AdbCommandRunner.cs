using System;
using System.Diagnostics;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Runs adb commands on a VM's Android guest through the product's HD-Adb.exe in the install
    /// folder, reaching the guest on the VM's adb port (NetworkRedirectTcp5555). Each line the
    /// guest prints goes to OutputLineHandler when one is set.
    /// </summary>
    public class AdbCommandRunner
    {
        public Action<string> OutputLineHandler;

        private string mTarget;

        private static string AdbPath
        {
            get { return Path.Combine(RegistryManager.Instance.InstallDir ?? "", "HD-Adb.exe"); }
        }

        /// <summary>
        /// Connects to the guest of the VM vmName; false when it cannot be reached.
        /// </summary>
        public bool Connect(string vmName)
        {
            mTarget = "127.0.0.1:" + RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp5555;
            bool connected = false;
            Action<string> handler = OutputLineHandler;
            OutputLineHandler = line => connected |= line.StartsWith("connected to");
            int exitCode = Run("connect " + mTarget);
            OutputLineHandler = handler;
            Logger.Info("Connecting to {0} at {1}: {2}", vmName, mTarget, connected);
            return exitCode == 0 && connected;
        }

        public bool RunShell(string fmt, params object[] args)
        {
            string command = args.Length > 0 ? string.Format(fmt, args) : fmt;
            return Run(string.Format("-s {0} shell {1}", mTarget, command)) == 0;
        }

        /// <summary>
        /// Runs the commands one after another as the guest's superuser; stops at the first that fails.
        /// </summary>
        public bool RunShellScriptPrivileged(string[] commands)
        {
            foreach (string command in commands)
            {
                if (Run(string.Format("-s {0} shell su -c \"{1}\"", mTarget, command)) != 0)
                {
                    Logger.Error("Privileged command failed: {0}", command);
                    return false;
                }
            }
            return true;
        }

        public bool Push(string hostPath, string guestPath)
        {
            return Run(string.Format("-s {0} push \"{1}\" \"{2}\"", mTarget, hostPath, guestPath)) == 0;
        }

        private int Run(string args)
        {
            Logger.Info("adb {0}", args);
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(AdbPath, args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Logger.Info("adb: {0}", e.Data); };
                    process.BeginErrorReadLine();
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        if (OutputLineHandler != null)
                        {
                            OutputLineHandler(line.TrimEnd('\r'));
                        }
                    }
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not run adb {0}: {1}", args, e.Message);
                return -1;
            }
        }
    }
}
