using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ducapi.Update
{
    /// <summary>
    /// The JSON serializer stores the phase as its number, so reordering or inserting members
    /// changes what existing state files mean.
    /// </summary>
    public enum UpdatePhase
    {
        Swapping,
        ServiceRestarting,
        Healthy,
        RollingBack,
        RolledBack,
    }

    // The applier's progress through one update, kept on disk so an interrupted run can be undone.
    [DataContract]
    public sealed class UpdateState
    {
        /// <summary>
        /// Property names are the JSON keys; renaming one makes files written under the old name
        /// read back with that field null.
        /// </summary>
        [DataMember] public UpdatePhase Phase { get; set; }
        [DataMember] public string TargetVersion { get; set; }
        [DataMember] public string FromVersion { get; set; }
        [DataMember] public string InstallDir { get; set; }
        [DataMember] public string StagingDir { get; set; }
        [DataMember] public string BackupDir { get; set; }
        [DataMember] public string Token { get; set; }
        [DataMember] public string StartedUtc { get; set; }
        [DataMember] public string[] ReplacedFiles { get; set; }
        [DataMember] public string LastError { get; set; }
    }

    public static class UpdateStateStore
    {
        public static UpdateState Read()
        {
            return JsonFile.Read<UpdateState>(UpdatePaths.StateFile);
        }

        public static void Write(UpdateState state)
        {
            JsonFile.Write(UpdatePaths.StateFile, state);
        }

        public static void Clear()
        {
            // No file means nothing to clear.
            if (File.Exists(UpdatePaths.StateFile))
                File.Delete(UpdatePaths.StateFile);
        }
    }

    static class JsonFile
    {
        public static T Read<T>(string path) where T : class
        {
            // A missing file reads as null, which recovery treats as no update in progress;
            // malformed JSON throws.
            if (!File.Exists(path))
                return null;
            using (FileStream stream = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static void Write<T>(string path, T value)
        {
            UpdatePaths.EnsureRoot();
            // File.Create replaces the previous state in place.
            using (FileStream stream = File.Create(path))
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        }
    }
}
