/*
 * Writes timestamped, level-tagged lines to one file per local day, with all state behind a single
 * lock. Public calls go through Write, which filters by level, opens or rolls the day's file with
 * OpenDayFile, and appends through AppendLine. Every line passes through FormatLine and Redact, so
 * key=value secrets, HMAC blocks and registered values are masked before they reach disk. Each
 * file open also runs PurgeOld, which can gzip past days and keeps only a fixed number of older
 * files. Nothing reaches disk until Initialize sets a directory and a level other than None, and
 * I/O errors in the write path are swallowed.
 */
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
        /// <summary>
        /// Number of older log and archive files PurgeOld keeps besides the active day's file. For
        /// example, with 6 candidates the 2 oldest by write time are deleted.
        /// </summary>
        const int RETENTION = 4;
        // Once the day's file crosses the cap, further writes are dropped until the date rolls.
        const long DAY_CAP = 16L * 1024 * 1024;
        /// <summary>
        /// Null until Initialize runs; while it is null, Write and SetLevel touch no files.
        /// </summary>
        static string logDirectory;
        /// <summary>
        /// The yyyyMMdd stamp of the open file. OpenDayFile compares it with today's stamp to
        /// detect a date roll, and CloseFile clears it.
        /// </summary>
        static string currentDay;
        static StreamWriter writer;
        /// <summary>
        /// Bytes in today's file, seeded from the stream length on open so the cap also counts what
        /// earlier runs wrote that day.
        /// </summary>
        static long daySize;
        /// <summary>
        /// Set once the cap notice has been written, so the notice appears only once per opened
        /// file.
        /// </summary>
        static bool dayCapped;

        /// <summary>
        /// Guards all mutable state. Redact takes it again from inside AppendLine, which is allowed
        /// because C# locks are re-entrant on the same thread.
        /// </summary>
        static readonly object lck = new object();
        static readonly HashSet<string> redactions = new HashSet<string>(StringComparer.Ordinal);
        static string filePrefix = "TalroVexDUC";
        /// <summary>
        /// Messages whose level compares greater than this are dropped, so the enum's numeric order
        /// decides verbosity.
        /// </summary>
        static LogLevel currentLevel = LogLevel.None;
        static bool archivePastDays = false;
        /// <summary>
        /// Each key=value pattern is case-insensitive and keeps the key and '=' in group 1. It
        /// replaces the value up to the next '&amp;', whitespace or double quote. The \b stops
        /// matches inside a longer word, so 'passkey=' is left untouched.
        /// </summary>
        static readonly Regex RX_PASS = new Regex(@"(?i)(\bpass(word)?=)[^&\s\x22]*", RegexOptions.Compiled);
        static readonly Regex RX_CKEY = new Regex(@"(?i)(\b(ckey|key)=)[^&\s\x22]*", RegexOptions.Compiled);
        static readonly Regex RX_USER = new Regex(@"(?i)(\b(username|email)=)[^&\s\x22]*", RegexOptions.Compiled);
        /// <summary>
        /// Case-sensitive; it masks the whole brace block and keeps the HMAC{} wrapper.
        /// </summary>
        static readonly Regex RX_HMAC = new Regex(@"HMAC\{[^}]*\}", RegexOptions.Compiled);

        // Past days are archived only while this is set.
        public static bool IsArchivingEnabled()
        {
            return archivePastDays;
        }

        public static void SetArchivingEnabled(bool enabled)
        {
            // Takes effect the next time PurgeOld runs, that is, the next time a day's file is
            // opened.
            archivePastDays = enabled;
        }

        public static LogLevel GetLevel()
        {
            lock (lck)
            {
                return currentLevel;
            }
        }

        public static void Initialize(string dir, LogLevel level)
        {
            lock (lck)
            {
                try
                {
                    logDirectory = dir;
                    currentLevel = level;
                    // Closing first forces OpenDayFile to reopen, so a changed directory takes
                    // effect even within the same day.
                    CloseFile();
                    // With None no file is opened, but the directory and level are kept, so
                    // SetLevel can start logging later.
                    if (currentLevel == LogLevel.None)
                        return;
                    OpenDayFile();
                    AppendLine(LogLevel.Info, "*** Logging started (level=" + currentLevel.ToString() + ") ***");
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
                    // The banner is skipped when no file is open, which also covers level None.
                    if (writer != null)
                        AppendLine(LogLevel.Info, "*** Logging stopped ***");
                    CloseFile();
                }
                catch
                { }
            }
        }

        public static void SetLevel(LogLevel level)
        {
            lock (lck)
            {
                // An unchanged level writes no banner.
                if (currentLevel == level)
                    return;
                currentLevel = level;
                try
                {
                    if (currentLevel == LogLevel.None)
                    {
                        CloseFile();
                    }
                    else if (logDirectory != null)
                    {
                        // Before Initialize has set a directory, only the level is recorded.
                        OpenDayFile();
                        AppendLine(LogLevel.Info, "*** Log level changed to " + currentLevel.ToString() + " ***");
                    }
                }
                catch
                { }
            }
        }

        // Registers a value that is masked wherever it appears in a log line.
        public static void AddRedaction(string value)
        {
            // Null, empty and one- or two-character values are ignored, and duplicates collapse in
            // the set.
            if (string.IsNullOrEmpty(value) || value.Length < 3)
                return;
            lock (lck)
            {
                redactions.Add(value);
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
            // Type name, message and stack trace go out as one multi-line Error entry; only the
            // first line carries the timestamp and tag.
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
                    // The message is dropped when logging is off, when its level compares above
                    // currentLevel, or when Initialize has not set a directory.
                    if (currentLevel == LogLevel.None || level > currentLevel || logDirectory == null)
                        return;
                    // Called on every write, so the first message after local midnight closes
                    // yesterday's file and opens today's.
                    OpenDayFile();
                    AppendLine(level, text);
                }
                catch
                { }
            }
        }

        static void AppendLine(LogLevel level, string text)
        {
            // With no open file, for example after a failed open, the line is lost without error.
            if (writer == null)
                return;

            // The local day is full; drop this line until the date rolls.
            if (daySize >= DAY_CAP)
            {
                // Only the first over-cap write leaves a notice, and the notice itself is not
                // added to daySize.
                if (!dayCapped)
                {
                    dayCapped = true;
                    string notice = FormatLine(LogLevel.Error, "Daily log size cap reached; suppressing further writes until tomorrow.");
                    writer.WriteLine(notice);
                    writer.Flush();
                }
                return;
            }

            string line = FormatLine(level, text);
            writer.WriteLine(line);
            writer.Flush();
            // Counts UTF-8 bytes plus newline characters; for example, a 50-character ASCII line
            // on Windows adds 52. The cap is checked before writing, so the last accepted line can
            // push the file slightly past 16 MiB.
            daySize += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
        }

        static string FormatLine(LogLevel level, string text)
        {
            string letter;
            // Any level other than Debug and Error, None included, is tagged INF.
            switch (level)
            {
                case LogLevel.Debug: letter = "DBG"; break;
                case LogLevel.Error: letter = "ERR"; break;
                default: letter = "INF"; break;
            }
            // Uses local time to the second. Null text logs as an empty message, and only the text
            // part is redacted, not the prefix.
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
                // The set is copied under the lock, so AddRedaction on another thread cannot
                // change it during the loop.
                exact = redactions.Count == 0 ? null : redactions.ToArray();
            }
            if (exact != null)
            {
                foreach (string value in exact)
                    safe = safe.Replace(value, "***");
            }
            return safe;
        }

        // Opens the current local day's file, appending across the day; a new day closes the old file.
        static void OpenDayFile()
        {
            // Uses the same local-date stamp as CurrentLogFilePath, so both name the same file.
            string today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (writer != null && currentDay == today)
                return;
            CloseFile();

            // CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);
            // Append mode continues an existing day's file across restarts, and
            // FileShare.ReadWrite lets other processes open the file while it is held.
            FileStream stream = new FileStream(Path.Combine(logDirectory, filePrefix + "-" + today + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(stream, new UTF8Encoding(false));   // utf-8, no BOM
            currentDay = today;
            daySize = stream.Length;
            // A fresh stream resets the per-day gate with it.
            dayCapped = false;
            // Runs only when a file is actually opened: after Initialize, when SetLevel reopens
            // after None, and at each date roll.
            PurgeOld(today);
        }

        static void CloseFile()
        {
            // Flush and dispose errors are ignored and the fields are reset regardless, so the
            // next OpenDayFile always opens a fresh stream.
            try
            {
                writer?.Flush();
                writer?.Dispose();
            }
            catch
            { }
            writer = null;
            currentDay = null;
            daySize = 0;
        }

        static void PurgeOld(string today)
        {
            try
            {
                if (archivePastDays)
                {
                    // Compress each past day into an archive, once.
                    foreach (string local in Directory.GetFiles(logDirectory, filePrefix + "-*.log"))
                    {
                        // Today's file is skipped by finding its date stamp anywhere in the file
                        // name.
                        if (Path.GetFileName(local).IndexOf(today, StringComparison.Ordinal) >= 0)
                            continue;

                        string archive = local + ".gz";
                        // An existing .gz marks the day as archived; the matching .log is then
                        // left in place.
                        if (File.Exists(archive))
                            continue;

                        using (FileStream src = File.OpenRead(local))
                        using (FileStream dst = File.Create(archive))
                        using (GZipStream gz = new GZipStream(dst, CompressionLevel.Optimal))
                        { src.CopyTo(gz); }
                        // The source is deleted after the using blocks have closed the archive, so
                        // the .gz is complete on disk first.
                        File.Delete(local);
                    }
                }

                string active = filePrefix + "-" + today + ".log";
                // The '-*.log*' pattern picks up both plain logs and .gz archives. The active file
                // is excluded case-insensitively, and the rest are sorted oldest write first. A
                // fresh archive's write time is when it was compressed, not the day it holds.
                List<string> candidates = Directory.GetFiles(logDirectory, filePrefix + "-*.log*")
                    .Where(p => !String.Equals(Path.GetFileName(p), active, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => File.GetLastWriteTimeUtc(p)).ToList();

                while (candidates.Count > RETENTION)
                {
                    string oldest = candidates[0];
                    candidates.RemoveAt(0);
                    // A file that cannot be deleted is still removed from the list, so the loop
                    // ends.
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
                string dir = logDirectory;
                if (string.IsNullOrEmpty(dir))
                    return null;
                // Built from the clock and directory alone, so it can name a file that does not
                // exist yet, for example at level None.
                string today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                return Path.Combine(dir, filePrefix + "-" + today + ".log");
            }
        }
    }
}
