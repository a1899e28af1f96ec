/*
 * Indexes pending receive requests by comm name, then source rank, then tag, with a FIFO queue at
 * each leaf, so an incoming message can find the oldest request waiting for it. Enqueue creates
 * missing levels on demand. Dequeue searches the wildcard source bucket first, then the message's
 * own source, and within each prefers requests posted with the wildcard tag over exact-tag ones.
 * Emptied queues and dictionaries are kept rather than removed.
 */
using System;
using System.Collections.Generic;

namespace Mpi
{
    internal class RequestQueue
    {
        object syncObj;
        Dictionary<string, Dictionary<int, Dictionary<string, Queue<Request>>>> queue;

        public RequestQueue()
        {
            syncObj = new object();
            queue = new Dictionary<string, Dictionary<int, Dictionary<string, Queue<Request>>>>();
        }

        object SyncLock
        {
            get { return syncObj; }
        }

        public void Enqueue(Request request)
        {
            lock (SyncLock)
            {
                if (request == null || request.Comm == null || request.Tag == null)
                {
                    throw new ArgumentNullException("request");
                }

                Dictionary<int, Dictionary<string, Queue<Request>>> commQ;
                if (!queue.TryGetValue(request.Comm, out commQ))
                {
                    commQ = new Dictionary<int, Dictionary<string, Queue<Request>>>();
                    queue.Add(request.Comm, commQ);
                }

                Dictionary<string, Queue<Request>> rankQ;
                // A request made with Constants.AnySource is filed under rank -1, the bucket
                // Dequeue searches first.
                if (!commQ.TryGetValue(request.Source, out rankQ))
                {
                    rankQ = new Dictionary<string, Queue<Request>>();
                    commQ.Add(request.Source, rankQ);
                }

                Queue<Request> tagQ;
                if (!rankQ.TryGetValue(request.Tag, out tagQ))
                {
                    tagQ = new Queue<Request>();
                    rankQ.Add(request.Tag, tagQ);
                }

                // Requests with the same comm, source and tag are served in the order they were
                // posted.
                tagQ.Enqueue(request);
            }
        }

        public Request Dequeue(Message message)
        {
            lock (SyncLock)
            {
                if (message == null || message.Comm == null || message.Tag == null)
                {
                    throw new ArgumentNullException("message");
                }


                Dictionary<int, Dictionary<string, Queue<Request>>> commQ;
                if (queue.TryGetValue(message.Comm, out commQ))
                {
                    Dictionary<string, Queue<Request>> rankQAny;
                    if (commQ.TryGetValue(Constants.AnySource, out rankQAny))
                    {
                        Queue<Request> tagQAny;
                        // For example, a message with comm A, source 2 and tag "5" probes
                        // A/-1/AnyTag, A/-1/"5", A/2/AnyTag and A/2/"5" in that order, and
                        // dequeues from the first non-empty queue. If the AnyTag queue exists but
                        // is empty, the second TryGetValue overwrites tagQAny, so the exact-tag
                        // queue is still used.
                        if ((rankQAny.TryGetValue(Constants.AnyTag, out tagQAny) && tagQAny.Count > 0) ||
                            (rankQAny.TryGetValue(message.Tag, out tagQAny) && tagQAny.Count > 0))
                        {
                            return tagQAny.Dequeue();
                        }
                    }

                    Dictionary<string, Queue<Request>> rankQ;
                    // check for a request matching the source, tag and comm id
                    if (commQ.TryGetValue(message.Source, out rankQ))
                    {
                        Queue<Request> tagQ;
                        if ((rankQ.TryGetValue(Constants.AnyTag, out tagQ) && tagQ.Count > 0) ||
                            (rankQ.TryGetValue(message.Tag, out tagQ) && tagQ.Count > 0))
                        {
                            return tagQ.Dequeue();
                        }
                    }
                }

                // Null means no request matches yet; MpiService then waits for another PostRequest
                // and tries again.
                return null;
            }
        }
    }
}
