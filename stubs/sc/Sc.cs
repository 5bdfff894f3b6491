/*
 * Stand-in for Windows' sc.exe, the service control manager's command line tool: create (start= auto or
 * demand), delete and query (only its exit code), with Windows' "option= value" arguments and exit codes
 * (0, 1060 no such service, 1073 already exists, 1639 bad arguments). Services are kept where Windows
 * keeps them, as keys
 * HKLM\SYSTEM\CurrentControlSet\Services\<name> with Type (1 kernel driver, 16 own process), Start,
 * ImagePath (a driver's as \??\<path>), DisplayName and the stand-in's State (1 stopped, 4 running),
 * which the System.ServiceProcess stand-in reads.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BrilaLix.Stubs.Sc
{
    public static class Sc
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: sc create|delete|query <name> [option= value ...]");
                return 1639;
            }
            string name = args[1];
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimEnd('=')] = args[i + 1];
            }
            string path = ServicesKey + "\\" + name;
            using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(path))
            {
                switch (args[0].ToLowerInvariant())
                {
                    case "create":
                        if (existing != null)
                        {
                            return Fail(1073, "CreateService", "The specified service already exists.");
                        }
                        return Create(path, options);
                    case "delete":
                        if (existing == null)
                        {
                            return Fail(1060, "OpenService", "The specified service does not exist as an installed service.");
                        }
                        Registry.LocalMachine.DeleteSubKeyTree(path);
                        Console.WriteLine("[SC] DeleteService SUCCESS");
                        return 0;
                    case "query":
                        if (existing == null)
                        {
                            return Fail(1060, "EnumQueryServicesStatus:OpenService", "The specified service does not exist as an installed service.");
                        }
                        return 0;
                    default:
                        return Fail(1639, args[0], "Unknown command.");
                }
            }
        }

        private static int Create(string path, Dictionary<string, string> options)
        {
            string binPath;
            if (!options.TryGetValue("binPath", out binPath))
            {
                return Fail(1639, "CreateService", "binPath= is required.");
            }
            string type;
            bool isDriver = options.TryGetValue("type", out type) && type.Equals("kernel", StringComparison.OrdinalIgnoreCase);
            string start;
            options.TryGetValue("start", out start);
            string displayName;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue("Type", isDriver ? 1 : 16, RegistryValueKind.DWord);
                key.SetValue("Start", "auto".Equals(start, StringComparison.OrdinalIgnoreCase) ? 2 : 3, RegistryValueKind.DWord);   // else demand
                key.SetValue("ImagePath", isDriver ? @"\??\" + binPath : binPath);
                key.SetValue("DisplayName", options.TryGetValue("DisplayName", out displayName) ? displayName : path.Substring(ServicesKey.Length + 1));
                key.SetValue("State", 1, RegistryValueKind.DWord);
            }
            Console.WriteLine("[SC] CreateService SUCCESS");
            return 0;
        }

        private static int Fail(int code, string call, string message)
        {
            Console.WriteLine("[SC] {0} FAILED {1}:", call, code);
            Console.WriteLine();
            Console.WriteLine(message);
            return code;
        }
    }
}
