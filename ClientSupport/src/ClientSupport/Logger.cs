using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ClientSupport
{
    // One log file per local day under the configured folder, with an optional
    // gzip archive of past days, a per-day size cap and redaction of sensitive values.
    static class Logger
    {
        const int RETENTION = 4;
        // Once the day's file crosses the cap, further writes are dropped until the date rolls.
        const long DAY_CAP = 16L * 1024 * 1024;
        static string F_DIR;
        static string F_DAY;
        static StreamWriter F_WRT;
        static long F_SIZE;
        static bool F_CAPPED;

        static readonly object lck = new object();
        static readonly HashSet<string> F_EXACT = new HashSet<string>(StringComparer.Ordinal);
        static string F_PRE = "TalroVexDUC";
        static LogLevel F_LVL = LogLevel.None;
        static bool F_ARC = false;
        static readonly Regex RX_PASS = new Regex(@"(?i)(\bpass(word)?=)[^&\s\x22]*", RegexOptions.Compiled);
        static readonly Regex RX_CKEY = new Regex(@"(?i)(\b(ckey|key)=)[^&\s\x22]*", RegexOptions.Compiled);
        static readonly Regex RX_USER = new Regex(@"(?i)(\b(username|email)=)[^&\s\x22]*", RegexOptions.Compiled);
        static readonly Regex RX_HMAC = new Regex(@"HMAC\{[^}]*\}", RegexOptions.Compiled);

        // Past days are archived only while this is set.
        public static bool IsEnabled()
        {
            return F_ARC;
        }

        public static void SetEnabled(bool enabled)
        {
            F_ARC = enabled;
        }

        public static LogLevel GetLevel()
        {
            lock (lck)
            {
                return F_LVL;
            }
        }

        public static void Initialize(string dir, LogLevel level)
        {
            lock (lck)
            {
                try
                {
                    F_DIR = dir;
                    F_LVL = level;
                    CloseF();
                    if (F_LVL == LogLevel.None)
                        return;
                    OpenF();
                    WriteF(LogLevel.Info, "*** Logging started (level=" + F_LVL.ToString() + ") ***");
                }
                catch
                { }
            }
        }

        public static void Stop()
        {
            lock (lck)
            {
                try
                {
                    if (F_WRT != null)
                        WriteF(LogLevel.Info, "*** Logging stopped ***");
                    CloseF();
                }
                catch
                { }
            }
        }

        public static void SetLevel(LogLevel level)
        {
            lock (lck)
            {
                if (F_LVL == level)
                    return;
                F_LVL = level;
                try
                {
                    if (F_LVL == LogLevel.None)
                    {
                        CloseF();
                    }
                    else if (F_DIR != null)
                    {
                        OpenF();
                        WriteF(LogLevel.Info, "*** Log level changed to " + F_LVL.ToString() + " ***");
                    }
                }
                catch
                { }
            }
        }

        // Registers a value that is masked wherever it appears in a log line.
        public static void AddRedaction(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 3)
                return;
            lock (lck)
            {
                F_EXACT.Add(value);
            }
        }

        public static void Info(string text)
        {
            Write(LogLevel.Info, text);
        }

        public static void Debug(string text)
        {
            Write(LogLevel.Debug, text);
        }

        public static void LogException(Exception ex)
        {
            if (ex == null)
                return;
            Write(LogLevel.Error, ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
        }

        public static void Error(string text)
        {
            Write(LogLevel.Error, text);
        }

        public static void InfoMessage(string text)
        {
            Write(LogLevel.Info, text);
        }

        public static void DebugMessage(string text)
        {
            Write(LogLevel.Debug, text);
        }

        static void Write(LogLevel level, string text)
        {
            lock (lck)
            {
                try
                {
                    if (F_LVL == LogLevel.None || level > F_LVL || F_DIR == null)
                        return;
                    OpenF();
                    WriteF(level, text);
                }
                catch
                { }
            }
        }

        static void WriteF(LogLevel level, string text)
        {
            if (F_WRT == null)
                return;

            // The local day is full; drop this line until the date rolls.
            if (F_SIZE >= DAY_CAP)
            {
                if (!F_CAPPED)
                {
                    F_CAPPED = true;
                    string notice = FormatLine(LogLevel.Error, "Daily log size cap reached; suppressing further writes until tomorrow.");
                    F_WRT.WriteLine(notice);
                    F_WRT.Flush();
                }
                return;
            }

            string o = FormatLine(level, text);
            F_WRT.WriteLine(o);
            F_WRT.Flush();
            F_SIZE += Encoding.UTF8.GetByteCount(o) + Environment.NewLine.Length;
        }

        static string FormatLine(LogLevel level, string text)
        {
            string letter;
            switch (level)
            {
                case LogLevel.Debug: letter = "DBG"; break;
                case LogLevel.Error: letter = "ERR"; break;
                default: letter = "INF"; break;
            }
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [" + letter + "] " + Redact(text ?? string.Empty);
        }

        internal static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            string safe = RX_HMAC.Replace(text, "HMAC{***}");
            safe = RX_PASS.Replace(safe, "$1***");
            safe = RX_CKEY.Replace(safe, "$1***");
            safe = RX_USER.Replace(safe, "$1***");
            string[] exact;
            lock (lck)
            {
                exact = F_EXACT.Count == 0 ? null : F_EXACT.ToArray();
            }
            if (exact != null)
            {
                foreach (string value in exact)
                    safe = safe.Replace(value, "***");
            }
            return safe;
        }

        // Opens the current local day's file, appending across the day; a new day closes the old file.
        static void OpenF()
        {
            string today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (F_WRT != null && F_DAY == today)
                return;
            CloseF();

            if (!Directory.Exists(F_DIR))
                Directory.CreateDirectory(F_DIR);
            FileStream dfs = new FileStream(Path.Combine(F_DIR, F_PRE + "-" + today + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            F_WRT = new StreamWriter(dfs, new UTF8Encoding(false));   // utf-8, no BOM
            F_DAY = today;
            F_SIZE = dfs.Length;
            // A fresh stream resets the per-day gate with it.
            F_CAPPED = false;
            PurgeOld(today);
        }

        static void CloseF()
        {
            try
            {
                F_WRT?.Flush();
                F_WRT?.Dispose();
            }
            catch
            { }
            F_WRT = null;
            F_DAY = null;
            F_SIZE = 0;
        }

        static void PurgeOld(string today)
        {
            try
            {
                if (F_ARC)
                {
                    // Compress each past day into an archive, once.
                    foreach (string local in Directory.GetFiles(F_DIR, F_PRE + "-*.log"))
                    {
                        if (Path.GetFileName(local).IndexOf(today, StringComparison.Ordinal) >= 0)
                            continue;

                        string archive = local + ".gz";
                        if (File.Exists(archive))
                            continue;

                        using (FileStream src = File.OpenRead(local))
                        using (FileStream dst = File.Create(archive))
                        using (GZipStream gz = new GZipStream(dst, CompressionLevel.Optimal))
                        { src.CopyTo(gz); }
                        File.Delete(local);
                    }
                }

                string active = F_PRE + "-" + today + ".log";
                List<string> candidates = Directory.GetFiles(F_DIR, F_PRE + "-*.log*")
                    .Where(p => !String.Equals(Path.GetFileName(p), active, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => File.GetLastWriteTimeUtc(p)).ToList();

                while (candidates.Count > RETENTION)
                {
                    string oldest = candidates[0];
                    candidates.RemoveAt(0);
                    try { File.Delete(oldest); }
                    catch { }
                }
            }
            catch
            { /* retention is best-effort */ }
        }

        // The file currently being written (the local day).
        public static string CurrentLogFilePath()
        {
            lock (lck)
            {
                string dir = F_DIR;
                if (string.IsNullOrEmpty(dir))
                    return null;
                string today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                return Path.Combine(dir, F_PRE + "-" + today + ".log");
            }
        }
    }
}
