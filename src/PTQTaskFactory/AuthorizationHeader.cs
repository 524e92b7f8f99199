/*
 * Supplies the Authorization header source for OAuth-style requests. GetWebHeader returns the
 * payment header collection from QBProxy only when QueueMonitor.PaymentApiInitialize is true, and
 * returns null when that flag is false or the fetch throws, logging the error.
 */
using System;
using System.Net;
using ManagedConfigEngine;
using System.Security.Cryptography;

namespace TaskQueue.PTQTaskFactory
{
    public class AuthorizationHeader
    {       
        public static WebHeaderCollection GetWebHeader()
        {
            WebHeaderCollection header = null; //default
            try
            {                
                if (QueueMonitor.PaymentApiInitialize)
                {
                    header = QBProxy.Instance.GetPayWebHeaderCollection();
                }
            }
            catch (Exception ex)
            {
               header = null;
               ManagedCommon.Utils.Tracing.TraceMessage.Error("Error while fetching webheader. Details: " + ex.Message);
            }
            return header;
        }               
    }
}
