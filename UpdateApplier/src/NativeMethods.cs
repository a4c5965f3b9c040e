/*
 * Win32 interop that lets a process outside the user's desktop start a program inside the active
 * console session. The steps are: read the session id, fetch and duplicate that session's user
 * token, build the user's environment block, launch with CreateProcessAsUser, then release the
 * handles. The structs and enums mirror native parameter layouts, so their field order, sizes and
 * values must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace UpdateApplier
{
    internal static class NativeMethods
    {
        internal const int SecurityImpersonation = 2;
        internal const uint MaximumAllowed = 0x2000000;
        /// <summary>
        /// Tells CreateProcessAsUser that the environment block is Unicode, which is what
        /// CreateEnvironmentBlock produces; without it the block would be parsed as ANSI.
        /// </summary>
        internal const int CreateUnicodeEnvironment = 0x400;
        internal const int CreateNoWindow = 0x8000000;
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// physical console, so callers compare against it before asking for a token.
        /// </summary>
        internal const uint InvalidSessionId = 0xFFFFFFFF;

        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")] internal static extern uint GetActiveConsoleSessionId();
        /// <summary>
        /// SetLastError lets a failure code be read afterwards through Marshal.GetLastWin32Error;
        /// the call needs the TCB privilege that LocalSystem holds.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)] internal static extern bool QueryUserToken(uint sessionId, out IntPtr hToken);
        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)] internal static extern bool DuplicateTokenEx(IntPtr hToken, uint dwDesiredAccess, IntPtr lpTokenAttributes, ImpersonationLevel impersonationLevel, TokenType tokenType, out IntPtr phNewToken);
        [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)] internal static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);
        [DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", SetLastError = true)] internal static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInfo lpProcessInformation);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)] internal static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Sequential Unicode layout matching STARTUPINFOW: the string fields marshal as
        /// wide-character pointers, and Cb must hold the marshalled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            public int Cb; public string Reserved; public string Desktop; public string Title;
            public int X; public int Y; public int XSize; public int YSize;
            public int XCountChars; public int YCountChars; public int FillAttribute; public int Flags;
            public short ShowWindow; public short CbReserved2; public IntPtr Reserved2;
            public IntPtr StdInput; public IntPtr StdOutput; public IntPtr StdError;
        }

        internal struct SessionInfo { public int SessionId; public IntPtr UserToken; public bool IsActive; }

        /// <summary>
        /// Filled in by CreateProcessAsUser; the returned process and thread handles belong to the
        /// caller and must be closed with CloseHandle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ProcessInfo { public IntPtr Process; public IntPtr Thread; public int ProcessId; public int ThreadId; }

        internal enum ImpersonationLevel { Anonymous = 0, Identification = 1, Impersonation = 2, Delegation = 3 }
        internal enum TokenType { Primary = 1, Impersonation = 2 }
    }
}
