using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    /// <summary>
    /// Runs the built installer (a fresh copy of its folder) on a display of the tests' own.
    /// </summary>
    public abstract class WithInstaller : TestEnv
    {
        /// <summary>
        /// A fresh copy of the built installer folder (the installer moves its payload away).
        /// </summary>
        protected string Installer(bool showUi)
        {
            string dir = Path.Combine(Work, "installer");
            Utils.CopyRecursive(InstallerBuild, dir);
            if (!showUi)
            {
                File.WriteAllText(Path.Combine(dir, Oem.FileName), "IsShowUIDuringInstallationUninstallation=false\n");
            }
            return dir;
        }

        /// <summary>
        /// The .NET Framework setup keys a Windows machine holds, put there with the reg stand-in.
        /// </summary>
        protected static void DotnetKeys()
        {
            Assert.Equal(0, Utils.RunCmdNoLog("reg.exe", "add \"HKLM\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\" /v Install /t REG_DWORD /d 1 /f"));
            Assert.Equal(0, Utils.RunCmdNoLog("reg.exe", "add \"HKLM\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\" /v Version /d 4.8.03761 /f"));
        }

        /// <summary>
        /// Statistics go to a local port where nothing listens.
        /// </summary>
        protected WithInstaller()
        {
            SetValue(Registry.CurrentUser, @"Software\BrilaLix", "Host", "http://127.0.0.1:9");
        }

        protected Process Start(string installer, string args, Desktop desktop)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "BrilaLixInstaller.exe " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = installer,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["PATH"] = installer + Path.PathSeparator + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["DISPLAY"] = desktop.Display;
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        protected static int ExitCode(Process process)
        {
            Assert.True(process.WaitForExit(120000), "the installer did not end");
            return process.ExitCode;
        }

        protected static bool PlayerRunning()
        {
            return Process.GetProcessesByName("BrilaLix").Length > 0;
        }

        /// <summary>
        /// The product installed without a window into Work/one and Work/two; its install folder.
        /// </summary>
        protected string InstallProduct(Desktop desktop)
        {
            string installer = Installer(false);
            DotnetKeys();
            Assert.Equal(0, ExitCode(Start(installer, string.Format("\"{0}\" \"{1}\" /s", Dir("one"), Dir("two")), desktop)));
            RegistryManager.Instance = null;
            return Path.Combine(Work, "one", "ProgramFiles");
        }
    }
}
