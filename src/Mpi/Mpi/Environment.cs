using System;
using System.Collections.Generic;
using System.Configuration;

namespace Mpi
{
    /// <summary>
    /// Utility class that constructs and MPI configuration from the program's
    /// configuration file.
    /// </summary>
    public class Environment : IDisposable
    {
        /// <summary>
        /// Maps each comm name to its hosts in configuration order. A host's index in this list is
        /// its rank in that comm.
        /// </summary>
        IDictionary<string, IList<Host>> commHosts;
        /// <summary>
        /// Comm objects exist only for hosts that run a local service.
        /// </summary>
        IDictionary<Host, IDictionary<string, Comm>> comms;
        ICollection<Host> serviceHosts;

        ICollection<Host> hosts;

        bool disposed;

        private Environment()
        {
            commHosts = new Dictionary<string, IList<Host>>();
            comms = new Dictionary<Host, IDictionary<string, Comm>>();
            hosts = new List<Host>();
            serviceHosts = new List<Host>();
        }

        private void CreateComms()
        {
            // Ranks follow configuration order. With hosts A ("x"), B ("x,y") and C ("y"), comm x
            // has A = 0 and B = 1, and comm y has B = 0 and C = 1. Every process needs the same
            // host order to agree on ranks.
            IList<Host> commHost;
            foreach (Host host in hosts)
            {
                foreach (string comm in host.Comms)
                {
                    if (!commHosts.TryGetValue(comm, out commHost))
                    {
                        commHost = new List<Host>();
                        commHosts.Add(comm, commHost);
                    }
                    commHost.Add(host);
                }

                if (host.Service != null)
                {
                    serviceHosts.Add(host);
                }
            }

            int rank;
            IDictionary<string, Comm> commsPerHost;
            foreach (Host host in serviceHosts)
            {
                foreach (string comm in host.Comms)
                {
                    rank = 0;
                    foreach (Host commHostI in commHosts[comm])
                    {
                        // The host's position is found by reference comparison with the entries of
                        // hosts.
                        if (commHostI == host)
                        {
                            break;
                        }
                        rank++;
                    }

                    if (!comms.TryGetValue(host, out commsPerHost))
                    {
                        commsPerHost = new Dictionary<string, Comm>();
                        comms.Add(host, commsPerHost);
                    }

                    // A host that lists the same comm twice makes this Add throw
                    // ArgumentException.
                    commsPerHost.Add(comm, new Comm(comm, commHosts[comm], rank));
                }
            }
        }

        /// <summary>
        /// Constructs an MPI environment configuration from the given hosts
        /// </summary>
        /// <param name="hosts">Hosts requried to bootstrap this comm</param>
        public Environment(ICollection<Host> hosts) : this()
        {
            this.hosts = hosts;
            CreateComms();
        }

        /// <summary>
        /// Constructs an MPI environment configuration from the given environment
        /// configuration section in this running program's configuration file.
        /// </summary>
        /// <param name="environmentConfigName">Name of Mpi configuration section to load</param>
        public Environment(string environmentConfigName) : this()
        {
            // The section name is fixed as "Mpi". environmentConfigName only selects an
            // Environment inside it.
            ConfigurationSection section =
                (ConfigurationSection)ConfigurationManager.GetSection("Mpi");

            if (section == null)
            {
                throw new ArgumentException("Could not find Mpi config section");
            }

            EnvironmentElementCollection elements = section.EnvironmentElements;

            if (elements == null)
            {
                throw new ArgumentException("Could not find Environment config section");
            }

            EnvironmentElement envElement = elements[environmentConfigName];

            if (envElement == null)
            {
                throw new ArgumentException(environmentConfigName);
            }

            HostElementCollection hostElements = envElement.HostElements;

            if (hostElements == null)
            {
                throw new ArgumentException("Could not find Hosts config section");
            }

            string[] commNames;
            Host host;
            foreach (HostElement element in hostElements)
            {
                if (element.Comms != null)
                {
                    // Empty entries are removed before trimming, so a whitespace-only entry
                    // remains as an empty comm name.
                    commNames = element.Comms.Split(
                        new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < commNames.Length; i++)
                    {
                        commNames[i] = commNames[i].Trim();
                    }
                    // A host with no comm names is dropped, along with its service.
                    if (commNames.Length > 0)
                    {
                        host = new Host(element.Client, element.Service, commNames);
                        hosts.Add(host);
                    }
                }
            }

            CreateComms();
        }

        /// <summary>
        /// Get the Comms that this host is a member of, keyed by Comm name
        /// </summary>
        /// <param name="host">Host to lookup Comms for</param>
        /// <returns>Dictionary of all comms name, Comms instances for this host in this environment</returns>
        public IDictionary<string, Comm> Comms(Host host)
        {
            // Throws KeyNotFoundException for a host that has no local service or is not in this
            // environment.
            return comms[host];
        }

        /// <summary>
        /// A list of hosts responsible for launching processes, which implement instances
        /// of MpiService
        /// </summary>
        public ICollection<Host> ServiceHosts
        {
            get
            {
                return serviceHosts;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes of this MPI environment
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of this MPI environment
        /// </summary>
        /// <param name="disposing">True if explicitly disposing, false if during finalization</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disposes every host, including those passed to the host-list constructor.
                    foreach (Host host in hosts)
                    {
                        if (host != null) { host.Dispose(); }
                    }
                }

                disposed = true;
            }
        }

        #endregion
    }
}
