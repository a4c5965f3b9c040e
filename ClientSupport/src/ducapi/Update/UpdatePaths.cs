/*
 * Derives every update working path from one Root. Root is RootOverride when set, otherwise a
 * fixed folder under the machine-wide application data directory. Each property is recomputed on
 * every read, so setting RootOverride redirects all later paths. Per-version staging and backup
 * folders pass the version through SafeSegment first.
 */
using System;
using System.IO;
using System.Reflection;

namespace ducapi.Update
{
    public static class UpdatePaths
    {
        public static string RootOverride { get; set; }

        public static string Root
        {
            get
            {
                return RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvbeVan.me", "DUC", "update");
            }
        }

        public static string StateFile { get { return Path.Combine(Root, "state.json"); } }

        public static string StatusFile { get { return Path.Combine(Root, "status.json"); } }

        public static string UpdateLog { get { return Path.Combine(Root, "update.log"); } }

        public static string ManifestFile { get { return Path.Combine(Root, "manifest.json"); } }

        public static string SignatureFile { get { return Path.Combine(Root, "manifest.json.sig"); } }

        public static string ApplierDir { get { return Path.Combine(Root, "applier"); } }

        public static string StagingDir(string version)
        {
            return Path.Combine(Root, "staging", SafeSegment(version));
        }

        public static string BackupDir(string version)
        {
            return Path.Combine(Root, "backup", SafeSegment(version));
        }

        public static string InstallDir
        {
            get
            {
                // Uses the folder of the entry assembly, or of this assembly when there is no
                // entry assembly.
                Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                return Path.GetDirectoryName(assembly.Location);
            }
        }

        public static void EnsureRoot()
        {
            // Creates only Root, with any missing parents; the staging and backup folders are not
            // created here.
            if (!Directory.Exists(Root))
                Directory.CreateDirectory(Root);
        }

        static string SafeSegment(string value)
        {
            // Null or empty becomes 'unknown', and each invalid file-name character becomes '_';
            // for example, '1.2/3' becomes '1.2_3'.
            if (string.IsNullOrEmpty(value))
                return "unknown";
            foreach (char invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '_');
            return value;
        }
    }
}
