using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceModel;
using System.Threading;

namespace Mpi
{
    /// <summary>
    /// Class used to represent a participant in an MPI comm.
    /// </summary>
    public class Host : IDisposable
    {
        ICollection<string> comms;
        ChannelPool<IMpiService> clientPool;
        ServiceHost serviceHost;
        bool disposed;

        /// <summary>
        /// Constructs a single Host from the given pre-configured WCF channel factory
        /// and the pre-configured WCF service host
        /// </summary>
        /// <param name="clientPool">ChannelPool used to access remote WCF services</param>
        /// <param name="serviceHost">Service host</param>
        /// <param name="comms">List of comms this host is a member of</param>
        public Host(ChannelPool<IMpiService> clientPool, ServiceHost serviceHost, ICollection<string> comms)
        {
            this.clientPool = clientPool;
            this.serviceHost = serviceHost;
            // A service host that is already open is used as it is. Otherwise it is opened here.
            if (serviceHost != null && serviceHost.State != CommunicationState.Opened)
            { serviceHost.Open(); }
            this.comms = comms;
        }

        /// <summary>
        /// Constructs a single Host from the given configuration names, and assumed to reference a remote WCF endpoint.
        /// If serviceConfigName is given, will construct a local WCF service at this endpoint. The 
        /// service implements MpiService, but will define the location and specific binding.
        /// </summary>
        /// <param name="clientConfigName">Name of the client configuration section name</param>
        /// <param name="serviceConfigName">Name of the service configuration section name - may be null or a zero length string if no service is provided.</param>
        /// <param name="comms">List of comms this host is a member of</param>
        /// <exception cref="ArgumentNullException">clientConfigName is null</exception>
        public Host(string clientConfigName, string serviceConfigName, ICollection<string> comms)
        {
            if (clientConfigName == null) { throw new ArgumentNullException("clientConfigName"); }
            this.clientPool = new ChannelPool<IMpiService>(clientConfigName);
            // A null, empty or whitespace-only service name means this host runs no local service.
            if (serviceConfigName != null && !string.IsNullOrEmpty(serviceConfigName.Trim()))
            {
                // The service is built around a single instance, which the Service property reads
                // back through SingletonInstance. The nonpublic flag lets Activator use a
                // nonpublic constructor.
                this.serviceHost = 
                    new ServiceHost(Activator.CreateInstance(ServiceType(serviceConfigName), true));
                serviceHost.Open();
            }
            this.comms = comms;
        }

        /// <summary>
        /// Get the comms this host is a member of
        /// </summary>
        public ICollection<string> Comms
        {
            get 
            {
                return comms;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes of this host
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of this host
        /// </summary>
        /// <param name="disposing">True if this method was called explicitly, false if on finalization</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The channel pool is disposed before the service host is closed.
                    if (clientPool != null)
                    {
                        clientPool.Dispose();
                        clientPool = null;
                    }
                    if (serviceHost != null)
                    {
                        try
                        {
                            // Close can throw these when the host is faulted or slow to shut down.
                            // Abort then tears it down without waiting.
                            serviceHost.Close();
                        }
                        catch (CommunicationException)
                        {
                            serviceHost.Abort();
                        }
                        catch (TimeoutException)
                        {
                            serviceHost.Abort();
                        }
                        ((IDisposable)serviceHost).Dispose();
                        serviceHost = null;
                    }
                }

                disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Get the service for this host. If this does not provide a service, null
        /// will be returned.
        /// </summary>
        public MpiService Service
        {
            get 
            {
                if (serviceHost == null)
                {
                    return null;
                }
                return (MpiService)serviceHost.SingletonInstance;
            }
        }

        /// <summary>
        /// Get the ChannelPool for this host. Used to get WCF channels for this
        /// host's service.
        /// </summary>
        public ChannelPool<IMpiService> ClientPool
        {
            get { return clientPool; }
        }

        static AssemblyName asmname;
        static AssemblyBuilder asmbuild;
        static ModuleBuilder modbuild;
        static object syncLock;

        /// <summary>
        /// One dynamic assembly and module per AppDomain hold all emitted service types.
        /// </summary>
        static Host()
        {
            asmname = new AssemblyName();
            asmname.Name = "ExtendedTypes";
            asmbuild = Thread.GetDomain().DefineDynamicAssembly(
                asmname, AssemblyBuilderAccess.RunAndSave);
            modbuild = asmbuild.DefineDynamicModule("MainModule");
            syncLock = new object();
        }

        static Type ServiceType(string name)
        {
            // WCF matches service configuration to the service type's full name, so the
            // configuration name is used as a type name. An existing type is used if found.
            // Otherwise an empty MpiService subclass with that name is emitted, so each host can
            // have its own configuration.
            Type serviceType = Type.GetType(name, false);

            if(serviceType == null)
            {
                lock (syncLock)
                {
                    // Emitted types are checked again under the lock so each name is defined only
                    // once. The module would throw on a duplicate name.
                    serviceType = asmbuild.GetType(name, false);
                    if(serviceType == null)
                    {
                        TypeBuilder typebuild = modbuild.DefineType(name, TypeAttributes.Public,
                            typeof(MpiService));
                        serviceType = typebuild.CreateType();
                    }
                }
            }

            return serviceType;
        }

    }
}
