/*
 * Builds JSON tracking messages about the task queue and POSTs them to a URL read from host
 * settings. Small classes with factory methods nest inside each other: TaskInfo goes into
 * TaskStateChange, which goes with MetaData into TaskStateTrackingData, and queue counts go into
 * TaskQueueStatusDump, then TaskQueueStatusTrackingData. TrackTQ keeps the metadata in static
 * fields that Initialize fills from QBProxy, so Initialize must run before any tracking call.
 * JavaScriptSerializer emits these public fields, so their names become the JSON keys.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using ManagedCommon.Utils.Tracing;
using System.Web.Script.Serialization;





namespace TaskQueue
{
    public class TimeHelpers
    {
        private static readonly DateTime Epoch =
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ConvertToTimestamp(DateTime value)
        {
            // Whole seconds since the Unix epoch; the cast drops the fraction, so 00:01:30.7 UTC
            // on that day gives 90. The value is not converted to UTC first, and the only caller
            // passes DateTime.UtcNow.
            return (long)(value - Epoch).TotalSeconds;
        }
    }

    public class TaskInfo
    {
        /// <summary>
        /// Every value is kept as a string. The factory calls ToString on the id and retry count,
        /// so 42 and 3 are sent in the JSON as "42" and "3".
        /// </summary>
        public string taskUuid;
        public string taskId;
        public string taskType;
        public string taskStatus;
        public string pendingRetries;
        public string errorMessage;

        /// <summary>
        /// Typed as object, though the factory only ever stores a string in it.
        /// </summary>
        public object taskSpecificData;
        //Factory method, to return object of TaskInfo
        public static TaskInfo GetTaskInfoObject(string task_uuid, long task_id, string task_type, string task_status, short pending_retries, string error_message, string taskSpecificData)
        {
            TaskInfo trackTask = new TaskInfo() { taskUuid = task_uuid, taskId = task_id.ToString(), taskType = task_type, taskStatus = task_status, pendingRetries = pending_retries.ToString(), errorMessage = error_message, taskSpecificData = taskSpecificData };
            return trackTask;
        }
    }

    public class TaskStateChange
    {
        public string machineId;
        public TaskInfo taskInfo;
        //factory method to return object of TaskStateChange
        public static TaskStateChange GetTaskStateChangeObject(string machine_id, TaskInfo trackTask)
        {
            TaskStateChange taskTrackObject = new TaskStateChange();
            taskTrackObject.machineId = machine_id;
            taskTrackObject.taskInfo = trackTask;
            return taskTrackObject;
        }
    }

    public class MetaData
    {
        public string dataVersion;
        public string feature;
        public string companyGuid;
        public string qbVersion;
        public string qbSku;
        public string eventName;
        public string timeStamp;
        public bool isMuMode;
        public bool isAdminUser;
        public string country;

        //Factory method to return object of MetaData
        public static MetaData GetMetaDataObject(string featureType, string groupType, string data_version, string companyGuid, string qbVersion, string qbSku, string buildNumber, string buildPatchNumber, bool isMuMode, bool isHostingModeOn, bool isAdminuser, string country)
        {
            MetaData metaDataObject = new MetaData();
            metaDataObject.dataVersion = data_version;
            metaDataObject.feature = featureType;
            metaDataObject.companyGuid = companyGuid;
            metaDataObject.qbVersion = qbVersion;
            metaDataObject.qbSku = qbSku;
            metaDataObject.eventName = groupType;
            // The timestamp is taken when the object is built, as epoch seconds in string form,
            // rather than supplied by the caller.
            metaDataObject.timeStamp = TimeHelpers.ConvertToTimestamp(DateTime.UtcNow).ToString();
            metaDataObject.isMuMode = isMuMode;
            metaDataObject.isAdminUser = isAdminuser;
            metaDataObject.country = country;

            return metaDataObject;
        }

    }

    public class TaskStateTrackingData
    {
        //Factory method to return object of TaskStateTrackingData
        public static TaskStateTrackingData GetTrackingDataObject(string featureType, string groupType, string data_version, string companyGuid, string qbVersion, string qbSku, string buildNumber, string buildPatch, bool isMuMode, bool isHostingModeOn, bool isAdminUser, string country, TaskStateChange taskStateChange)
        {
            TaskStateTrackingData trackingObject = new TaskStateTrackingData();
            // Builds a fresh MetaData, and with it a fresh timestamp, for each state-change
            // message.
            trackingObject.metaData = MetaData.GetMetaDataObject(featureType, groupType, data_version, companyGuid, qbVersion, qbSku, buildNumber, buildPatch, isMuMode, isHostingModeOn, isAdminUser, country);
            trackingObject.taskStateChange = taskStateChange;

            return trackingObject;
        }
        public MetaData metaData;
        public TaskStateChange taskStateChange;
    }

    public class TaskQueueStatus
    {
        public string newTasks;
        public string completedTasks;
        public string inProgressTasks;

        //factory method for queue status
        public static TaskQueueStatus GetTaskQueueStatusObject(string newTasks, string completedTasks, string inprogressTasks)
        {
            TaskQueueStatus queueStatusObject = new TaskQueueStatus();
            queueStatusObject.completedTasks = completedTasks;
            queueStatusObject.inProgressTasks = inprogressTasks;
            queueStatusObject.newTasks = newTasks;

            return queueStatusObject;
        }
    }

    public class TaskQueueStatusDump
    {
        /// <summary>
        /// TrackQueueStatus fills this with its qmtId argument.
        /// </summary>
        public string executorId;
        public string machineId;
        public TaskQueueStatus queueStatus;

        public static TaskQueueStatusDump GetTaskQueueStatusDumpObject(string executorId, string machine_id, TaskQueueStatus queueStatus)
        {
            TaskQueueStatusDump statusDump = new TaskQueueStatusDump();
            statusDump.executorId = executorId;
            statusDump.machineId = machine_id;
            statusDump.queueStatus = queueStatus;

            return statusDump;
        }
    }
    public class TaskQueueStatusTrackingData
    {
        public MetaData metaData;
        public TaskQueueStatusDump taskqueueStatusDump;
    }
    public class TrackTQ
    {
        /// <summary>
        /// Settings key looked up in Initialize; the address it resolves to is stored in
        /// trinity_environment.
        /// </summary>
        private static string trinityURL = "Trinity";
        public static string trinity_environment = string.Empty;
        public static string companyGuid = string.Empty;
        public static string machine_id = string.Empty;
        public static string featureType = "PTQ";
        public static string StateChangeGroupType = "taskStateChange";
        public static string StatusDumpGrouptype = "taskQueueStatusDump";

        /// <summary>
        /// Sent as dataVersion in both message kinds.
        /// </summary>
        public static string dataVersion = "2.2";
        public static string qbVersion = string.Empty;
        public static string qbSku = string.Empty;
        public static string buildNumber = string.Empty;
        public static string buildPatchNumber = string.Empty;
        public static bool isMuMode = false;
        public static bool isHostingModeOn = false;
        public static bool isAdminUser = false;
        public static string country = "US";


        /// <summary>
        /// Fetches each value once, using QBProxy.Instance, which creates the shared proxy if
        /// needed. Until this runs, the target address is empty and every POST fails and is logged.
        /// </summary>
        public static void Initialize(string machineName, string companyguid)
        {
            machine_id = machineName;
            companyGuid = companyguid;
            qbVersion = QBProxy.GetClientVersion();
            qbSku = QBProxy.GetActiveSkuName();
            isMuMode = QBProxy.Instance.IsMuMode();
            isAdminUser = QBProxy.IsAdminUser();
            country = QBProxy.getCountry();
            trinity_environment = QBProxy.GetSBSSettingsFor(trinityURL);
            TraceMessage.Info("IUS: **** Tracking to trinity environment  **** : " + trinity_environment);
        }

        public static void TrackQueueStatus(string newTasks, string completedTasks, string inprogressTasks, string qmtId)
        {
            TaskQueueStatus queueStatus = TaskQueueStatus.GetTaskQueueStatusObject(newTasks, completedTasks, inprogressTasks);
            TaskQueueStatusDump queueStatusDump = TaskQueueStatusDump.GetTaskQueueStatusDumpObject(qmtId, machine_id, queueStatus);
            MetaData queueStatusMetaData = MetaData.GetMetaDataObject(featureType, StatusDumpGrouptype, dataVersion, companyGuid,
                                                                        qbVersion, qbSku, buildNumber, buildPatchNumber, isMuMode, isHostingModeOn, isAdminUser, country);
            TaskQueueStatusTrackingData trackingData = new TaskQueueStatusTrackingData();
            trackingData.metaData = queueStatusMetaData;
            trackingData.taskqueueStatusDump = queueStatusDump;


            // The status dump is serialized and sent synchronously on the caller's thread; send
            // failures are only logged, inside POSTTrackingData.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string messageToSend_statusDump = serializer.Serialize(trackingData);
            POSTTrackingData(messageToSend_statusDump);
        }


        public static void PushTaskStateToTrinity(TaskInfo taskObject)
        {
            TaskStateChange stateChange = TaskStateChange.GetTaskStateChangeObject(machine_id, taskObject);
            TaskStateTrackingData trackingData = TaskStateTrackingData.GetTrackingDataObject(featureType, StateChangeGroupType,
                                                                                                dataVersion, companyGuid,
                                                                                                qbVersion, qbSku, buildNumber, buildPatchNumber, isMuMode, isHostingModeOn, isAdminUser, country,
                                                                                                stateChange);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string messageToSend = serializer.Serialize(trackingData);
            POSTTrackingData(messageToSend);
            // Instant funding task messages are also passed to QBProxy.LogMessage, so they reach
            // both the login-sync tracking and the trace log.
            if (taskObject.taskType == TaskQueue.PTQTaskFactory.TaskHelper.GetTaskTypeString(TASK_TYPE.INSTANT_FUNDING_TASK))
            {
                QBProxy.Instance.LogMessage(messageToSend);//logged in Payments file
            }
        }

        public static string POSTTrackingData(string data)
        {
            string responseText = string.Empty;

            try
            {
                // Every semicolon in the JSON text is escaped before sending, so a value "a;b"
                // travels as "a\;b".
                data = data.Replace(";", "\\;");
                // An empty or malformed address makes the Uri constructor throw; the catch below
                // logs it.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(trinity_environment));
                // This fixed timeout is separate from QBProxy.GetRequestTimeOut.
                request.Timeout = 10000; //10 seconds
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] postBytes = Encoding.UTF8.GetBytes(data);
                // ContentLength counts UTF-8 bytes, not characters; for example, "é" adds 2.
                request.ContentLength = postBytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including timeouts and error HTTP statuses (which GetResponse
                // raises as exceptions), is logged and an empty string is returned; both callers
                // shown ignore the returned text.
                TraceMessage.Error("Logging to trinity failed. " + ex.Message);
            }

            return responseText;
        }

    }
}
