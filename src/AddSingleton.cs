/*
 * Queues a singleton task only when no matching task is already pending for the same task type and
 * linked entity. The first overload opens a SQL Anywhere entity connection and runs two duplicate
 * checks. If both find nothing, it calls the second overload and saves. The second overload
 * validates the parameters and stages a new tq_task_queue row on the context it is given, without
 * saving it. Both overloads return false when validation fails, and the first also returns false
 * when a duplicate exists.
 */
using ManagedCommon.Utils.Tracing;
using PTQModel;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Data.EntityClient;
using System.Linq;
using TaskQueue.DataAccess;
using TaskQueue.PTQTaskFactory;

namespace TaskQueue
{
    class AddSingleton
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
            // strings
            string STR_SINGLETON = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.SINGLETON);
            // The queue tables store these enums as strings, so the queries below compare against
            // these converted values.
            string STR_TASKTYPE = TaskHelper.GetTaskTypeString(taskType);
            string STR_TQ_LINKEDTRANSTYPE = TaskHelper.GetLinkedTransTypeAsString(transType);
            string STR_STARTED = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);
            string STR_SCHEDULED = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);

            bool bRetVal = false;

            TQDataAccessLayer dataAccess = new TQDataAccessLayer(new DbConnectionData(QBProxy.Instance.DBConnectionString, true));

            // Both using blocks dispose the connections after the save, so the context qe must not
            // be used beyond this scope.
            using (SAConnection connection = new SAConnection(dataAccess.Connection))
            {
                using (EntityConnection conn = new EntityConnection(dataAccess.workspace, connection))
                {
                    PTQModel.TQEntities qe = new PTQModel.TQEntities(conn);
                    // First check: join execution rows in SCHEDULED or STARTED state to queue rows
                    // with the same singleton owner type, task type, linked entity type and id.
                    // Any hit means a run is pending or in progress, and nothing is added.
                    if ((from recsToExecute in qe.tq_task_execution
                         where recsToExecute.execution_status == STR_SCHEDULED || recsToExecute.execution_status == STR_STARTED
                         join recsData in from e in qe.tq_task_queue
                                          where e.task_owner_type == STR_SINGLETON &&
                                          e.task_type == STR_TASKTYPE && e.linked_entity_type == STR_TQ_LINKEDTRANSTYPE &&
                                          e.linked_entity_id == taskTransID
                                          select e on recsToExecute.task_id equals recsData.task_id
                         select recsData.task_id).ToList().Count == 0)
                    {
                        // This is UTC because it is compared with expiry_date, and the second
                        // overload stamps db_creation_date with UtcNow.
                        DateTime currentUTCTime = DateTime.UtcNow;

                        // Task ids that have an execution record in any state are loaded into
                        // memory. Queue rows whose ids appear here are excluded from the next
                        // check.
                        List<long> tqEList = (from retData in qe.tq_task_execution
                                              select retData.task_id).Distinct().ToList();

                        //to ensure that no task is added while an unexpired one without execution record is in queue
                        var qrySingletonTaskEntries = from e in qe.tq_task_queue
                                                      where e.task_owner_type == STR_SINGLETON &&
                                                      e.task_type == STR_TASKTYPE && e.linked_entity_type == STR_TQ_LINKEDTRANSTYPE &&
                                                      e.linked_entity_id == taskTransID && e.expiry_date > currentUTCTime && !tqEList.Contains(e.task_id)
                                                      select e.task_id;

                        // Second check, for example: a matching row that expires tomorrow and has
                        // never been executed blocks the add. A row that has already expired does
                        // not block it. Neither does a row whose executions are all past SCHEDULED
                        // and STARTED, since the first check passed and this check excludes it.
                        if (qrySingletonTaskEntries.ToList().Count == 0)
                        {

                            // A false result here means validation rejected the parameters and no
                            // row was staged.
                            bRetVal = AddSingletonTask(ref qe, taskType, taskData, transType, taskTransID, retry_count, scheduleDate, expiryDate, permissions);
                            // This is the only save, so the new row reaches the database only when
                            // both duplicate checks found nothing.
                            qe.SaveChanges();
                        }
                    }
                }
            }

            // This stays false when either duplicate check found a match.
            return bRetVal;
        }

        /// <summary>
        /// Adds a Singleton task to queue and retains the reference to the entities so that a final write is possible.
        /// </summary>
        /// <param name="tqEntities">Reference to entities</param>
        /// <param name="taskType">Task type</param>
        /// <param name="taskData">Task data</param>
        /// <param name="transType">Linked transaction entity</param>
        /// <param name="taskTransID">Linked transaction id</param>
        /// <param name="retry_count">Retry count</param>
        /// <param name="scheduledDate">Schedule date</param>
        /// <param name="expiryDate">Expiry date</param>
        /// <param name="permissions">Permissions</param>
        /// <returns>Whether the task parameters were valid and the task was added</returns>
        public static bool AddSingletonTask(ref TQEntities tqEntities, TASK_TYPE taskType, string taskData, LINKED_ENTITY_TYPE transType, string taskTransID, ushort retry_count, DateTime scheduledDate, DateTime expiryDate, string permissions)
        {
            // The same UUID and client version are passed to validation and stored on the row.
            string taskUUID = Featuresbridge.GetGuid();
            string clientVersion = Featuresbridge.GetClientVersion();

            // The dates are formatted with DB_DATE_FORMAT only for validation; the row keeps the
            // DateTime values.
            bool bRet = Featuresbridge.ValidateAddTaskParameter(taskUUID, taskType, taskData, TASK_OWNER_TYPE.SINGLETON, transType, taskTransID, clientVersion, scheduledDate.ToString(Featuresbridge.DB_DATE_FORMAT), retry_count, expiryDate.ToString(Featuresbridge.DB_DATE_FORMAT));
            if (bRet)
            {
                tq_task_queue tq = new tq_task_queue();
                tq.task_owner_type = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.SINGLETON);
                // The permissions string is stored as the owner value.
                tq.task_owner_value = permissions;
                tq.task_type = TaskHelper.GetTaskTypeString(taskType);
                tq.task_data = taskData;
                tq.task_uuid = taskUUID;
                tq.client_version = clientVersion;
                tq.linked_entity_type = TaskHelper.GetLinkedTransTypeAsString(transType);
                tq.linked_entity_id = taskTransID;
                tq.retry_count = (short)retry_count;
                tq.db_creation_date = DateTime.UtcNow;
                tq.scheduled_date = scheduledDate;
                tq.expiry_date = expiryDate;

                // AddObject only stages the row on the context. It is written when the caller
                // invokes SaveChanges, as the first overload does.
                tqEntities.tq_task_queue.AddObject(tq);
            }

            return bRet;

        }
    }
}
