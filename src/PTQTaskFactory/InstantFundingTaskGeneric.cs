/*
 * Supplies the run rules for the instant funding task through one lazily created shared instance.
 * The task runs only once the payment API is initialized and QBProxy returns a pay web header
 * collection. It needs an OAuth token and is deleted on failure.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;

    public class InstantFundingTaskGeneric : IGeneric, ITaskStateEvents
    {
        public static ushort TASK_RETRY_COUNT = 0;
        public static int TASK_VALIDITY = 1;

        private static InstantFundingTaskGeneric instantFundingTaskGeneric;

        private InstantFundingTaskGeneric() { }

        public static InstantFundingTaskGeneric GetInstantFundingTaskGeneric()
        {
            // Created lazily without a lock, so two threads racing here can each construct an
            // instance.
            return instantFundingTaskGeneric ?? (instantFundingTaskGeneric = new InstantFundingTaskGeneric());
        }

        public bool CanIRunInThisEnvironment()
        {
            if (!QueueMonitor.PaymentApiInitialize)
            {
                return false;
            }

            var headers = QBProxy.Instance.GetPayWebHeaderCollection();
            return headers != null;
        }
        public bool DoINeedOAuthToken()
        {
            return true;
        }

        public bool DeleteOnFailure()
        {
            return true;
        }

        public void OnTaskStateChange(TASK_STATE taskState)
        {
            // Currently we do not have any state changes to handle
        }
    }
}
