/*
 * Runs as a Windows service, or as a console program when given "debug", and launches
 * HD-LogRotator.exe from the install directory on a repeating timer. Both modes reach OnStart,
 * which reads the interval and install directory from RegistryManager and starts the timer; OnStop
 * disposes it. Each tick runs the rotator, waits for it to exit and logs its exit code. Log lines
 * go to a file only if that file already existed when service mode started; otherwise they go to
 * the console.
 */
using BrilaLix.renviNo.Common;
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.IO;

namespace BrilaLix.renviNo.LogRotatorService
{
    class Service : ServiceBase
    {
        private string SERVICE_NAME = Strings.BstLogRotatorServiceName;
        private const string LOG_PATH = @"C:\BstHdLogRotatorSvc.log";
        private static StreamWriter sLogWriter;
        private EventWaitHandle mConsoleModeEvent;

        public static void Main(string[] args)
        {
            // Any first argument other than "debug" prints usage and exits with code 1. Arguments
            // after "debug" are ignored.
            if (args.Length > 0)
            {
                if (args[0] == "debug")
                {
                    Service serv = new Service();
                    serv.RunDebug();
                }
                else
                {
                    Usage();
                }
            }
            else
            {
                // Only service mode opens the log file, so debug mode always logs to the console.
                LogOpen(LOG_PATH);
                ServiceBase.Run(new Service());
            }
        }

        private static void Usage()
        {
            string thisprocessname = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            Console.Error.WriteLine("Usage: {0}", thisprocessname);
            Console.Error.WriteLine("       {0} debug", thisprocessname);
            Environment.Exit(1);
        }

        private Service()
        {
            this.mConsoleModeEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            this.AutoLog = true;
            this.ServiceName = SERVICE_NAME;
            this.CanShutdown = true;
            this.CanStop = true;
        }

        void RunDebug()
        {
            // Returns true only for Ctrl+C, which releases RunDebug. Other console events return
            // false and are left to default handling.
            ConsoleControl.Handler handler = delegate(ConsoleControl.CtrlType ctrl)
            {
                if (ctrl == ConsoleControl.CtrlType.CTRL_C_EVENT)
                {
                    mConsoleModeEvent.Set();
                    return true;
                }
                return false;
            };

            ConsoleControl.SetHandler(handler);

            OnStart(new string[0]);
            mConsoleModeEvent.WaitOne();
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                OnStartInternal();
            }
            catch (Exception e)
            {
                // Sets a nonzero service exit code before the exception propagates.
                ExitCode = 1064;
                throw e;
            }
        }

        private static void LogOpen(string path)
        {
            // The log file is never created here. If it is absent, or opening it fails, sLogWriter
            // stays null and Log falls back to the console.
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                sLogWriter = new StreamWriter(path, true);
            }
            catch (Exception)
            {
            }
        }

        private static void Log(string msg)
        {
            if (sLogWriter != null)
            {
                sLogWriter.WriteLine(msg);
                sLogWriter.Flush();
            }
            else
            {
                Console.WriteLine(msg);
            }
        }

        private string mLogRotatorPath;
        private System.Threading.Timer mTimer;

        private void OnStartInternal()
        {
            Service.Log("Starting...");
            Service.Log("the current directory  before changing current directory is ->" + Directory.GetCurrentDirectory());
            // Makes relative paths resolve against the executable's folder rather than the
            // directory the process started in.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Service.Log("the current directory  post changing current directory is -> " + Directory.GetCurrentDirectory());

            int intervalInMinutes = RegistryManager.Instance.LogRotatorInterval;
            Service.Log("Using check interval of " + intervalInMinutes + " minutes");

            mLogRotatorPath = Path.Combine(RegistryManager.Instance.InstallDir, "HD-LogRotator.exe");
            Service.Log("Using log rotator path '" + mLogRotatorPath + "'");

            // Converts minutes to milliseconds, so 5 gives 300000. A due time of 0 runs the first
            // rotation at once, and a period of 0 runs it only once.
            int period = intervalInMinutes * 60 * 1000;
            // Callbacks run on thread-pool threads, so a rotator run longer than the period can
            // overlap the next tick.
            this.mTimer = new System.Threading.Timer(TryRotateLogs, null, 0, period);
        }

        protected override void OnStop()
        {
            Service.Log("Stopping...");
            this.mTimer.Dispose();
            this.mTimer = null;
        }

        protected override void OnShutdown()
        {
            this.OnStop();
        }

        private void TryRotateLogs(object obj)
        {
            try
            {
                Service.Log("Running log rotator");

                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = mLogRotatorPath;
                start.UseShellExecute = false;
                Process proc = Process.Start(start);
                // Blocks this timer thread until the rotator exits. The exit code is logged but
                // not acted on.
                proc.WaitForExit();
                Service.Log("Log rotator returned " + proc.ExitCode);
                proc.Dispose();
                proc = null;
                start = null;
                System.GC.Collect();
            }
            catch (Exception ex)
            {
                // A failure such as a missing executable is logged, and the timer keeps firing.
                Service.Log(ex.ToString());
            }
        }
    }
}
