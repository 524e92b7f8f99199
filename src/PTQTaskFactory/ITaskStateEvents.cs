using System.Collections.Generic;
using System.Threading.Tasks;

namespace TaskQueue.PTQTaskFactory
{
    /// <summary>
    /// Interface Class that each task should implement, so that the Task Queue
    /// Manager os notified of the task state change
    /// </summary>
    public interface ITaskStateEvents
    {
        /// <summary>
        /// Called by a task so that the queue manager learns of each state change.
        /// </summary>
        void OnTaskStateChange(TASK_STATE taskState);
    }
}
