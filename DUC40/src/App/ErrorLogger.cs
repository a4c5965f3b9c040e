/*
 * Writes a startup or command failure to a log file and can tell the user where it went. The
 * method first sets exit code 1, then tries a per-user application-data log folder and falls back
 * to a folder under the temp path. In each folder it rotates an oversized log, then appends one
 * entry: a UTC timestamp and a record for each exception in the inner chain. The first folder that
 * succeeds ends the search. If showDialog is true, it then shows an error box naming the log path,
 * or saying that no log could be written.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace App
{
    internal static class ErrorLogger
    {
        internal static void LogStartupError(Exception exception, bool showDialog)
        {
            // The exit code is set before anything can fail, so the process reports 1 even when no
            // folder can be written and the dialog cannot be shown.
            Environment.ExitCode = 1;

            string path = null;
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DNSto.me", "DUC", "logs"),
                Path.Combine(Path.GetTempPath(), "TalroVexDUC")
            };

            foreach (string directory in candidates)
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    path = Path.Combine(directory, "startup-errors.log");
                    // Rotation starts once the log passes 1 MiB (1,048,576 bytes): a
                    // 1,100,000-byte log is renamed to "startup-errors.log.previous" and the next
                    // append starts a new file, so at most about two logs' worth stays on disk.
                    if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
                    {
                        string previous = path + ".previous";
                        if (File.Exists(previous))
                        {
                            // File.Move throws if the target exists, so the old ".previous" copy
                            // must be removed first.
                            File.Delete(previous);
                        }

                        File.Move(path, previous);
                    }

                    System.Text.StringBuilder entry = new System.Text.StringBuilder();
                    entry.AppendLine(DateTime.UtcNow.ToString("o") + " DNSto.me startup/command failure");
                    // At most 8 exceptions along the InnerException chain are logged, which bounds
                    // the entry size.
                    // The chain is walked with its own variable, so the fallback folder logs it again.
                    Exception current = exception;
                    for (int depth = 0; current != null && depth < 8; depth++, current = current.InnerException)
                    {
                        // HResult is formatted as eight uppercase hex digits, so -2147467259 is
                        // logged as "HRESULT=0x80004005".
                        entry.AppendLine(current.GetType().FullName + " HRESULT=0x" + current.HResult.ToString("X8"));
                        Win32Exception win32 = current as Win32Exception;
                        if (win32 != null)
                        {
                            entry.AppendLine("Win32Error=" + win32.NativeErrorCode.ToString());
                        }

                        entry.AppendLine(current.StackTrace);
                    }

                    // Any failure above, in creating the folder, rotating or appending, lands in
                    // the catch below and moves on to the next folder.
                    File.AppendAllText(path, entry.ToString());
                    break;
                }
                catch
                {
                    // Clearing path here makes the dialog report that no log was written if every
                    // folder fails.
                    path = null;
                }
            }

            if (showDialog)
            {
                try
                {
                    // Errors from showing the box are swallowed, because this may run from an
                    // unhandled-exception handler where no further exception should escape.
                    MessageBox.Show("DNSto.me DUC could not continue. " + (path == null
                        ? "A diagnostic log could not be written. Check Windows Application event logs."
                        : "Diagnostic details: " + path),
                        "DNSto.me DUC startup failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch
                {
                }
            }
        }
    }
}
