using TaskQueue.DataAccess;


namespace TaskQueue.PTQTaskFactory
{
    /// <summary>
    /// Interface class that each task should implement
    /// </summary>
    public interface ITask
    {       
        /// <summary>
        /// The queue row that this task executes.
        /// </summary>
        TQTask tqTaskObject { get; set; }               
        void ExecuteTask();
    }
}
