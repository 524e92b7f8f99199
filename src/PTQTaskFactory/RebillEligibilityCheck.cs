/*
 * Checks whether the company file is eligible for rebill, stores the returned flags as preferences
 * and schedules the next check. A REBILL_ELIGIBILITY_CHECK task fetches the JSON with a GET built
 * by InitializeTaskModel. A REBILL_ELIGIBILITY_NOTIFICATION task takes the same JSON from its
 * task_data. On success, UpdateRebillStatus writes each present flag to the TQ preferences and
 * BuildTaskSpecificData copies two of them into the result. Unless the run was cancelled or timed
 * out, the result carries a new REBILL_ELIGIBILITY_CHECK subtask whose delay comes from the
 * failure state, a retry header or the eligibility flags.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Threading;

    /// <summary>
    /// Task-specific payload; the two flag fields stay null when the response lacks them or when
    /// the call failed.
    /// </summary>
    class RebillEligibilityResults
    {
        public string authId;
        public string tId;
        public string rebillMerchant;
        public string rebillV2Enabled;
    }

    class RebillEligibilityCheck : ITask
    {
        public TQTask myTaskObject;

        /// <summary>
        /// Built fresh by InitializeTaskModel at the start of every ExecuteTask; its tid is
        /// reported in every result, including failures.
        /// </summary>
        private RESTRequestModel taskModel;

        public TQTask tqTaskObject
        {
            get { return myTaskObject; }
            set { myTaskObject = value; }
        }

        /// <summary>
        /// An empty rebillJSON, as passed on failure, yields only authId and tId. Otherwise the
        /// JSON is deserialized and only non-null flags are copied, so a response without
        /// Rebillv2Enabled leaves rebillV2Enabled null.
        /// </summary>
        public object BuildTaskSpecificData(string tId, string rebillJSON)
        {
            RebillEligibilityResults taskEligibilityResults = new RebillEligibilityResults();
            taskEligibilityResults.authId = QBProxy.GetCompanyFileAuthId();
            taskEligibilityResults.tId = tId;
            if (!string.IsNullOrEmpty(rebillJSON))
            {
                var javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var eligibilityRESTResponse = javaScriptSerializer.Deserialize<EligibilityRESTResponse>(rebillJSON);
                if (eligibilityRESTResponse.RebillMerchant != null)
                    taskEligibilityResults.rebillMerchant = eligibilityRESTResponse.RebillMerchant;
                if (eligibilityRESTResponse.Rebillv2Enabled != null)
                    taskEligibilityResults.rebillV2Enabled = eligibilityRESTResponse.Rebillv2Enabled;
            }

            return taskEligibilityResults;
        }

        public void ExecuteTask()
        {
            string rebillJSON = string.Empty;
            RESTResponseModel responseModel = null;
            try
            {
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                TaskResponse results = myTaskObject.GetTaskResponseTemplate();

                // This call sits outside the inner try, so a failure while building the request
                // does not become a FAILED result. It escapes ExecuteTask unless it is an
                // AggregateException.
                InitializeTaskModel();

                try
                {
                    // Any task type other than the check, such as the notification type tested
                    // below, skips the REST call and reads the eligibility JSON straight from
                    // task_data.
                    if (myTaskObject.taskType == TASK_TYPE.REBILL_ELIGIBILITY_CHECK)
                    {
                        //get query
                        RESTApiWrapper restWrapper = new RESTApiWrapper();
                        responseModel = restWrapper.GetRESTResponse(ref taskModel);
                        if (responseModel != null)
                            rebillJSON = responseModel.Body;
                    }
                    else
                        rebillJSON = myTaskObject.task_data;

                    // A notification always counts as a success, whatever its task_data holds; a
                    // check succeeds only on HTTP 200. A check whose wrapper returned null matches
                    // neither branch, so taskResult keeps whatever the response template set.
                    if (myTaskObject.taskType == TASK_TYPE.REBILL_ELIGIBILITY_NOTIFICATION ||
                        (responseModel != null && responseModel.StatusCode == 200))
                    {
                        // Preferences are written before the result is built; if deserialization
                        // or the write throws, the catch below reports FAILED with empty flags.
                        UpdateRebillStatus(rebillJSON);

                        results.taskSpecificData = BuildTaskSpecificData(taskModel.Intuit_Tid, rebillJSON);
                        results.taskResult = TASK_STATE.DONE;
                    }
                    else if(responseModel != null)
                    {
                        results.ErrorDetails = responseModel.Body;
                        results.error_code = responseModel.StatusCode;
                        results.taskSpecificData = BuildTaskSpecificData(taskModel.Intuit_Tid, "");
                        results.taskResult = TASK_STATE.FAILED;
                    }
                }
                catch (Exception ex)
                {
                    results.ErrorDetails = ex.Message;
                    results.taskResult = TASK_STATE.FAILED;
                    results.taskSpecificData = BuildTaskSpecificData(taskModel.Intuit_Tid, "");
                    TraceMessage.Error("Rebill eligiblity check failed" + ex.Message);
                }

                // The follow-up is added for both task types and after failures too, so the check
                // keeps rescheduling itself until a run is cancelled or times out.
                if (!myTaskObject.cln_tkn.IsCancellationRequested && !myTaskObject.is_timeOut)
                {
                    // add a subtask for eligibility check

                    results.addSubTask = true;
                    results.taskObject = new PTQModel.tq_task_queue();
                    results.taskObject.task_owner_value = "admin";
                    results.taskObject.task_type = TaskHelper.GetTaskTypeString(TASK_TYPE.REBILL_ELIGIBILITY_CHECK);
                    results.taskObject.task_data = "REBILLELIGIBILITYCHECK";
                    results.taskObject.linked_entity_type = TaskHelper.GetLinkedTransTypeAsString(LINKED_ENTITY_TYPE.LET_NONE);
                    results.taskObject.linked_entity_id = "NO_ID";

                    DateTime scheduledTime = DateTime.UtcNow;
                    double retryAfterDays = 1.0;
                    // Delay rules: a FAILED run retries in 1 day. Otherwise a parsable retry
                    // header wins; for example, a value of 3600 schedules the run 1 hour ahead.
                    // Without one, the eligibility flags choose between 2 hours, 1 day and 7 days.
                    if (results.taskResult == TASK_STATE.FAILED)
                    {
                        scheduledTime = scheduledTime.AddDays(retryAfterDays);
                    }
                    else
                    {
                        string noOfSecsToRerun = string.Empty;
                        double retryAfterSeconds = 0;

                        if (responseModel != null && responseModel.Header.Count > 0)
                        {
                            // Matches header keys without regard to case and reads the value at
                            // the same index, stopping at the first match. With no such header,
                            // noOfSecsToRerun stays empty and TryParse fails.
                            for (int i = 0; i < responseModel.Header.Count; i++)
                            {
                                if (string.Equals(responseModel.Header.Keys[i].ToString(), "intuit_retry_after_seconds", StringComparison.OrdinalIgnoreCase))
                                {
                                    noOfSecsToRerun = ((NameValueCollection)(responseModel.Header))[i].ToString();
                                    break;
                                }
                            }
                        }

                        if (double.TryParse(noOfSecsToRerun, out retryAfterSeconds))
                            scheduledTime = scheduledTime.AddSeconds(retryAfterSeconds);
                        else
                        {
                            // Deserialized separately from UpdateRebillStatus. A failure here is
                            // outside the inner try and leaves ExecuteTask without queuing a
                            // result, unless it is an AggregateException.
                            var javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                            var eligibilityRESTResponse = javaScriptSerializer.Deserialize<EligibilityRESTResponse>(rebillJSON);
                            // A missing body, or a rebill merchant not yet on v2, is rechecked in
                            // 2 hours. A missing flag matches neither "True" nor "False".
                            if ( eligibilityRESTResponse == null ||
                                (string.Equals(eligibilityRESTResponse.RebillMerchant, "True", StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(eligibilityRESTResponse.Rebillv2Enabled, "False", StringComparison.OrdinalIgnoreCase)))
                                scheduledTime = scheduledTime.AddHours(2);
                            else
                            {
                                // Trace: RebillMerchant "false" gives 1 day. RebillMerchant "true"
                                // with Rebillv2Enabled "true" falls to the else and gives 7 days,
                                // as does a response with RebillMerchant missing.
                                if (string.Equals(eligibilityRESTResponse.RebillMerchant, "False", StringComparison.OrdinalIgnoreCase))
                                    scheduledTime = scheduledTime.AddDays(retryAfterDays);
                                else
                                {
                                    // User is deemed eligible
                                    retryAfterDays = 7.0;
                                    scheduledTime = scheduledTime.AddDays(retryAfterDays);
                                }
                            }
                        }
                    }

                    // Each follow-up starts with retry_count 0 and expires one day after its
                    // scheduled time; for example, one scheduled in 2 hours expires in 26.
                    results.taskObject.retry_count = 0;
                    results.taskObject.scheduled_date = scheduledTime;
                    results.taskObject.expiry_date = scheduledTime.AddDays(1.0);

                    ResultsQueue.GetResultsQueue().Add(ref results);
                }
            }
            catch (AggregateException ex)
            {
                TraceMessage.Error(ex.Message);
            }
        }

        /// <summary>
        /// Uses SIMPLE_AUTH and a URL of the form "&lt;auth id&gt;/&lt;setting value&gt;", where
        /// the second part is the SBS setting named MAS.Rebill.Eligibility.
        /// </summary>
        private void InitializeTaskModel()
        {
            //Get REST Request Model and populate
            taskModel = RESTRequestModel.GetRequestModel(SERVICE_AUTHORIZATION.SIMPLE_AUTH);
            taskModel.URLParameter = String.Format(
                "{0}/{1}",
                QBProxy.GetCompanyFileAuthId(),
                QBProxy.GetSBSSettingsParameterFor("MAS.Rebill.Eligibility"));
            taskModel.Method = "GET";
        }

        /// <summary>
        /// Maps each non-null field of the response onto its RebillHelper preference key and writes
        /// all of them in one WritePreference call. For example, a body with only RebillMerchant
        /// "True" writes a single REBILL_MERCHANT row, and a body with no fields writes an empty
        /// list. If rebillJSON deserializes to null, the first field access throws.
        /// </summary>
        private void UpdateRebillStatus(String rebillJSON)
        {
            var javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var eligibilityRESTResponse = javaScriptSerializer.Deserialize<EligibilityRESTResponse>(rebillJSON);
            PrefDataWrite taskIdData = new PrefDataWrite();
            List<PrefDataWrite> dataList = new System.Collections.Generic.List<PrefDataWrite>();

            // Update REBILL_MERCHANT preference in TQ DB
            if (eligibilityRESTResponse.RebillMerchant != null)
            {
                taskIdData.key = RebillHelper.REBILL_MERCHANT;
                taskIdData.value = eligibilityRESTResponse.RebillMerchant;
                dataList.Add(taskIdData);
            }
            // Update REBILL_V2ENABLED preference in TQ DB
            if (eligibilityRESTResponse.Rebillv2Enabled != null)
            {
                // A new PrefDataWrite per key is needed because the list holds references; reusing
                // taskIdData would make every entry carry the last key and value.
                taskIdData = new PrefDataWrite();
                taskIdData.key = RebillHelper.REBILL_V2ENABLED;
                taskIdData.value = eligibilityRESTResponse.Rebillv2Enabled;
                dataList.Add(taskIdData);
            }
            // Update SEND_CUSTOMER_CREATE preference in TQ DB
            if (eligibilityRESTResponse.SendCustomerCreations != null)
            {
                taskIdData = new PrefDataWrite();
                taskIdData.key = RebillHelper.SEND_CUSTOMER_CREATE;
                taskIdData.value = eligibilityRESTResponse.SendCustomerCreations;
                dataList.Add(taskIdData);
            }
            // Update SEND_CUSTOMER_UPDATE preference in TQ DB
            if (eligibilityRESTResponse.SendCustomerUpdates != null)
            {
                taskIdData = new PrefDataWrite();
                taskIdData.key = RebillHelper.SEND_CUSTOMER_UPDATE;
                taskIdData.value = eligibilityRESTResponse.SendCustomerUpdates;
                dataList.Add(taskIdData);
            }
            // Update SEND_LINE_ITEM_CREATE preference in TQ DB
            if (eligibilityRESTResponse.SendLineItemCreations != null)
            {
                taskIdData = new PrefDataWrite();
                taskIdData.key = RebillHelper.SEND_LINE_ITEM_CREATE;
                taskIdData.value = eligibilityRESTResponse.SendLineItemCreations;
                dataList.Add(taskIdData);
            }
            // Update SEND_LINE_ITEM_UPDATE preference in TQ DB
            if (eligibilityRESTResponse.SendLineItemUpdates != null)
            {
                taskIdData = new PrefDataWrite();
                taskIdData.key = RebillHelper.SEND_LINE_ITEM_UPDATE;
                taskIdData.value = eligibilityRESTResponse.SendLineItemUpdates;
                dataList.Add(taskIdData);
            }
            // Update SEND_SALES_TAX_CREATE preference in TQ DB
            if (eligibilityRESTResponse.SendSalesTaxItemCreations != null)
            {
                taskIdData = new PrefDataWrite();
                taskIdData.key = RebillHelper.SEND_SALES_TAX_CREATE;
                taskIdData.value = eligibilityRESTResponse.SendSalesTaxItemCreations;
                dataList.Add(taskIdData);
            }
            // Update SEND_SALES_TAX_UPDATE preference in TQ DB
            if (eligibilityRESTResponse.SendSalesTaxItemUpdates != null)
            {
                taskIdData = new PrefDataWrite();
                taskIdData.key = RebillHelper.SEND_SALES_TAX_UPDATE;
                taskIdData.value = eligibilityRESTResponse.SendSalesTaxItemUpdates;
                dataList.Add(taskIdData);
            }

            // The token is copied into a local because WritePreference takes it by ref.
            CancellationToken cnclTkn = myTaskObject.cln_tkn;

            TQAPI.WritePreference(dataList, false, ref cnclTkn);

        }
    }

    /// <summary>
    /// Deserialization target for the eligibility JSON; every flag is kept as text and compared
    /// against "True" or "False" without regard to case.
    /// </summary>
    class EligibilityRESTResponse
    {
        public string RebillMerchant { get; set; }
        public string Rebillv2Enabled { get; set; }
        public string SendCustomerCreations { get; set; }
        public string SendCustomerUpdates { get; set; }
        public string SendSalesTaxItemCreations { get; set; }
        public string SendSalesTaxItemUpdates { get; set; }
        public string SendLineItemCreations { get; set; }
        public string SendLineItemUpdates { get; set; }
    }
}
