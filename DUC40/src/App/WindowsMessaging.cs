using System;
using System.Runtime.InteropServices;

namespace App
{
    [Flags]
    enum BroadcastFlags : uint
    {
        BSF_IGNORECURRENTTASK = 0x02,
        BSF_POSTMESSAGE = 0x10,
    }

    [Flags]
    enum BroadcastRecipients : uint
    {
        BSM_APPLICATIONS = 0x08,
    }

    // Messages between copies of the program, and the screensaver state, through user32.
    static class WindowsMessaging
    {
        const uint SPI_GETSCREENSAVERRUNNING = 0x72;
        static DateTime screenSaverLastSeen = DateTime.MinValue;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int BroadcastSystemMessage(BroadcastFlags flags, ref BroadcastRecipients recipients, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni);

        // The same id for the same name in every copy of the program, in the registered-message range.
        public static int hash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name)
                h = (h ^ c) * 16777619;
            return 0xC000 + (int)(h % 0x4000);
        }

        // False where user32 has no such entry point, so notifications still show.
        public static bool IsScreenSaverRunning()
        {
            bool running = false;
            try
            {
                SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }
            if (running)
                screenSaverLastSeen = DateTime.Now;
            return running;
        }

        // When the screensaver was last seen running; DateTime.MinValue if never.
        public static DateTime ScreenSaverLastStarted()
        {
            return screenSaverLastSeen;
        }
    }
}
