/*
 * Supplies run rules for the line item update task through one lazily created shared instance,
 * built without a lock. The task runs only when the payment API is initialized and QBProxy returns
 * a pay web header collection. It needs an OAuth token and is deleted on failure.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;

    internal class UpdateLineItemTaskGeneric : IGeneric
    {
        private static UpdateLineItemTaskGeneric updateLineItemTaskGeneric;

        public static UpdateLineItemTaskGeneric GetUpdateLineItemTaskGeneric()
        {
            if (updateLineItemTaskGeneric == null)
            {
                updateLineItemTaskGeneric = new UpdateLineItemTaskGeneric();
            }

            return updateLineItemTaskGeneric;
        }
        public bool CanIRunInThisEnvironment()
        {
            bool isPermitted = false;
            // If either condition is missing, isPermitted stays false and the task is not run.
            if (QueueMonitor.PaymentApiInitialize)
            {
                if(QBProxy.Instance.GetPayWebHeaderCollection() != null)
                    isPermitted = true;
                else
                    isPermitted = false;
            }
            return isPermitted;
        }
        public bool DoINeedOAuthToken()
        {
            return true;
        }

        public bool DeleteOnFailure()
        {
            return true;
        }
    }
}
