using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using Microsoft.Win32;

namespace DALRITRO.Common
{
    public static class Utility
    {
        /// <summary>
        /// True when the path names an existing folder.
        /// </summary>
        public static bool DirectoryIsValid(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }

        /// <summary>
        /// The folder of the service's executable, from its registered ImagePath; empty when the
        /// service is not registered.
        /// </summary>
        public static string GetServicePath(string serviceName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
            {
                string imagePath = key == null ? null : key.GetValue("ImagePath") as string;
                if (string.IsNullOrEmpty(imagePath))
                    return string.Empty;

                // The ImagePath may be quoted and followed by the service's arguments.
                imagePath = Environment.ExpandEnvironmentVariables(imagePath).Trim();
                if (imagePath.StartsWith("\""))
                    imagePath = imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1);
                return Path.GetDirectoryName(imagePath);
            }
        }

        public static void StopService(string serviceName)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
        }

        public static void StartService(string serviceName)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running);
                }
            }
        }

        /// <summary>
        /// The file version of the file; empty when the file is missing.
        /// </summary>
        public static string GetFileVersion(string path)
        {
            if (!File.Exists(path))
                return string.Empty;
            return FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty;
        }

        public static string[] GetLocalIPV4ArrayAddress()
        {
            List<string> addresses = new List<string>();
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    addresses.Add(address.ToString());
            }
            return addresses.ToArray();
        }

        /// <summary>
        /// Copies every file and subfolder of source into target, creating target and
        /// overwriting files.
        /// </summary>
        public static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(source))
                CopyDirectory(folder, Path.Combine(target, Path.GetFileName(folder)));
        }

        /// <summary>
        /// The host name, with the domain when the machine is in one.
        /// </summary>
        public static string GetFQDN()
        {
            string hostName = ClientHostInfo.GetHostName();
            if (!ClientHostInfo.IsInDomain())
                return hostName;
            string domainSuffix = "." + ClientHostInfo.GetDomain();
            return hostName.EndsWith(domainSuffix) ? hostName : hostName + domainSuffix;
        }

        /// <summary>
        /// True when another process of this name runs. Under Mono every other managed program's
        /// process is named after the runtime, so there the program is told by its command line.
        /// </summary>
        public static bool IsRunningProcess(string processName, bool excludeCurrent)
        {
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if ((!excludeCurrent || process.Id != currentId)
                        && (string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase)
                            || Array.Exists(GetProcessCommandLine(process.ProcessName, process.Id), token =>
                                string.Equals(Path.GetFileName(token), processName + ".exe", StringComparison.OrdinalIgnoreCase))))
                        return true;
                }
                catch (InvalidOperationException)
                {
                    // The process has exited meanwhile.
                }
            }
            return false;
        }

        /// <summary>
        /// The command line of the process with this id and name, one element a token; empty when
        /// it can't be read.
        /// </summary>
        public static string[] GetProcessCommandLine(string processName, int processId)
        {
            try
            {
                if (Process.GetProcessById(processId).ProcessName != processName)
                    return new string[0];
                string commandLine = File.ReadAllText(string.Format("/proc/{0}/cmdline", processId));
                return commandLine.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
    }
}
