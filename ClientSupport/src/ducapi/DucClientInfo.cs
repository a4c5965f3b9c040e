/*
 * Holds one client's credentials, current IP address and its hosts, domains, groups, notices and
 * alerts, and runs the update cycle through DnsApiClient, which is handed this object on every
 * call. The hosts list is the single source of truth: Domains and Groups are rebuilt from it on
 * each read, and it doubles as the lock object for most accesses. Update selections travel as a
 * query-style string of h%5B%5D= and g%5B%5D= pairs, which SetHosts uses to carry selections over
 * when the host list is replaced. Each ...Async method starts a new thread, runs the matching
 * blocking method and reports through an optional callback on that thread.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text;
using System.Globalization;
using ClientSupport;

namespace ducapi
{
    public class DucClientInfo
    {
        private bool enhanced;
        private bool isRegistered;
        private int alertId;
        private int noticeId;
        private IPAddress ipAddress;
        private string clientId;
        private string clientKey;
        private string adapterGuid;
        private string userAgent;
        private bool hasUpdated;

        /// <summary>
        /// These are the URL-encoded forms of "h[]=" and "g[]=". Each selected host or group is
        /// written as one such field, and IsHostOrGroupInRequest matches the same text back.
        /// </summary>
        private const string fieldname_host = "h%5B%5D=";
        private const string fieldname_group = "g%5B%5D=";

        /// <summary>
        /// Set once a dynamic update succeeds. While it is false, Update submits even when the IP
        /// address has not changed.
        /// </summary>
        public bool HasUpdated
        {
            get
            {
                return hasUpdated;
            }
            set
            {
                hasUpdated = value;
            }
        }
        /// <summary>
        /// Returns the live list, not a copy. SetDomains and Clear change its contents under
        /// lock(availableDomains).
        /// </summary>
        public List<DucDomain> AvailableDomains
        {
            get { return availableDomains; }
        }
        public string PreferredAdapterId
        {
            get { return adapterGuid; }
            set { adapterGuid = value; }
        }
        public string ClientId
        {
            get { return clientId; }
        }
        /// <summary>
        /// Only ungrouped hosts are listed as host entries; a host in a group is covered by its
        /// group's entry. Example: ungrouped host a.example.com and group g1, both marked for
        /// update, give "h%5B%5D=a.example.com&amp;g%5B%5D=g1". With nothing marked, the result is
        /// an empty string.
        /// </summary>
        public string HostsUpdateString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                lock (hosts)
                {
                    foreach (DucHost host in hosts)
                    {
                        if (host.Group == null)
                        {
                            if ( host.Update )
                                sb.AppendFormat( "{0}{1}&", fieldname_host, host.FullName );
                        }
                    }
                }
                // Groups takes the hosts lock itself, so the group loop runs after the lock above
                // has been released.
                foreach (DucGroup group in Groups)
                {
                    if (group.Update)
                        sb.AppendFormat( "{0}{1}&", fieldname_group, group.Name );
                }
                if (sb.Length > 0)
                    sb = sb.Remove(sb.Length - 1, 1);
                return sb.ToString();
            }
        }
        public List<DucDomain> Domains
        {
            get
            {
                // Built fresh on each read, in the order domains are first seen. A domain that no
                // current host references does not appear. List.Contains removes duplicates by
                // reference, because DucDomain does not override Equals.
                List<DucDomain> domainlist = new List<DucDomain>();
                lock (hosts)
                {
                    foreach (DucHost host in hosts)
                    {
                        if (host.Domain != null && !domainlist.Contains(host.Domain))
                            domainlist.Add(host.Domain);
                    }
                }
                return domainlist;
            }
        }
        public List<DucGroup> Groups
        {
            get
            {
                // Built the same way as Domains, so a group with no host in the current list is
                // absent.
                List<DucGroup> grouplist = new List<DucGroup>();
                lock (hosts)
                {
                    foreach (DucHost host in hosts)
                    {
                        if (host.Group != null && !grouplist.Contains(host.Group))
                            grouplist.Add(host.Group);
                    }
                }
                return grouplist;
            }
        }
        public int UpdatingGroupsCount
        {
            get
            {
                int cnt = 0;
                // Each read rebuilds Groups, so its cost grows with the number of hosts.
                foreach (DucGroup group in Groups)
                {
                    if (group.Update)
                        cnt++;
                }
                return cnt;
            }
        }
        public int UpdatingHostsCount
        {
            get
            {
                int cnt = 0;

                lock (hosts)
                {
                    foreach (DucHost host in hosts)
                    {
                        if (host.Update)
                            cnt++;
                    }
                }
                return cnt;
            }
        }
        public int HostsCount
        {
            // Reads Count without taking the hosts lock.
            get { return hosts.Count; }
        }
        public List<DucHost> Hosts
        {
            get
            {
                // Returns a snapshot copy, so callers can enumerate it while other threads replace
                // the list; the DucHost objects inside are still shared.
                List<DucHost> tmp = new List<DucHost>();
                lock (hosts)
                {
                    tmp.AddRange(hosts);
                }
                return tmp;
            }
        }
        public IPAddress IpAddress
        {
            get { return ipAddress; }
            // Every assignment raises OnIPAddressUpdated. RefreshIpAddress assigns only when the
            // address differs, so in practice the event marks a change.
            private set
            {
                ipAddress = value;
                InvokeOnIpAddressUpdated();
            }
        }
        public bool IsEnhanced
        {
            get { return enhanced; }
            internal set { enhanced = value; }
        }
        public bool IsRegistered
        {
            get { return isRegistered; }
        }

        internal string GetClientKey()
        {
            return clientKey;
        }
        /// <summary>
        /// The key is registered with Logger as a secret so it does not appear in log output.
        /// </summary>
        internal void SetClientKey(string value)
        {
            clientKey = value;
            Logger.AddRedaction(value);
        }
        /// <summary>
        /// The last alert id already seen; notices.php answers only newer ones.
        /// </summary>
        public int AlertId
        {
            get { return alertId; }
            set { alertId = value; }
        }
        /// <summary>
        /// The last notice id already seen; notices.php answers only newer ones.
        /// </summary>
        public int NoticeId
        {
            get { return noticeId; }
            set { noticeId = value; }
        }


        /// <summary>
        /// Both return the live sorted collections keyed by id, not copies.
        /// </summary>
        public SortedList<int, DucNotice> Notices
        {
            get { return notices; }
        }
        public SortedList<int, DucAlert> Alerts
        {
            get { return alerts; }
        }
        internal string GetUserAgent()
        {
            return userAgent;
        }

        private List<DucDomain> availableDomains = new List<DucDomain>();
        private List<DucHost> hosts = new List<DucHost>();
        private SortedList<int, DucNotice> notices = new SortedList<int, DucNotice>();
        private SortedList<int, DucAlert> alerts = new SortedList<int, DucAlert>();

        /// <summary>
        /// OnClientRegistered fires at the end of every Register call. OnIPAddressUpdated fires on
        /// each IP assignment. OnSettingsRefreshed fires after a host add or remove whose follow-up
        /// settings refresh has finished.
        /// </summary>
        public event RegisterCallbackDelegate OnClientRegistered;
        public event EventHandler OnIPAddressUpdated;
        public event EventHandler OnSettingsRefreshed;

        private DucClientInfo() { }

        public DucClientInfo( string clientId, string clientKey, string userAgent, string clientDesc,
            bool detectIpRemotely, bool useAlternativeIpCheck )
        {
            this.userAgent = string.Format( "{0}/{1}/{2}/{3}", userAgent, Environment.OSVersion.Version,
                CultureInfo.CurrentUICulture.Name, clientDesc );

            this.clientId = clientId;
            this.clientKey = clientKey;
            Logger.AddRedaction(clientId);
            Logger.AddRedaction(clientKey);
            // The client counts as registered only when both id and key are non-empty. Only then
            // does construction start a background IP lookup, whose outcome surfaces only through
            // OnIPAddressUpdated.
            isRegistered = !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientKey);
            if (isRegistered)
                RefreshIpAddressAsync(detectIpRemotely, useAlternativeIpCheck, null);
        }

        public void AddHostAsync(string hostName, string domainName, AddOrRemoveHostsCallbackDelegate callback)
        {
            // An empty result list is taken as success and triggers a settings refresh; that
            // refresh's own callback raises OnSettingsRefreshed. The caller's callback runs on
            // this worker thread, before that refresh finishes. It receives the list, or null when
            // AddHost throws.
            Thread thread = new Thread(delegate ()
            {
                List<string> result = null;
                try
                {
                    result = DnsApiClient.AddHost(hostName, domainName, this, false);
                    if (result.Count == 0)
                        RefreshSettingsAsync(RefreshSettingsAsyncCallback, null);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally { if (callback != null) callback(result); }
            });

            thread.Start();
        }

        internal void SetDomains(DucDomain[] domains)
        {
            try
            {
                lock (availableDomains)
                {
                    // Clearing first means a null or empty array leaves no available domains.
                    availableDomains.Clear();
                    if (domains != null && domains.Length > 0)
                        availableDomains.AddRange(domains);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public void Clear()
        {
            try
            {
                // The two locks are taken one after the other, never both at once.
                lock (hosts)
                {
                    hosts.Clear();
                }
                lock (availableDomains)
                {
                    availableDomains.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        internal void SetHosts(List<DucHost> hostsIn)
        {
            string requestString = null;
            try
            {
                // Get existing Hosts formatted as if they were provided via the request.
                requestString = HostsUpdateString;

                // The update string has to be read before hosts.Clear, or the old selections would
                // be lost. New hosts and groups whose names appear in it get Update = true, and
                // the others get false. When nothing was selected, the string is empty and the new
                // hosts keep the Update values they arrived with.
                lock (hosts)
                {
                    hosts.Clear();
                    hosts.AddRange(hostsIn);
                    if (!String.IsNullOrEmpty(requestString))
                        UpdateHostAndGroupUpdateStatus(requestString);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public void UpdateHostAndGroupUpdateStatus(string hostsUpdateString)
        {
            try
            {
                // Falling back to HostsUpdateString leaves grouped hosts out, because that string
                // does not list them. In that case every host in a group ends with Update = false,
                // while its group keeps its own flag.
                if (String.IsNullOrEmpty(hostsUpdateString))
                    hostsUpdateString = HostsUpdateString;

                // lock(hosts) is re-entrant, so SetHosts, which already holds it, can call this.
                lock (hosts)
                {
                    foreach (DucHost host in hosts)
                    {
                        host.Update = IsHostOrGroupInRequest( fieldname_host + host.FullName, hostsUpdateString);
                    }
                }
                // Groups is rebuilt from the hosts, so the group flags follow whichever groups the
                // current hosts reference.
                foreach (DucGroup group in Groups)
                {
                    group.Update = IsHostOrGroupInRequest(fieldname_group + group.Name, hostsUpdateString);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Counts a match only when the text is followed by '&amp;' or ends the string, so
        /// "h%5B%5D=ab" does not match inside "h%5B%5D=abc". Trace with
        /// "h%5B%5D=abc&amp;h%5B%5D=ab": the hit at 0 is followed by 'c', so the search resumes at
        /// 1. The next hit, at 12, reaches the end of the 22-character string, so the result is
        /// true. Comparison ignores case, and a null argument is logged and gives false.
        /// </summary>
        public static bool IsHostOrGroupInRequest(string hostOrGroup, string hostUpdateString)
        {
            bool result = false;
            int start = 0;
            int i;
            try
            {
                do
                {
                    i = hostUpdateString.IndexOf(hostOrGroup, start, StringComparison.OrdinalIgnoreCase);
                    if (i >= 0)
                    {
                        start = i + 1;
                        if (i + hostOrGroup.Length < hostUpdateString.Length)
                            result = hostUpdateString[i + hostOrGroup.Length] == '&';
                        else if (i + hostOrGroup.Length == hostUpdateString.Length)
                            result = true;
                    }
                } while (!result && i >= 0);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the first adapter whose Id equals
        /// PreferredAdapterId, ignoring case. Port 0 lets the operating system choose the local
        /// port. Returns null when no adapter matches, the adapter has no IPv4 address, or
        /// enumeration throws. The parameter list matches ServicePoint.BindIPEndPointDelegate.
        /// </summary>
        internal IPEndPoint FindLocalEndPoint(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            IPEndPoint bindAddress = null;
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (string.Equals(networkInterface.Id, adapterGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                bindAddress = new IPEndPoint(ip.Address, 0);
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return bindAddress;
        }

        /// <summary>
        /// Lists only groups marked for update, and writes the unencoded "g[]=" prefix rather than
        /// fieldname_group.
        /// </summary>
        public string GetDistinctGroupNames()
        {
            StringBuilder stringBuilder = new StringBuilder();

            foreach (DucGroup group in Groups)
            {
                if (group.Update)
                    stringBuilder.Append("g[]=" + group.Name + "&");
            }
            if (stringBuilder.Length > 0)
                stringBuilder.Remove(stringBuilder.Length - 1, 1);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// With includeHostsWithGroup false, the result equals the host part of HostsUpdateString.
        /// With true, it also lists selected hosts that belong to a group.
        /// </summary>
        public string GetDistinctHostFullNames(bool includeHostsWithGroup)
        {
            StringBuilder stringBuilder = new StringBuilder();

            lock (hosts)
            {
                foreach (DucHost host in hosts)
                {
                    if (host.Update)
                    {
                        if (includeHostsWithGroup || host.Group == null)
                            stringBuilder.Append(fieldname_host + host.FullName + "&");
                    }
                }
            }
            if (stringBuilder.Length > 0)
                stringBuilder.Remove(stringBuilder.Length - 1, 1);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns false, and adds nothing to results, when no host or group is marked for update.
        /// Otherwise it reads the IP address first and calls SubmitDynamicUpdate only when the
        /// address changed or no update has succeeded yet. An unchanged address after a success
        /// counts as success without any request. After a failed submit, hasUpdated stays false, so
        /// the next call submits again even with the same address.
        /// </summary>
        public bool Update(bool detectIpRemotely, bool useAlternativeIpCheck, List<DucUpdateResult> results)
        {
            bool ipChanged = false;
            bool success = false;
            try
            {
                if (UpdatingGroupsCount > 0 || UpdatingHostsCount > 0)
                {
                    if (RefreshIpAddress(detectIpRemotely, useAlternativeIpCheck, out ipChanged))
                    {
                        // If IP address never updated or IP has changed
                        if (ipChanged || !hasUpdated)
                        {
                            if (DnsApiClient.SubmitDynamicUpdate(this, false, results))
                            {
                                hasUpdated = true;
                                success = true;
                            }
                        }
                        else
                        {
                            // No need to contact server. IP likely has not changed.
                            success = true;
                        }
                    }
                    else
                        results.Add(new DucUpdateResult("", UpdateResult.UnableToReadIPAddress));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return success;
        }


        public void UpdateAsync(bool detectIpRemotely, bool useAlternativeIpCheck, UpdateCallbackDelegate callback)
        {
            // The callback runs on the worker thread with the collected results. If Start itself
            // throws, the error is logged and the callback is never called.
            Thread thread = new Thread(delegate()
            {
                List<DucUpdateResult> results = new List<DucUpdateResult>();
                bool success = false;
                try
                {
                    success = Update(detectIpRemotely, useAlternativeIpCheck, results);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally { if (callback != null) callback( results, success); }
            });
            try
            {
                thread.Start();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public bool RefreshAvailableDomains()
        {
            return DnsApiClient.RefreshDomainList(this, false);
        }


        public void RefreshAvailableDomainsAsync( WaitCallback callback)
        {
            Thread thread = new Thread(delegate()
            {
                bool success = false;
                try
                {
                    success = RefreshAvailableDomains();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally { if (callback != null) callback( success ); }
            });
            try
            {
                thread.Start();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public void RefreshIpAddressAsync(bool detectIpRemotely, bool useAlternativeIpCheck, WaitCallback callback)
        {
            // The constructor calls this with a null callback. The changed flag is discarded, so
            // callers learn of a new address only through OnIPAddressUpdated.
            Thread thread = new Thread(delegate()
            {
                bool success = false;
                bool ipChanged = false;
                try
                {
                    success = RefreshIpAddress(detectIpRemotely, useAlternativeIpCheck, out ipChanged);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally { if (callback != null) callback(success); }
            });
            try
            {
                thread.Start();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Takes the address either from a remote check or from a local adapter. It reports success
        /// whenever an address was obtained, even if unchanged. Static object.Equals accepts a null
        /// current address, so the first success always counts as a change and raises
        /// OnIPAddressUpdated.
        /// </summary>
        public bool RefreshIpAddress(bool detectIpRemotely, bool useAlternativeIpCheck, out bool ipAddressChanged )
        {
            bool success = false;
            ipAddressChanged = false;
            if (detectIpRemotely)
            {
                IPAddress remoteIpAddress;
                if (DnsApiClient.DetectRemoteIpWithFallback(this, useAlternativeIpCheck, out remoteIpAddress))
                {
                    if (!Equals(ipAddress, remoteIpAddress))
                    {
                        IpAddress = remoteIpAddress;
                        ipAddressChanged = true;
                    }
                    success = true;
                }
            }
            else
            {
                NetworkInterface networkInterface = null;
                bool hasIpv4 = false;

                Logger.Info("Checking Local IP address.");
                // Without a preferred adapter, this takes the first adapter in enumeration order
                // that is up, is neither loopback nor tunnel, and has an IPv4 address.
                if ( String.IsNullOrEmpty(PreferredAdapterId) )
                {
                    foreach (NetworkInterface testNetworkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (testNetworkInterface.OperationalStatus == OperationalStatus.Up && 
                            testNetworkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            // Prevents VPN address use.
                            testNetworkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            testNetworkInterface.GetIPProperties().UnicastAddresses.Count > 0)
                        {
                            // Ensure the adapter has an IPv4 address.
                            hasIpv4 = false;
                            foreach (UnicastIPAddressInformation ip in testNetworkInterface.GetIPProperties().UnicastAddresses)
                            {
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    hasIpv4 = true;
                                    break;
                                }
                            }
                            if (hasIpv4)
                            {
                                networkInterface = testNetworkInterface;
                                break;
                            }                            
                        }
                    }
                }
                else
                {
                    // A preferred adapter is matched by Id alone, whatever its status. If it has
                    // no IPv4 address, the loop below finds nothing and success stays false.
                    foreach (NetworkInterface testNetworkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (string.Equals(PreferredAdapterId, testNetworkInterface.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            networkInterface = testNetworkInterface;
                            break;
                        }
                    }
                }
                if (networkInterface != null)
                {
                    // Only the first IPv4 address is used; IPv6 addresses are skipped.
                    foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (!Equals(ipAddress, ip.Address))
                            {
                                IpAddress = ip.Address;
                                ipAddressChanged = true;
                            }
                            success = true;
                            Logger.Info(string.Format("Local IP Found: {0}", ip.Address));
                            break;
                        }
                    }
                }
                else
                {
                    Logger.Info("Failed to retrieve Local IP address.");
                }
            }
            return success;
        }

        public void RefreshNoticesAsync( WaitCallback callback )
        {
            Thread thread = new Thread(delegate()
            {
                bool success = false;
                try
                {
                    success = RefreshNotices();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally { if (callback != null)  callback( success ); }
            });

            // Start is not wrapped in try here, so a failure to start the thread reaches the
            // caller.
            thread.Start();
        }

        public bool RefreshNotices()
        {
            return RefreshNotices(false);
        }
        public bool RefreshNotices(bool useSecureUrl)
        {
            // Returns false without any request when the client has no id.
            if (String.IsNullOrEmpty(clientId))
                return false;
            return DnsApiClient.FetchNoticesAndAlerts(this, useSecureUrl);
        }

        public void RefreshSettingsAsync( SettingsCallbackDelegate callback, object args )
        {
            // args is handed back unchanged to the callback. A thrown exception leaves the result
            // at Failed.
            Thread thread = new Thread(delegate()
            {
                SettingsResult result = SettingsResult.Failed;
                try
                {
                    result = RefreshSettings();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally { if (callback != null) callback(result, args); }
            });
            thread.Start();
        }

        /// <summary>
        /// Invokes OnSettingsRefreshed event.
        /// </summary>
        private void RefreshSettingsAsyncCallback(SettingsResult result, object args)
        { InvokeOnSettingsRefreshed(); }

        public SettingsResult RefreshSettings()
        {
            // The parameterless RefreshSettings and RefreshNotices overloads use useSecureUrl
            // false, while Register without that flag passes true.
            return RefreshSettings(false);
        }

        public SettingsResult RefreshSettings(bool useSecureUrl)
        {
            return DnsApiClient.FetchSettings(this, useSecureUrl);
        }

        public void RegisterAsync(string userName, string password, bool detectIpRemotely, bool useAlternativeIpCheck,
            RegisterCallbackDelegate callback)
        {
            // Calls Register with useSecureUrl true. If Register throws, the callback receives
            // ValidationFailed. The callback runs after OnClientRegistered, which Register raises
            // before returning.
            Thread registerThread = new Thread(delegate()
            {
                RegisterResult result = RegisterResult.ValidationFailed;
                try
                {
                    result = Register(userName, password, detectIpRemotely, useAlternativeIpCheck, true);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally
                {
                    if (callback != null)
                        callback(result);
                }
            });
            registerThread.Start();
        }
        public void RemoveHostAsync(string hostName, string domainName, AddOrRemoveHostsCallbackDelegate callback)
        {
            Thread thread = new Thread(delegate ()
            {
                List<string> result = null;
                try
                {
                    result = DnsApiClient.RemoveHost(hostName, domainName, this, false);
                    if (result.Count == 0)
                        RefreshSettingsAsync(RefreshSettingsAsyncCallback, null);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                finally { if (callback != null) callback(result); }
            });

            thread.Start();
        }

        public RegisterResult Register(string userName, string password, bool detectIpRemotely, bool useAlternativeIpCheck)
        {
            return Register( userName, password, detectIpRemotely, useAlternativeIpCheck, true );
        }

        /// <summary>
        /// Registers DUC information with service.
        /// </summary>
        /// <remarks>Callback invoked on all conditions.</remarks>
        /// <param name="userName">UserName</param>
        /// <param name="password">Userpassword</param>
        /// <param name="detectIpRemotely">True if we are attempting to detect IP address from report site.</param>
        /// <param name="useAlternativeIpCheck">True if we are attempting to detect IP address from report site and use alternative site.</param>
        public RegisterResult Register(string userName, string password, bool detectIpRemotely,
            bool useAlternativeIpCheck, bool useSecureUrl)
        {
            // This is the result returned and passed to the event when the call throws before a
            // result arrives.
            RegisterResult result = RegisterResult.ValidationFailed;
            bool ipAddressChanged = false;
            try
            {
                // The password is registered with Logger before the request so it is masked in any
                // log written during registration.
                Logger.AddRedaction(password);

                // clientId and clientKey are passed by ref, so this call can overwrite the stored
                // credentials. Registration is then judged from those fields, not from the
                // returned result.
                result = DnsApiClient.RegisterClient(this, userName, password, userAgent, useSecureUrl, ref clientId,
                    ref clientKey);

                if (!String.IsNullOrEmpty(clientId) && !String.IsNullOrEmpty(clientKey))
                {
                    Logger.AddRedaction(clientId);
                    Logger.AddRedaction(clientKey);
                    isRegistered = true;
                    // The IP refresh runs synchronously before Register returns, and its outcome
                    // does not change the result.
                    RefreshIpAddress(detectIpRemotely, useAlternativeIpCheck, out ipAddressChanged);
                }
                else
                    isRegistered = false;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally { InvokeOnClientRegistered(result); }
            return result;
        }

        /// <summary>
        /// Handlers run on the thread that set the address, often a worker thread started by one of
        /// the Async methods. Exceptions from handlers are logged and swallowed, so they cannot
        /// break the refresh that raised the event.
        /// </summary>
        protected virtual void InvokeOnIpAddressUpdated()
        {
            try
            {
                if (OnIPAddressUpdated != null)
                {
                    OnIPAddressUpdated(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        protected virtual void InvokeOnClientRegistered( RegisterResult result )
        {
            try
            {
                if (OnClientRegistered != null)
                    OnClientRegistered( result );
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Reached from the settings-refresh thread that follows a successful host add or remove.
        /// </summary>
        protected virtual void InvokeOnSettingsRefreshed()
        {
            try
            {
                if (OnSettingsRefreshed != null)
                    OnSettingsRefreshed(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
