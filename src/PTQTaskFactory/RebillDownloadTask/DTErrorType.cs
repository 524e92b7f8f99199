using ManagedCommon.Utils.Tracing;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace TaskQueue.PTQTaskFactory.RebillDownloadTask
{
    /// <summary>
    /// DtErrorType, Error Type return from Customer SDK Query
    /// </summary>
    public enum DTErrorType
    {
        /// <summary>
        /// The per-payment result: skip to the next payment, or stop the whole download.
        /// </summary>
        CONTINUE_TO_NEXT_PAYMENT,
        ABORT_ALL
    }
}
