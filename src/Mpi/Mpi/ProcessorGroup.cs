using System;
using System.Collections.Generic;

namespace Mpi
{
    /// <summary>
    /// Utility class for launching a set of processors with a given MPI environment
    /// </summary>
    public class ProcessorGroup : IDisposable
    {
        Environment mpiEnv;
        ICollection<IAsyncResult> results;
        Processor processor;
        bool disposed;

        /// <summary>
        /// The group takes ownership of environment and disposes it in Dispose.
        /// </summary>
        public ProcessorGroup(Environment environment, Processor processor)
        {
            mpiEnv = environment;
            this.processor = processor;
            results = new List<IAsyncResult>();
        }

        /// <summary>
        /// Constructs a processor group for the given MPI environment configuration
        /// and instructions
        /// </summary>
        /// <param name="environment">MPI configuration name</param>
        /// <param name="processor">Instructions for the processor</param>
        public ProcessorGroup(string environment, Processor processor)
            : this(new Environment(environment), processor) 
        { }

        /// <summary>
        /// The MPI environment for this this group
        /// </summary>
        public Environment Environment
        {
            get { return mpiEnv; }
        }

        /// <summary>
        /// The list of registered results for this processor group
        /// </summary>
        public ICollection<IAsyncResult> Results
        {
            get { return results; }
        }

        /// <summary>
        /// Launch the process group as defined by the MPI environment
        /// </summary>
        public void Start()
        {
            // Starts one processor call per local service host, each on a thread-pool thread with
            // that host's comms. They have to run concurrently because collective calls block
            // until every rank reaches them.
            foreach (Host host in mpiEnv.ServiceHosts)
            {
                results.Add(processor.BeginInvoke(mpiEnv.Comms(host), null, null));
            }
        }

        /// <summary>
        /// Wait for all members of the group to complete execution
        /// </summary>
        public void WaitForCompletion()
        {
            foreach (IAsyncResult result in results)
            {
                // EndInvoke rethrows a processor's exception, which ends the wait for the
                // remaining results.
                processor.EndInvoke(result);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose of this processor group
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this processor group
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && mpiEnv != null)
                {
                    mpiEnv.Dispose();
                    mpiEnv = null;
                }

                disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Convenience method for starting, executing and waiting a processor group from a single
        /// method call
        /// </summary>
        /// <param name="environmentConfigName">MPI configuration name</param>
        /// <param name="processor">Instructions for the processor</param>
        public static void Process(string environmentConfigName, Processor processor)
        {
            // The using block disposes the environment and its hosts even if a processor throws.
            using (ProcessorGroup group = new ProcessorGroup(environmentConfigName, processor))
            {
                group.Start();
                group.WaitForCompletion();
            }
        }
    }
}
