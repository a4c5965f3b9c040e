/*
 * Starts an executable in the active console session under the logged-on user's token, so its
 * window appears on that user's desktop. Every failure path returns false instead of throwing and
 * reports through the optional log callback. The finally block frees whichever of the environment
 * block, duplicated token and original token were obtained.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UpdateApplier
{
    internal static class SessionLauncher
    {
        public static bool LaunchInSession(string exePath, string args, Action<string> log)
        {
            uint session = NativeMethods.GetActiveConsoleSessionId();
            if (session == NativeMethods.InvalidSessionId) { if (log != null) log("[Applier] No active console session; skipping in-session launch."); return false; }
            IntPtr primary = IntPtr.Zero, dup = IntPtr.Zero, env = IntPtr.Zero;
            try
            {
                if (!NativeMethods.QueryUserToken(session, out primary))
                {
                    if (log != null) log(string.Format("[Applier] WTSQueryUserToken failed (session {0}, err {1}).", session, Err()));
                    return false;
                }
                // The session token is duplicated into a new primary token with maximum allowed
                // access; CreateProcessAsUser runs under this duplicate, and both handles are
                // closed in the finally block.
                if (!NativeMethods.DuplicateTokenEx(primary, NativeMethods.MaximumAllowed,
                                      IntPtr.Zero, NativeMethods.ImpersonationLevel.Impersonation, NativeMethods.TokenType.Primary, out dup))
                {
                    if (log != null) log(string.Format("[Applier] DuplicateTokenEx failed (err {0}).", Err()));
                    return false;
                }
                int flags = NativeMethods.CreateUnicodeEnvironment | NativeMethods.CreateNoWindow;
                // If the user's environment block cannot be built, env stays zero and the child
                // inherits this process's environment instead.
                if (!NativeMethods.CreateEnvironmentBlock(out env, dup, false)) env = IntPtr.Zero;
                // Naming the interactive window station and default desktop places any window the
                // child opens on the user's visible desktop.
                var si = new NativeMethods.StartupInfo { Cb = Marshal.SizeOf(typeof(NativeMethods.StartupInfo)), Desktop = @"winsta0\default" };
                // The path is quoted so spaces in it do not split the first token; args is
                // appended as given, so callers must pass it already formatted.
                var cmd = "\"" + exePath + "\" " + args;
                NativeMethods.ProcessInfo pi;
                if (!NativeMethods.CreateProcessAsUser(dup, exePath, cmd, IntPtr.Zero, IntPtr.Zero, false, flags, env,
                                         Path.GetDirectoryName(exePath), ref si, out pi))
                {
                    if (log != null) log(string.Format("[Applier] CreateProcessAsUser failed (err {0}) for {1} {2}.", Err(), exePath, args));
                    return false;
                }
                if (log != null) log(string.Format("[Applier] Launched in session {0}: {1} {2} (pid {3}).", session, exePath, args, pi.ProcessId));
                if (pi.Thread != IntPtr.Zero) NativeMethods.CloseHandle(pi.Thread);
                if (pi.Process != IntPtr.Zero) NativeMethods.CloseHandle(pi.Process);
                return true;
            }
            catch (Exception ex) { if (log != null) log("[Applier] SessionLauncher exception: " + ex.Message); return false; }
            finally
            {
                if (env != IntPtr.Zero) NativeMethods.DestroyEnvironmentBlock(env);
                if (dup != IntPtr.Zero) NativeMethods.CloseHandle(dup);
                if (primary != IntPtr.Zero) NativeMethods.CloseHandle(primary);
            }
        }

        private static int Err() { return Marshal.GetLastWin32Error(); }
    }
}
