/*
 * Stand-in for the product's adb, HD-Adb.exe, together with the Android guest's files (neither is part of
 * this code). The guest is up when something listens on its adb port (the player stand-in does while it
 * runs); its files are kept in the folder GuestFiles of the VM's data folder (<DataDir>\<vm>\GuestFiles),
 * the VM being the one whose NetworkRedirectTcp5555 is that port. Commands, as adb takes them:
 *   connect <host>:<port>
 *   -s <host>:<port> push <host file> <guest path>
 *   -s <host>:<port> shell [su -c] <command>   with ls, cat, cp, rm, chmod, chown done on the guest's
 *                                               files, mount as a no-op
 * Exit code 0 on success, 1 when the guest cannot be reached or a command fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Win32;

namespace BrilaLix.Stubs.Adb
{
    public static class Adb
    {
        public static int Main(string[] args)
        {
            List<string> words = args.ToList();
            string target = null;
            if (words.Count > 1 && words[0] == "-s")
            {
                target = words[1];
                words.RemoveRange(0, 2);
            }
            if (words.Count == 2 && words[0] == "connect")
            {
                if (!Reachable(words[1]))
                {
                    Console.WriteLine("failed to connect to {0}", words[1]);
                    return 1;
                }
                Console.WriteLine("connected to {0}", words[1]);
                return 0;
            }
            if (target == null || words.Count == 0)
            {
                Console.Error.WriteLine("usage: HD-Adb connect <host>:<port> | -s <host>:<port> push|shell ...");
                return 1;
            }
            if (!Reachable(target))
            {
                Console.Error.WriteLine("error: device '{0}' not found", target);
                return 1;
            }
            string root = GuestRoot(target);
            try
            {
                if (words[0] == "push" && words.Count == 3)
                {
                    File.Copy(words[1], Map(root, words[2]), true);
                    Console.WriteLine("{0}: 1 file pushed.", words[1]);
                    return 0;
                }
                if (words[0] == "shell")
                {
                    return Shell(root, words.Skip(1).ToList());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            Console.Error.WriteLine("unknown command {0}", words[0]);
            return 1;
        }

        private static bool Reachable(string target)
        {
            string[] parts = target.Split(':');
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(3000);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The guest files folder of the VM whose adb port target names.
        /// </summary>
        private static string GuestRoot(string target)
        {
            int port = int.Parse(target.Split(':')[1]);
            using (RegistryKey product = Registry.LocalMachine.OpenSubKey(@"Software\BrilaLix"))
            using (RegistryKey guests = Registry.LocalMachine.OpenSubKey(@"Software\BrilaLix\Guests"))
            {
                foreach (string vm in guests.GetSubKeyNames())
                {
                    using (RegistryKey config = guests.OpenSubKey(vm + @"\Config"))
                    {
                        if (config != null && Convert.ToInt32(config.GetValue("NetworkRedirectTcp5555", 0)) == port)
                        {
                            // Mono's registry gives subkey names in lower case; the VM's folder keeps its own.
                            string dataDir = ((string)product.GetValue("DataDir")).TrimEnd('\\');
                            string vmDir = Directory.GetDirectories(dataDir).First(d => Path.GetFileName(d).Equals(vm, StringComparison.OrdinalIgnoreCase));
                            return Path.Combine(vmDir, "GuestFiles");
                        }
                    }
                }
            }
            throw new Exception("no VM has adb port " + port);
        }

        private static string Map(string root, string guestPath)
        {
            return Path.Combine(root, guestPath.TrimStart('/'));
        }

        private static int Shell(string root, List<string> words)
        {
            string line = string.Join(" ", words).Trim();
            if (line.StartsWith("su -c "))
            {
                line = line.Substring(6).Trim().Trim('"');
            }
            string[] argv = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (argv[0])
            {
                case "ls":
                    foreach (string entry in Directory.GetFileSystemEntries(Map(root, argv[1])).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))
                    {
                        Console.WriteLine(entry);
                    }
                    return 0;
                case "cat":
                    Console.Write(File.ReadAllText(Map(root, argv[1])));
                    return 0;
                case "cp":
                    string destination = Map(root, argv[2]);
                    if (Directory.Exists(destination))
                    {
                        destination = Path.Combine(destination, Path.GetFileName(argv[1]));
                    }
                    File.Copy(Map(root, argv[1]), destination, true);
                    return 0;
                case "rm":
                    string file = Map(root, argv[1]);
                    if (!File.Exists(file))
                    {
                        Console.WriteLine("rm: {0}: No such file or directory", argv[1]);
                        return 1;
                    }
                    File.Delete(file);
                    return 0;
                case "chmod":
                case "chown":
                    if (!File.Exists(Map(root, argv[2])))
                    {
                        Console.WriteLine("{0}: {1}: No such file or directory", argv[0], argv[2]);
                        return 1;
                    }
                    return 0;
                case "mount":
                    return 0;
                default:
                    Console.WriteLine("/system/bin/sh: {0}: not found", argv[0]);
                    return 127;
            }
        }
    }
}
