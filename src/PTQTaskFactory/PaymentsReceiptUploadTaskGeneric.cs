/*
 * Provides one lazily created shared instance that lets receipt upload tasks run only when the
 * payment API is initialized and a payment web header collection is available. It always asks for
 * an OAuth token and for deletion on failure.
 */
using PTQModel;

namespace TaskQueue.PTQTaskFactory
{
    class PaymentsReceiptUploadTaskGeneric:IGeneric
    {
        private static PaymentsReceiptUploadTaskGeneric paymentsReceiptUploadTaskGeneric;
        private PaymentsReceiptUploadTaskGeneric()
        {
        }
        public static PaymentsReceiptUploadTaskGeneric GetPaymentsReceiptUploadTaskGeneric()
        {
            if (paymentsReceiptUploadTaskGeneric == null)
            {
                paymentsReceiptUploadTaskGeneric = new PaymentsReceiptUploadTaskGeneric();
            }
            return paymentsReceiptUploadTaskGeneric;
        }
        /// <summary>
        /// Unlike the download task's check, no user permission flag or stop signal is consulted.
        /// </summary>
        public bool CanIRunInThisEnvironment()
        {
            bool canRun = false;
            if (QueueMonitor.PaymentApiInitialize == true)
            {
                if(QBProxy.Instance.GetPayWebHeaderCollection() != null)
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

    }
}
