using System.Net;
using System.Net.NetworkInformation;

namespace DALRITRO.Common
{
    public static class ClientHostInfo
    {
        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        public static bool IsInDomain()
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // Linux reports "(none)" when the machine is in no domain.
            return !string.IsNullOrEmpty(domain) && domain != "(none)";
        }

        /// <summary>
        /// The domain, or the workgroup when the machine is in no domain (.NET reads no
        /// workgroup name, so that is the one Windows sets up by default).
        /// </summary>
        public static string GetDomain()
        {
            return IsInDomain()
                ? IPGlobalProperties.GetIPGlobalProperties().DomainName
                : "WORKGROUP";
        }
    }
}
