using System;
using System.ServiceModel;
using System.Threading;

namespace Mpi
{
    /// <summary>
    /// Service hosted and provided by each member of an MPI comms. Receives a message
    /// and either processes the message or enqueues it until the appropriate MPI Comms
    /// method is called.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MpiService : IMpiService
    {
        RequestQueue requestQueue;
        /// <summary>
        /// A single instance handles concurrent calls. syncObj guards the queue and is the monitor
        /// that waiting senders block on.
        /// </summary>
        object syncObj;

        /// <summary>
        /// Creates a new instance of this service host
        /// </summary>
        public MpiService()
        {
            syncObj = new object();
            requestQueue = new RequestQueue();
        }

        /// <summary>
        /// Post a new message request message to the service. This method is called
        /// by client calls to MPI Comms Send method and the ensuing inbound message
        /// may be satisfied with a call to MPI Comms Recv method.
        /// </summary>
        /// <param name="message">Message to post to the service</param>
        /// <exception cref="ArgumentNullException">message is null</exception>
        /// <exception cref="TimeoutException">Timeout before message could be processed</exception>
        public void ProcessMessage(Message message)
        {
            if (message == null) { throw new ArgumentNullException("message"); }

            Request request = null;
            TimeSpan timeout = message.Timeout;
            TimeSpan elapsed = TimeSpan.Zero;
            DateTime beginTime = DateTime.UtcNow;

            lock (syncObj)
            {
                while (true)
                {
                    // An incoming send waits here until a matching receive request is posted, and
                    // PostRequest wakes it to retry. With a 5 s timeout, a sender woken unmatched
                    // after 3 s waits at most 2 s more.
                    while((request = requestQueue.Dequeue(message)) == null)
                    {
                        if(timeout == Constants.Infinite)
                        {
                            Monitor.Wait(syncObj);
                        }
                        else
                        {
                            TimeSpan remaining = (timeout - elapsed);
                            // Monitor.Wait returns false once the remaining time runs out, and the
                            // sender then gets a TimeoutException.
                            if (remaining <= TimeSpan.Zero || !Monitor.Wait(syncObj, remaining))
                            {
                                throw new TimeoutException();
                            }
                            elapsed = DateTime.UtcNow - beginTime;
                        }
                    }

                    lock (request.SyncLock)
                    {
                        // An expired request is dropped and the search starts again. The check and
                        // the post happen together under the request's own lock.
                        if (!request.Expired)
                        {
                            request.PostMessage(message);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts a request. This method is called by the MPI Comms Recv method if a message
        /// is not already waiting to be processed, or having to wait to satisfy a request.
        /// </summary>
        /// <param name="request">Request to post</param>
        internal void PostRequest(Request request)
        {
            lock (syncObj)
            {
                requestQueue.Enqueue(request);
                // Wakes all waiting senders, since any one of them may match this request.
                Monitor.PulseAll(syncObj);
            }
        }
    }
}
