/*
 * Holds a single shared instance that decides whether download tasks may run and requests a new
 * download task on every task state change. Its static retry count and validity hours are read by
 * DownloadTask when it builds the next task.
 */
using PTQModel;

using TaskQueue.PTQTaskFactory.RebillDownloadTask;

namespace TaskQueue.PTQTaskFactory
{
    public class DownloadTaskGeneric:IGeneric,ITaskStateEvents
    {
        public static ushort DTASK_RETRY_COUNT = 12;
        public static int DTASK_VALIDITY = 12;
        private static DownloadTaskGeneric dwnldTaskGeneric;
        /// <summary>
        /// False until SetUserHasPermissionToCreatePaymentAndInvoice is called with true, so
        /// CanIRunInThisEnvironment refuses until then.
        /// </summary>
        private bool userHasCreationPermission;
        private DownloadTaskGeneric()
        {

        }
        public static DownloadTaskGeneric GetDownloadTaskGeneric()
        {
            if (dwnldTaskGeneric == null)
            {
                dwnldTaskGeneric = new DownloadTaskGeneric();
            }
            return dwnldTaskGeneric;
        }
        /// <summary>
        /// All four must hold: the permission flag, no stop signal from QBProxy, an initialized
        /// payment API, and a non-null payment web header collection.
        /// </summary>
        public bool CanIRunInThisEnvironment()
        {
            bool canRun = false;            
            if (userHasCreationPermission == true 
                && !QBProxy.ShouldWeStopRunningDownloadTasks() 
               && QueueMonitor.PaymentApiInitialize == true)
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

        public bool DoINeedOAuthToken()
        {
            return true;
        }

        public bool DeleteOnFailure()
        {            
            return true;
        }

        public void SetUserHasPermissionToCreatePaymentAndInvoice(bool hasPermission)
        {
            this.userHasCreationPermission = hasPermission;
        }

        /// <summary>
        /// The state value is ignored; every change triggers AddTask.AddDownloadTask.
        /// </summary>
        public void OnTaskStateChange(TASK_STATE taskState)
        {
            AddTask.AddDownloadTask();
        }
    }
}
