using System;
using System.Collections.Generic;

namespace TaskQueue.PTQTaskFactory
{
    /// <summary>
    /// Class that stores the task response, once the task is finisehd executing.    
    /// </summary>
    public struct TaskResponse
    {
        //required by GP
        public string task_uuid;
        public TASK_OWNER_TYPE task_owner_type;
        public long task_id;
        /// <summary>
        /// The final state reported for the task, for example DONE, FAILED or FAILED_PERMANENTLY.
        /// </summary>
        public TASK_STATE taskResult; 
        public String ErrorDetails;
        /// <summary>
        /// Untyped payload whose contents depend on taskType.
        /// </summary>
        public object taskSpecificData;
        public DateTime next_execution_date;
        public DateTime completed_date;
        public int error_code;
        public TASK_TYPE taskType;
        public PTQModel.tq_task_queue taskObject;

        //Pref Specific
        public List<PrefDataRead> readData;
        public List<PrefDataWrite> writeData;
        public PreferenceResultsQueue prefResultsQueue;

        //addSubTask
        public bool addSubTask;
    }
}
