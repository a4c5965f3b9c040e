/*
 * Stores client settings as named values under one registry subkey, in the current user's hive for
 * the application scope or the local machine hive for the service scope. Each typed Get/Set pair
 * goes through ReadValue and WriteValue, which keep a name-keyed cache in step with the registry,
 * store bools, ints and enums as raw binary values, and log and swallow any exception. Secure
 * strings pass through SettingsProtection keyed by securedHash, which ReadValue loads on its first
 * call. Changing that hash goes through SetSecuredHash, which writes the secure settings again
 * under the new key.
 */
namespace ClientSupport {
    internal static class RegistrySettings {
        /// <summary>
        /// Opened afresh with CreateSubKey on every read and write, so the subkey is created if it
        /// does not exist.
        /// </summary>
        private static readonly string RegistryPath = "Software\\TalroVex\\DUC\\v1";
        private static SettingsType scope = SettingsType.Application;
        /// <summary>
        /// Holds each value in its stored form: plain for ordinary settings, protected bytes for
        /// secure ones. A null entry counts as a miss, so the next read goes back to the registry.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> cache = new System.Collections.Generic.Dictionary<string, object>();
        /// <summary>
        /// Key for SettingsProtection; read and changed under syncRoot, and empty until the first
        /// ReadValue loads it.
        /// </summary>
        private static string securedHash = "";
        private static bool initialized = false;
        /// <summary>
        /// Guards securedHash and the one-time load. C# locks are reentrant, so GetSecuredHash can
        /// take this lock again while ReadValue already holds it during that load.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// HostsShownOnce and ShowOnlySelectedHosts are written with notify false, so changing them
        /// sends no ServiceMessenger message.
        /// </summary>
        public static bool GetHostsShownOnce() => (bool)ReadValue("HostsShownOnce", typeof(bool), false, false);

        public static void SetHostsShownOnce(bool value) => WriteValue("HostsShownOnce", value, false, false);

        public static int GetLastNotice() => (int)ReadValue("LastNotice", typeof(int), 0, false);

        public static void SetLastNotice(int value) => WriteValue("LastNotice", value, true, false);

        public static int GetLoggingLevel() => (int)ReadValue("LoggingLevel", typeof(int), 0, false);

        public static void SetLoggingLevel(int value) => WriteValue("LoggingLevel", value, true, false);

        /// <summary>
        /// A missing value or a failed read gives "alpha"; the other getters likewise fall back to
        /// their listed defaults.
        /// </summary>
        public static string GetUpdateChannel() => (string)ReadValue("UpdateChannel", typeof(string), "alpha", false);

        public static void SetUpdateChannel(string value) => WriteValue("UpdateChannel", value, true, false);

        public static int GetUpdateCheckIntervalHours() => (int)ReadValue("UpdateCheckIntervalHours", typeof(int), 4, false);

        public static void SetUpdateCheckIntervalHours(int value) => WriteValue("UpdateCheckIntervalHours", value, true, false);

        public static bool GetAutoApplyUpdates() => (bool)ReadValue("AutoApplyUpdates", typeof(bool), false, false);

        public static void SetAutoApplyUpdates(bool value) => WriteValue("AutoApplyUpdates", value, true, false);

        public static int GetLastAlert() => (int)ReadValue("LastAlert", typeof(int), 0, false);

        public static void SetLastAlert(int value) => WriteValue("LastAlert", value, true, false);

        /// <summary>
        /// No default here: an unset adapter or host reads as null, so callers must handle null.
        /// </summary>
        public static string GetAdapter() => (string)ReadValue("Adapter", typeof(string), null, false);

        public static void SetAdapter(string value) => WriteValue("Adapter", value, true, false);

        public static string GetServerHost() => (string)ReadValue("ServerHost", typeof(string), null, false);

        public static void SetServerHost(string value) => WriteValue("ServerHost", value, true, false);

        public static string GetSecuredHash() {
            lock (syncRoot) {
                // The stored hash is itself protected under an empty key, the same key
                // SetSecuredHash writes it under, so securedHash is blanked for this read and
                // restored in finally.
                string previousHash = securedHash;
                string result = null;
                securedHash = "";
                try {
                    result = (string)ReadValue("SecuredHash", typeof(string), null, true);
                } finally {
                    securedHash = previousHash;
                }

                return result;
            }
        }

        /// <summary>
        /// The four secure settings are read with the current hash before anything changes, because
        /// once the hash changes the stored bytes can no longer be passed through SettingsProtection.Unprotect with the
        /// matching key. The new hash is then stored, and the four settings are written again under
        /// it.
        /// </summary>
        public static void SetSecuredHash(string value) {
            lock (syncRoot) {
                string userName = GetUserName();
                string clientId = GetClientId();
                string clientKey = GetClientKey();
                string updateList = GetUpdateList();
                // Blanked so the new hash is protected under the empty key that GetSecuredHash
                // reads it with.
                securedHash = "";
                WriteValue("SecuredHash", value, false, true);
                // securedHash is still empty here, so any non-empty value takes this branch. For
                // value "", WriteValue deletes the stored hash, the branch is skipped and
                // securedHash stays empty.
                if (securedHash != value) {
                    securedHash = value;
                    // Each of these calls uses notify true, so under the application scope each
                    // one publishes a setting message.
                    SetUserName(userName);
                    SetClientId(clientId);
                    SetClientKey(clientKey);
                    SetUpdateList(updateList);
                }
            }
        }

        /// <summary>
        /// Secure getters return null when the value is absent or cannot be unprotected with the
        /// current hash.
        /// </summary>
        public static string GetUpdateList() => (string)ReadValue("UpdateList", typeof(string), null, true);

        public static void SetUpdateList(string value) => WriteValue("UpdateList", value, true, true);

        public static string GetUserName() => (string)ReadValue("UserName", typeof(string), null, true);

        public static void SetUserName(string value) => WriteValue("UserName", value, true, true);

        public static string GetClientId() => (string)ReadValue("CID", typeof(string), null, true);

        public static void SetClientId(string value) => WriteValue("CID", value, true, true);

        public static string GetClientKey() => (string)ReadValue("CKey", typeof(string), null, true);

        public static void SetClientKey(string value) => WriteValue("CKey", value, true, true);

        /// <summary>
        /// Defaults to true when unset, unlike the other bool settings here.
        /// </summary>
        public static bool GetDetectIpRemotely() => (bool)ReadValue("DetectIpRemotely", typeof(bool), true, false);

        public static void SetDetectIpRemotely(bool value) => WriteValue("DetectIpRemotely", value, true, false);

        public static int GetRemoteInterval() => (int)ReadValue("RemoteInterval", typeof(int), 5, false);

        public static void SetRemoteInterval(int value) => WriteValue("RemoteInterval", value, true, false);

        public static bool GetUseAlternativeRemoteIPDetect() => (bool)ReadValue("UseAlternativeRemoteIPDetect", typeof(bool), false, false);

        public static void SetUseAlternativeRemoteIPDetect(bool value) => WriteValue("UseAlternativeRemoteIPDetect", value, true, false);

        public static string GetSettingsPassword() => (string)ReadValue("SettingsPassword", typeof(string), null, false);

        public static void SetSettingsPassword(string value) => WriteValue("SettingsPassword", value, true, false);

        public static void SetIpVerified(bool value) => WriteValue("IpVerified", value, true, false);

        public static bool GetShowOnlySelectedHosts() => (bool)ReadValue("ShowOnlySelectedHosts", typeof(bool), false, false);

        public static void SetShowOnlySelectedHosts(bool value) => WriteValue("ShowOnlySelectedHosts", value, false, false);

        public static SettingsType GetScope() => scope;

        /// <summary>
        /// Only changes which hive later reads and writes open; the existing securedHash and cache
        /// entries are kept.
        /// </summary>
        public static void SetScope(SettingsType value) => scope = value;

        /// <summary>
        /// Any scope other than SettingsType.Application and SettingsType.Service gives null, so reads fall back to their defaults and
        /// writes only log an exception.
        /// </summary>
        private static Microsoft.Win32.RegistryKey OpenSettingsKey() => scope == SettingsType.Application
                ? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)
                : scope == SettingsType.Service
                    ? Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)
                    : null;

        /// <summary>
        /// Returns the cached or registry value converted to the requested type, unprotected when
        /// secure, or defaultValue when it is absent or any step throws.
        /// </summary>
        internal static object ReadValue(string name, System.Type type, object defaultValue, bool secure) {
            object obj = null;
            Microsoft.Win32.RegistryKey registryKey = null;
            try {
                // Double-checked one-time load. initialized is set before GetSecuredHash because
                // that call re-enters ReadValue, which would otherwise start the load again and
                // recurse.
                if (!initialized) {
                    lock (syncRoot) {
                        if (!initialized) {
                            initialized = true;
                            securedHash = GetSecuredHash();
                        }
                    }
                }

                // The throw is caught below, so a secure non-string read just logs and returns the
                // default.
                if (secure && typeof(string) != type)
                    throw new System.NotSupportedException("Secure objects can only be string types");

                lock (cache) {
                    cache.TryGetValue(name, out obj);
                }

                if (obj == null) {
                    registryKey = OpenSettingsKey();
                    if (type == typeof(string) || type == typeof(string[])) {
                        // With a scope that yields a null key this throws, and the catch turns it
                        // into the default.
                        obj = registryKey.GetValue(name);
                    } else {
                        // Values stored as another registry kind give null through the cast and so
                        // fall back to the default. Enums need the 8 bytes WriteValue writes
                        // through Convert.ToInt64.
                        byte[] bytes = registryKey.GetValue(name) as byte[];
                        if (bytes != null) {
                            if (type == typeof(bool))
                                obj = System.BitConverter.ToBoolean(bytes, 0);
                            else if (type == typeof(int))
                                obj = System.BitConverter.ToInt32(bytes, 0);
                            else if (type.IsEnum)
                                obj = System.Enum.ToObject(type, System.BitConverter.ToInt64(bytes, 0));
                            else if (type == typeof(byte[]))
                                obj = bytes;
                        }
                    }
                    // The cache holds the stored form, as WriteValue does, so secure entries stay
                    // as bytes and go through SettingsProtection.Unprotect on every read. Entries are keyed by name only,
                    // so values cached before SetScope are still returned after it.
                    lock (cache) {
                        cache.Remove(name);
                        cache.Add(name, obj);
                    }
                }
                // Cached bytes are unprotected on every read with the current hash, so a hash
                // change affects reads at once.
                if (secure && obj != null) {
                    lock (syncRoot) {
                        obj = SettingsProtection.Unprotect(obj as byte[], securedHash);
                    }
                }
            } catch (System.Exception ex) {
                Logger.LogException(ex);
            } finally {
                // Closes the key whether or not the read succeeded.
                registryKey?.Close();
                registryKey = null;
            }
            // Absent values, failed reads and cached nulls all end here as the caller's default.
            if (obj == null)
                obj = defaultValue;
            return obj;
        }

        /// <summary>
        /// Publishes the change when asked, turns the value into its stored form, writes or deletes
        /// the registry value, then caches the stored form.
        /// </summary>
        internal static void WriteValue(string name, object value, bool notify, bool secure) {
            Microsoft.Win32.RegistryKey registryKey = null;
            byte[] bytes = null;
            System.Type valueType = null;
            try {
                // A null value throws here, so it is only logged: nothing is published, written or
                // cached.
                valueType = value.GetType();
                // Only user-scope changes with notify set go to ServiceMessenger. This happens before the
                // registry write, so the message is sent even if the write then fails.
                if (notify && scope == SettingsType.Application)
                    ServiceMessenger.PublishApiMessage(new ducapi.DucSettingMessage(name, value, secure));
                // Secure values are logged as "(hidden)" rather than in plain text.
                Logger.Debug(string.Format("DucSettings.SetRegistryObject: {0}, {1}, {2}", name, secure ? "(hidden)" : value, secure));
                if (secure) {
                    if (valueType != typeof(string))
                        throw new System.NotSupportedException("Secure objects can only be string types");
                    // An empty secure string becomes null; with valueType set to byte[], bytes
                    // stays null and the code below deletes the registry value and caches null.
                    if (!string.IsNullOrEmpty(value as string)) {
                        lock (syncRoot) {
                            // valueType becomes byte[] below, so the cast to byte[] there needs
                            // SettingsProtection.Protect to return a byte array.
                            value = SettingsProtection.Protect(value as string, securedHash);
                        }
                    }
                    else
                        value = null;
                    valueType = typeof(byte[]);
                }
                registryKey = OpenSettingsKey();
                // For example, the int 7 becomes 4 bytes from GetBytes, stored as Binary, which
                // ReadValue turns back with ToInt32.
                if (valueType == typeof(bool))
                    bytes = System.BitConverter.GetBytes((bool)value);
                else if (valueType == typeof(int))
                    bytes = System.BitConverter.GetBytes((int)value);
                else if (valueType == typeof(uint))
                    bytes = System.BitConverter.GetBytes((uint)value);
                else if (valueType.IsEnum)
                    bytes = System.BitConverter.GetBytes(System.Convert.ToInt64(value));
                else if (valueType == typeof(byte[]))
                    bytes = (byte[])value;
                // Any type not handled above, such as a long or double, leaves bytes null and is
                // neither string nor string[], so the stored value is deleted.
                if (bytes != null)
                    registryKey.SetValue(name, bytes, Microsoft.Win32.RegistryValueKind.Binary);
                else if (valueType == typeof(string))
                    registryKey.SetValue(name, value as string, Microsoft.Win32.RegistryValueKind.String);
                else if (valueType == typeof(string[]))
                    registryKey.SetValue(name, value, Microsoft.Win32.RegistryValueKind.MultiString);
                else
                    registryKey.DeleteValue(name, false);

                // Reached only if the write succeeded, since an exception skips straight to the
                // catch and the cache keeps its old entry.
                lock (cache) {
                    cache.Remove(name);
                    cache.Add(name, value);
                }
            } catch (System.Exception ex) {
                Logger.LogException(ex);
            } finally {
                registryKey?.Close();
                registryKey = null;
            }
        }
    }
}
