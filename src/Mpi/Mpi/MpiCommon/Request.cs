/*
 * A Requisite on which one thread blocks until another thread posts a Message to it. PostMessage
 * stores the message and pulses the lock. WaitForMessage waits on the same lock until a message is
 * there, or throws TimeoutException once Timeout has run out.
 */
using System;
using System.Threading;
using System.ServiceModel;

namespace Mpi
{
    class Request : Requisite
    {
        private Object syncObj;
        private Message message;
        private bool expired;

        public Request()
            : base()
        {
            this.syncObj = new Object();
        }

        public Object SyncLock
        {
            get { return this.syncObj; }
        }

        public bool Expired
        {
            get { return this.expired; }
        }

        public void PostMessage(Message postedMessage)
        {
            lock (this.SyncLock)
            {
                this.message = postedMessage;
                Monitor.Pulse(this.syncObj);
            }
        }

        public Message WaitForMessage()
        {
            TimeSpan ttl;
            TimeSpan totalTime;

            lock (this.SyncLock)
            {
                ttl = this.Timeout;
                totalTime = TimeSpan.Zero;
                DateTime startTime = DateTime.UtcNow;

                // This loops because a wake-up does not guarantee a message. totalTime holds the
                // elapsed time, so each wait uses only what remains: with a Timeout of 5 s and a
                // wake after 2 s, the next wait is 3 s.
                while (this.message == null)
                {
                    if (this.expired)
                    {
                        throw new System.TimeoutException();
                    }
                    if (ttl == Constants.Infinite)
                    {
                        Monitor.Wait(this.syncObj);
                    }
                    else
                    {
                        TimeSpan timeout = ttl - totalTime;
                        // expired stays set on the object, so a later call with no message posted
                        // throws without waiting.
                        this.expired = (timeout <= TimeSpan.Zero || !Monitor.Wait(this.SyncLock, timeout));
                        totalTime = DateTime.UtcNow - startTime;
                    }
                }
            }

            return this.message;
        }
    }
}
