/*
 * Runs one EMV parameter file update through QBProxy, maps the returned status to a DONE or FAILED
 * task response, and queues that response. Success, or a file that was not modified, always
 * schedules the next run SCHEDULE_FREQUENCY_DAYS out. Failures set a retry time and add a
 * replacement task only once no retries remain. GetNewParameterFileDownloadTask builds that task,
 * giving successful runs the current time in Unix milliseconds as task data and failed runs
 * DUMMY_TQ_DATA.
 */
using System;

using ManagedCommon;
using ManagedCommon.Utils.Tracing;
using ManagedCommon.Utils;
using System.Web.Script.Serialization;


using QM = ManagedCommon.Utils.Tracing;
using PTQModel;


namespace TaskQueue.PTQTaskFactory
{
    class EMVDownloadParameterFileTask : ITask
    {
        /// <summary>
        /// The int returned by ApplyEMVParameterUpdates is cast straight to these members, so their
        /// numeric values must match that method's return codes.
        /// </summary>
        public enum UpdateStatus
        {
            DOWNLOAD_FAILED = 0,
            DOWNLOAD_SUCCEEDED = 1,
            FILE_NOT_MODIFIED = 2,
            DEVICE_UNAVAILABLE = 3,
            DEVICE_BUSY = 4,
            UPDATE_SUCCEEDED = 5,
            UPDATE_FAILED = 6
        }

        public TQTask myTaskObject;
        public TQTask tqTaskObject
        {
            get
            {
                return myTaskObject;
            }
            set
            {
                myTaskObject = value;
            }
        }

        public void ExecuteTask()
        {
            TraceMessage.Info("Starting EMV parameter download task.");

            TaskResponse taskResponse = myTaskObject.GetTaskResponseTemplate();

            try
            {
                UpdateStatus status = (UpdateStatus)QBProxy.Instance.ApplyEMVParameterUpdates(this);

                // FILE_NOT_MODIFIED is treated like success, and both reschedule with
                // UPDATE_SUCCEEDED.
                if (status == UpdateStatus.FILE_NOT_MODIFIED || status == UpdateStatus.UPDATE_SUCCEEDED)
                {
                    taskResponse.taskResult = TASK_STATE.DONE;
                    taskResponse.addSubTask = true;
                    taskResponse.taskObject = GetNewParameterFileDownloadTask(UpdateStatus.UPDATE_SUCCEEDED);
                }
                else if (status == UpdateStatus.DEVICE_UNAVAILABLE || status == UpdateStatus.DEVICE_BUSY)
                {
                    // Device problems retry after FAILURE_DELAY hours, one hour by default, while
                    // the download and update failures below wait FAILURE_DELAY days.
                    taskResponse.taskResult = TASK_STATE.FAILED;
                    taskResponse.ErrorDetails = "Failed to apply updates to EMV device.";

                    // retry on failures after a short wait
                    taskResponse.next_execution_date = DateTime.UtcNow.AddHours(EMVDownloadTaskGeneric.FAILURE_DELAY);
                    // The replacement task is created only when no retries remain, so the periodic
                    // schedule continues after this task gives up.
                    if (myTaskObject.pendingRetries == 0)
                    {
                        taskResponse.addSubTask = true;
                        taskResponse.taskObject = GetNewParameterFileDownloadTask(UpdateStatus.UPDATE_FAILED);
                    }
                }
                else if (status == UpdateStatus.DOWNLOAD_FAILED || status == UpdateStatus.UPDATE_FAILED)
                {
                    taskResponse.taskResult = TASK_STATE.FAILED;
                    taskResponse.ErrorDetails = "Failed to download EMV parameter or apply updates to device.";

                    // retry on failures after a short wait
                    taskResponse.next_execution_date = DateTime.UtcNow.AddDays(EMVDownloadTaskGeneric.FAILURE_DELAY);
                    if (myTaskObject.pendingRetries == 0)
                    {
                        taskResponse.addSubTask = true;
                        taskResponse.taskObject = GetNewParameterFileDownloadTask(UpdateStatus.UPDATE_FAILED);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are handled like download failures: a retry after FAILURE_DELAY days,
                // and a replacement task once retries are exhausted.
                taskResponse.taskResult = TASK_STATE.FAILED;
                taskResponse.ErrorDetails = e.Message;

                // retry on failures after a short wait
                taskResponse.next_execution_date = DateTime.UtcNow.AddDays(EMVDownloadTaskGeneric.FAILURE_DELAY);
                if (myTaskObject.pendingRetries == 0)
                {
                    taskResponse.addSubTask = true;
                    taskResponse.taskObject = GetNewParameterFileDownloadTask(UpdateStatus.UPDATE_FAILED);
                }

                TraceMessage.Info($"Exception occured during EMV parameter download task: {e.Message}");
            }
            
            // Queued on every path, including after an exception.
            ResultsQueue.GetResultsQueue().Add(ref taskResponse);
            TraceMessage.Info("EMV parameter download task completed.");
        }

        /// <summary>
        /// Only UPDATE_SUCCEEDED counts as success here, and any other status takes the failure
        /// schedule. With the defaults, success schedules 30 days out and expires at 45 days, while
        /// failure schedules 1 day out and expires at 16 days.
        /// </summary>
        private PTQModel.tq_task_queue GetNewParameterFileDownloadTask(UpdateStatus status)
        {
            PTQModel.tq_task_queue taskRequest = new tq_task_queue();
            taskRequest.task_type = TaskHelper.GetTaskTypeString(TASK_TYPE.EMV_PARAMETER_DOWNLOAD_TASK);
           
            if (status == UpdateStatus.UPDATE_SUCCEEDED)
            {
                System.DateTime epoch_time = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                // Task data becomes the current time as milliseconds since the Unix epoch.
                long timestamp_ms = System.Convert.ToInt64((DateTime.UtcNow - epoch_time).TotalMilliseconds);
                taskRequest.task_data = timestamp_ms.ToString();
            }
            else
            {
                taskRequest.task_data = EMVDownloadTaskGeneric.DUMMY_TQ_DATA;
            }
            
            taskRequest.linked_entity_type = TaskHelper.GetLinkedTransTypeAsString(LINKED_ENTITY_TYPE.LET_NONE);
            // The new task is linked to this machine's ID.
            taskRequest.linked_entity_id = Featuresbridge.GetMachineID();
            taskRequest.retry_count = (short)EMVDownloadTaskGeneric.RETRY_CNT;
            
            // Schedule the task after a certain time has elapsed
            taskRequest.scheduled_date = (status == UpdateStatus.UPDATE_SUCCEEDED) ?
                                        System.DateTime.UtcNow.AddDays(EMVDownloadTaskGeneric.SCHEDULE_FREQUENCY_DAYS) :
                                        System.DateTime.UtcNow.AddDays(EMVDownloadTaskGeneric.FAILURE_DELAY);
            
            // Set expiry date for the task
            taskRequest.expiry_date = taskRequest.scheduled_date.AddDays(EMVDownloadTaskGeneric.VALIDITY_DAYS);

            return taskRequest;
        }
    }
}
