/*
 * Runs a queued task that sends the task's data as a PUT to the rebill line-item endpoint and
 * posts the outcome to the results queue. ExecuteTask builds the request from task_data and sends
 * it only when rebill V2 is enabled and task_data is non-null. After a 401 it refreshes auth and
 * retries once, then maps the final response to DONE or FAILED together with the tracing id. No
 * result is posted when the task was cancelled or timed out.
 */
using System;
using ManagedCommon.Utils;

namespace TaskQueue.PTQTaskFactory
{
    class UpdateLineItemTask : ITask
    {
        #region Data Members
        public TQTask myTaskObject;
        /// <summary>
        /// Settings key whose value becomes the middle segment of the URL path.
        /// </summary>
        private const string urlParameter = "MAS.Rebill.LineItemUpdate";
        /// <summary>
        /// Recreated by InitializeRequestModel on each ExecuteTask call.
        /// </summary>
        RESTRequestModel requestModel;
        #endregion
        #region Properties
        public TQTask tqTaskObject
        {
            get
            {
                return this.myTaskObject;
            }
            set
            {
                this.myTaskObject = value;
            }
        }
        #endregion

        #region BuildTaskSpecificData

        /*********************************************************************
       * 
       * Routine Name: BuildTaskSpecificData()
       * 
       * Description: This routine builds the structure, that is sent with the
       * results back to the View (UI).
       * 
       *
       *********************************************************************/

        public object BuildTaskSpecificData(string tId)
        {
            // Result payload: the company auth id plus the tId passed in, which callers take from
            // requestModel.Intuit_Tid.
            updateLineItemResults msr = new updateLineItemResults();

            msr.authId = QBProxy.GetCompanyFileAuthId();
            msr.tId = tId;
            return msr;
        }
        #endregion
        /*********************************************************************
      * 
      * Routine Name: ExecuteTask()
      * 
      * Description: This routine handles the actual execution of the task.
      * 
      *
      *********************************************************************/
        public void ExecuteTask()
        {
            try
            {
                // A cancelled task leaves here by throwing OperationCanceledException. The
                // AggregateException handler at the end does not catch it, so it reaches the
                // caller.
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                TaskResponse myResponse = myTaskObject.GetTaskResponseTemplate();

                InitializeRequestModel(myTaskObject.task_data);
                RESTResponseModel responseModel = null;
                try
                {
                    if (RebillHelper.IsRebillV2Enabled(myTaskObject.cln_tkn) && myTaskObject.task_data != null)
                    {
                        int unAuthCounter = 0;
                        // Sends at most twice. The first 401 refreshes the payment auth cache and
                        // re-checks sign-in, then the request is resent; any other status, or a
                        // second 401, ends the loop. For example, 401 then 200 gives DONE, while
                        // 401 then 401 gives FAILED with code 401.
                        while (true)
                        {
                            responseModel = RebillHelper.SendRequstToRebillCloud(ref requestModel);
                            if (responseModel.StatusCode == 401 && unAuthCounter == 0)
                            {
                                QBProxy.Instance.InitalizePaymentAuthCache();
                                Boolean error = false;
                                QBProxy.Instance.IsUserSignedinToPayments(error);// this is to make sure the user is still signed in
                                unAuthCounter++;
                            }
                            else
                            {
                                break;
                            }
                        }
                        unAuthCounter = 0;
                    }

                    if (responseModel != null && responseModel.StatusCode == 200)
                    {
                        myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        myResponse.taskResult = TASK_STATE.DONE;
                    }
                    else if (responseModel != null)
                    {
                        myResponse.ErrorDetails = responseModel.Body;
                        myResponse.error_code = responseModel.StatusCode;
                        myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        myResponse.taskResult = TASK_STATE.FAILED;
                    }
                    else
                    {
                        // Reached only when nothing was sent, that is when rebill V2 is off or
                        // task_data is null; no error_code is set on this path.
                        myResponse.ErrorDetails = RebillHelper.REBILL_V2ENABLED_ERROR_STRING;
                        myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        myResponse.taskResult = TASK_STATE.FAILED;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from sending or from mapping the response end as FAILED with the
                    // exception message. requestModel was built before this try, so its tracing id
                    // is still available here.
                    myResponse.ErrorDetails = ex.Message;
                    myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                    myResponse.taskResult = TASK_STATE.FAILED;
                    ManagedCommon.Utils.Tracing.TraceMessage.Error("LineItem update to rebill service failed. Exception Details: " + ex.Message);
                }
                /*
                 * If we have been directed to cancel this task, we don't bother returning the response,
                 * we go silent.
                 */
                if (!myTaskObject.cln_tkn.IsCancellationRequested && !myTaskObject.is_timeOut)
                {
                    // Timed-out tasks are dropped as well, not only cancelled ones.
                    ResultsQueue queue = ResultsQueue.GetResultsQueue();
                    queue.Add(ref myResponse);
                }
            }
            catch (AggregateException x)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error(x.Message);
            }
        }
        /// <summary>
        /// The URL path becomes auth id, then the setting value, then the record number, for
        /// example A1/items/7. The raw task_data is sent unchanged as the body, with OAUTH1
        /// authorization.
        /// </summary>
        private void InitializeRequestModel(string taskData)
        {
            requestModel = RESTRequestModel.GetRequestModel(SERVICE_AUTHORIZATION.OAUTH1);
            string rec_num = RebillHelper.ExtractRecnum(taskData);
            requestModel.URLParameter = string.Format("{0}/{1}/{2}", QBProxy.GetCompanyFileAuthId(), QBProxy.GetSBSSettingsParameterFor(urlParameter), rec_num);
            requestModel.Body = taskData;
            requestModel.Method = "PUT";
        }
    }
}
