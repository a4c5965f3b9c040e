using System.Collections.Generic;

namespace ducapi
{
    public enum RegisterResult
    {
        Success,
        TimedOut,
        Banned,
        ValidationFailed,
    }

    public enum SettingsResult
    {
        Success,
        Failed,
        BadPassword,
    }

    /// <summary>
    /// The codes of the server's "host:code" reply lines to ducupdate.php.
    /// </summary>
    public enum UpdateResult
    {
        Updated = 1,
        NoChange = 2,
        Added = 3,
        Deleted = 4,
        NotResolved = 5,
        Disabled = 6,
        Banned = 7,
        AccountBlocked = 8,
        ClientBlocked = 9,
        NoAddress = 10,
        Good = 11,
        ServerError = 12,
        ServerCryptError = 13,
        NoKeyExists = 14,
        TooManyUpdates = 15,
        UnableToReadIPAddress = 16,
    }

    public enum DucDomainType
    {
        Free,
        Plus,
        Enterprise,
    }

    public delegate void RegisterCallbackDelegate(RegisterResult result);

    public delegate void SettingsCallbackDelegate(SettingsResult result, object args);

    public delegate void UpdateCallbackDelegate(List<DucUpdateResult> results, bool updated);

    public delegate void AddOrRemoveHostsCallbackDelegate(List<string> errors);
}
