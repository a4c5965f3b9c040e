using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace App
{
    static class ProcessUtils
    {
        // Waits until no file under the path is held open by another process; false when the time is up.
        public static bool WaitForFileHandles(string path, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (IsAnyFileOpen(path))
            {
                if (watch.Elapsed >= timeout)
                    return false;
                Thread.Sleep(250);
            }
            return true;
        }

        static bool IsAnyFileOpen(string path)
        {
            string[] files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                : File.Exists(path) ? new[] { path } : new string[0];
            foreach (string file in files)
            {
                try
                {
                    using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                catch (IOException)
                {
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return false;
        }

        // Waits for every process to exit; false when the time is up first.
        public static bool WaitForProcessesToExit(Process[] processes, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            foreach (Process process in processes)
            {
                int left = (int)Math.Max(0, (timeout - watch.Elapsed).TotalMilliseconds);
                if (!process.WaitForExit(left))
                    return false;
            }
            return true;
        }
    }
}
