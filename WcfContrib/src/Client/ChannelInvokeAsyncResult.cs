/*
 * Gives an async call's callback an IAsyncResult that is already finished, holding either the End
 * result or an exception together with the stage it came from. It is made only once the outcome is
 * known, so it reports itself as completed, and as completed synchronously. Its wait handle is
 * made only when first asked for, and is created already signalled.
 */
using System;
using System.Threading;

namespace WcfContrib.Client
{
    /// <summary>
    /// What an async call's callback receives: the End result, or the exception and the stage it
    /// came from. It is complete when made.
    /// </summary>
    public class ChannelInvokeAsyncResult : IAsyncResult
    {
        /// <summary>
        /// Made on the first read of AsyncWaitHandle; it stays null if nobody asks for it.
        /// </summary>
        private ManualResetEvent waitHandle;

        /// <summary>
        /// The success case: no exception, with stage End.
        /// </summary>
        public ChannelInvokeAsyncResult(object result, object asyncState)
            : this(result, null, AsyncInvokeStage.End, asyncState)
        {
        }

        public ChannelInvokeAsyncResult(object result, Exception exception, AsyncInvokeStage stage, object asyncState)
        {
            this.Result = result;
            this.Exception = exception;
            this.Stage = stage;
            this.AsyncState = asyncState;
        }

        public object Result { get; private set; }
        public Exception Exception { get; private set; }
        public AsyncInvokeStage Stage { get; private set; }

        /// <summary>
        /// Judged by Exception alone, so a null Result with no exception still counts as success.
        /// </summary>
        public bool HasError
        {
            get { return Exception != null; }
        }

        #region IAsyncResult Members

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            // LazyInitializer publishes a single event even if two threads ask at once; it is
            // created signalled (true), so a WaitOne returns at once.
            get { return LazyInitializer.EnsureInitialized(ref waitHandle, () => new ManualResetEvent(true)); }
        }

        public bool CompletedSynchronously
        {
            get { return true; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }

        #endregion
    }
}
