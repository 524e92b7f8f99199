/*
 * Uploads a payments receipt PDF by passing the task's transaction ID and file path to QBProxy's
 * pay API update; all other handling comes from IUploadPDFTask.UploadPDF.
 */
using ManagedCommon;
using ManagedCommon.Utils;
using ManagedCommon.Utils.Tracing;

namespace TaskQueue.PTQTaskFactory
{
    class PaymentsReceiptUploadTask : IUploadPDFTask
    {
        public override void ExecuteTask()
        {
            base.UploadPDF();
        }

        public override bool UploadFileAndProcessResponse(TQAPI.UploadReceiptData pdfData, out string taskResult)
        {
            return QBProxy.Instance.UpdatePaymentsReceiptInPayAPI(pdfData.transactionID, pdfData.pdfPath, out taskResult);
        }
    }
}
