/*
 * Data contracts that DataContractJsonSerializer fills from the manifest JSON in
 * ManifestVerifier.Parse. Each DataMember Name is the JSON key, so a C# property can be renamed
 * without changing what is read, while changing Name changes the key. Keys missing from the JSON
 * leave defaults: null for strings, objects and arrays, 0 for numbers, false for flags.
 */
using System;
using System.Runtime.Serialization;

namespace ducapi.Update
{
    [DataContract]
    public sealed class UpdateManifest
    {
        [DataMember(Name = "schemaVersion")]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "product")]
        public string Product { get; set; }

        [DataMember(Name = "channel")]
        public string Channel { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Kept as raw text; nothing here parses it into a date.
        /// </summary>
        [DataMember(Name = "releaseDateUtc")]
        public string ReleaseDateUtc { get; set; }

        [DataMember(Name = "minUpgradableFrom")]
        public string MinUpgradableFrom { get; set; }

        [DataMember(Name = "requiresReinstall")]
        public bool RequiresReinstall { get; set; }

        [DataMember(Name = "releaseNotesUrl")]
        public string ReleaseNotesUrl { get; set; }

        /// <summary>
        /// Read through ManifestVerifier.GetDownloadPageUrl, which replaces anything but a plain
        /// https address on the default port.
        /// </summary>
        [DataMember(Name = "downloadPageUrl")]
        public string DownloadPageUrl { get; set; }

        [DataMember(Name = "package")]
        public UpdatePackage Package { get; set; }

        /// <summary>
        /// Null when the key is absent, so code walking the list must allow for that.
        /// </summary>
        [DataMember(Name = "files")]
        public UpdateFile[] Files { get; set; }
    }

    [DataContract]
    public sealed class UpdatePackage
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        [DataMember(Name = "sizeBytes")]
        public long SizeBytes { get; set; }
    }

    [DataContract]
    public sealed class UpdateFile
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        [DataMember(Name = "sizeBytes")]
        public long SizeBytes { get; set; }

        [DataMember(Name = "tier")]
        public string Tier { get; set; }
    }
}
