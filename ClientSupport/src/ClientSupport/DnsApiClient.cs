using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Net.Cache;
using System.Net.Sockets;
using System.Security.Cryptography;
using ducapi;

namespace ClientSupport
{
    /// <summary>
    /// Requests to the dynamic update service.
    /// </summary>
    static class DnsApiClient
    {
        static private string GetServerHost()
        {
            // The host is read on every call, so a changed server setting applies to the next
            // request.
            return ServerSettings.GetServerHost();
        }

        static private string[] GetIpHosts()
        {
            return ServerSettings.GetServerUrlCandidates();
        }

        /// <summary>
        /// These builders escape nothing. Callers fill the placeholders with string.Format and must
        /// escape values themselves where needed.
        /// </summary>
        static private string GetDucUpdateDomainListHttpUrl()
        {
            return "http://" + GetServerHost() + "/ext/host-actions.php?action=domlist&email={0}";
        }

        static private string GetDucUpdateDomainListHttpsUrl()
        {
            return "https://" + GetServerHost() + "/ext/host-actions.php?action=domlist&email={0}";
        }

        static private string GetDucUpdateHostAddHttpUrl()
        {
            return "http://" + GetServerHost() + "/ext/host-actions.php?action=hostadd&host={0}&domain={1}&email={2}";
        }

        static private string GetDucUpdateHostAddHttpsUrl()
        {
            return "https://" + GetServerHost() + "/ext/host-actions.php?action=hostadd&host={0}&domain={1}&email={2}";
        }

        static private string GetDucUpdateHostDeleteHttpUrl()
        {
            return "http://" + GetServerHost() + "/ext/host-actions.php?action=hostdelete&host={0}&domain={1}&email={2}";
        }

        static private string GetDucUpdateHostDeleteHttpsUrl()
        {
            return "https://" + GetServerHost() + "/ext/host-actions.php?action=hostdelete&host={0}&domain={1}&email={2}";
        }

        static private string GetDucUpdateNoticesHttpUrl()
        {
            return "http://" + GetServerHost() + "/notices.php?email={0}&lastnotice={1}&lastalert={2}";
        }

        static private string GetDucUpdateNoticesHttpsUrl()
        {
            return "https://" + GetServerHost() + "/notices.php?email={0}&lastnotice={1}&lastalert={2}";
        }

        static private string GetDucUpdateClientRegisterHttpUrl()
        {
            return "http://" + GetServerHost() + "/client/register.php?email={0}&pass={1}";
        }

        static private string GetDucUpdateClientRegisterHttpsUrl()
        {
            return "https://" + GetServerHost() + "/client/register.php?email={0}&pass={1}";
        }

        static private string GetDucUpdateSettingsHttpUrl()
        {
            return "http://" + GetServerHost() + "/settings.php?username={0}";
        }

        static private string GetDucUpdateSettingsHttpsUrl()
        {
            return "https://" + GetServerHost() + "/settings.php?username={0}";
        }

        static private string GetDucUpdateHttpUrl()
        {
            // Placeholder {1} is raw query text placed between two parameters, unlike the others,
            // which are single values.
            return "http://" + GetServerHost() + "/ducupdate.php?username={0}&{1}&ip={2}";
        }

        static private string GetDucUpdateHttpsUrl()
        {
            return "https://" + GetServerHost() + "/ducupdate.php?username={0}&{1}&ip={2}";
        }

        /// <summary>
        /// Get the remote IP, falling back to the other detection method on failure.
        /// </summary>
        static public bool DetectRemoteIpWithFallback(ducapi.DucClientInfo client, bool useAlternate, out IPAddress remoteIpAddress)
        {
            // Each method is tried at most once. On failure the out value is whatever the last
            // attempt left, which may be IPAddress.None or null, so callers should rely on the
            // return value.
            if (useAlternate)
            {
                if (Ipcast(client, out remoteIpAddress))
                {
                    return true;
                }
                else
                {
                    Logger.Info("Alternate (UDP) IP detection failed; falling back to HTTP echo.");
                    return Echo(client, out remoteIpAddress);
                }
            }
            else
            {
                if (Echo(client, out remoteIpAddress))
                {
                    return true;
                }
                else
                {
                    Logger.Info("Primary (HTTP) IP detection failed; falling back to UDP dig.");
                    return Ipcast(client, out remoteIpAddress);
                }
            }
        }

        /// <summary>
        /// Fetch remote IP address from the ipcast service.
        /// </summary>
        /// <param name="client"></param>
        /// <returns>False on error</returns>
        static internal bool Ipcast(ducapi.DucClientInfo client, out IPAddress remoteIpAddress)
        {
            bool success = false;
            remoteIpAddress = IPAddress.None;
            try
            {
                Logger.Info("Checking Remote IP address - Alternate.");
                remoteIpAddress = UdpIpLookup.QueryRemoteIp(ServerSettings.GetIpCastHostOrDefault(), ServerSettings.GetPort());
                // An address of zero counts as a failure. IPAddress.Address throws for an IPv6
                // address, and the catch below turns that into a failed lookup.
                if (remoteIpAddress != null && remoteIpAddress.Address > 0)
                {
                    success = true;
                    Logger.Info(string.Format("Remote IP Found: {0}", remoteIpAddress));
                }
                else
                {
                    Logger.Info("Remote IP check has failed!.");
                }

                if (!success)
                {
                    Logger.Info("Failed to retrieve IP Address.");
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return success;
        }

        /// <summary>
        /// Fetch remote IP address from the echo service.
        /// </summary>
        /// <param name="client"></param>
        /// <returns>False on error</returns>
        static internal bool Echo(ducapi.DucClientInfo client, out IPAddress remoteIpAddress)
        {
            bool success = false;
            remoteIpAddress = IPAddress.None;
            try
            {
                Logger.Info("Checking Remote IP address - Primary.");
                // Candidates are tried in order, and the first whose whole body parses as an
                // address wins. A failure on one candidate is logged and the next is tried. Each
                // candidate is used as the complete request URL.
                foreach (string hostName in GetIpHosts())
                {
                    try
                    {
                        using (Stream responseStream = CreateRequestAndGetResponse(client, hostName))
                        {
                            using (StreamReader responseReader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                // A failed TryParse sets the address to null.
                                if (IPAddress.TryParse(responseReader.ReadToEnd(), out remoteIpAddress))
                                {
                                    Logger.Info(string.Format("Remote IP Found: {0}", remoteIpAddress));
                                    success = true;
                                    break;
                                }
                            }

                            responseStream.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }
                }

                if (!success)
                {
                    Logger.Info("Failed to retrieve IP Address.");
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return success;
        }

        static public bool RefreshDomainList(ducapi.DucClientInfo client, bool useHttps)
        {
            bool success = false;

            Dictionary<string, ducapi.DucDomain> availDomains = new Dictionary<string, ducapi.DucDomain>();
            string actionUrlBase = null;
            string requestUrl = null;

            try
            {
                if (ParameterCheckDomList(client))
                {
                    actionUrlBase = string.Format(useHttps ? GetDucUpdateDomainListHttpsUrl() : GetDucUpdateDomainListHttpUrl(), client.ClientId);
                    requestUrl = TryAppendEncodedPassKey(client, actionUrlBase);

                    Logger.Info("Retrieving host-actions.php?action=domlist as " + client.ClientId);

                    using (Stream responseStream = CreateRequestAndGetResponse(client, requestUrl))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(responseStream);

                        foreach (XmlNode node in doc.SelectNodes("//domain"))
                        {
                            // add to available list (not tagged yet with details like DDNS yes/no, Stats On/Off)
                            if (!availDomains.ContainsKey(node.InnerText))
                            {
                                // A domain listed more than once is kept once, and every listed
                                // domain is typed Free.
                                availDomains.Add(node.InnerText, new ducapi.DucDomain(node.InnerText, DucDomainType.Free));
                            }
                        }

                        DucDomain[] availDomainArray = new DucDomain[availDomains.Count];
                        availDomains.Values.CopyTo(availDomainArray, 0);

                        // The fetched list replaces the client's domains only when the request and
                        // the parse both succeed.
                        client.SetDomains(availDomainArray);
                        success = true;

                        responseStream.Close();
                    }
                }

                Console.WriteLine("[HostActions.DomList] " + client.AvailableDomains.Count.ToString() + " available domains");
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return success;
        }

        static public List<string> AddHost(string hostNameDashes, string domainName, ducapi.DucClientInfo client, bool useHttps)
        {
            XmlDocument responseDoc = null;
            List<string> responseErrors = new List<string>();
            string actionUrlBase = null;
            string requestUrl = null;

            try
            {
                if (ParameterCheckHostAdd(client, hostNameDashes, domainName))
                {
                    actionUrlBase = string.Format(useHttps ? GetDucUpdateHostAddHttpsUrl() : GetDucUpdateHostAddHttpUrl(), hostNameDashes, domainName, client.ClientId);
                    requestUrl = TryAppendEncodedPassKey(client, actionUrlBase);

                    Logger.Info("Retrieving host-actions.php?action=hostadd as " + client.ClientId);

                    using (Stream responseStream = CreateRequestAndGetResponse(client, requestUrl))
                    {
                        responseDoc = new XmlDocument();
                        responseDoc.Load(responseStream);

                        // Error and disabled messages go into the same list, so an empty list is
                        // the only sign of success.
                        foreach (XmlNode node in responseDoc.SelectNodes("//error"))
                        {
                            responseErrors.Add(node.InnerText);
                        }

                        foreach (XmlNode node in responseDoc.SelectNodes("//disabled"))
                        {
                            responseErrors.Add(node.InnerText);
                        }

                        responseStream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // A request that failed is reported as an error, not as an empty (successful) list.
                responseErrors.Add(e.Message);
            }

            return responseErrors;
        }

        static public List<string> RemoveHost(string hostNameDashes, string domainName, ducapi.DucClientInfo client, bool useHttps)
        {
            XmlDocument responseDoc = null;
            List<string> responseErrors = new List<string>();
            string actionUrlBase = null;
            string requestUrl = null;

            try
            {
                if (ParameterCheckHostDelete(client, hostNameDashes, domainName))
                {
                    actionUrlBase = string.Format(useHttps ? GetDucUpdateHostDeleteHttpsUrl() : GetDucUpdateHostDeleteHttpUrl(), hostNameDashes, domainName, client.ClientId);
                    requestUrl = TryAppendEncodedPassKey(client, actionUrlBase);

                    Logger.Info("Retrieving host-actions.php?action=hostdelete as " + client.ClientId);

                    using (Stream responseStream = CreateRequestAndGetResponse(client, requestUrl))
                    {
                        responseDoc = new XmlDocument();
                        responseDoc.Load(responseStream);

                        foreach (XmlNode node in responseDoc.SelectNodes("//error"))
                        {
                            responseErrors.Add(node.InnerText);
                        }

                        foreach (XmlNode node in responseDoc.SelectNodes("//disabled"))
                        {
                            responseErrors.Add(node.InnerText);
                        }

                        responseStream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // A request that failed is reported as an error, not as an empty (successful) list.
                responseErrors.Add(e.Message);
            }

            return responseErrors;
        }

        static public bool FetchNoticesAndAlerts(ducapi.DucClientInfo client, bool useHttps)
        {
            XmlDocument doc = null;
            StringBuilder xml = new StringBuilder();
            bool success = false;
            string actionUrlBase = null;
            string requestUrl = null;

            try
            {
                if (ParameterCheckNotices(client))
                {
                    actionUrlBase = string.Format(useHttps ? GetDucUpdateNoticesHttpsUrl() : GetDucUpdateNoticesHttpUrl(), client.ClientId, client.NoticeId, client.AlertId);
                    requestUrl = TryAppendEncodedPassKey(client, actionUrlBase);
    
                    Logger.Info("Retrieving notices.php as " + client.ClientId);
    
                    using (Stream responseStream = CreateRequestAndGetResponse(client, requestUrl))
                    {
                        using (StreamReader responseReader = new StreamReader(responseStream))
                        {
                            xml.Append(responseReader.ReadToEnd());
                        }
    
                        // Every "&" is escaped so that raw ampersands in links parse; a link
                        // "page?a=1&b=2" reads back as that same text. An entity already escaped
                        // in the response, such as "&amp;", becomes "&amp;amp;" and reads back as
                        // "&amp;".
                        xml = xml.Replace("&", "&amp;");
                        doc = new XmlDocument();
                        doc.LoadXml(xml.ToString());
    
                        foreach (XmlNode node in doc.SelectNodes("//notice"))
                        {
                            // The id, link and title attributes are required. A missing one, or an
                            // id that is not numeric, throws to the outer catch, which returns
                            // false but keeps the items already added.
                            int id = Convert.ToInt32(node.Attributes["id"].Value);
                            string link = node.Attributes["link"].Value;
                            string text = node.InnerText;
                            string title = node.Attributes["title"].Value;
    
                            if (!string.IsNullOrEmpty(text))
                                text = text.Trim();
    
                            // An id that is already stored is left alone, so a changed notice with
                            // the same id does not replace it.
                            if (!client.Notices.ContainsKey(id))
                            {
                                client.Notices.Add(id, new ducapi.DucNotice(id, title, link, text));
                            }
                        }
    
                        foreach (XmlNode node in doc.SelectNodes("//alert"))
                        {
                            int id = Convert.ToInt32(node.Attributes["id"].Value);
                            string link = node.Attributes["link"].Value;
                            string text = node.InnerText;
                            string title = node.Attributes["title"].Value;
    
                            if (!string.IsNullOrEmpty(text))
                                text = text.Trim();
    
                            if (!client.Alerts.ContainsKey(id))
                            {
                                client.Alerts.Add(id, new ducapi.DucAlert(id, title, link, text));
                            }
                        }
    
                        success = true;
                        responseStream.Close();
                    }
                }

                Logger.Info(string.Format("[Notices] {0} notices", client.Notices.Count));
                Logger.Info(string.Format("[Alerts] {0} alerts", client.Alerts.Count));
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return success;
        }

        static public ducapi.RegisterResult RegisterClient(DucClientInfo client, string email, string pass, string version, bool useHttps, ref string clientId, ref string clientKey)
        {
            // TimedOut is what is returned when the request throws or the response cannot be read.
            ducapi.RegisterResult registerResult = ducapi.RegisterResult.TimedOut;

            XmlDocument responseDoc = null;
            string actionUrlBase = null;

            string registerClientId = null;
            string registerClientKey = null;

            try
            {
                // An empty email or password is rejected without sending a request.
                if (ParameterCheck(email, pass, version))
                {
                    // No passkey is appended here. The email and password are escaped and sent in
                    // the query.
                    actionUrlBase = string.Format(useHttps ? GetDucUpdateClientRegisterHttpsUrl() : GetDucUpdateClientRegisterHttpUrl(), Uri.EscapeDataString(email), Uri.EscapeDataString(pass));
    
                    using (Stream responseStream = CreateRequestAndGetResponse(client, actionUrlBase))
                    {
                        responseDoc = new System.Xml.XmlDocument();
                        responseDoc.Load(responseStream);

                        // When several errors are present, the last one decides between Banned and
                        // ValidationFailed.
                        foreach (XmlNode node in responseDoc.SelectNodes("//error"))
                        {
                            string value = node.InnerText;

                            if (string.Equals("banned", value, StringComparison.OrdinalIgnoreCase))
                            {
                                registerResult = ducapi.RegisterResult.Banned;
                            }
                            else
                            {
                                registerResult = ducapi.RegisterResult.ValidationFailed;
                            }
                        }

                        foreach (XmlNode node in responseDoc.SelectNodes("//client//id"))
                        {
                            registerClientId = node.InnerText;
                        }

                        foreach (XmlNode node in responseDoc.SelectNodes("//client//key"))
                        {
                            registerClientKey = node.InnerText;
                        }

                        // An id and key in the response override any error result. clientId and
                        // clientKey are written only in that case, so on every other result they
                        // keep the caller's values.
                        if (!string.IsNullOrEmpty(registerClientId) && !string.IsNullOrEmpty(registerClientKey))
                        {
                            clientId = registerClientId;
                            clientKey = registerClientKey;

                            registerResult = ducapi.RegisterResult.Success;
                        }

                        responseStream.Close();
                    }
                }
                else
                {
                    registerResult = ducapi.RegisterResult.ValidationFailed;
                }

                Console.WriteLine("[Register] " + registerResult.ToString() + " (" + clientId + ")");
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return registerResult;
        }

        static private string TryAppendEncodedPassKey(DucClientInfo client, string url)
        {
            Uri requestUri = new Uri(url);
            Logger.Debug("AppendEncodedPasskey: " + requestUri.PathAndQuery);

            // The client key must already be all lower case. A key with any upper-case letter
            // throws here before any request is built, and each caller's catch block handles it.
            if (client.GetClientKey().ToLowerInvariant() != client.GetClientKey())
            {
                throw new Exception("These shouldn't be different");
            }

            // The key bytes are taken as ASCII, so any non-ASCII character in the key is replaced
            // before hashing.
            HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(client.GetClientKey()));
            hmac.Initialize();

            // The signature covers only the path and query of the URL as it stands before "&pass="
            // is added, so the scheme and host are not signed and nothing appended after this
            // point is in the hash. The Base64 text of the 20-byte HMAC-SHA1 digest is 28
            // characters ending in "=", and it is lower-cased before sending, so the server has to
            // lower-case its own digest before comparing.
            string hash = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(requestUri.PathAndQuery)));

            // The braces, "=", "+" and "/" of the wrapped hash are percent-escaped; for example
            // "{" becomes "%7B" and "=" becomes "%3D".
            return url + "&pass=" + Uri.EscapeDataString("HMAC{" + hash.ToLowerInvariant() + "}");
        }

        static private Stream CreateRequestAndGetResponse(DucClientInfo client, string url)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;

            // Only the scheme, host and path are logged here, so the query with the email and
            // passkey stays out of this line.
            Logger.Debug("CreateRequestAndGetResponse: " + new Uri(url).GetLeftPart(UriPartial.Path));

            request = WebRequest.Create(url) as HttpWebRequest;
            // Responses are neither read from nor stored in a cache, so each call reaches the
            // server.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = client.GetUserAgent();

            if (!string.IsNullOrEmpty(client.PreferredAdapterId))
            {
                // The delegate is set on the ServicePoint, which is shared by requests to the same
                // host and scheme, and it stays set after this request.
                request.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint(client.FindLocalEndPoint);
            }

            request.MaximumAutomaticRedirections = 4;
            // This limit is in kilobytes, so response headers up to 4 KB are accepted.
            request.MaximumResponseHeadersLength = 4;
            request.KeepAlive = false;


            // GetResponse throws a WebException for error status codes, so the branch below sees
            // only other codes that are not OK.
            response = request.GetResponse() as HttpWebResponse;

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response.GetResponseStream();
            }
            else
            {
                Logger.Debug("CreateRequestAndGetResponse: Response Failed: " + response.StatusCode.ToString());
                response.Close();
            }

            // A null return makes the caller's StreamReader or XmlDocument.Load throw, and the
            // caller's catch block logs it.
            return null;
        }

        static public ducapi.SettingsResult FetchSettings(ducapi.DucClientInfo client, bool useHttps)
        {
            XmlDocument doc = null;
            Dictionary<string, ducapi.DucGroup> groups = new Dictionary<string, ducapi.DucGroup>();
            string actionUrlBase = null;
            string requestUrl = null;

            List<ducapi.DucHost> hosts = new List<ducapi.DucHost>();
            ducapi.DucGroup group = null;
            ducapi.SettingsResult success = ducapi.SettingsResult.Failed; // failed by default
            string result = null;

            try
            {
                if (ParameterCheckSettings(client))
                {
                    actionUrlBase = string.Format(useHttps ? GetDucUpdateSettingsHttpsUrl() : GetDucUpdateSettingsHttpUrl(), client.ClientId);
                    requestUrl = TryAppendEncodedPassKey(client, actionUrlBase);
    
                    Logger.Info("Retrieving settings.php as " + client.ClientId);
    
                    using (Stream responseStream = CreateRequestAndGetResponse(client, requestUrl))
                    {
                        doc = new System.Xml.XmlDocument();
        
                        using (StreamReader sr = new StreamReader(responseStream))
                        {
                            result = sr.ReadToEnd();
                        }
        
                        if (!string.IsNullOrEmpty(result))
                        {
                            // "Bad Password" and "No Hosts" arrive as plain text rather than XML,
                            // so they must be checked before the body is parsed. "No Hosts" counts
                            // as success with an empty list, so the finally block clears the
                            // client's hosts.
                            if (string.Equals(result, "Bad Password", StringComparison.OrdinalIgnoreCase))
                            {
                                success = ducapi.SettingsResult.BadPassword;
                            }
                            else if (string.Equals(result, "No Hosts", StringComparison.OrdinalIgnoreCase))
                            {
                                // nothing to do; awaiting hosts to appear
                                success = ducapi.SettingsResult.Success;
                            }
                            else
                            {
                                doc.LoadXml(result);
        
                                try
                                {
                                    // A missing "enhanced" attribute throws here and is logged by
                                    // the inner catch, leaving IsEnhanced unchanged. Boolean.Parse
                                    // accepts "true" or "false" in any case.
                                    string enhanced = doc.DocumentElement.Attributes["enhanced"].Value;
        
                                    if (!string.IsNullOrEmpty(enhanced))
                                    {
                                        client.IsEnhanced = Boolean.Parse(enhanced);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogException(ex);
                                }
        
                                foreach (XmlNode nodeDomain in doc.SelectNodes("//domain"))
                                {
                                    DucDomainType domainType;
                                    // Every domain must carry a "type" attribute; a missing one
                                    // throws to the outer catch and the whole fetch returns
                                    // Failed. Domains typed "static" are skipped along with their
                                    // hosts, and any unrecognised type is treated as Free.
                                    if (string.Equals("plus", nodeDomain.Attributes["type"].Value, StringComparison.OrdinalIgnoreCase))
                                    {
                                        domainType = ducapi.DucDomainType.Plus;
                                    }
                                    else if (string.Equals("static", nodeDomain.Attributes["type"].Value, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                    else if (string.Equals("enterprise", nodeDomain.Attributes["type"].Value, StringComparison.OrdinalIgnoreCase))
                                    {
                                        domainType = ducapi.DucDomainType.Enterprise;
                                    }
                                    else
                                    {
                                        domainType = ducapi.DucDomainType.Free;
                                    }
        
                                    ducapi.DucDomain domain = new ducapi.DucDomain(nodeDomain.Attributes["name"].Value, domainType);
                                    // Every host in the document is scanned for each domain, and
                                    // only the direct children of this domain are taken.
                                    foreach (XmlNode nodeHost in doc.SelectNodes("//host"))
                                    {
                                        if (nodeHost.ParentNode == nodeDomain)
                                        {
                                            try
                                            {
                                                System.Xml.XmlNode node_name = nodeHost.Attributes.GetNamedItem("name");
                                                System.Xml.XmlNode node_public_wc = nodeHost.Attributes.GetNamedItem("wildcard");
                                                System.Xml.XmlNode node_group = nodeHost.Attributes.GetNamedItem("group");
                                                System.Xml.XmlNode node_location = nodeHost.Attributes.GetNamedItem("location");
        
                                                // A host without a "name" attribute is skipped. A
                                                // fault in one host is logged and the remaining
                                                // hosts are still read.
                                                if (node_name != null)
                                                {
                                                    ducapi.DucHost newhost = new ducapi.DucHost(node_name.Value,
                                                        node_public_wc != null ? node_public_wc.Value : null,
                                                        node_location != null ? node_location.Value : null);
        
                                                    string groupName = node_group != null ? node_group.Value : null;
                                                    if (!string.IsNullOrEmpty(groupName))
                                                    {
                                                        // Groups are keyed by name, so hosts with the same
                                                        // group name share one DucGroup.
                                                        if (!groups.TryGetValue(groupName, out group))
                                                        {
                                                            groups.Add(groupName, group = new ducapi.DucGroup(groupName));
                                                        }
        
                                                        group.AddHost(newhost);
                                                    }
        
                                                    domain.Hosts.Add(newhost);
                                                    newhost.Domain = domain;
        
                                                    hosts.Add(newhost);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.LogException(ex);
                                            }
                                        }
                                    }
                                }

                                success = ducapi.SettingsResult.Success;
                            }
                        }

                        responseStream.Close();
                    }
                }

                Console.WriteLine("[Settings] " + client.HostsCount.ToString() + " hosts; " + client.Domains.Count.ToString() + " domains");
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            finally
            {
                //determine if host-level locations apply
                foreach (ducapi.DucHost host in hosts)
                {
                    // A host keeps its location only when another entry has the same name and
                    // domain, that is, when the same host appears more than once. A single entry
                    // has its location cleared.
                    if (!string.IsNullOrEmpty(host.Location))
                    {
                        bool found = false;

                        foreach (ducapi.DucHost checkhost in hosts)
                        {
                            if (checkhost != host && host.Name == checkhost.Name && host.Domain == checkhost.Domain)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            host.Location = null;
                        }
                    }
                }

                // Only a fetch that succeeded replaces the client's hosts; a failed one keeps them.
                if (success == ducapi.SettingsResult.Success)
                {
                    client.SetHosts(hosts);
                }
            }

            return success;
        }

        static public bool SubmitDynamicUpdate(ducapi.DucClientInfo client, bool useHttps, List<ducapi.DucUpdateResult> hostDetails)
        {
            int responseCode = 0;
            string actionUrlBase = null;
            string requestUrl = null;

            string hostNameDashes = null;
            string groupNameDashes = null;
            string requestHostNames = null;
            
            bool success = false;

            try
            {
                if (ParameterCheckUpdate(client))
                {
                    hostNameDashes = client.GetDistinctHostFullNames(false);
    
                    groupNameDashes = client.GetDistinctGroupNames();
                    if (!string.IsNullOrEmpty(groupNameDashes)) 
                    {
                        // Host names and group names are joined into one "&"-separated string.
                        // This text goes into the query unescaped, so each piece must already be
                        // in name=value form.
                        hostNameDashes = !string.IsNullOrEmpty(hostNameDashes) ? hostNameDashes + "&" + groupNameDashes : groupNameDashes;
                    }
    
                    // With no hosts and no groups, no request is sent and the method returns
                    // false.
                    if (!string.IsNullOrEmpty(hostNameDashes))
                    {
                        // send a section of the string, until we're done
                        int offset = 0;
                        int length = 0;
                        while (offset < hostNameDashes.Length)
                        {
                            // take the next section of the string
                            if ((offset + 5000) < hostNameDashes.Length)
                            {
                                int nextSeparator = hostNameDashes.IndexOf("&", offset + 5000);
                                length = nextSeparator >= 0 ? nextSeparator - offset : (hostNameDashes.Length - offset);
                            }
                            else
                            {
                                length = (hostNameDashes.Length - offset);
                            }
                            requestHostNames = hostNameDashes.Substring(offset, length);
                            // Every chunk after the first begins with the separator it was cut at.
                            // That separator is dropped here so the query does not get an empty
                            // "&&" parameter.
                            if (requestHostNames.StartsWith("&"))
                            {
                                requestHostNames = requestHostNames.Remove(0, 1);
                            }
                            actionUrlBase = string.Format(useHttps ? GetDucUpdateHttpsUrl() : GetDucUpdateHttpUrl(), client.ClientId, requestHostNames, client.IpAddress);
                            requestUrl = TryAppendEncodedPassKey(client, actionUrlBase);
    
                            Logger.Info("Submitting ducupdate.php as " + client.ClientId + " - " + requestHostNames);

                            using (Stream responseStream = CreateRequestAndGetResponse(client, requestUrl))
                            {
                                using (StreamReader responseReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    // Success means at least one chunk got a readable response. An
                                    // exception in a later chunk ends the loop, leaving earlier
                                    // results in hostDetails and success as already set.
                                    success = true;
                                    // Each response line is expected as "name:code".
                                    // Int32.TryParse accepts trailing white space, including a
                                    // "\r" left over from the split on "\n".
                                    string[] broken = responseReader.ReadToEnd().TrimEnd().Split('\n');
        
                                    foreach (string test in broken)
                                    {
                                        // The first colon separates the name from the code, so a
                                        // name that contains a colon would be cut short.
                                        int split = test.IndexOf(":");
                                        // A line that is not "host:code" carries no result.
                                        if (split < 0)
                                        {
                                            continue;
                                        }
                                        string split0 = test.Substring(0, split);
                                        // A line whose code is not an integer adds no entry to
                                        // hostDetails.
                                        if (Int32.TryParse(test.Substring(split + 1), out responseCode))
                                        {
                                            ducapi.UpdateResult updateStatus = (ducapi.UpdateResult)responseCode;
                                            Logger.Info(string.Format("[Update] {0}, {1}", split0, updateStatus));
        
                                            hostDetails.Add(new DucUpdateResult(split0, updateStatus));
                                        }
                                    }
                                }
    
                                responseStream.Close();
                            }
                            offset += length;
                        }   // while loop
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return success;
        }

        static private bool ParameterCheckDomList(ducapi.DucClientInfo client)
        {
            return true;
        }

        static private bool ParameterCheckHostAdd(ducapi.DucClientInfo client, string hostNameDashes, string domainName)
        {
            return true;
        }

        static private bool ParameterCheckHostDelete(ducapi.DucClientInfo client, string hostNameDashes, string domainName)
        {
            return true;
        }

        static private bool ParameterCheckNotices(ducapi.DucClientInfo client)
        {
            return true;
        }

        static private bool ParameterCheck(string email, string pass, string version)
        {
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }

            if (string.IsNullOrEmpty(pass))
            {
                return false;
            }

            return true;
        }

        static private bool ParameterCheckSettings(ducapi.DucClientInfo client)
        {
            return true;
        }

        static private bool ParameterCheckUpdate(ducapi.DucClientInfo client)
        {
            return true;
        }
    }
}
