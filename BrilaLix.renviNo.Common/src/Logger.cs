using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Writes timestamped lines into one log file per process. InitLogAtPath names the file (the
    /// installer's log is the one its failure report uploads); InitUserLog uses BrilaLixUsers.log in
    /// the product's log folder. Before either is called, lines go to the standard error stream.
    /// </summary>
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static string sLogPath;
        private static string sTag = Process.GetCurrentProcess().ProcessName;
        private static readonly int sPid = Process.GetCurrentProcess().Id;

        public static void InitLogAtPath(string path, string tag, bool append)
        {
            lock (sLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                if (!append && File.Exists(path))
                {
                    File.Delete(path);
                }
                sLogPath = path;
                sTag = tag;
            }
        }

        public static void InitUserLog()
        {
            string logDir = RegistryManager.Instance.LogDir;
            if (string.IsNullOrEmpty(logDir))
            {
                logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaLix");
            }
            InitLogAtPath(Path.Combine(logDir, "BrilaLixUsers.log"), Process.GetCurrentProcess().ProcessName, true);
        }

        public static void Info(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }

        public static void Warning(string fmt, params object[] args)
        {
            Write("WARNING", fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }

        private static void Write(string level, string fmt, object[] args)
        {
            string msg = fmt;
            if (args != null && args.Length > 0)
            {
                try
                {
                    msg = string.Format(fmt, args);
                }
                catch (FormatException)
                {
                    msg = fmt + " " + string.Join(" ", args);
                }
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}:{3} {4,-7} {5}", DateTime.Now, sTag,
                sPid, Thread.CurrentThread.ManagedThreadId, level, msg);
            lock (sLock)
            {
                try
                {
                    if (sLogPath == null)
                    {
                        Console.Error.WriteLine(line);
                    }
                    else
                    {
                        File.AppendAllText(sLogPath, line + Environment.NewLine);
                    }
                }
                catch (Exception)
                {
                    Console.Error.WriteLine(line);
                }
            }
        }
    }
}
