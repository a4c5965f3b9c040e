/*
 * Moves files from a flat staging folder into the install folder and can undo the move.
 * BackupFiles copies the current installed versions aside, and ReplaceFiles puts each staged file
 * in place through a temporary copy. Rollback copies backed-up files back the same way. All three
 * work on bare file names from the staging folder's top level, so subfolders are not included.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ducapi.Update
{
    public static class FileSwapper
    {
        public static string[] StagedFileNames(string stagingDir)
        {
            List<string> names = new List<string>();
            // Top-level files only, in whatever order the file system returns them.
            foreach (string file in Directory.GetFiles(stagingDir))
                names.Add(Path.GetFileName(file));
            return names.ToArray();
        }

        // Copies every installed file that a staged file will replace; returns the names copied.
        public static string[] BackupFiles(string installDir, string stagingDir, string backupDir)
        {
            Directory.CreateDirectory(backupDir);
            List<string> saved = new List<string>();
            foreach (string name in StagedFileNames(stagingDir))
            {
                string installed = Path.Combine(installDir, name);
                // Files that are new in the update have no backup, so Rollback leaves them in
                // place.
                if (File.Exists(installed))
                {
                    File.Copy(installed, Path.Combine(backupDir, name), true);
                    saved.Add(name);
                }
            }
            return saved.ToArray();
        }

        public static string[] ReplaceFiles(string installDir, string stagingDir)
        {
            List<string> replaced = new List<string>();
            foreach (string name in StagedFileNames(stagingDir))
            {
                string staged = Path.Combine(stagingDir, name);
                string target = Path.Combine(installDir, name);
                string temp = target + ".new";
                // Copying to '<target>.new' first leaves the staged file intact. File.Replace or
                // File.Move then consumes the temporary file; no extra backup is kept because the
                // backup name is null.
                File.Copy(staged, temp, true);
                if (File.Exists(target))
                    File.Replace(temp, target, null);
                else
                    File.Move(temp, target);
                // An exception stops the loop and propagates, and the names replaced so far are
                // not returned.
                replaced.Add(name);
            }
            return replaced.ToArray();
        }

        public static void Rollback(string installDir, string backupDir, string[] files)
        {
            // Nothing happens without a name list or a backup folder.
            if (files == null || !Directory.Exists(backupDir))
                return;

            foreach (string name in files)
            {
                string saved = Path.Combine(backupDir, name);
                string target = Path.Combine(installDir, name);
                // Names with no saved copy are skipped.
                if (!File.Exists(saved))
                    continue;

                // The '.old' temporary file mirrors ReplaceFiles, so the same Replace-or-Move step
                // restores the saved version.
                string temp = target + ".old";
                File.Copy(saved, temp, true);
                if (File.Exists(target))
                    File.Replace(temp, target, null);
                else
                    File.Move(temp, target);
            }
        }
    }
}
