/*
 * Sends one customer record from task_data to the rebill cloud as a PUT and posts the outcome to
 * the results queue. InitializeTaskModel builds the request from the record's extId. ExecuteTask
 * sends it only when the stored rebill v2 flag is true. BuildTaskSpecificData attaches authId and
 * the request's tid to every result. No follow-up task is scheduled.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;
    using System;

    public class UploadCustomerResults
    {
        public string authId;
        public string tId;
    }

    internal class UpdateCustomerTask : ITask
    {
        public TQTask myTaskObject;
        private RESTRequestModel requestModel;
        /// <summary>
        /// Name of the SBS setting whose value forms the middle segment of the request URL.
        /// </summary>
        const String urlParameter = "MAS.Rebill.CustomerUpdate";

        public TQTask tqTaskObject
        {
            get { return myTaskObject; }
            set { myTaskObject = value; }
        }

        public object BuildTaskSpecificData(string tId)
        {
            return new UploadCustomerResults
            {
                authId = QBProxy.GetCompanyFileAuthId(),
                tId = tId
            };
        }

        public void ExecuteTask()
        {
            try
            {
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                TaskResponse results = myTaskObject.GetTaskResponseTemplate();
                // This call sits outside the inner try, so task_data that cannot be parsed for
                // extId escapes ExecuteTask instead of producing a FAILED result.
                InitializeTaskModel(myTaskObject.task_data);
                RESTResponseModel responseModel = null;

                try
                {
                    // first check if user is rebill V2 enabled
                    if (RebillHelper.IsRebillV2Enabled(myTaskObject.cln_tkn) && myTaskObject.task_data != null)
                    {
                        int retryCount = 0;
                        const int maxRetries = 1;
                        // Trace: a first 401 triggers the refresh below, sets retryCount to 1 and
                        // loops, since 1 <= maxRetries. The second response, whatever its status,
                        // breaks out because retryCount is no longer 0, so at most two requests
                        // are sent. A null response throws on StatusCode and is reported FAILED by
                        // the catch below.
                        do
                        {
                            // make customer update request to rebill cloud
                            responseModel = RebillHelper.SendRequstToRebillCloud(ref requestModel);

                            // if unauthorized intially then again new token is get generated
                            if (responseModel.StatusCode == 401 && retryCount == 0)
                            {
                                // Runs only on the first 401: the payment auth cache is
                                // reinitialized and the sign-in check is called with false before
                                // the request is resent.
                                Boolean isSignedIn = false;
                                QBProxy.Instance.InitalizePaymentAuthCache();
                                QBProxy.Instance.IsUserSignedinToPayments(isSignedIn);
                                retryCount++;
                            }
                            //break if no issue or finish retries
                            else
                                break;

                        } while (retryCount <= maxRetries);

                        retryCount = 0;
                    }

                    // verify response
                    if (responseModel!=null && responseModel.StatusCode == 200)
                    {
                        results.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        results.taskResult = TASK_STATE.DONE;
                    }
                    else if(responseModel!=null)
                    {
                        results.ErrorDetails = responseModel.Body;
                        results.error_code = responseModel.StatusCode;
                        results.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        results.taskResult = TASK_STATE.FAILED;
                    }
                    else
                    {
                        results.ErrorDetails = RebillHelper.REBILL_V2ENABLED_ERROR_STRING;
                        results.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        results.taskResult = TASK_STATE.FAILED;
                    }
                }
                catch (Exception ex)
                {
                    results.ErrorDetails = ex.Message;
                    results.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                    results.taskResult = TASK_STATE.FAILED;
                    TraceMessage.Error("Customer update to rebill service failed. Exception Details: " + ex.Message);
                }

                // A cancelled or timed-out run posts nothing.
                if (!myTaskObject.cln_tkn.IsCancellationRequested && !myTaskObject.is_timeOut)
                {
                    ResultsQueue.GetResultsQueue().Add(ref results);
                }
            }
            catch (AggregateException ex)
            {
                TraceMessage.Error(ex.Message);
            }
        }

        /// <summary>
        /// Uses OAUTH1 and a URL of the form "&lt;auth id&gt;/&lt;setting value&gt;/&lt;extId&gt;";
        /// for example, task_data with extId "42" ends the URL in "/42". The whole task_data is
        /// sent unchanged as the PUT body.
        /// </summary>
        private void InitializeTaskModel(string taskData)
        {
            //Get REST Request Model and populate
            requestModel = RESTRequestModel.GetRequestModel(SERVICE_AUTHORIZATION.OAUTH1);

            string recnum = RebillHelper.ExtractRecnum(taskData);
            requestModel.URLParameter = String.Format(
                "{0}/{1}/{2}",
                QBProxy.GetCompanyFileAuthId(),
                QBProxy.GetSBSSettingsParameterFor(urlParameter),
                recnum);
            requestModel.Body = taskData;
            requestModel.Method = "PUT";
        }
    }
}
