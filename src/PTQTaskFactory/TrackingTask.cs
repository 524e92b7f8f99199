/*
 * Turns a tracking task's JSON task_data into a string dictionary and posts it as task-specific
 * data with a DONE result. Nothing is caught here, so a cancelled token, or task_data that fails
 * to deserialize, throws out of ExecuteTask before any result is posted.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;
    using System.Threading;
    using System.Collections.Generic;

    class TrackingTask : ITask
    {
        public TQTask myTaskObject;

        public TQTask tqTaskObject
        {
            get { return myTaskObject; }
            set { myTaskObject = value; }
        }

        public void ExecuteTask()
        {
            // check if we are cancelled
            System.Threading.CancellationToken cnclTkn = myTaskObject.GetCancellationToken();
            cnclTkn.ThrowIfCancellationRequested();

            //get taskresponse template
            TaskResponse taskResults = myTaskObject.GetTaskResponseTemplate();

            var javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            Dictionary<string, string> taskData = javaScriptSerializer.Deserialize<Dictionary<string, string>>(myTaskObject.task_data);
            taskResults.taskSpecificData = taskData;

            taskResults.taskResult = TASK_STATE.DONE;
            // A cancelled or timed-out run posts nothing.
            if (!myTaskObject.cln_tkn.IsCancellationRequested && !myTaskObject.is_timeOut)
            {
                //send result to results queue
                ResultsQueue.GetResultsQueue().Add(ref taskResults);
            }
        }
    }
}
