using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;

namespace Mpi
{
    /// <summary>
    /// Represents an MPI comm within an MPI environment.
    /// </summary>
    public class Comm
    {
        /// <summary>
        /// These signatures match Receive and Send, so those methods can be bound to them and run
        /// asynchronously through BeginInvoke.
        /// </summary>
        private delegate T Receiver<T>(int source, string tag, TimeSpan timeout);

        private delegate void Sender<T>(int target, string tag, T data, TimeSpan timeout);

        string comm;
        IList<Host> hosts;
        int rank;
        /// <summary>
        /// Flips on every Barrier call. Its "True" or "False" text is the barrier tag, so messages
        /// from consecutive barriers never match each other.
        /// </summary>
        bool sense;


        /// <summary>
        /// Constructs a new Comm instance for the given comm name and hosts.
        /// </summary>
        /// <param name="comm">Comm name to use</param>
        /// <param name="hosts">Hosts identifying participants in the comm</param>
        /// <param name="rank">This node's position in the node list</param>
        public Comm(string comm, IList<Host> hosts, int rank)
        {
            this.comm = comm;
            this.hosts = hosts;
            this.rank = rank;
        }

        private Comm() { }

        /// <summary>
        /// The name of this comm
        /// </summary>
        public string CallSign
        {
            get { return comm; }
        }

        /// <summary>
        /// The rank of this node within the comm
        /// </summary>
        public int Rank
        {
            get { return rank; }
        }

        /// <summary>
        /// The total number of nodes within the comm
        /// </summary>
        public int Size
        {
            get { return hosts.Count; }
        }

        /// <summary>
        /// Blocks and waits for all other nodes within the comm to 
        /// reach the same method call within event Constants.Infinite.
        /// </summary>
        public virtual void Barrier()
        {
            Barrier(Constants.Infinite);
        }

        /// <summary>
        /// Blocks and waits for all other nodes within the comm to 
        /// reach the same method call.
        /// </summary>
        /// <param name="timeout">Amount of time to wait to receive data</param>
        public virtual void Barrier(TimeSpan timeout)
        {
            // Toggle before use: consecutive barriers alternate tags, so a message sent in one
            // round cannot satisfy a receive in the next.
            sense = !sense;
            string id = sense.ToString();
            int parent;
            int left;
            int right;
            // Ranks form a binary tree rooted at rank 0. Arrivals first move up the tree: each
            // node waits for its children, reports to its parent, then waits for the parent's
            // release.
            FindRelatives(out parent, out left, out right);
            if (left > 0 && left < Size)
            {
                Receive<bool>(left, id, timeout);
            }
            if (right > 0 && right < Size)
            {
                Receive<bool>(right, id, timeout);
            }
            // Rank 0 has no parent. Once both of its subtrees have reported, every node has
            // arrived.
            if (Rank > 0)
            {
                Send<bool>(parent, id, true, timeout);
                Receive<bool>(parent, id, timeout);
            }
            // The release then flows back down the tree, so no node leaves before all have
            // entered.
            if (left > 0 && left < Size)
            {
                Send<bool>(left, id, true, timeout);
            }
            if (right > 0 && right < Size)
            {
                Send<bool>(right, id, true, timeout);
            }
        }

        /// <summary>
        /// Receive a message from the given rank with the given tag
        /// </summary>
        /// <param name="source">Source rank to receive from, or Constants.AnySource to receive from all ranks.</param>
        /// <param name="tag">Tag used to identify message</param>
        /// <param name="timeout">Amount of time to wait to receive data</param>
        /// <returns>The received message's payload</returns>
        public T Receive<T>(int source, string tag, TimeSpan timeout)
        {
            // Registers a request with this rank's own service, where incoming messages are
            // matched against it. This thread then blocks until the matching message is posted.
            Request request = new Request();
            request.Source = source;
            request.Tag = tag;
            request.Timeout = timeout;
            request.Comm = comm;
            request.Destination = Rank;

            hosts[Rank].Service.PostRequest(request);

            Message message = request.WaitForMessage();
            // The payload is cast, not converted, so T must match the type the sender used or this
            // throws InvalidCastException.
            return (T)message.Data;
        }

        /// <summary>
        /// Receive a message from the given rank with the given tag
        /// </summary>
        /// <param name="source">Source rank to receive from, or Constants.AnySource to receive from all ranks.</param>
        /// <param name="tag">Tag used to identify message</param>
        /// <param name="timeout">Amount of time to wait to receive data</param>
        /// <param name="callback">Callback delegate for notification of data} received</param>
        /// <param name="asyncState">User supplied object for use by callback delegate</param>
        /// <returns></returns>
        public IAsyncResult BeginReceive<T>(int source, string tag, TimeSpan timeout,
            AsyncCallback callback, object asyncState)
        {
            // Runs Receive on a thread-pool thread through the delegate. The delegate is kept in
            // the wrapper because EndReceive must call EndInvoke on this same instance.
            Receiver<T> receiver = Receive<T>;
            IAsyncResult beginReceive = receiver.BeginInvoke(source, tag, timeout, callback, asyncState);
            return new AsyncResult(receiver, beginReceive);
        }

        /// <summary>
        /// Receive a message from the given rank with the given tag
        /// </summary>
        /// <param name="source">Source rank to receive from, or Constants.AnySource to receive from all ranks.</param>
        /// <param name="tag">Tag used to identify message</param>
        /// <param name="callback">Callback delegate for notification of data} received</param>
        /// <param name="asyncState">User supplied object for use by callback delegate</param>
        /// <returns></returns>
        public IAsyncResult BeginReceive<T>(int source, string tag,
            AsyncCallback callback, object asyncState)
        {
            return BeginReceive<T>(source, tag, Constants.Infinite, callback, asyncState);
        }

        /// <summary>
        /// Retrieves the data resulting from the asynchronous Recv operation
        /// </summary>
        /// <param name="result">Asynchronous result instance</param>
        /// <returns>The data received from the asynchronous Recv operation</returns>
        public T EndReceive<T>(IAsyncResult result)
        {
            AsyncResult myResult = result as AsyncResult;
            if(myResult == null) { throw new ArgumentException("invalid result"); }
            // T must match the T given to BeginReceive, or this cast throws. EndInvoke blocks
            // until the receive finishes and rethrows any exception it raised.
            Receiver<T> receiver = (Receiver<T>)myResult.Delegate;
            return receiver.EndInvoke(myResult.Result);
        }

        /// <summary>
        /// Receive a message from the given rank with the given tag
        /// </summary>
        /// <param name="source">Source rank to receive from, or Constants.AnySource to receive from all ranks.</param>
        /// <param name="tag">Tag used to identify message</param>
        /// <returns>The received message's payload</returns>
        public T Receive<T>(int source, string tag)
        {
            return Receive<T>(source, tag, Constants.Infinite);
        }

        /// <summary>
        /// Send a message to the given rank with the given tag
        /// </summary>
        /// <param name="target">Destination rank to send to.</param>
        /// <param name="tag">Tag to identify this message.</param>
        /// <param name="data">Data to send</param>
        /// <param name="timeout">Amount of time to wait to send data</param>
        public void Send<T>(int target, string tag, T data, TimeSpan timeout)
        {
            // Source, Tag and Comm let the destination's service match this message against a
            // posted receive request. Timeout also bounds how long that service waits for one.
            Message message = new Message();
            message.Destination = target;
            message.Tag = tag;
            message.Data = data;
            message.Timeout = timeout;
            message.Source = Rank;
            message.Comm = CallSign;

            // The channel is taken from the pool of the destination host, found by rank in this
            // comm's host list. The finally block returns it to the pool even when the call fails.
            IMpiService svc = hosts[message.Destination].ClientPool.Acquire();
            // Constants.Infinite is -1 ms. In that case the channel is given TimeSpan.MaxValue
            // instead, so its timeout is never negative.
            try
            {
                ((IClientChannel)svc).OperationTimeout = 
                    (timeout == Constants.Infinite) ?
                        TimeSpan.MaxValue : timeout;
                // On the service side, ProcessMessage waits for a matching receive request, so
                // this can block until the target rank calls Receive.
                svc.ProcessMessage(message);
            }
            finally
            {
                hosts[message.Destination].ClientPool.Release(svc);
            }
        }

        /// <summary>
        /// Send a message to the given rank with the given tag
        /// </summary>
        /// <param name="target">Destination rank to send to.</param>
        /// <param name="tag">Tag to identify this message.</param>
        /// <param name="data">Data to send</param>
        public void Send<T>(int target, string tag, T data)
        {
            Send<T>(target, tag, data, Constants.Infinite);
        }

        /// <summary>
        /// Send data to all ranks within the comm, blocking until all ranks have
        /// received their values.
        /// </summary>
        /// <param name="root">The source of data to broadcast</param>
        /// <param name="value">The value to transmit for the root, or the received value for all other ranks</param>
        public virtual void Broadcast<T>(int root, ref T value)
        {
            Broadcast<T>(root, ref value, Constants.Infinite);
        }

        /// <summary>
        /// Send data to all ranks within the comm, blocking until all ranks have
        /// received their values.
        /// </summary>
        /// <param name="root">The source of data to broadcast</param>
        /// <param name="value">The value to transmit for the root, or the received value for all other ranks</param>
        /// <param name="timeout">Amount of time to wait to send data</param>
        public virtual void Broadcast<T>(int root, ref T value, TimeSpan timeout)
        {
            CheckIdParameter(root);
            // Tags are the destination's rank as invariant-culture text. The root starts a send to
            // every rank, itself included, before it receives. Its own Receive is satisfied only
            // by its own send, so receiving first would block.
            IAsyncResult[] iars = new IAsyncResult[Size];
            if (root == Rank)
            {
                for (int i = 0; i < Size; i++)
                {
                    iars[i] = BeginSend<T>(i,
                        i.ToString(CultureInfo.InvariantCulture), value, timeout,
                        null, null);
                }
            }
            // Every rank, the root included, takes its value from the root under its own rank as
            // tag. For example, root 0 in a comm of 3 sends the tags "0", "1" and "2".
            value = Receive<T>(root, Rank.ToString(CultureInfo.InvariantCulture), timeout);
            if(root == Rank)
            {
                // Ending the sends after the receive waits until every rank has taken its value,
                // and rethrows any send failure.
                foreach (IAsyncResult iar in iars)
                {
                    EndSend<T>(iar);
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous send operation.
        /// </summary>
        /// <param name="target">Destination rank to send to.</param>
        /// <param name="tag">Tag to identify this message.</param>
        /// <param name="data">Data to send</param>
        /// <param name="callback">Callback delegate for notification of operation complete</param>
        /// <param name="asyncState">User supplied object for use by callback delegate}</param>
        /// <returns>An IAsyncResult object identify the asynchronous send operation</returns>
        public virtual IAsyncResult BeginSend<T>(int target, string tag, T data,
            AsyncCallback callback, object asyncState)
        {
            return BeginSend<T>(target, tag, data, Constants.Infinite, callback, asyncState);
        }

        /// <summary>
        /// Starts an asynchronous send operation.
        /// </summary>
        /// <param name="target">Destination rank to send to.</param>
        /// <param name="tag">Tag to identify this message.</param>
        /// <param name="data">Data to send</param>
        /// <param name="timeout">Amount of time to wait to send data</param>
        /// <param name="callback">Callback delegate for notification of operation complete</param>
        /// <param name="asyncState">User supplied object for use by callback delegate}</param>
        /// <returns>An IAsyncResult object identify the asynchronous send operation</returns>
        public IAsyncResult BeginSend<T>(int target, string tag, T data, TimeSpan timeout,
            AsyncCallback callback, object asyncState)
        {
            // Runs Send on a thread-pool thread. The delegate is kept so EndSend can call
            // EndInvoke on the same instance.
            Sender<T> sender = Send<T>;
            IAsyncResult result = sender.BeginInvoke(target, tag, data, timeout, callback, asyncState);
            return new AsyncResult(sender, result);
        }

        /// <summary>
        /// Ends a pending asynchronous send operation.
        /// </summary>
        /// <param name="result"></param>
        public void EndSend<T>(IAsyncResult result)
        {
            AsyncResult myResult = result as AsyncResult;
            if (myResult == null) { throw new ArgumentException("invalid result"); }
            // T must match the T given to BeginSend, or this cast throws. EndInvoke waits for the
            // send and rethrows its exception.
            Sender<T> sender = (Sender<T>)myResult.Delegate;
            sender.EndInvoke(myResult.Result);
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gatherv operation, followed by an
        /// MPI_Bcast operation for vectors of data.
        /// </summary>
        /// <param name="sendData">Data to send for this rank</param>
        /// <returns></returns>
        public virtual T[] AllToAll<T>(T[] sendData)
        {
            return AllToAll<T>(sendData, Constants.Infinite);
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gatherv operation, followed by an
        /// MPI_Bcast operation for vectors of data.
        /// </summary>
        /// <param name="sendData">Data to send for this rank</param>
        /// <returns></returns>
        public virtual T[] AllToAll<T>(T[] sendData, TimeSpan timeout)
        {
            T[] receiveData = new T[Size];
            AllToAll<T>(sendData, receiveData, timeout);
            return receiveData;
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gatherv operation, followed by an
        /// MPI_Bcast operation for vectors of data.
        /// </summary>
        /// <param name="sendData">Data to send for this rank</param>
        /// <returns></returns>
        public virtual void AllToAll<T>(T[] sendData, T[] receiveData)
        {
            AllToAll<T>(sendData, receiveData, Constants.Infinite);
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gatherv operation, followed by an
        /// MPI_Bcast operation for vectors of data.
        /// </summary>
        /// <param name="sendData">Data to send for this rank</param>
        /// <returns></returns>
        public virtual void AllToAll<T>(T[] sendData, T[] receiveData, TimeSpan timeout)
        {
            // Both arrays must hold exactly Size elements. sendData[i] goes to rank i, and
            // receiveData[i] comes from rank i.
            CheckDataParameter(sendData);
            CheckDataParameter(receiveData);
            IAsyncResult[] iars = new IAsyncResult[Size];

            // All sends start before any receive. A send can block until its target posts a
            // receive, so if every rank sent synchronously first, they could all wait on each
            // other.
            for (int i = 0; i < Size; i++)
            {
                // The tag is the sender's rank, so a receiver can ask for each peer's value by
                // rank.
                iars[i] = BeginSend<T>(i,
                    Rank.ToString(CultureInfo.InvariantCulture),
                    sendData[i], timeout, null, null);
            }

            for (int i = 0; i < Size; i++)
            {
                // Receiving by source and tag puts each value at its sender's index, whatever
                // order the messages arrive in.
                receiveData[i] = Receive<T>(i, i.ToString(CultureInfo.InvariantCulture), timeout);
            }

            foreach (IAsyncResult iar in iars)
            {
                EndSend<T>(iar);
            }
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gather operation, followed by an
        /// MPI_Bcast operation. Both send and receive data must be of the same type.
        /// </summary>
        /// <param name="send">Data to send for this rank</param>
        /// <returns></returns>
        public virtual T[] AllGather<T>(T send)
        {
            return AllGather<T>(send, Constants.Infinite);
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gather operation, followed by an
        /// MPI_Bcast operation. Both send and receive data must be of the same type.
        /// </summary>
        /// <param name="send">Data to send for this rank</param>
        /// <returns></returns>
        public virtual T[] AllGather<T>(T send, TimeSpan timeout)
        {
            T[] data = new T[Size];
            AllGather<T>(send, data, timeout);
            return data;
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gather operation, followed by an
        /// MPI_Bcast operation. Both send and receive data must be of the same type.
        /// </summary>
        /// <param name="send">Data to send for this rank</param>
        /// <param name="data">Data received from all ranks</param>
        public virtual void AllGather<T>(T send, T[] data)
        {
            AllGather<T>(send, data, Constants.Infinite);
        }

        /// <summary>
        /// Performs concurrently the equivalent of an MPI_Gather operation, followed by an
        /// MPI_Bcast operation. Both send and receive data must be of the same type.
        /// </summary>
        /// <param name="send">Data to send for this rank</param>
        /// <param name="data">Data received from all ranks</param>
        public virtual void AllGather<T>(T send, T[] data, TimeSpan timeout)
        {
            // data must hold exactly Size elements. The same value goes to every rank, this rank
            // included, tagged with this rank.
            CheckDataParameter(data);
            IAsyncResult[] iars = new IAsyncResult[Size];

            // As in AllToAll, the sends start asynchronously before the receives, so ranks do not
            // block on each other.
            for(int i = 0; i < Size; i++)
            {
            iars[i] = BeginSend<T>(i,
                    Rank.ToString(CultureInfo.InvariantCulture),
                    send, timeout, null, null);
            }

            for (int i = 0; i < Size; i++)
            {
                data[i] = Receive<T>(i, i.ToString(CultureInfo.InvariantCulture), timeout);
            }

            foreach (IAsyncResult iar in iars)
            {
                EndSend<T>(iar);
            }
        }

        /// <summary>
        /// Each process in the comm, including the root gathers an element of a
        /// complete vector. Only process root actually receives the vector, other
        /// processes return null.
        /// </summary>
        /// <param name="root">Rank of the root process for the scatter.</param>
        /// <param name="send">Data sent from this rank</param>
        /// <returns>Vector contained all data elements if root, else null</returns>
        public virtual T[] Gather<T>(int root, T send)
        {
            return Gather<T>(root, send, Constants.Infinite);
        }

        /// <summary>
        /// Each process in the comm, including the root gathers an element of a
        /// complete vector. Only process root actually receives the vector, other
        /// processes return null.
        /// </summary>
        /// <param name="root">Rank of the root process for the scatter.</param>
        /// <param name="send">Data sent from this rank</param>
        /// <param name="timeout">Amount of time to wait to send data</param>
        /// <returns>Vector contained all data elements if root, else null</returns>
        public virtual T[] Gather<T>(int root, T send, TimeSpan timeout)
        {
            // Only the root allocates an array. Other ranks pass null through and return it.
            T[] data = null;

            if (root == Rank)
            {
                data = new T[Size];
            }

            Gather<T>(root, send, data, timeout);

            return data;
        }

        /// <summary>
        /// Each process in the comm, including the root gathers an element of a
        /// complete vector. Only process root actually receives the complete vector
        /// </summary>
        /// <param name="root">Rank of the root process for the scatter.</param>
        /// <param name="send">Data sent from this rank</param>
        public virtual void Gather<T>(int root, T send, T[] data)
        {
            Gather<T>(root, send, data, Constants.Infinite);
        }

        /// <summary>
        /// Each process in the comm, including the root gathers an element of a
        /// complete vector. Only process root actually receives the complete vector
        /// </summary>
        /// <param name="root">Rank of the root process for the scatter.</param>
        /// <param name="send">Data sent from this rank</param>
        /// <param name="timeout">Amount of time to wait to send/receive data</param>
        public virtual void Gather<T>(int root, T send, T[] data, TimeSpan timeout)
        {
            CheckIdParameter(root);
            // Every rank, the root included, sends to the root with its own rank as tag. The send
            // is asynchronous because the root's own send is only taken up by its receive below.
            IAsyncResult iar = BeginSend<T>(root,
                Rank.ToString(CultureInfo.InvariantCulture), send, timeout, null, null);

            // data is checked only on the root, so other ranks may pass null. data[i] is filled
            // from rank i, using tag i.
            if (root == Rank)
            {
                CheckDataParameter(data);

                for (int i = 0; i < Size; i++)
                {
                    data[i] = Receive<T>(i, i.ToString(CultureInfo.InvariantCulture), timeout);
                }
            }
            // A non-root rank returns only once its send has ended.
            EndSend<T>(iar);
        }

        /// <summary>
        /// The inverse of Gather. The root process transmits each element of the data
        /// vector to a single process (including itself), therefore delegating 
        /// responsibility for the data in this rank.
        /// </summary>
        /// <param name="root">Rank of the root process for the scatter.</param>
        /// <param name="data">The data to be scattered, valid on root process only.</param>
        /// <returns>Single instance of data scattered from process root</returns>
        public virtual T Scatter<T>(int root, T[] data)
        {
            return Scatter<T>(root, data, Constants.Infinite);
        }

        /// <summary>
        /// The inverse of Gather. The root process transmits each element of the data
        /// vector to a single process (including itself), therefore delegating 
        /// responsibility for the data in this rank.
        /// </summary>
        /// <param name="root">Rank of the root process for the scatter.</param>
        /// <param name="data">The data to be scattered, valid on root process only.</param>
        /// <param name="timeout">Amount of time to wait to send data</param>
        /// <returns>Single instance of data scattered from process root</returns>
        public virtual T Scatter<T>(int root, T[] data, TimeSpan timeout)
        {
            // Only the root checks and reads data, so other ranks may pass null.
            T value = default(T);
            CheckIdParameter(root);
            IAsyncResult[] iars = new IAsyncResult[Size];

            if (root == Rank)
            {
                CheckDataParameter(data);

                for (int i = 0; i < Size; i++)
                {
                    // data[i] goes to rank i, tagged with i. The sends are asynchronous because
                    // the root also receives its own element.
                    iars[i] = BeginSend<T>(i,
                        i.ToString(CultureInfo.InvariantCulture), data[i], timeout, null, null);
                }
            }

            // Each rank takes the element tagged with its own rank.
            value = Receive<T>(root, Rank.ToString(CultureInfo.InvariantCulture), timeout);

            if(root == Rank)
            {
                foreach (IAsyncResult iar in iars)
                {
                    EndSend<T>(iar);
                }
            }

            return value;
        }

        /// <summary>
        /// MPI-style reduce, using no order guarantees for the reduce.
        /// </summary>
        /// <param name="root">Root process for the contribution of this process and the final results of the reduce</param>
        /// <param name="data">Initial value of the data owned by this comm instance owner process</param>
        /// <param name="operation">Reduction operation delegate</param>
        /// <returns>
        /// Root process: Fully reduced value of data as specified by reduction operation owned by the root process
        /// Other: null
        /// </returns>
        public virtual T Reduce<T>(int root, T data, ReductionOperation<T> operation)
        {
            return Reduce<T>(root, data, operation, Constants.Infinite);
        }

        /// <summary>
        /// MPI-style reduce, using no order guarantees for the reduce.
        /// </summary>
        /// <param name="root">Root process for the contribution of this process and the final results of the reduce</param>
        /// <param name="data">Initial value of the data owned by this comm instance owner process</param>
        /// <param name="operation">Reduction operation delegate</param>
        /// <param name="timeout">Amount of time to wait to send/receive data</param>
        /// <returns>
        /// Root process: Fully reduced value of data as specified by reduction operation owned by the root process
        /// Other: null
        /// </returns>
        public virtual T Reduce<T>(int root, T data, ReductionOperation<T> operation, TimeSpan timeout)
        {
            // Values combine up the binary tree towards rank 0, then pass to root, so the order
            // follows the tree, not rank order. With 4 ranks, rank 1 computes d1 op d3 and rank 0
            // computes (d0 op (d1 op d3)) op d2.
            CheckIdParameter(root);
            // All reduce messages share this tag. Only the source rank tells children, parent and
            // rank 0 apart.
            string reduce_id = "Reduce";
            int parent;
            int left;
            int right;
            FindRelatives(out parent, out left, out right);

            if (left > 0 && left < Size)
            {
                data = operation(data, Receive<T>(left, reduce_id, timeout));
            }
            if (right > 0 && right < Size)
            {
                data = operation(data, Receive<T>(right, reduce_id, timeout));
            }
            if (Rank > 0)
            {
                Send<T>(parent, reduce_id, data, timeout);
            }
            // Rank 0 holds the full result. It returns it directly when it is the root and
            // forwards it otherwise.
            if (Rank == 0)
            {
                if (root == 0)
                {
                    return data;
                }
                Send<T>(root, reduce_id, data, timeout);
            }
            // A non-zero root first sends its partial result up the tree, then receives the final
            // value from rank 0.
            if (Rank == root)
            {
                return Receive<T>(0, reduce_id, timeout);
            }

            // Ranks other than root return the default of T.
            return default(T);
        }

        /// <summary>
        /// MPI-style Reduce for vectors of data, using no order guarantees for the
        /// reduce.
        /// </summary>
        /// <param name="root">Root process for the contribution of this process and the final results of the reduce</param>
        /// <param name="data">Initial value of the vector of data owned by this comm instance owner process</param>
        /// <param name="operation">Reduction operation delegate</param>
        /// <returns>
        /// Root process: Vector of fully reduced values of data as specified by reduction operation owned by the root process
        /// Other: null
        /// </returns>
        public virtual T[] Reduce<T>(int root, T[] data, ReductionOperation<T> operation)
        {
            return Reduce<T>(root, data, operation, Constants.Infinite);
        }

        /// <summary>
        /// MPI-style Reduce for vectors of data, using no order guarantees for the
        /// reduce.
        /// </summary>
        /// <param name="root">Root process for the contribution of this process and the final results of the reduce</param>
        /// <param name="data">Initial value of the vector of data owned by this comm instance owner process</param>
        /// <param name="operation">Reduction operation delegate</param>
        /// <param name="timeout">Amount of time to wait to send/receive data</param>
        /// <returns>
        /// Root process: Vector of fully reduced values of data as specified by reduction operation owned by the root process
        /// Other: null
        /// </returns>
        public virtual T[] Reduce<T>(int root, T[] data, ReductionOperation<T> operation,
            TimeSpan timeout)
        {
            CheckIdParameter(root);
            if (data == null) { throw new ArgumentNullException("data"); }

            string reduce_id = "Reduce";
            int parent;
            int left;
            int right;
            FindRelatives(out parent, out left, out right);

            // The caller's array is never written. With no left child, this copy is what gets
            // combined and sent.
            T[] data_left = (T[])data.Clone();
            if (left > 0 && left < Size)
            {
                data_left = Receive<T[]>(left, reduce_id, timeout);
                // The loops run over the received vector's length, so every rank has to pass
                // vectors of the same length. Element i is combined only with element i.
                for (int i = 0; i < data_left.Length; i++)
                {
                    data_left[i] = operation(data[i], data_left[i]);
                }
            }
            if (right > 0 && right < Size)
            {
                T[] data_right = Receive<T[]>(right, reduce_id, timeout);
                for (int i = 0; i < data_right.Length; i++)
                {
                    data_left[i] = operation(data_left[i], data_right[i]);
                }
            }
            if (Rank > 0)
            {
                Send<T[]>(parent, reduce_id, data_left, timeout);
            }
            if (Rank == 0)
            {
                if (root == 0)
                {
                    return data_left;
                }
                Send<T[]>(root, reduce_id, data_left, timeout);
            }
            if (Rank == root)
            {
                return Receive<T[]>(0, reduce_id, timeout);
            }

            // Ranks other than root return null.
            return null;
        }

        /// <summary>
        /// Ranks use a heap layout: the children of r are 2r+1 and 2r+2, and its parent is (r-1)/2
        /// rounded down. Rank 5 has children 11 and 12 and parent 2, and rank 6 also has parent 2.
        /// Rank 0 gets parent -1, which Barrier and Reduce never use. Callers check children
        /// against Size.
        /// </summary>
        internal void FindRelatives(out int parent, out int left, out int right)
        {
            left = 2 * Rank + 1;
            right = 2 * (Rank + 1);
            parent = (Rank % 2 == 0) ? (Rank / 2) - 1 : (Rank - 1) / 2; 
        }

        /// <summary>
        /// Accepts -1, the AnySource value, as well as the real ranks 0 through Size - 1.
        /// </summary>
        internal void CheckIdParameter(int id)
        {
            if (id < -1 || id >= Size)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture,
                    "Incoming id {0} must be >= -1 and < {1}", id, Size));
            }
        }

        /// <summary>
        /// Collective arrays need exactly one slot per rank. A null array also fails with
        /// ArgumentException.
        /// </summary>
        internal void CheckDataParameter(Array data)
        {
            if (data == null || data.Length != Size)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture,
                    "Data must be of length {0}", Size));
            }
        }

    }

}
