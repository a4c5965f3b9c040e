/*
 * Names a group of hosts that carries its own Update flag, keeping each host's Group
 * back-reference in step with the group's host list.
 */
using System;
using System.Collections.Generic;

namespace ducapi
{
    public class DucGroup
    {
        private string name;
        private List<DucHost> hosts = new List<DucHost>();
        private bool update;

        public bool Update
        {
            get { return update; }
            set { update = value; }
        }
        public List<DucHost> Hosts
        {
            get { return hosts; }
        }
        public string Name
        {
            get { return name; }
        }

        public int HostsCount
        {
            get 
            {
                if (hosts == null)
                    return 0;
                return hosts.Count; 
            }
        }

        private DucGroup() { }

        internal DucGroup(string groupName)
        {
            name = groupName;
        }
                
        internal void AddHost(DucHost host)
        {
            // Adding a host twice does not duplicate it; its Group is set either way.
            if (!hosts.Contains(host))
                hosts.Add(host);
            host.Group = this;
        }
        internal void RemoveHost(DucHost host)
        {
            hosts.Remove(host);
            // Cleared only when the host still points here, so a host that has already moved to
            // another group keeps its new group.
            if (host.Group == this)
                host.Group = null;
        }
    }
}
