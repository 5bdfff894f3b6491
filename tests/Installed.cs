using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BrilaLix.renviNo.Common;
using Xunit;

namespace BrilaLix.Tests
{
    /// <summary>
    /// The product as the installer leaves it: the built ProgramFiles in an install folder, a data
    /// folder, and the settings the programs read (the VM's adb port a free one); the programs run
    /// from the install folder with their output collected.
    /// </summary>
    public abstract class Installed : TestEnv
    {
        protected static readonly string BuiltProgramFiles = Path.Combine(InstallerBuild, "ProgramFiles");

        protected readonly string InstallDir;
        protected readonly string DataDir;
        protected readonly StringBuilder Output = new StringBuilder();

        protected Installed()
        {
            InstallDir = Path.Combine(Work, "ProgramFiles");
            Utils.CopyRecursive(BuiltProgramFiles, InstallDir);
            DataDir = Dir("ProgramData");
            Utils.CopyRecursive(Path.Combine(BuiltProgramFiles, "..", "ProgramData"), DataDir);
            RegistryManager.Instance.InstallDir = InstallDir + "\\";
            RegistryManager.Instance.DataDir = DataDir + "\\";
            RegistryManager.Instance.LogDir = Dir("ProgramData", "Logs") + "\\";
            RegistryManager.Instance.mVmKeys["Android"].NetworkRedirectTcp5555 = FreePort();
        }

        protected static Process StartPlayer()
        {
            Process player = Process.Start(new ProcessStartInfo(Path.Combine(BuiltProgramFiles, "BrilaLix.exe"), "Android") { UseShellExecute = false });
            Thread.Sleep(500);
            return player;
        }

        protected Process Run(string exe, string args, Desktop desktop = null)
        {
            return Launch("mono", exe + " " + args, false, desktop);
        }

        /// <summary>
        /// Starts program in the install folder and collects its output; keepInputOpen gives it an
        /// input that stays open.
        /// </summary>
        protected Process Launch(string program, string args, bool keepInputOpen, Desktop desktop = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                WorkingDirectory = InstallDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = keepInputOpen,
            };
            if (desktop != null)
            {
                info.EnvironmentVariables["DISPLAY"] = desktop.Display;
            }
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { lock (Output) { Output.AppendLine(e.Data); } };
            process.ErrorDataReceived += (s, e) => { lock (Output) { Output.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Runs the program to its end; its exit code.
        /// </summary>
        protected int RunToEnd(string exe, string args, Desktop desktop = null)
        {
            Process process = Run(exe, args, desktop);
            Assert.True(process.WaitForExit(60000), exe + " did not end");
            Thread.Sleep(200);
            return process.ExitCode;
        }

        protected string Text
        {
            get { lock (Output) { return Output.ToString(); } }
        }
    }
}
