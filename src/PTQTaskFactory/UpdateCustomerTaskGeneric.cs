/*
 * Supplies run rules for the customer update task through one lazily created shared instance. The
 * task runs only when the payment API is initialized and QBProxy returns a pay web header
 * collection. It needs an OAuth token and is deleted on failure.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;

    internal class UpdateCustomerTaskGeneric : IGeneric
    {
        private static UpdateCustomerTaskGeneric updateCustomerDataTaskGeneric;

        public static UpdateCustomerTaskGeneric GetUpdateCustomerDataTaskGeneric()
        {
            if (updateCustomerDataTaskGeneric == null)
            {
                updateCustomerDataTaskGeneric = new UpdateCustomerTaskGeneric();
            }

            return updateCustomerDataTaskGeneric;
        }
        public bool CanIRunInThisEnvironment()
        {
            bool isPermitted = false;
            // The header collection is requested only once the payment API is initialized;
            // otherwise the task never runs.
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
