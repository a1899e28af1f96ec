using System;
using System.Threading;

namespace Mpi
{
    /// <summary>
    /// A simple IAsyncResult implementation that holds the original AsyncResult and 
    /// the delegate that created it, so we can access it in the EndInvoke method.
    /// </summary>
    class AsyncResult : IAsyncResult
    {
        /// <summary>
        /// EndInvoke has to be called on the same delegate instance that began the call, so the
        /// wrapper keeps that delegate alongside its result.
        /// </summary>
        IAsyncResult asyncResult;
        Delegate del;

        public AsyncResult(Delegate del, IAsyncResult asyncResult)
        {
            this.asyncResult = asyncResult;
            this.del = del;
        }

        public Delegate Delegate
        {
            get { return del; }
        }

        public IAsyncResult Result
        {
            get { return asyncResult; }
        }

        #region Passthrough IAsyncResult implementation

        /// <summary>
        /// Every IAsyncResult member forwards to the wrapped result, so waiting and completion
        /// follow the underlying delegate call.
        /// </summary>
        public object AsyncState
        {
            get { return asyncResult.AsyncState; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return asyncResult.AsyncWaitHandle; }
        }

        public bool CompletedSynchronously
        {
            get { return asyncResult.CompletedSynchronously; }
        }

        public bool IsCompleted
        {
            get { return asyncResult.IsCompleted; }
        }

        #endregion
    }
}
