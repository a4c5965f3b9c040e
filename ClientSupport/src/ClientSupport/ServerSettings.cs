using System;
using Microsoft.Win32;
using ducapi;

namespace ClientSupport
{
    /// <summary>
    /// Server addresses and ports of the update service.
    /// </summary>
    static class ServerSettings
    {
        private static string serverHost = "dynupdate.service.example";

        /// <summary>
        /// Not used in the candidate URLs below, which carry their own ports.
        /// </summary>
        static private int port = 8253;

        static public string GetServerHost()
        {
            return serverHost;
        }

        static public void SetServerHost(string server)
        {
            serverHost = server;
        }

        public const string DefaultServerHost = "dynupdate.service.example"; //constant to retain reference to default

        

        #region SERVICES
        static private string[] serverUrlList = null;

        static private string ipCastHost = null;

        static public string[] GetServerUrlList()
        {
            return serverUrlList;
        }

        static public string[] GetServerUrlCandidates()
        {
            return GetServerUrlList() ?? new string[]
            {
                "http://ip1." + GetServerHost() + ":8245",
                "http://ip2." + GetServerHost() + ":8245",

                "http://ip1." + GetServerHost() + ":80",
                "http://ip2." + GetServerHost() + ":80"
            };
        }

        static public void SetServerUrlList(string[] value)
        {
            serverUrlList = value;
        }

        static public string GetIpCastHost()
        {
            return ipCastHost;
        }

        static public string GetIpCastHostOrDefault()
        {
            // Follows the current host, so a host loaded from settings also moves this default.
            return GetIpCastHost() ?? string.Format("ipcast1.{0}", GetServerHost());
        }

        static public void SetIpCastHost(string value)
        {
            ipCastHost = value;
        }

        static public int GetPort()
        {
            return port;
        }

        static public void SetPort(int value)
        {
            port = value;
        }

        static public void LoadHostFromSettings()
        {
            try
            {
                string forcedServer = RegistrySettings.GetServerHost();

                // A null or empty registry value keeps the current host; read failures are
                // ignored.
                if (!string.IsNullOrEmpty(forcedServer))
                {
                    SetServerHost(forcedServer);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
