/*
 * Represents one domain and its hosts, keeping each host's Domain back-reference in step with the
 * list; membership changes are internal to the assembly.
 */
using System;
using System.Collections.Generic;

namespace ducapi
{
    public class DucDomain
    {
        private List<DucHost> hosts = new List<DucHost>();
        private DucDomainType domainType;
        private string name;

        public List<DucHost> Hosts
        {
            get { return hosts; }
        }
        public DucDomainType DomainType
        {
            get { return domainType; }
        }
        public string Name
        {
            get { return name; }
        }

        internal DucDomain( string domainName, DucDomainType domainType )
        {
            name = domainName;
            this.domainType = domainType;
        }
        internal void AddHost(DucHost host)
        {
            // Adding a host that is already present does not duplicate it, but still sets its
            // Domain.
            if (!hosts.Contains(host))
                hosts.Add(host);
            host.Domain = this;
        }
        internal void RemoveHost(DucHost host)
        {
            hosts.Remove(host);
            // The back-reference is cleared only if it still points here, so a host already moved
            // to another domain keeps its new one.
            if (host.Domain == this)
                host.Domain = null;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
