using System;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Registers and removes Windows services and kernel drivers through the service control
    /// manager's command line tool sc.exe. A step that fails throws; the callers catch.
    /// </summary>
    public static class ServiceManager
    {
        private const string SC = "sc.exe";

        public static void Install(string name, string displayName, string exePath)
        {
            Run(string.Format("create \"{0}\" binPath= \"\\\"{1}\\\"\" type= own start= auto DisplayName= \"{2}\"", name, exePath, displayName));
        }

        public static void InstallKernelDriver(string name, string displayName, string sysPath)
        {
            Run(string.Format("create \"{0}\" binPath= \"{1}\" type= kernel start= demand DisplayName= \"{2}\"", name, sysPath, displayName));
        }

        public static void Uninstall(string name, bool isKernelDriver)
        {
            Logger.Info("Uninstalling {0} {1}", isKernelDriver ? "kernel driver" : "service", name);
            Run(string.Format("delete \"{0}\"", name));
        }

        public static bool ServiceIsInstalled(string name)
        {
            return Utils.RunCmdNoLog(SC, string.Format("query \"{0}\"", name)) == 0;
        }

        private static void Run(string args)
        {
            int exitCode = Utils.RunCmd(SC, args);
            if (exitCode != 0)
            {
                throw new Exception(string.Format("sc {0} failed with exit code {1}", args, exitCode));
            }
        }
    }
}
