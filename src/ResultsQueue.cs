/*
 * Provides a process-wide blocking queue of TaskResponse items. Add stamps each item's completion
 * time in UTC and queues it, and GetResults waits up to timeOut milliseconds for one item. TQAPI's
 * ReadPreference and WritePreference post their requests through Add. Add checks the token stored
 * by SetCancellationToken; until that is called, the default token never cancels. Clean drops the
 * singleton so the next GetResultsQueue builds an empty queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TaskQueue
{
    public class ResultsQueue
    {
        static ResultsQueue resultsQueue;
        static readonly object resultsQueueLock = new object();
        BlockingCollection<PTQTaskFactory.TaskResponse> blockingResultsCollection = new BlockingCollection<PTQTaskFactory.TaskResponse>();
        CancellationToken cancel_tkn;
        /// <summary>
        /// 30 * 60 * 1000 = 1,800,000 ms, which is 30 minutes. SetQueueTimeOut replaces it for
        /// every later GetResults.
        /// </summary>
        int timeOut = ((30 * 60) * 1000);

        private ResultsQueue() 
        {
            //nothing to do
        }

        /// <summary>
        /// Lazy singleton under a lock, so threads calling first at the same moment share one
        /// instance.
        /// </summary>
        public static ResultsQueue GetResultsQueue()
        {
            lock (resultsQueueLock)
            {
                if (resultsQueue == null)
                {
                    resultsQueue = new ResultsQueue();
                }

                return resultsQueue;
            }
        }

		//Reduces the time out period while unit testing
		public void SetQueueTimeOut(int timeout)
		{
			timeOut = timeout;
		}

		public void SetCancellationToken(ref CancellationToken cancel_tkn)
        {
            this.cancel_tkn = cancel_tkn;
        }

        public void Add( ref PTQTaskFactory.TaskResponse taskResponse)
        {
            // Throws OperationCanceledException before touching the item, so nothing is stamped or
            // queued after cancellation.
            cancel_tkn.ThrowIfCancellationRequested();
            taskResponse.completed_date = DateTime.UtcNow;
            blockingResultsCollection.Add(taskResponse);
        }

        public PTQTaskFactory.TaskResponse  GetResults(ref CancellationToken cncl_tkn)
        {
			PTQTaskFactory.TaskResponse taskResponse;
			// On timeout, TryTake returns false and leaves taskResponse at its default value,
			// which the caller receives without an exception. A cancelled cncl_tkn throws
			// OperationCanceledException instead.
			blockingResultsCollection.TryTake(out taskResponse, timeOut, cncl_tkn);
			return taskResponse;
        }

        public void ClearResults(ref CancellationToken cncl_tkn)
        {
            foreach (PTQTaskFactory.TaskResponse item in blockingResultsCollection)
            {
                PTQTaskFactory.TaskResponse taskResponse;
                // A zero timeout makes each take non-blocking.
                blockingResultsCollection.TryTake(out taskResponse,0,cncl_tkn);
            }
        }
        
        public static void Clean()
        {
            // Not done under resultsQueueLock. Items in the old instance stay there, reachable
            // only through references callers already hold.
            resultsQueue = null;
        }
    }
}
