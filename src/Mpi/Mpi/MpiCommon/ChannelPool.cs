/*
 * Keeps a stack of open WCF client channels from one ChannelFactory so they can be reused. Acquire
 * pops channels until it finds one still open, closing the rest, and otherwise creates a new
 * channel, retrying failed opens within the binding's open timeout. Release returns a still-open
 * channel to the stack and closes any other. Dispose closes whatever is left on the stack. Access
 * to the stack is guarded by syncObj, and new channels are created outside the lock.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

namespace Mpi
{
    public class ChannelPool<T> : IDisposable where T : class
    {
        //constructor arguments
        private ChannelFactory<T> channelFactory;

        //internal objects
        private Stack<T> stack;
        /// <summary>
        /// Lock object taken by Acquire and Release around every use of stack.
        /// </summary>
        private object syncObj;

        private bool disposed;

        /// <summary>
        /// Both public constructors chain to this one, so stack and syncObj exist before the
        /// factory is set.
        /// </summary>
        private ChannelPool()
        {
            this.stack = new Stack<T>();
            this.syncObj = new object();
        }

        public ChannelPool(string clientConfigName)
            : this()
        {
            this.channelFactory = new ChannelFactory<T>(clientConfigName);
            this.channelFactory.Open();
        }

        public ChannelPool(ChannelFactory<T> channelFactory)
            : this()
        {
            this.channelFactory = channelFactory;

            // A factory passed in may already be open, and opening it again would throw, so it is
            // opened only when it is not yet Opened.
            if (this.channelFactory.State != CommunicationState.Opened)
            {
                this.channelFactory.Open();
            }
        }


        public ChannelFactory<T> ChannelFactory
        {
            get { return this.channelFactory; }
        }

        public T Acquire()
        {
            IClientChannel clientChannel = null;
            lock (this.syncObj)
            {
                while (clientChannel == null && this.stack.Count > 0)
                {
                    // A pooled channel that has left the Opened state since Release is closed,
                    // with Abort as the fallback if Close throws. The loop then tries the next
                    // channel.
                    clientChannel = this.stack.Pop() as IClientChannel;
                    if (clientChannel.State != CommunicationState.Opened)
                    {
                        try
                        {
                            clientChannel.Close();
                        }
                        catch (CommunicationException)
                        {
                            clientChannel.Abort();
                        }
                        catch (TimeoutException)
                        {
                            clientChannel.Abort();
                        }
                        clientChannel = null;
                    }
                }
            }

            if (clientChannel == null)
            {
                // The retry budget is the binding's OpenTimeout. With one minute, for example, a
                // CommunicationException from Open is retried every 100 ms until a minute has
                // passed, and then it is rethrown.
                TimeSpan waitTime = this.channelFactory.Endpoint.Binding.OpenTimeout;

                DateTime startTime = DateTime.UtcNow;
                do
                {
                    // Each attempt needs a fresh channel, because a channel that failed to open
                    // has been aborted.
                    clientChannel = this.channelFactory.CreateChannel() as IClientChannel;
                    try
                    {
                        clientChannel.Open();
                        break;
                    }
                    catch (CommunicationException)
                    {
                        clientChannel.Abort();
                        if (DateTime.UtcNow - startTime > waitTime)
                        {
                            throw;
                        }
                        Thread.Sleep(100);
                    }
                    catch (TimeoutException)
                    {
                        // A TimeoutException from Open is not retried: the channel is aborted and
                        // the exception propagates at once.
                        clientChannel.Abort();
                        throw;
                    }
                } while (true);
            }

            return (T)clientChannel;
        }

        public void Release(T clientChannel)
        {
            IClientChannel channel = clientChannel as IClientChannel;
            if (channel != null)
            {
                // Only a channel still Opened goes back into the pool, and any other channel is
                // closed or aborted and dropped. An argument that is not an IClientChannel is
                // ignored.
                if (channel.State != CommunicationState.Opened)
                {
                    try
                    {
                        channel.Close();
                    }
                    catch (CommunicationException)
                    {
                        channel.Abort();
                    }
                    catch (TimeoutException)
                    {
                        channel.Abort();
                    }
                }
                else
                {
                    lock (this.syncObj)
                    {
                        this.stack.Push((T)channel);
                    }
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // This only closes channels sitting in the stack. Channels held by callers and
                    // the factory itself are not touched.
                    while (this.stack.Count > 0)
                    {
                        IClientChannel clientChannel = (IClientChannel)this.stack.Pop();
                        try
                        {
                            clientChannel.Close();
                        }
                        catch (CommunicationException)
                        {
                            clientChannel.Abort();
                        }
                        catch (TimeoutException)
                        {
                            clientChannel.Abort();
                        }
                    }
                }
                // The flag is set even when disposing is false, so a later call does nothing.
                this.disposed = true;
            }
        }
    }
}
