/*
 * Holds two more rebill update tasks, one for preferences and one for sales tax, plus the
 * environment check for sales tax. Each task turns its task_data into a PUT to an endpoint named
 * by its own settings key and retries once after a 401. Unless the task was cancelled or timed
 * out, it posts a DONE or FAILED TaskResponse that carries the company auth id and the tracing id.
 * UpdateSalesTaxGeneric is a lazily created shared instance; it allows running only when the
 * payment API is set up and a payment header collection can be obtained.
 */
using System;

namespace TaskQueue.PTQTaskFactory
{
    /// <summary>
    /// Result payload for the preference task: the company auth id and the request's tracing id.
    /// </summary>
    class updatePreferenceResults
    {
        public string authId;
        public string tId;
    }
    class UpdatePreferenceTask : ITask
    {
        #region Data Members
        public TQTask myTaskObject;
        /// <summary>
        /// Settings key whose value is the preference segment of the request path.
        /// </summary>
        private const string urlParameter = "MAS.Rebill.PreferenceUpdate";
        /// <summary>
        /// Built afresh by InitializeRequestModel at the start of every run.
        /// </summary>
        private RESTRequestModel requestModel;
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
            // tId comes from requestModel.Intuit_Tid, which is the id sent in the latest header
            // build.
            updatePreferenceResults msr = new updatePreferenceResults();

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
                // Cancellation before any work throws OperationCanceledException. It passes the
                // AggregateException handler and reaches the caller with no result queued.
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                TaskResponse myResponse = myTaskObject.GetTaskResponseTemplate();

                // Runs outside the inner try, so a failure while building the request is not
                // turned into a FAILED result.
                InitializeRequestModel(myTaskObject.task_data);
                RESTResponseModel responseModel = null;
                try
                {
                    if (RebillHelper.IsRebillV2Enabled(myTaskObject.cln_tkn) && myTaskObject.task_data != null)
                    {
                        int unAuthCounter = 0;
                        // At most one resend. After a first 401 the auth cache is reset and
                        // sign-in is re-checked before the next send; the second response is kept
                        // whatever its status.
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
                        // Non-200 responses, including a repeated 401, report the server's body as
                        // error details and its status as error_code.
                        myResponse.ErrorDetails = responseModel.Body;
                        myResponse.error_code = responseModel.StatusCode;
                        myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        myResponse.taskResult = TASK_STATE.FAILED;
                    }
                    else
                    {
                        // No request was made: either rebill V2 is disabled for this token or
                        // task_data is null.
                        myResponse.ErrorDetails = RebillHelper.REBILL_V2ENABLED_ERROR_STRING;
                        myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        myResponse.taskResult = TASK_STATE.FAILED;
                    }
                }
                catch (Exception ex)
                {
                    myResponse.ErrorDetails = ex.Message;
                    myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                    myResponse.taskResult = TASK_STATE.FAILED;
                    ManagedCommon.Utils.Tracing.TraceMessage.Error("Preference update to rebill service failed. Exception Details: " + ex.Message);
                }
                /*
                 * If we have been directed to cancel this task, we don't bother returning the response,
                 * we go silent.
                 */
                if (!myTaskObject.cln_tkn.IsCancellationRequested && !myTaskObject.is_timeOut)
                {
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
        /// Example: auth id A1, setting value prefs and record number 7 give the URL parameter
        /// A1/prefs/7, which is appended to the base URL. task_data itself becomes the JSON body.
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

    /// <summary>
    /// Gives fixed answers to the token and delete-on-failure questions (both true) and a live
    /// check of whether running is possible.
    /// </summary>
    class UpdateSalesTaxGeneric : IGeneric
    {
        #region Data Members
        private static UpdateSalesTaxGeneric updateSalesTaxGeneric = null;
        #endregion
        #region methods
        /// <summary>
        /// Creates the instance on the first call and returns that same instance on every later
        /// call.
        /// </summary>
        public static UpdateSalesTaxGeneric GetUpdateSalesTaxGeneric()
        {
            if (updateSalesTaxGeneric == null)
            {
                updateSalesTaxGeneric = new UpdateSalesTaxGeneric();
            }
            return updateSalesTaxGeneric;
        }
        #endregion
        #region IGeneric
        /// <summary>
        /// True only when QueueMonitor.PaymentApiInitialize is set and GetPayWebHeaderCollection
        /// returns a non-null collection. The flag is tested first, so the header call is skipped
        /// when the flag is false. An exception from that call is not caught here.
        /// </summary>
        public bool CanIRunInThisEnvironment()
        {
            bool RetVal = false;
            if (QueueMonitor.PaymentApiInitialize
                && QBProxy.Instance.GetPayWebHeaderCollection() != null)
            {
                RetVal = true;

            }
            else
            {
                RetVal = false;
            }
            return RetVal;
        }
        public bool DoINeedOAuthToken()
        {
            return true;
        }
        public bool DeleteOnFailure()
        {
            return true;
        }
        #endregion
    }
    /// <summary>
    /// Result payload for the sales tax task, with the same shape as the preference one.
    /// </summary>
    class updateSTResults
    {
        public string authId;
        public string tId;
    }
    class UpdateSalesTaxTask : ITask
    {
        #region Data Members
        public TQTask myTaskObject;
        /// <summary>
        /// Settings key whose value names the sales tax segment of the request path.
        /// </summary>
        private const string urlParameter = "MAS.Rebill.SalesTaxUpdate";
        private RESTRequestModel requestModel;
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
            updateSTResults msr = new updateSTResults();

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
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                TaskResponse myResponse = myTaskObject.GetTaskResponseTemplate();

                // As in the preference task, the cancellation check and request building sit
                // outside the inner try, so their exceptions are not reported as FAILED results.
                InitializeRequestModel(myTaskObject.task_data);
                RESTResponseModel responseModel = null;
                try
                {
                    if (RebillHelper.IsRebillV2Enabled(myTaskObject.cln_tkn) && myTaskObject.task_data != null)
                    {
                        int unAuthCounter = 0;
                        // The loop ends after the second send at the latest. For example, statuses
                        // 401 then 500 give FAILED with error_code 500 and the second response's
                        // body.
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
                        // Taken when IsRebillV2Enabled is false or task_data is null, because
                        // responseModel then stays null.
                        myResponse.ErrorDetails = RebillHelper.REBILL_V2ENABLED_ERROR_STRING;
                        myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                        myResponse.taskResult = TASK_STATE.FAILED;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in sending or mapping becomes a FAILED result carrying its
                    // message and is logged, so a result is still posted unless the task was
                    // cancelled or timed out.
                    myResponse.ErrorDetails = ex.Message;
                    myResponse.taskSpecificData = BuildTaskSpecificData(requestModel.Intuit_Tid);
                    myResponse.taskResult = TASK_STATE.FAILED;
                    ManagedCommon.Utils.Tracing.TraceMessage.Error("SalesTax update to rebill service failed. Exception Details: " + ex.Message);
                }
                /*
                 * If we have been directed to cancel this task, we don't bother returning the response,
                 * we go silent.
                 */
                if (!myTaskObject.cln_tkn.IsCancellationRequested && !myTaskObject.is_timeOut)
                {
                    ResultsQueue queue = ResultsQueue.GetResultsQueue();
                    queue.Add(ref myResponse);
                }
            }
            catch (AggregateException x)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error(x.Message);
            }
        }
        private void InitializeRequestModel(string taskData)
        {
            // Same URL layout as the other update tasks (auth id, setting value, record number),
            // with the task data as the body and PUT as the method.
            requestModel = RESTRequestModel.GetRequestModel(SERVICE_AUTHORIZATION.OAUTH1);
            string rec_num = RebillHelper.ExtractRecnum(taskData);
            requestModel.URLParameter = string.Format("{0}/{1}/{2}", QBProxy.GetCompanyFileAuthId(), QBProxy.GetSBSSettingsParameterFor(urlParameter), rec_num);
            requestModel.Body = taskData;
            requestModel.Method = "PUT";
        }
    }

}
