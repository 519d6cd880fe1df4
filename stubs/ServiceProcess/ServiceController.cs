// Stand-in for the Windows service control manager, which can't be had off Windows (Mono's
// ServiceController throws NotImplementedException there). Only the members that
// DALRITRO.Common.Utility calls. A service is registered as Windows registers it, under
// HKLM\SYSTEM\CurrentControlSet\Services\<name> with its ImagePath; its state (Running or
// Stopped) is kept beside that, in the value "Status". Nothing is really started or stopped.
using System;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class ServiceController : IDisposable
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus),
                        key.GetValue("Status", "Stopped").ToString());
                }
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            // The state changes as soon as it is asked for, so this only checks it.
            if (Status != desiredStatus)
                throw new InvalidOperationException(string.Format("Service {0} did not reach {1}.", serviceName, desiredStatus));
        }

        public void Dispose()
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = OpenService(true))
            {
                key.SetValue("Status", status.ToString());
                key.Flush();
            }
        }

        private RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, writable);
            if (key == null || key.GetValue("ImagePath") == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", serviceName));
            return key;
        }
    }
}
