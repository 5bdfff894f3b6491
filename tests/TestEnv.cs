using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using Xunit;

// The programs share the registry and the temp folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrilaLix.Tests
{
    /// <summary>
    /// Gives each test a clean product registry, no services, no backups in the temp folder and a
    /// fresh work folder; puts the stand-in tools built beside the tests on PATH.
    /// </summary>
    public abstract class TestEnv : IDisposable
    {
        protected readonly string Work;
        protected static readonly string Temp = Path.GetTempPath();
        protected static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The built installer folder (same configuration as the tests).
        /// </summary>
        protected static readonly string InstallerBuild = Path.Combine(BinDir, "../../../../BrilaLix.renviNo.Installer/bin",
            new DirectoryInfo(BinDir).Parent.Name, "net48");

        protected TestEnv()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(BinDir))
            {
                Environment.SetEnvironmentVariable("PATH", BinDir + Path.PathSeparator + path);
            }
            KillPlayers();
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLix", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\BrilaLix", false);
            Registry.CurrentUser.DeleteSubKeyTree("BrilaLix", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft", false);
            Registry.ClassesRoot.DeleteSubKeyTree(Strings.ApkHandlerBaseKeyName, false);
            RegistryManager.Instance = null;
            foreach (string entry in Directory.GetFileSystemEntries(Temp))
            {
                string name = Path.GetFileName(entry);
                if (name.StartsWith("BST_") || name.EndsWith("_backup") || name.StartsWith("InstallFailData"))
                {
                    Delete(entry);
                }
            }
            Work = Path.Combine(Temp, "test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Work);
        }

        public virtual void Dispose()
        {
            KillPlayers();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\BrilaLix", false);
            Registry.CurrentUser.DeleteSubKeyTree("BrilaLix", false);
            Delete(Work);
        }

        private static void KillPlayers()
        {
            foreach (Process player in Process.GetProcessesByName("BrilaLix"))
            {
                player.Kill();
                player.WaitForExit(5000);
            }
        }

        private static void Delete(string entry)
        {
            if (Directory.Exists(entry))
            {
                Directory.Delete(entry, true);
            }
            else
            {
                File.Delete(entry);
            }
        }

        /// <summary>
        /// Writes text into the file at the path under Work made of parts, creating its folders.
        /// </summary>
        protected string Write(string text, params string[] parts)
        {
            string path = Path.Combine(Work, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The key HKLM\key as reg.exe exports it, or null when there is none. Another process is
        /// asked, since Mono's registry keeps what this process has read.
        /// </summary>
        protected string Exported(string key)
        {
            string file = Path.Combine(Work, "exported.reg");
            if (Utils.RunCmdNoLog("reg.exe", string.Format("export \"HKLM\\{0}\" \"{1}\" /y", key, file)) != 0)
            {
                return null;
            }
            return File.ReadAllText(file);
        }

        /// <summary>
        /// Sets a value and closes the key, which writes it out for the other processes to read.
        /// </summary>
        protected static void SetValue(RegistryKey root, string key, string name, object value)
        {
            using (RegistryKey opened = root.CreateSubKey(key))
            {
                opened.SetValue(name, value);
            }
        }

        /// <summary>
        /// A loopback port where nothing listens now.
        /// </summary>
        protected static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        protected string Dir(params string[] parts)
        {
            string path = Path.Combine(Work, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
