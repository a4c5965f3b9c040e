/*
 * Keeps the application's menu of web links. A static list is seeded with ten built-in entries and
 * can be updated from the server on a background thread. Every read or change of the list takes a
 * lock on the list object, so the UI and the refresh thread can share it. GetItems hands out a
 * snapshot copy of the list, FindItem looks an entry up by key, and opening an entry goes through
 * ProcessStart.OpenWebsite. The refresh uses a small string scanner instead of a JSON library, and
 * entries are matched to existing ones by key.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Threading;
using DUC40;
using ClientSupport;

namespace App
{
    /// <summary>
    /// One menu link, identified by Key. Category groups it, Title is its display text, Link is the
    /// URL it opens, and IsVisible says whether it should appear in the menu.
    /// </summary>
    internal class MenuItem
    {
        private string m_title;
        private string m_key;
        private string m_link;
        private string m_category;
        /// <summary>
        /// Entries built with the four-argument constructor are shown in the menu by default.
        /// </summary>
        private bool m_isVisible = true;

        public bool IsVisible { get { return m_isVisible; } }
        public string Key { get { return m_key; } }
        public string Category { get { return m_category; } }
        public string Title { get { return m_title; } }
        public string Link { get { return m_link; } }

        private MenuItem() { }
        public MenuItem(string categoryName_, string linkKey_, string linkName_, string linkURL_)
        {
            m_category = categoryName_;
            m_key = linkKey_;
            m_title = linkName_;
            m_link = linkURL_;
        }
        public MenuItem(string categoryName_, string linkKey_, string linkName_, string linkURL_, bool showInMenu_)
        {
            m_category = categoryName_;
            m_key = linkKey_;
            m_title = linkName_;
            m_link = linkURL_;
            m_isVisible = showInMenu_;
        }
        /// <summary>
        /// Key and visibility are kept, so a server refresh can retitle, move or repoint an entry
        /// but cannot hide it or change its identity.
        /// </summary>
        public void Update(string linkName_, string categoryName_, string linkURL_)
        {
            m_title = linkName_;
            m_category = categoryName_;
            m_link = linkURL_;
        }

        public void OpenLink()
        {
            try
            {
                ProcessStart.OpenWebsite(Link);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }
    }

    static internal class MenuCatalog
    {
        public const string ToolCategory = "tool";
        public const string HelpCategory = "help";
        public const string MiscCategory = "misc";
        static private List<MenuItem> m_linkList;

        /// <summary>
        /// Returns a new list, so callers can enumerate it while the refresh thread changes the
        /// original. The MenuItem objects are shared, not copied, so an Update made later is seen
        /// through the snapshot.
        /// </summary>
        public static List<MenuItem> GetItems
        {
            get
            {
                List<MenuItem> linksCopy = new List<MenuItem>();
                if (m_linkList != null)
                {
                    lock (m_linkList)
                    {
                        linksCopy.AddRange(m_linkList);
                    }
                }

                return linksCopy;
            }
        }

        /// <summary>
        /// The built-in entries make the menu usable before, or without, a successful server
        /// refresh. The four with empty titles are still findable by key for OpenItem.
        /// </summary>
        static MenuCatalog()
        {
            m_linkList = new List<MenuItem>();
            m_linkList.Add(new MenuItem(ToolCategory, "domainsearch", "Domain Registration Search", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(HelpCategory, "support", "Support", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(HelpCategory, "gettingstarted", "Getting Started", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(HelpCategory, "termsofservice", "Terms of Service", "https://dnsto.me/", false));
            m_linkList.Add(new MenuItem(MiscCategory, "manageaccnt", "Manage your account", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(MiscCategory, "home", "Home Website", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(MiscCategory, "managehosts", "", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(MiscCategory, "managehosts_plus", "", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(MiscCategory, "newuser", "", "https://dnsto.me/", true));
            m_linkList.Add(new MenuItem(MiscCategory, "forgotuser", "", "https://dnsto.me/", true));
        }

        public static void OpenItem(string linkName_)
        {
            MenuItem c = null;
            try
            {
                // An unknown key opens nothing and gives no error.
                if ((c = FindItem(linkName_)) != null)
                {
                    c.OpenLink();
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        public static MenuItem FindItem(string linkName_)
        {
            MenuItem linkReturn = null;

            try
            {
                // A lock is re-entrant on one thread, so RefreshMenuAsync can call this while it
                // already holds the same lock.
                lock (m_linkList)
                {
                    foreach (MenuItem l in m_linkList)
                    {
                        if (l.Key == linkName_)
                        {
                            linkReturn = l;           
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return linkReturn;
        }

        public static void RefreshMenuAsync(EventHandler onLoaded)
        {
            // The download runs on its own thread so a slow or failing server does not block the
            // caller. onLoaded is passed as the thread's start argument.
            new System.Threading.Thread(delegate(object state)
            {
                EventHandler loaded = state as EventHandler;
                MenuItem existing;
                Stream menuItems = null;
                bool anyApplied = false;
                try
                {
                    if ((menuItems = CreateRequestAndGetResponse(String.Format("https://{0}/ext/menu-items-json.php", ServerSettings.GetServerHost()))) == null)
                    {
                        return; // request failed → keep the built-in list
                    }

                    using (StreamReader reader = new StreamReader(menuItems))
                    {
                        lock (m_linkList)
                        {
                            // The whole body is split at every "}," so each piece holds roughly
                            // one JSON object's fields. The last object keeps its closing brace,
                            // which the scanner ignores.
                            foreach (string item in reader.ReadToEnd().Split(new string[] { "}," }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string key = GetJsonValue("key", item);
                                if (String.IsNullOrEmpty(key))
                                {
                                    continue; // key is required for identity; a malformed row must not break the rest
                                }

                                string name = GetJsonValue("title", item);
                                string url = GetJsonValue("link", item);
                                GetJsonValue("type", item);
                                string category = GetJsonValue("category", item);
                                // A row with no title, link or category is skipped, not applied
                                // partly, so an entry never gets an empty field from the server.
                                if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(url) || String.IsNullOrEmpty(category))
                                {
                                    continue;
                                }

                                url = url.Replace("\\", "");

                                // A key already in the list is updated in place; a new key is
                                // added as a visible entry at the end.
                                if ((existing = FindItem(key)) == null)
                                {
                                    m_linkList.Add(new MenuItem(category, key, name, url, true));
                                }
                                else
                                {
                                    existing.Update(name, category, url);
                                }

                                anyApplied = true;
                            }
                        }
                    }

                    if (menuItems != null)
                    {
                        menuItems.Close();
                        menuItems.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
                finally
                {
                    if (anyApplied && loaded != null) // only notify the UI when the list actually changed
                    {
                        // The callback runs on this worker thread, not on the UI thread, so a
                        // handler that touches controls must marshal to the UI itself.
                        loaded(null, EventArgs.Empty);
                    }
                }
            }).Start(onLoaded);
        }

        /// <summary>
        /// Returns the text between the first pair of double quotes after the first "name": match.
        /// The match ignores case and the value is not unescaped. It returns null when the name is
        /// absent or the scan throws.
        /// </summary>
        private static string GetJsonValue(string name_, string jsonString_)
        {
            string value = null;
            try
            {
                name_ = "\"" + name_ + "\":";
                int nameStart, valueStart, valueEnd;
                if ((nameStart = jsonString_.IndexOf(name_, 0, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    // nameStart + name_.Length - 1 is the colon's position. For '{"key":"home"'
                    // the name '"key":' is found at 1 with length 6, so the search starts at 6,
                    // finds the quote at 7, and the value runs from 8 up to the quote at 12,
                    // giving "home".
                    valueStart = jsonString_.IndexOf("\"", nameStart + name_.Length - 1, StringComparison.OrdinalIgnoreCase); //value begins with the "
                    valueStart++; //skip past the "
                    valueEnd = jsonString_.IndexOf("\"", valueStart, StringComparison.OrdinalIgnoreCase); //find the next "
                    // If no closing quote follows, valueEnd is -1, Substring throws, and the catch
                    // below leaves the result null.
                    value = jsonString_.Substring(valueStart, valueEnd - valueStart);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return value;
        }

        private static Stream CreateRequestAndGetResponse(string url_)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;

            Logger.Info("CreateRequestAndGetResponse: " + url_);
            request = WebRequest.Create(url_) as HttpWebRequest;
            request.UserAgent = ServiceConstants.FullProductName;
            try
            {
                // TLS 1.2 is added to the process-wide protocol set, not swapped in, so protocols
                // already enabled stay on. A platform that rejects the value is ignored.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            // Each request bypasses and does not fill the cache, follows at most 4 redirects,
            // allows at most 4 KB of response headers (the property is in kilobytes), and closes
            // the connection afterwards.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.MaximumAutomaticRedirections = 4;
            request.MaximumResponseHeadersLength = 4;
            request.KeepAlive = false;

            // HttpWebRequest throws a WebException for error status codes, so those failures reach
            // the caller's catch and do not come back as null.
            response = request.GetResponse() as HttpWebResponse;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The caller owns the returned stream and must close it; closing it also releases
                // the response.
                return response.GetResponseStream();
            }

            Logger.Info("GetJsonStream: Response Failed: " + response.StatusCode.ToString());
            response.Close();
            return null;
        }
    }
}
