// Stand-in for the management server (DALRITRO.Server.WindowsService.exe, the Windows service
// mbMgmtSvc), a host program that is not rebuilt here. It ships a config and small App_Data,
// Data, PackageTemplate folders and Validation.dat beside it, and does what its installer
// would: "/install" registers it as mbMgmtSvc (ImagePath its own path, state Running). Given
// "/install <connection string> <database version>", it first writes those into its config,
// the password encrypted as the server keeps it. It runs no service of its own.
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace DALRITRO.Server.WindowsService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] != "/install")
            {
                Console.WriteLine("Stand-in management server: /install [<connection string> <database version>]");
                return 1;
            }
            string exePath = Assembly.GetExecutingAssembly().Location;
            if (args.Length > 2)
            {
                XmlDocument config = new XmlDocument();
                config.Load(exePath + ".config");
                SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder(args[1]);
                connectionString.Password = Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(connectionString.Password), null, DataProtectionScope.LocalMachine));
                ((XmlElement)config.SelectSingleNode("/configuration/connectionStrings/add")).SetAttribute("connectionString", connectionString.ConnectionString);
                ((XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='DatabaseVersion']")).SetAttribute("value", args[2]);
                config.Save(exePath + ".config");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\mbMgmtSvc"))
            {
                key.SetValue("ImagePath", "\"" + exePath + "\"");
                key.SetValue("Status", "Running");
                key.Flush();
            }
            Console.WriteLine("Installed as mbMgmtSvc: {0}", exePath);
            return 0;
        }
    }
}
