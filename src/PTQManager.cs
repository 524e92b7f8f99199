/*
 * Owns the single QueueMonitor for the process and wraps starting it, reading its status, waking
 * it and shutting it down. The lone PTQManager is built lazily on the first GetPTQManagerInstance
 * call, which reads the machine id and client version once from the native bridge. Those two
 * strings go to the QueueMonitor that InstantiateTaskQueue creates. InitiateClose stops and
 * disposes the monitor and clears QBProxy.Instance; a later InstantiateTaskQueue then builds a
 * fresh monitor with the same cached ids.
 */
using ManagedCommon.Utils.Tracing;

namespace TaskQueue
{
    public class PTQManager
    {
        private static PTQManager instance;
        /// <summary>
        /// Null until the first InstantiateTaskQueue and again after InitiateClose. Every method
        /// checks for null, so calls before start or after close do nothing, report STOPPED or
        /// return false.
        /// </summary>
        private QueueMonitor qmtInstance;
        /// <summary>
        /// Set once in the constructor and reused for every monitor created afterwards.
        /// </summary>
        private string machineId = string.Empty;
        private string clientVersion = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        private PTQManager()
        {
            this.machineId = Featuresbridge.GetMachineID();
            this.clientVersion = Featuresbridge.GetClientVersion();
        }

        /// <summary>
        /// Returns instance of PTQManager.
        /// Application can call this function to get access to manager interfaces.
        /// </summary>
        /// <returns></returns>
        public static PTQManager GetPTQManagerInstance()
        {
            // Only the first call constructs the manager, and with it runs the two native calls.
            if (instance == null)
            {
                TraceMessage.Info("Instantiating Persistent Task Queue (PTQ) Manager.");
                instance = new PTQManager();
            }

            return instance;
        }

        /// <summary>
        /// Programmatic launch of queue.
        /// </summary>
        /// <returns></returns>
        public QMT_STATUS InstantiateTaskQueue(
            int QMTSleepTimeInMinutes, int taskRescheduleTimeInSeconds, 
            int recs_to_Fetch, int cleanup_span_in_days, 
            int downloadTaskDelayInSeconds, int stopDownloadTask, int stopEligibiiltyTask, int stopInstantFundingTask = 0)
        {
            if (qmtInstance == null)
            {
                qmtInstance = new QueueMonitor(this.machineId, this.clientVersion);
            }

            // The field is non-null by this point, so only the status decides what happens. Only a
            // STOPPED monitor is started; a running or sleeping one is left as it is.
            if ((qmtInstance != null) && (qmtInstance.GetQMTStatus() == QMT_STATUS.STOPPED))
            {
                TraceMessage.Info("Instantiating Task Queue.");
                qmtInstance.StartQMT(QMTSleepTimeInMinutes, taskRescheduleTimeInSeconds, 
                    recs_to_Fetch, cleanup_span_in_days, downloadTaskDelayInSeconds, stopDownloadTask, 
                    stopEligibiiltyTask, stopInstantFundingTask);
            }

            // Reads the status again after the start attempt, so callers see the monitor's state
            // even when no start was needed.
            return GetQMTStatus();
        }

        /// <summary>
        /// Gets the QMT status [running | sleeping | stopped]
        /// </summary>
        /// <returns></returns>
        public QMT_STATUS GetQMTStatus()
        {
            // STOPPED is the answer when no monitor exists.
            QMT_STATUS qmtStatus = QMT_STATUS.STOPPED;
            if (qmtInstance != null)
            {
              qmtStatus = qmtInstance.GetQMTStatus();
            }

            return qmtStatus;
        }

        /// <summary>
        /// Kills QMT
        /// </summary>
        public void InitiateClose()
        {
            if (qmtInstance != null)
            {
                // KillQMT runs before Dispose. The field is nulled afterwards, so GetQMTStatus
                // then reports STOPPED and the next InstantiateTaskQueue creates a new monitor.
                qmtInstance.KillQMT();
                qmtInstance.Dispose();
                qmtInstance = null;
                // QBProxy.Instance is cleared only when a monitor existed; a second close leaves
                // it untouched.
                QBProxy.Instance = null;
            }
        }

        /// <summary>
        /// Stimulates other applications to notify queue of new task
        /// </summary>
        public void NotifyQMTToWakeUp()
        {
            if (this == null)
            {
                return;
            }

            // Only a SLEEPING monitor is signalled; when it is running or stopped, this call does
            // nothing.
            if (qmtInstance != null && qmtInstance.GetQMTStatus() == QMT_STATUS.SLEEPING)
            {
                qmtInstance.NotifyNewTask();
            }
        }

        /// <summary>
        /// Passes straight through to the monitor and does nothing when no monitor exists.
        /// </summary>
        public void TestReleaseGlobalLock()
        {
            if (qmtInstance != null)
            {
                qmtInstance.ReleaseGlobalLock();
            }
        }

        /// <summary>
        /// Reports false when no monitor exists, whatever the lock state was before close.
        /// </summary>
        public bool TestHasGlobalLock()
        {
            if (qmtInstance != null)
            {
                return qmtInstance.HasGlobalLock();
            }

            return false;
        }
    }
}
