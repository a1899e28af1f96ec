/*
 * Maps the "Mpi" section of the application configuration file, which Environment reads, into a
 * tree of environments, each holding a required collection of hosts. Environments are looked up by
 * name and hosts by client value. A host's comms attribute is a single comma-separated string that
 * Environment splits and trims itself.
 */
using System;
using System.Configuration;

namespace Mpi
{
    public class ConfigurationSection : System.Configuration.ConfigurationSection
    {
        [ConfigurationProperty("Environments", IsDefaultCollection=true, IsRequired = true)]
        public EnvironmentElementCollection EnvironmentElements
        {
            get
            {
                return (EnvironmentElementCollection)this["Environments"];
            }
        }
    }

    [ConfigurationCollection(typeof(EnvironmentElement), AddItemName = "Environment")]
    public class EnvironmentElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        { 
            return new EnvironmentElement(); 
        }

        /// <summary>
        /// The name is the key, so the string indexer below finds an environment by its name
        /// attribute; BaseGet returns null for an unknown name, which Environment turns into an
        /// ArgumentException.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        { 
            return ((EnvironmentElement)element).Name; 
        }

        public EnvironmentElement this[int index]
        {
            get
            {
                return (EnvironmentElement)BaseGet(index);
            }
        }

        public new EnvironmentElement this[string name]
        {
            get
            {
                return (EnvironmentElement)BaseGet(name);
            }
        } 
    }

    public class EnvironmentElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get{ return this["name"] as string; }
            set{ this["name"] = value; }
        }

        [ConfigurationProperty("Hosts", IsDefaultCollection = true, IsRequired = true)]
        public HostElementCollection HostElements
        {
            get
            {
                return (HostElementCollection)this["Hosts"];
            }
        }
    }

    [ConfigurationCollection(typeof(HostElement), AddItemName = "Host")]
    public class HostElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement() 
        {
            return new HostElement(); 
        }

        /// <summary>
        /// Hosts are keyed by their client value rather than by their comms, so within one
        /// environment each host is told apart by the channel configuration name it gives.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element) 
        {
            return ((HostElement)element).Client;
        }

        public HostElement this[int index]
        {
            get { return (HostElement)BaseGet(index); }
        }

        public new HostElement this[string client]
        {
            get{ return (HostElement)BaseGet(client); }
        } 
    }

    public class HostElement : ConfigurationElement
    {
        [ConfigurationProperty("comms", IsKey = false, IsRequired = true)]
        public string Comms
        {
            // Required list of comm names; empty pieces left after splitting on commas are
            // dropped, and Environment skips a host that is left with no names.
            get{ return this["comms"] as string; }
            set{ this["comms"] = value; }
        }

        /// <summary>
        /// Configuration of channel factory for this host
        /// </summary>
        [ConfigurationProperty("client", IsKey = false, IsRequired = true)]
        public string Client
        {
            get { return this["client"] as string; }
            set { this["client"] = value; }
        }

        /// <summary>
        /// Configuration of service host for this host
        /// </summary>
        [ConfigurationProperty("service", IsKey = false, IsRequired = false)]
        public string Service
        {
            // When absent or blank, Host builds no local service, so Environment creates no Comm
            // instances for that host, though it still counts in the rank order of each comm it
            // lists.
            get{ return this["service"] as string; }
            set{ this["service"] = value; }
        }
    }
}
