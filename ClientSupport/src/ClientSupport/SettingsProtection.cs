using System.Security.Cryptography;
using System.Text;

namespace ClientSupport
{
    // Protection of the secure settings: DPAPI with the secured hash as entropy, in the scope of the
    // settings (the user for the tray, the machine for the service).
    static class SettingsProtection
    {
        public static byte[] Protect(string text, string hash)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy(hash), Scope());
        }

        public static string Unprotect(byte[] data, string hash)
        {
            if (data == null)
                return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy(hash), Scope()));
        }

        static byte[] Entropy(string hash)
        {
            return string.IsNullOrEmpty(hash) ? null : Encoding.UTF8.GetBytes(hash);
        }

        static DataProtectionScope Scope()
        {
            return RegistrySettings.GetScope() == SettingsType.Service ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }
    }
}
