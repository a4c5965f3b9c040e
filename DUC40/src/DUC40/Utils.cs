using System.Diagnostics;
using System.Security.Principal;

namespace DUC40
{
    static class Utils
    {
        // True when this process runs with an administrator's rights.
        public static bool IsElevated()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // True when the user belongs to the Administrators group, elevated or not.
        public static bool IsAdministrator()
        {
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            IdentityReferenceCollection groups = WindowsIdentity.GetCurrent().Groups;
            return groups != null && groups.Contains(administrators);
        }

        // Starts the program again with the user's consent to run it elevated.
        public static void RunAsAdmin(string path, string args)
        {
            Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = true, Verb = "runas" });
        }
    }
}
