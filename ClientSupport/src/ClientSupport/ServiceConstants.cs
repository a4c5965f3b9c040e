/*
 * Supplies the fixed strings for a Windows background service: product name with version, service
 * name, display name, executable file name, description, a named pipe path and a wait event name.
 * The version is read once, at type initialization, from the assembly's informational version with
 * any build metadata removed. It falls back to 0.0.0 when the attribute is missing or empty, or
 * when reading it throws.
 */
using System;
using System.Reflection;

namespace ClientSupport
{
    internal static class ServiceConstants
    {
        private static string GetInformationalVersion()
        {
            try
            {
                string attr = typeof(ServiceConstants).Assembly
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (string.IsNullOrEmpty(attr))
                    return "0.0.0";
                // Strip build metadata suffix (e.g. "4.1.0+abc1234" -> "4.1.0")
                int plusIdx = attr.IndexOf('+');
                return plusIdx >= 0 ? attr.Substring(0, plusIdx) : attr;
            }
            catch
            {
                return "0.0.0";
            }
        }

        /// <summary>
        /// Static fields initialize in textual order, so Version must stay above FullProductName,
        /// which reads it.
        /// </summary>
        public static readonly string Version = "v" + GetInformationalVersion();
        public static readonly string FullProductName = "DNSto.me DUC " + Version;
        public static readonly string ServiceName = "TalroVexDUCService";
        public static readonly string DisplayName = "DNSto.me DUC";
        public static readonly string ExecutableFileName = "talrovexsvc.exe";
        public static readonly string ServiceDescription = "The DNSto.me DUC service runs in the background to monitor your IP address and submit updates to your DNSto.me account when the graphical update client is not actively running on your system.";
        public static readonly string PipePath = @"\\.\pipe\dnstomeducpipe";
        /// <summary>
        /// The Global\ prefix puts the event in the kernel namespace shared by all sessions.
        /// </summary>
        public static readonly string WaitEventName = @"Global\dnstomeducpipe_wait";
    }
}
