using System.Net;

namespace ClientSupport
{
    static class IpVerifier
    {
        // Asks both remote detection methods; succeeds with their address only when they agree.
        public static bool CheckMultipleIps(ducapi.DucClientInfo client, bool detectRemotely, ref IPAddress ip)
        {
            IPAddress echoIp, ipcastIp;
            if (!detectRemotely || !DnsApiClient.Echo(client, out echoIp) || !DnsApiClient.Ipcast(client, out ipcastIp) || !echoIp.Equals(ipcastIp))
                return false;
            ip = echoIp;
            return true;
        }
    }
}
