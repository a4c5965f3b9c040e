/*
 * Holds one host name with an optional domain, location and wildcard flag, and composes its full
 * name from them. DucClientInfo matches on FullName to build update request strings and to carry
 * the user's Update selections across a host list refresh, so changing the FullName format changes
 * which hosts stay selected.
 */
using System;
using ClientSupport;

namespace ducapi
{
    /// <summary>
    /// One host record. Domain and Group are back-references set by DucDomain and DucGroup.
    /// </summary>
    public class DucHost
    {
        private bool wildcard;
        private DucDomain domain;
        private DucGroup group;
        private string host;
        private bool update;
        private string location;

        public string Location
        {
            get { return location; }
            internal set { location = value; }
        }
        /// <summary>
        /// DucClientInfo sets this from the previous request string when the hosts list is
        /// replaced.
        /// </summary>
        public bool Update
        {
            get { return update; }
            set { update = value; }
        }
        public DucDomain Domain
        {
            get { return domain; }
            internal set { domain = value; }
        }
        public string FullName
        {
            get
            {
                // For example, host "a", domain "b" and location "c" give "a.b@c". With no domain
                // this gives "a@c", and with no location it gives "a.b".
                string fullName = host;
                if (domain != null)
                    fullName = host + "." + domain.Name;
                if (!String.IsNullOrEmpty(location))
                    fullName += "@" + location;
                return fullName;
            }
        }
        public DucGroup Group
        {
            get { return group; }
            internal set { group = value; }
        }
        public string Name
        {
            get { return host; }
        }

        private DucHost(){}

        internal DucHost(string hostName, string wildcard, string location)
        {
            host = hostName;
            // Null or empty leaves wildcard false. Text that does not parse logs a warning and
            // also leaves it false.
            if (!String.IsNullOrEmpty(wildcard) && !Boolean.TryParse(wildcard, out this.wildcard))
                Logger.Info("DucHost failed to parse wildcard");
            this.location = location;
        }

        public override string ToString()
        {
            return FullName;
        }
    }
}
