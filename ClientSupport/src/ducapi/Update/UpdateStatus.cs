using System.Runtime.Serialization;

namespace ducapi.Update
{
    // What the tray reads of the last update: the installed version, an error, or a newer release.
    [DataContract]
    public sealed class UpdateStatus
    {
        [DataMember] public string InstalledVersion { get; set; }
        [DataMember] public string UpdatedUtc { get; set; }
        [DataMember] public string LastUpdateError { get; set; }
        [DataMember] public string AvailableVersion { get; set; }
        [DataMember] public string NotesUrl { get; set; }

        public static UpdateStatus Read()
        {
            return JsonFile.Read<UpdateStatus>(UpdatePaths.StatusFile);
        }

        public void Write()
        {
            JsonFile.Write(UpdatePaths.StatusFile, this);
        }
    }
}
