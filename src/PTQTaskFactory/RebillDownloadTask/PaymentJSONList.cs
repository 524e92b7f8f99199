/*
 * Holds a public, mutable list of PaymentJSON payment records.
 */
using System.Collections.Generic;

namespace TaskQueue.PTQTaskFactory.RebillDownloadTask
{
    public class PaymentJSONList
    {
        public List <PaymentJSON> payments;

        /// <summary>
        /// Leaves payments null until something assigns it.
        /// </summary>
        public PaymentJSONList()
        {

        }
              
    }
}
