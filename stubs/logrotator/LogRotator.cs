/*
 * Stand-in for the product's log rotator HD-LogRotator.exe (not part of this code), which the log-rotator
 * service runs on each tick. It does the rotation the product's settings describe: for each rule
 * "<log>|<pattern with %NUM%>|EVENT:..." of LogRotatorRules, a log in LogDir larger than LogRotatorMaxSize KB
 * becomes <pattern>-1, older ones shift up, and no more than LogRotatorBacklogCount are kept. (The named
 * events that tell the product's programs to reopen their logs are not signalled: there are none here.)
 * It prints one line a run and exits 0.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace BrilaLix.Stubs.LogRotator
{
    public static class LogRotator
    {
        public static int Main(string[] args)
        {
            RegistryKey product = Registry.LocalMachine.OpenSubKey(@"Software\BrilaLix");
            RegistryKey config = Registry.LocalMachine.OpenSubKey(@"Software\BrilaLix\Config");
            string logDir = product == null ? "" : (string)product.GetValue("LogDir", "");
            long maxBytes = (config == null ? 0 : (int)config.GetValue("LogRotatorMaxSize", 0)) * 1024L;
            int backlogCount = config == null ? 0 : (int)config.GetValue("LogRotatorBacklogCount", 0);
            int rotated = 0;
            foreach (string rule in config == null ? new string[0] : (string[])config.GetValue("LogRotatorRules", new string[0]))
            {
                string[] parts = rule.Split('|');
                string log = Path.Combine(logDir, parts[0]);
                if (parts.Length < 2 || !File.Exists(log) || new FileInfo(log).Length <= maxBytes)
                {
                    continue;
                }
                for (int num = backlogCount; num >= 1; num--)
                {
                    string older = Path.Combine(logDir, parts[1].Replace("%NUM%", num.ToString()));
                    string newer = num == 1 ? log : Path.Combine(logDir, parts[1].Replace("%NUM%", (num - 1).ToString()));
                    if (num == backlogCount && File.Exists(older))
                    {
                        File.Delete(older);
                    }
                    if (File.Exists(newer))
                    {
                        File.Move(newer, older);
                    }
                }
                rotated++;
            }
            Console.WriteLine("HD-LogRotator: {0:yyyy-MM-dd HH:mm:ss} rotated {1} log(s) in {2}", DateTime.Now, rotated, logDir);
            return 0;
        }
    }
}
