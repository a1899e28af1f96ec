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

        public void Enqueue(Request v)
        {
            lock (SyncLock)
            {
                if (v == null || v.Comm == null || v.Tag == null)
                {
                    throw new ArgumentNullException("v");
                }

                Dictionary<int, Dictionary<string, Queue<Request>>> commQ;
                if (!queue.TryGetValue(v.Comm, out commQ))
                {
                    commQ = new Dictionary<int, Dictionary<string, Queue<Request>>>();
                    queue.Add(v.Comm, commQ);
                }

                Dictionary<string, Queue<Request>> rankQ;
                if (!commQ.TryGetValue(v.Source, out rankQ))
                {
                    rankQ = new Dictionary<string, Queue<Request>>();
                    commQ.Add(v.Source, rankQ);
                }

                Queue<Request> tagQ;
                if (!rankQ.TryGetValue(v.Tag, out tagQ))
                {
                    tagQ = new Queue<Request>();
                    rankQ.Add(v.Tag, tagQ);
                }

                tagQ.Enqueue(v);
            }
        }

        public Request Dequeue(Message t)
        {
            lock (SyncLock)
            {
                if (t == null || t.Comm == null || t.Tag == null)
                {
                    throw new ArgumentNullException("t");
                }


                Dictionary<int, Dictionary<string, Queue<Request>>> commQ;
                if (queue.TryGetValue(t.Comm, out commQ))
                {
                    Dictionary<string, Queue<Request>> rankQAny;
                    if (commQ.TryGetValue(Constants.AnySource, out rankQAny))
                    {
                        Queue<Request> tagQAny;
                        if ((rankQAny.TryGetValue(Constants.AnyTag, out tagQAny) && tagQAny.Count > 0) ||
                            (rankQAny.TryGetValue(t.Tag, out tagQAny) && tagQAny.Count > 0))
                        {
                            return tagQAny.Dequeue();
                        }
                    }

                    Dictionary<string, Queue<Request>> rankQ;
                    // check for a request matching the source, tag and comm id
                    if (commQ.TryGetValue(t.Source, out rankQ))
                    {
                        Queue<Request> tagQAny;
                        if ((rankQ.TryGetValue(Constants.AnyTag, out tagQAny) && tagQAny.Count > 0) ||
                            (rankQ.TryGetValue(t.Tag, out tagQAny) && tagQAny.Count > 0))
                        {
                            return tagQAny.Dequeue();
                        }
                    }
                }

                return null;
            }
        }
    }
}
