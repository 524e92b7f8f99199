/*
 * Provides the single shared EMV task instance and its scheduling constants. It allows EMV tasks
 * to run only when the payment API is initialized, the EMV feature is enabled and a payment web
 * header collection exists.
 */
using ManagedCommon.Utils.Tracing;
using PTQModel;

namespace TaskQueue.PTQTaskFactory
{
    public class EMVDownloadTaskGeneric : IGeneric, ITaskStateEvents
    {
        /// <summary>
        /// Public mutable statics read by EMVDownloadParameterFileTask; FAILURE_DELAY is applied
        /// there as hours for device errors and as days for other failures.
        /// </summary>
        public static ushort RETRY_CNT = 15;
        public static ushort VALIDITY_DAYS = 15;
        public static ushort FAILURE_DELAY = 1; // in days
        public static ushort SCHEDULE_FREQUENCY_DAYS = 30; // in days
        public static ushort START_DELAY_MINS = 5; // in mins 
        public static string DUMMY_TQ_DATA = "12345678"; // Arbitrary value

        private static EMVDownloadTaskGeneric emvDownloadTaskGeneric = null;

        private EMVDownloadTaskGeneric()
        {
        }

        public static EMVDownloadTaskGeneric GetEMVDownloadTaskGeneric()
        {
            if (emvDownloadTaskGeneric == null)
            {
                emvDownloadTaskGeneric = new EMVDownloadTaskGeneric();
            }
            return emvDownloadTaskGeneric;
        }

        public bool CanIRunInThisEnvironment()
        {
            bool canRun = false;
            if (QueueMonitor.PaymentApiInitialize == true && QBProxy.Instance.IsEMVFeatureEnabled())
            {
                if (QBProxy.Instance.GetPayWebHeaderCollection() != null)
                {
                    canRun = true;
                }
                else
                {
                    canRun = false;
                }
            }
            return canRun;
        }

        public bool DeleteOnFailure()
        {
            return true;
        }

        public bool DoINeedOAuthToken()
        {
            return true;
        }

        /// <summary>
        /// Does nothing on any state change, unlike the download task's generic, which adds a new
        /// task.
        /// </summary>
        public void OnTaskStateChange(TASK_STATE taskState)
        {
        }

    }
}
