using ManagedCommon.Utils.Tracing;
using PTQModel;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Data.EntityClient;
using System.Security.Permissions;
using System.Security.Principal;
using TaskQueue.DataAccess;
using TaskQueue.PTQTaskFactory;
namespace TaskQueue
{
    /// <summary>
    /// Class that adds a task to the queue
    /// </summary>
    public static class AddTask
    {
        /// <summary>
        /// Adds a singleton task into the queue
        /// </summary>
        /// <param name="taskType">Task type</param>
        /// <param name="taskData">Task data</param>
        /// <param name="transType">Linked transaction entity</param>
        /// <param name="taskTransID">Linked transaction id</param>
        /// <param name="retry_count">Retry count</param>
        /// <param name="scheduleDate">Schedule date</param>
        /// <param name="expiryDate">Expiry date</param>
        /// <param name="permissions">Impacted users</param>
        /// <returns></returns>
        public static bool AddSingletonTask(TASK_TYPE taskType, string taskData, LINKED_ENTITY_TYPE transType, string taskTransID, ushort retry_count, DateTime scheduleDate, DateTime expiryDate, string permissions)
        {
            // Any exception, including a database failure, is logged and turned into false, so
            // false also means a duplicate or invalid parameters.
            bool ret = false;
            try
            {
                ret = AddSingleton.AddSingletonTask(taskType, taskData, transType, taskTransID, retry_count, scheduleDate, expiryDate, permissions);
            }
            catch (Exception ex)
            {
                TraceMessage.Error(ex.Message);
                TraceMessage.Error("AddSingletonTask: - Exception in AddSingletonTask due to parameters are incorrect. Please check qbwin32.log file for more details.");
            }

            return ret;
        }
        /// <summary>
        /// Adds a singleton task into the queue
        /// </summary>
        /// <param name="tqEntites">Task Queue entities instance</param>
        /// <param name="taskType">Task type</param>
        /// <param name="taskData">Task data</param>
        /// <param name="transType">Linked transaction entity</param>
        /// <param name="taskTransID">Linked transaction id</param>
        /// <param name="retry_count">Retry count</param>
        /// <param name="scheduleDate">Schedule date</param>
        /// <param name="expiryDate">Expiry date</param>
        /// <param name="permissions">Impacted users</param>
        /// <returns></returns>
        public static bool AddSingletonTask(ref TQEntities tqEntites, TASK_TYPE taskType, string taskData, LINKED_ENTITY_TYPE transType, string taskTransID, ushort retry_count, DateTime scheduleDate, DateTime expiryDate, string permissions)
        {
            bool ret = false;
            try
            {
                // Only staging happens here, so the caller still has to save the context. On an
                // exception the context may hold no new row.
                ret = AddSingleton.AddSingletonTask(ref tqEntites, taskType, taskData, transType, taskTransID, retry_count, scheduleDate, expiryDate, permissions);
            }
            catch (Exception ex)
            {
                TraceMessage.Error(ex.Message);
                TraceMessage.Error("AddSingletonTask: - Exception in AddSingletonTask due to parameters are incorrect. Please check qbwin32.log file for more details.");
            }

            return ret;
        }
        /// <summary>
        /// Adds a task into the queue
        /// </summary>
        /// <param name="taskType">Task type</param>
        /// <param name="taskData">Task data</param>
        /// <param name="transType">Linked transaction entity</param>
        /// <param name="taskTransID">Linked transaction id</param>
        /// <param name="retry_count">Retry count</param>
        /// <param name="CreateDate">Creation date</param>
        /// <param name="expiryDate">Expiry date</param>
        /// <returns></returns>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public static bool AddGlobalTask(TASK_TYPE taskType, string taskData, LINKED_ENTITY_TYPE transType, string taskTransID, ushort retry_count, string CreateDate, string expiryDate)
        {
            // The process-corrupted-state attribute lets the catch below also receive exceptions
            // such as access violations, which would otherwise end the process.
            bool ret = false;
            try
            {
                // Featuresbridge takes the id before the entity type and the creation date before
                // the retry count, unlike this method's signature.
                ret = Featuresbridge.AddGlobalTask(taskType, taskData, taskTransID, transType, CreateDate, retry_count, expiryDate);
            }
            catch (Exception ex)
            {
                TraceMessage.Error(ex.Message);
                TraceMessage.Error("AddGlobalTask: - Exception in AddGlobalTask due to parameters are incorrect. Please check qbwin32.log file for more details.");
            }

            return ret;
        }
        /// <summary>
        /// Adds a machine type task
        /// </summary>
        /// <param name="taskType">Task type</param>
        /// <param name="taskData">Task data</param>
        /// <param name="transType">Linked transaction entity</param>
        /// <param name="taskTransID">Linked transaction id</param>
        /// <param name="retry_count">Retry count</param>
        /// <param name="CreateDate">Creation date</param>
        /// <param name="expiryDate">Expiry date</param>
        /// <returns></returns>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public static bool AddMachineSpecificTask(TASK_TYPE taskType, string taskData, LINKED_ENTITY_TYPE transType, string taskTransID, ushort retry_count, string CreateDate, string expiryDate)
        {
            bool ret = false;
            try
            {
                // Same argument reordering as in AddGlobalTask.
                ret = Featuresbridge.AddMachineSpecificTask(taskType, taskData, taskTransID, transType, CreateDate, retry_count, expiryDate);
            }
            catch (Exception ex)
            {
                TraceMessage.Error(ex.Message);
                TraceMessage.Error("AddMachineSpecificTask: - Exception in AddMachineSpecificTask due to parameters are incorrect. Please check qbwin32.log file for more details.");
            }
            return ret;
        }

        /// <summary>
        /// Gets the machine id
        /// </summary>
        /// <returns></returns>
        public static string GetMachineID()
        {
            return Featuresbridge.GetMachineID();
        }

        /// <summary>
        /// Gets the client version
        /// </summary>
        /// <returns></returns>
        public static string GetClientVersion()
        {
            return Featuresbridge.GetClientVersion();
        }

        /// <summary>
        /// Adds Download Task if not already in queue
        /// </summary>
        /// <returns></returns>
        public static bool AddDownloadTask()
        {
            // The stop check runs before any database connection is opened.
            if (QBProxy.ShouldWeStopRunningDownloadTasks())
            {
                return false;
            }
            TQDataAccessLayer dataAccess = new TQDataAccessLayer(new DbConnectionData(QBProxy.Instance.DBConnectionString, true));
            using (SAConnection connection = new SAConnection(dataAccess.Connection))
            {
                using (EntityConnection conn = new EntityConnection(dataAccess.workspace, connection))
                {
                    TQEntities tqEntities = new TQEntities(conn);
                    // A download task is queued only when the V2 status is exactly ENABLED. This
                    // connection is closed before AddSingletonTask opens its own.
                    if (RebillHelper.CheckV2Status(ref tqEntities) != RebillHelper.RebillItemStatus.ENABLED)
                    {
                        return false;
                    }
                }
            }

            DateTime currentUTCTime = DateTime.UtcNow;
            // Expiry is taken from a second UtcNow call, so it can trail the schedule time by a
            // few ticks beyond the validity hours.
            DateTime expiryDate = DateTime.UtcNow.AddHours(DownloadTaskGeneric.DTASK_VALIDITY);
            // A fixed entity type and "NO_ID" make the singleton key constant, so at most one
            // download task is live at any time.
            return AddSingletonTask(TASK_TYPE.DOWNLOAD_TASK, "DOWNLOADTASK", LINKED_ENTITY_TYPE.LET_NONE, "NO_ID", DownloadTaskGeneric.DTASK_RETRY_COUNT, currentUTCTime, expiryDate, "admin");
        }

        /// <summary>
        /// Queues the instant funding task unless it is stopped or instant funding is already
        /// reported as enabled.
        /// </summary>
        public static bool AddInstantFundingTask()
        {
            if (QBProxy.ShouldWeStopRunningInstantFundingTask())
            {
                return false;
            }
            TQDataAccessLayer dataAccess = new TQDataAccessLayer(new DbConnectionData(QBProxy.Instance.DBConnectionString, true));
            using (SAConnection connection = new SAConnection(dataAccess.Connection))
            {
                using (EntityConnection conn = new EntityConnection(dataAccess.workspace, connection))
                {
                    TQEntities tqEntities = new TQEntities(conn);
                    // Only a case-insensitive "True" skips the task. Any other result, including
                    // null, goes on to queue it.
                    if (String.Equals(InstantFundingHelper.CheckInstantFundingStatus(ref tqEntities), bool.TrueString, StringComparison.OrdinalIgnoreCase))
                    {
                        TraceMessage.Info("InstantFundingTask: Instant funding already enabled so skipped adding InstantFunding Task");
                        return false;
                    }
                }
            }
            DateTime currentUTCTime = DateTime.UtcNow;
            DateTime expiryDate = DateTime.UtcNow.AddHours(InstantFundingTaskGeneric.TASK_VALIDITY);
            return AddSingletonTask(TASK_TYPE.INSTANT_FUNDING_TASK, IFConsts.InstantFundingTaskName, LINKED_ENTITY_TYPE.LET_NONE, IFConsts.InstantFundingTaskEntityId, InstantFundingTaskGeneric.TASK_RETRY_COUNT, currentUTCTime, expiryDate, IFConsts.InstantFundingTaskPermission);
        }

        /// <summary>
        /// Adds Rebill Eligibility Check Task if not already in queue
        /// </summary>
        public static bool AddRebillEligibilityTask()
        {
            if (QBProxy.ShouldWeStopRunningEligibilityTasks())
            {
                return false;
            }
            DateTime currentUTCTime = DateTime.UtcNow;
            // Scheduled at 10:00 UTC, the task expires at 10:00 UTC the next day. A queued copy
            // that never executes blocks a new one until then.
            DateTime expiryDate = DateTime.UtcNow.AddDays(1);
            // Zero retries: a failed eligibility check is not retried by this task.
            ushort taskRetry = 0;
            return AddSingletonTask(TASK_TYPE.REBILL_ELIGIBILITY_CHECK, "REBILLELIGIBILITYCHECK", LINKED_ENTITY_TYPE.LET_NONE, "NO_ID", taskRetry, currentUTCTime, expiryDate, "admin");
        }
    }
}
