/*
 * Builds an OAuth 1 header for a payment API request from stored credentials, returning an empty
 * string when the payment API is not initialized or building the header throws.
 */
using ManagedCommon.Utils.Tracing;
using System;

namespace TaskQueue.PTQTaskFactory
{
    public class ConstructOAUTH1
    {
        public static string GetOAUTH1AuthString(string url, string requestMethod)
        {
            string authString = string.Empty;
            try
            {
                if (QueueMonitor.PaymentApiInitialize)
                {
                    Intuit.IntuitSyncManager.SyncManagerServiceCommonTypes.OAuthCredentials oAuth = QBProxy.Instance.GetPayOAuthCredentials();
                    // new Uri throws on a null or malformed url, which the catch below absorbs.
                    authString = ManagedCommon.Utils.OAuthBase.GetOAuthHeader(new Uri(url), requestMethod, oAuth.ConsumerKey, oAuth.ConsumerKeySecret, oAuth.AccessKey, oAuth.AccessKeySecret);
                }
            }
            catch (Exception oAuthException)
            {
                // Resetting keeps the failure result empty, so callers cannot tell a failure apart
                // from an uninitialized API.
                authString = string.Empty;
                #region Trace_logging
                TraceMessage.Error("Exception occurred in while generating Auth string. Details: " + oAuthException.Message);
                #endregion

            }
            return authString;
        }
    }
}
