/*
 * Stand-in for the Windows service control manager's client, System.ServiceProcess.ServiceController,
 * which Mono does not implement on Linux. Only the members this code calls. Services are the keys
 * HKLM\SYSTEM\CurrentControlSet\Services\<name> that the sc.exe stand-in (stubs/sc) writes, as Windows
 * keeps them: Type 1 is a kernel driver, 16 a service of its own process; the value State holds the
 * stand-in's ServiceControllerStatus. Nothing runs a service here, so Stop takes effect at once.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : ComponentModel.Component
    {
        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenKey(false))
                {
                    return (ServiceControllerStatus)(int)key.GetValue("State", (int)ServiceControllerStatus.Stopped);
                }
            }
        }

        /// <summary>
        /// The kernel and file-system drivers.
        /// </summary>
        public static ServiceController[] GetDevices()
        {
            return List(type => type == 1 || type == 2);
        }

        /// <summary>
        /// The services that are not drivers.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            return List(type => type >= 16);
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException(string.Format("Cannot stop {0} service on computer '.'.", ServiceName));
            }
            using (RegistryKey key = OpenKey(true))
            {
                key.SetValue("State", (int)ServiceControllerStatus.Stopped, RegistryValueKind.DWord);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Threading.Thread.Sleep(250);
            }
        }

        private RegistryKey OpenKey(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, writable);
            if (key == null)
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
            }
            return key;
        }

        private static ServiceController[] List(Predicate<int> isOfType)
        {
            List<ServiceController> list = new List<ServiceController>();
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (services != null)
                {
                    foreach (string name in services.GetSubKeyNames())
                    {
                        using (RegistryKey key = services.OpenSubKey(name))
                        {
                            object type = key.GetValue("Type");
                            if (type is int && isOfType((int)type))
                            {
                                list.Add(new ServiceController(name));
                            }
                        }
                    }
                }
            }
            return list.ToArray();
        }
    }
}
