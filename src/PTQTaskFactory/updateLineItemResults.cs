/*
 * Two-field result record of authId and tId, shaped like UploadCustomerResults.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;

    public class updateLineItemResults
    {
        public string authId;
        public string tId;
    }  
}
