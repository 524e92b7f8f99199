/*
 * Runs one instant funding check through QBProxy and reports the outcome to the results queue.
 * ExecuteTask asks for the status only when the DCE flag is on, and it stores an
 * InstantFundingEnabled preference when the answer is "true". It attaches
 * InstantFundingTaskResults to the response either way. A FAILED result while the flag is still on
 * re-queues the task as a subtask, scheduled the configured number of days ahead. The task object
 * is held in a static field, so every instance of InstantFundingTask reads and writes the same
 * one.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;
    using PTQModel;
    using System;
    using System.Threading;

    /// <summary>
    /// Task-specific payload built in the finally block, so it is present on success, on
    /// ineligibility and after an exception alike.
    /// </summary>
    class InstantFundingTaskResults
    {
        public string AuthId;
        public string Intuit_Tid;
        public string InstantFundingStatus;
    }

    public class InstantFundingTask : ITask
    {
        /// <summary>
        /// Static, so the setter on any instance replaces the task object seen by all instances.
        /// </summary>
        private static TQTask _taskObject;

        public string IntuitTid { get; set; }

        public TQTask tqTaskObject
        {
            get { return _taskObject; }
            set { _taskObject = value; }
        }

        public void ExecuteTask()
        {
            try
            {
                // check if we are cancelled
                CancellationToken cnclTkn = _taskObject.GetCancellationToken();
                cnclTkn.ThrowIfCancellationRequested();

                //get taskresponse template
                TaskResponse taskResults = _taskObject.GetTaskResponseTemplate();
                if (InstantFundingHelper.IsFeatureEnabledFromDCEConfig)
                {
                    string instantfundingStatus = null;
                    try
                    {
                        // A fresh GUID per run is both passed to the status call and reported in
                        // the results, which ties the two together.
                        IntuitTid = Guid.NewGuid().ToString();
                        instantfundingStatus = QBProxy.Instance.CheckInstantFundingStatus(IntuitTid);
                        // A null status throws here and lands in the catch below as FAILED; any
                        // text other than "true", in any case, is treated as not eligible.
                        if (instantfundingStatus.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                        {
                            System.Collections.Generic.List<PrefDataWrite> dataList = new System.Collections.Generic.List<PrefDataWrite>();
                            var data = new PrefDataWrite { key = IFConsts.InstantFundingEnabled, value = instantfundingStatus, task_id = taskResults.task_id };
                            dataList.Add(data);

                            CancellationToken ctknLocal = _taskObject.cln_tkn;
                            TQAPI.WritePreference(dataList, false, ref ctknLocal);

                            TraceMessage.Info(String.Format("InstantFundingTask: Message=In ExecuteTask TaskID={0} InstantFundingStatus={1}", data.task_id, data.value));
                            taskResults.taskResult = TASK_STATE.DONE;
                        }
                        else
                        {
                            taskResults.taskResult = TASK_STATE.FAILED;
                            taskResults.ErrorDetails = "Instant funding not eligible from AMS FundingStatus=" + instantfundingStatus;
                            TraceMessage.Info("InstantFundingTask: Message=Instant funding not eligible from AMS FundingStatus=" + instantfundingStatus);
                        }
                    }
                    catch (Exception ex)
                    {
                        taskResults.ErrorDetails = ex.Message;
                        taskResults.taskResult = TASK_STATE.FAILED;
                        TraceMessage.Warning("InstantFundingTask:  Message=AMS check failed Exception=" + ex.Message);
                    }
                    finally
                    {
                        // Runs even after an exception, so instantfundingStatus may still be null
                        // in the payload.
                        taskResults.taskSpecificData = BuildTaskSpecificData(IntuitTid, instantfundingStatus);
                    }
                }
                else
                {
                    taskResults.taskResult = TASK_STATE.FAILED;
                    taskResults.ErrorDetails = "INSTANTFUNDING: DCE FLAG Disabled";
                    TraceMessage.Info("InstantFundingTask: Message=DCE FLAG Disabled");
                }


                // check for cancel again
                cnclTkn = _taskObject.cln_tkn;
                // A cancelled or timed-out run exits here without posting any result or follow-up
                // task.
                if ((cnclTkn.IsCancellationRequested) || (_taskObject.is_timeOut))
                {
                    return;
                }

                // add task specific data to results
                taskResults.taskObject = new tq_task_queue
                {
                    task_owner_value = IFConsts.InstantFundingTaskPermission,
                    task_type = TaskHelper.GetTaskTypeString(TASK_TYPE.INSTANT_FUNDING_TASK),
                    task_data = IFConsts.InstantFundingTaskName,
                    linked_entity_type = TaskHelper.GetLinkedTransTypeAsString(LINKED_ENTITY_TYPE.LET_NONE),
                    linked_entity_id = IFConsts.InstantFundingTaskEntityId
                };

                // The flag is read again, so the disabled-flag path above ends without a
                // follow-up. With a scheduled-days config of 1, a failure schedules the next run 1
                // day ahead and expires it 2 days ahead.
                if ((taskResults.taskResult == TASK_STATE.FAILED) && InstantFundingHelper.IsFeatureEnabledFromDCEConfig)
                {
                    // add a new task before ending this one
                    taskResults.addSubTask = true;
                    taskResults.taskObject.scheduled_date = DateTime.UtcNow.AddDays(InstantFundingHelper.InstantFundingScheduledDaysConfig);
                    taskResults.taskObject.expiry_date = taskResults.taskObject.scheduled_date.AddDays(1);
                }

                // make sure not consuming a retry attempt
                taskResults.taskObject.retry_count = 0;

                cnclTkn = _taskObject.cln_tkn;
                // Only the cancellation token is checked here; the timeout was already checked
                // above.
                if (!cnclTkn.IsCancellationRequested)
                {
                    //send result to results queue
                    ResultsQueue.GetResultsQueue().Add(ref taskResults);
                }
            }
            catch (Exception ex)
            {
                // This also catches the OperationCanceledException from the first cancellation
                // check, which is logged as an error and posts nothing.
                TraceMessage.Error("InstantFundingTask: Message=In ExecuteTask Task failed Exception=" + ex.Message);
            }
        }

        public object BuildTaskSpecificData(string tId, string instantFundingStatus)
        {
            return new InstantFundingTaskResults
            {
                AuthId = QBProxy.GetCompanyFileAuthId(),
                Intuit_Tid = tId,
                InstantFundingStatus = instantFundingStatus
            };
        }
    }
}
