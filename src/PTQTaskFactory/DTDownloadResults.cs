/*
 * Tallies payment, customer and invoice outcomes for a download task in two layers: per-page
 * counters and error-code lists that callers fill in, and running totals. After each page,
 * SendDownloadALIVEStatusToQMT queues an ALIVE response built from the page counters and error
 * codes. It then adds those counters into the totals and clears them for the next page.
 * GetDTaskResultSerialized reports only the totals, without error codes, for the final response.
 * Both reports attach the company file auth ID and the given transaction ID.
 */
using System.Collections.Generic;

using ManagedCommon;

namespace TaskQueue.PTQTaskFactory
{
    public class DTDownloadResults
    {
        /// <summary>
        /// Per-page counters; SendDownloadALIVEStatusToQMT folds them into the matching total
        /// fields and then resets them to zero.
        /// </summary>
        public int paymentsCreated;
        public int paymentsFailed;
        public int customerCreated;
        public int customerFailed;
        public int invoiceCreated;
        public int invoiceFailed;
        /// <summary>
        /// Summed by the caller across pages; neither report built here includes it.
        /// </summary>
        public int totalDownloaded;

        /// <summary>
        /// Running totals, increased in SendDownloadALIVEStatusToQMT and never reset in this class,
        /// so they cover every page reported so far.
        /// </summary>
        public int totalpaymentsCreated;
        public int totalpaymentsFailed;
        public int totalcustomerCreated;
        public int totalcustomerFailed;
        public int totalinvoiceCreated;
        public int totalinvoiceFailed;

        public List<string> invoiceErrorcodes = new List<string>();
        public List<string> paymentsErrorCodes = new List<string>();
       
        /// <summary>
        /// Report shape shared by both result builders; each count is stored as the decimal string
        /// produced by ToString.
        /// </summary>
        private class DTaskResultStat
        {
            public string authId;
            public string tId;
            public string paymentsCreated;
            public string paymentsFailed;
            public string invoiceCreated;
            public string invoiceFailed;
            public string customerCreated;
            public string customerFailed;
            public List<string> invoiceErrorcodes = new List<string>();
            public List<string> paymentsErrorCodes = new List<string>();
        }

        public object GetDTaskResultSerialized(string tId)
        {
            DTaskResultStat data = new DTaskResultStat();
            data.paymentsCreated = totalpaymentsCreated.ToString();
            data.paymentsFailed = totalpaymentsFailed.ToString();
            data.invoiceCreated = totalinvoiceCreated.ToString();
            data.invoiceFailed = totalinvoiceFailed.ToString();
            data.customerCreated = totalcustomerCreated.ToString();
            data.customerFailed = totalcustomerFailed.ToString();
            data.authId = QBProxy.GetCompanyFileAuthId();
            data.tId = tId;

            return data;
        }

        /// <summary>
        /// Takes copies of the current error-code lists, so the ResetCounters call that follows in
        /// SendDownloadALIVEStatusToQMT does not empty the report already queued.
        /// </summary>
        private object GetDTaskResult(string tId)
        {
            DTaskResultStat data = new DTaskResultStat();
            data.paymentsCreated = paymentsCreated.ToString();
            data.paymentsFailed = paymentsFailed.ToString();
            data.invoiceCreated = invoiceCreated.ToString();
            data.invoiceFailed = invoiceFailed.ToString();
            data.customerCreated = customerCreated.ToString();
            data.customerFailed = customerFailed.ToString();
            data.authId = QBProxy.GetCompanyFileAuthId();
            data.invoiceErrorcodes.AddRange(invoiceErrorcodes);
            data.paymentsErrorCodes.AddRange(paymentsErrorCodes);
            data.tId = tId;

            return data;
        }

        private void ResetCounters()
        {
            paymentsCreated = 0;
            paymentsFailed = 0;
            invoiceCreated = 0;
            invoiceFailed = 0;
            customerCreated = 0;
            customerFailed = 0;
            invoiceErrorcodes.Clear();
            paymentsErrorCodes.Clear();
        }

        public void SendDownloadALIVEStatusToQMT(TQTask myTaskObject, string tId)
        {
            TaskResponse taskResponse = myTaskObject.GetTaskResponseTemplate();
            taskResponse.taskResult = TASK_STATE.ALIVE;
            taskResponse.taskSpecificData = this.GetDTaskResult(tId);
            // Queued before the counters are folded into totals and reset, so each ALIVE report
            // carries one page's figures only. For example, 3 payments created on page one and 2
            // on page two give ALIVE reports of 3 and 2 and a final total of 5.
            ResultsQueue.GetResultsQueue().Add(ref taskResponse);

            totalpaymentsCreated += paymentsCreated;
            totalpaymentsFailed += paymentsFailed;
            totalcustomerCreated += customerCreated;
            totalcustomerFailed += customerFailed;
            totalinvoiceCreated += invoiceCreated;
            totalinvoiceFailed += invoiceFailed;

            ResetCounters();
        }
    }
}
