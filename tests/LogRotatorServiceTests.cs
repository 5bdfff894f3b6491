using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrilaLix.renviNo.Common;
using Xunit;

namespace BrilaLix.Tests
{
    public class LogRotatorServiceTests : Installed
    {
        /// <summary>
        /// The installed product (without its log rotator when withRotator is false) checking every minute.
        /// </summary>
        private void Installed(bool withRotator)
        {
            if (!withRotator)
            {
                File.Delete(Path.Combine(InstallDir, "HD-LogRotator.exe"));
            }
            RegistryManager.Instance.LogRotatorInterval = 1;
        }

        /// <summary>
        /// Debug mode in a terminal of its own (script, whose input stays open), where Ctrl+C reaches the program.
        /// </summary>
        private Process RunInTerminal(string args)
        {
            return Launch("script", string.Format("-qfec \"mono HD-LogRotatorService.exe {0}\" /dev/null", args), true);
        }

        private static void CtrlC()
        {
            Process.Start("pkill", "-INT -f \"^mono HD-LogRotatorService.exe debug\"").WaitForExit();
        }

        private int Count(string text)
        {
            string output = Text;
            int count = 0;
            for (int idx = output.IndexOf(text); idx >= 0; idx = output.IndexOf(text, idx + 1))
            {
                count++;
            }
            return count;
        }

        private void WaitFor(string text, int times, int seconds)
        {
            for (int i = 0; i < seconds * 4 && Count(text) < times; i++)
            {
                Thread.Sleep(250);
            }
            Assert.True(Count(text) >= times, "expected '" + text + "' in:\n" + Text);
        }

        [Fact]
        public void ServiceRunsTheRotatorAtOnceAndOnEachIntervalUntilStopped()
        {
            Installed(true);
            Process service = Launch("mono-service", string.Format("--debug -l:\"{0}\" HD-LogRotatorService.exe", Path.Combine(Work, "service.lock")), false);
            WaitFor("Log rotator returned 0", 1, 20);
            Assert.Equal(1, Count("Using check interval of 1 minutes"));
            Assert.Contains("Using log rotator path '" + InstallDir + "\\HD-LogRotator.exe'", Text);
            WaitFor("Log rotator returned 0", 2, 75);
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(20000));
            WaitFor("Stopping...", 1, 5);
            Assert.Equal(0, service.ExitCode);
        }

        [Fact]
        public void DebugModeStopsOnCtrlCAndOtherArgumentsShowTheUsage()
        {
            Installed(true);
            Process debug = RunInTerminal("debug");
            WaitFor("Log rotator returned 0", 1, 20);
            CtrlC();
            Assert.True(debug.WaitForExit(20000));
            WaitFor("Stopping...", 1, 5);
            Assert.Equal(0, debug.ExitCode);

            Process other = Run("HD-LogRotatorService.exe", "rotate");
            Assert.True(other.WaitForExit(20000));
            Assert.Equal(1, other.ExitCode);
            WaitFor("Usage: HD-LogRotatorService", 1, 5);
        }

        [Fact]
        public void MissingRotatorIsLoggedAndTheServiceKeepsRunning()
        {
            Installed(false);
            Process debug = RunInTerminal("debug");
            WaitFor("Win32Exception", 1, 20);
            Thread.Sleep(2000);
            Assert.False(debug.HasExited);
            CtrlC();
            Assert.True(debug.WaitForExit(20000));
            WaitFor("Stopping...", 1, 5);
        }
    }
}
