/*
 * Runs a paged payment download: it opens an SDK connection, then repeatedly reads the last
 * processed payment ID from preferences. It fetches the next page of up to 10 payments from the
 * Rebill cloud REST service and passes each valid payment to SDKQueryBuilder. Each handled
 * payment's ID is stored back as the new last ID, so the next page request, or a later run,
 * resumes after it. After every non-empty page an ALIVE status with that page's counts is queued,
 * and the loop ends on an empty page or a failure. A final DONE or FAILED response carries the
 * running totals and can carry a fresh download task to keep the cycle going.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Web.Script.Serialization;

using QM = ManagedCommon.Utils.Tracing;
using ManagedCommon;

using TaskQueue.PTQTaskFactory.RebillDownloadTask;
using System.Runtime.InteropServices.ComTypes;

namespace TaskQueue.PTQTaskFactory
{
    public  class DownloadTask : ITask
    {
        /// <summary>
        /// Loop control values: SUCCESSFUL fetches another page, NO_DATA ends the run as done, and
        /// FAILED ends it as failed.
        /// </summary>
        public enum DTask_Results
        {
            TASK_SUCCESSFUL = 0,
            TASK_FAILED = 1,
            TASK_NO_DATA = 2,
        }
        private const string LAST_PAYMENT_ID="LAST_PAYMENT_ID";
        /// <summary>
        /// errorDescription and errorCode are written by the fetch, by page processing and, through
        /// ref parameters, by SDKQueryBuilder; the last writer wins and feeds the FAILED response.
        /// </summary>
        private string errorDescription =   string.Empty;
        /// <summary>
        /// Passed to WritePreference as its wait flag whenever the last payment ID is saved;
        /// changed through SetBlockMeValue.
        /// </summary>
        private bool waitForCompletion = true;
        private int errorCode;
        public TQTask myTaskObject;
        public TQTask tqTaskObject
        {
            get
            {
                return myTaskObject;
            }
            set
            {
                myTaskObject = value;          }
        }

        public void SetBlockMeValue(bool wait)
        {
            waitForCompletion = wait;
        }
        public void ExecuteTask()
        {
            Int64 lastPaymentId = -1;
            DTDownloadResults dtDownloadResults = new DTDownloadResults();
            // Defaults that reach the FAILED response if no later step records a more specific
            // error.
            errorCode = -1;
            errorDescription = "Unknown error";
            DTask_Results taskResult = DTask_Results.TASK_SUCCESSFUL;
            RebillPaymentsJSON rPaymentsJSON = null;
            string tId = string.Empty;
            System.Threading.CancellationToken cnclTkn = myTaskObject.GetCancellationToken();
            try
            {
                if (TQAPI.OpenSDKConnection(ref cnclTkn))
                {
                    do
                    {
                        // Checked at the top of each page; the OperationCanceledException it
                        // throws is caught below and turns the run into TASK_FAILED with that
                        // exception's message.
                        myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                        rPaymentsJSON = null;
                        // Re-read on each page because ProcessRebillJSONData has just stored the
                        // last handled payment ID; with nothing stored the request uses -1.
                        lastPaymentId = GetLastPaymentID();

                        // Page size is fixed at 10; tId receives the request's transaction ID and
                        // is attached to every report.
                        taskResult = GetDataFromRebillCloud(lastPaymentId, 10, ref rPaymentsJSON, out tId);
                        if (taskResult == DTask_Results.TASK_SUCCESSFUL)
                        {
                            if (rPaymentsJSON != null && rPaymentsJSON.payments != null &&
                                rPaymentsJSON.payments.Count > 0)
                            {
                                taskResult = ProcessRebillJSONData(rPaymentsJSON, ref dtDownloadResults);
                                dtDownloadResults.totalDownloaded += rPaymentsJSON.payments.Count;
                                // Sent even when processing of the page failed part way, so the
                                // partial counts still reach the queue and the totals.
                                dtDownloadResults.SendDownloadALIVEStatusToQMT(myTaskObject, tId);
                            }
                            else
                            {
                                // An empty or missing payment list ends the loop without error,
                                // and the run is reported as DONE.
                                taskResult = DTask_Results.TASK_NO_DATA;
                            }
                        }
                        rPaymentsJSON = null;
                    } while (taskResult == DTask_Results.TASK_SUCCESSFUL);
                }
                else
                {
                    QM.TraceMessage.Error("ProcessRebillJSONData: SDKConnection.OpenSDKConnection() failed");
                    errorDescription = "Opening SDKConnection failed";
                    taskResult = DTask_Results.TASK_FAILED;    
                }
            }
            catch (Exception ex)
            {
                QM.TraceMessage.Error(ex.Message);
                errorDescription = ex.Message;
                taskResult = DTask_Results.TASK_FAILED;    
            }
            finally {
                TQAPI.CloseSDKConnection();
            }
           
            // If no new payments or processing completed successfully
            TaskResponse taskResponse = myTaskObject.GetTaskResponseTemplate();
            if (taskResult == DTask_Results.TASK_SUCCESSFUL||taskResult == DTask_Results.TASK_NO_DATA)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Info("Download of Payments and Invoices completed successfully");
                taskResponse.taskResult = TASK_STATE.DONE;
                taskResponse.taskSpecificData = dtDownloadResults.GetDTaskResultSerialized(tId);
                taskResponse.addSubTask = true;
                taskResponse.taskObject = GetNewDownloadTask();
            }
            else
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Info("SDK download has been aborted. Check the logs");
                taskResponse.taskResult = TASK_STATE.FAILED;
                taskResponse.taskSpecificData = dtDownloadResults.GetDTaskResultSerialized(tId);
                taskResponse.ErrorDetails = String.IsNullOrEmpty(errorDescription) ? "SDK download has been aborted. Check the logs" : errorDescription;
                taskResponse.error_code = errorCode;
                // On FAILURE Retry Donwload after 1 hour.
                taskResponse.next_execution_date = DateTime.UtcNow.AddHours(1);                
                // The follow-up task is added only when no retries remain, so the download cycle
                // continues after this task's retries are used up.
                if(myTaskObject.pendingRetries==0)
                {
                    taskResponse.addSubTask = true;
                    taskResponse.taskObject = GetNewDownloadTask();

                }
            }
            ResultsQueue.GetResultsQueue().Add(ref taskResponse);
            ManagedCommon.Utils.Tracing.TraceMessage.Info("Download task reults are updated to the queue. Task Exitng.");
        }
        /// <summary>
        /// Builds the next download task record. With the default DTASK_VALIDITY of 12 it is
        /// scheduled 12 hours from now and expires 12 hours after that, 24 hours from now, with
        /// DTASK_RETRY_COUNT retries (12 by default).
        /// </summary>
        private PTQModel.tq_task_queue GetNewDownloadTask()
        {
            PTQModel.tq_task_queue newDownloadTaskData = new PTQModel.tq_task_queue
            {
                task_type = TaskHelper.GetTaskTypeString(TASK_TYPE.DOWNLOAD_TASK),
                task_data = "DOWNLOADTASK",
                task_owner_value = "admin",
                linked_entity_type = TaskHelper.GetLinkedTransTypeAsString(LINKED_ENTITY_TYPE.LET_NONE),
                linked_entity_id = "NO_ID",
                retry_count = (short)DownloadTaskGeneric.DTASK_RETRY_COUNT,
                scheduled_date = DateTime.UtcNow.AddHours(DownloadTaskGeneric.DTASK_VALIDITY),
            };
            newDownloadTaskData.expiry_date = newDownloadTaskData.scheduled_date.AddHours(DownloadTaskGeneric.DTASK_VALIDITY);
            return newDownloadTaskData;
        }

        /// <summary>
        /// Handles one page in order and returns TASK_FAILED if any payment gets ABORT_ALL, if no
        /// payment on the page is valid, or if anything throws. The counters in dtDownloadResults
        /// are updated by SDKQueryBuilder.
        /// </summary>
        public DTask_Results ProcessRebillJSONData(RebillPaymentsJSON rPaymentsJSON,
            ref DTDownloadResults dtDownloadResults)
        {
            DTask_Results taskResult = DTask_Results.TASK_SUCCESSFUL;
            try
            {
                bool  bValidPayment = false;
                foreach (PaymentJSON payment in rPaymentsJSON.payments)
                {
                    myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                    System.Threading.CancellationToken cnclTkn = myTaskObject.GetCancellationToken();
                    Payment p = new Payment(payment);
                    // Invalid payments keep this default, so they are skipped but still advance
                    // the stored last payment ID.
                    DTErrorType dtErrorTyp = DTErrorType.CONTINUE_TO_NEXT_PAYMENT;
                    if (p.IsValidPayment())
                    {
                        bValidPayment = true;
                        SDKQueryBuilder sdkQuery = new SDKQueryBuilder(p);
                        dtErrorTyp = sdkQuery.BuildandExecuteSDKQuery(ref dtDownloadResults, ref errorDescription, ref errorCode, ref cnclTkn);
                    }
                    cnclTkn.ThrowIfCancellationRequested();
                    // Saving the ID after each payment lets a restart resume after the last
                    // handled one. A payment that got ABORT_ALL is not saved, so it is fetched
                    // again on the next attempt.
                    if ((payment != null) && (dtErrorTyp != DTErrorType.ABORT_ALL) && (payment.sPaymentId != null) && (payment.sPaymentId.Trim().Length > 0))
                    {
                        WriteLastPaymentID(payment.sPaymentId);
                    }
                    if (dtErrorTyp == DTErrorType.ABORT_ALL)
                    {
                        taskResult = DTask_Results.TASK_FAILED;
                        break;
                    }
                }
                // A page in which no payment passes IsValidPayment fails the run; the IDs already
                // saved above are kept.
                if (!bValidPayment)
                {
                    errorDescription = "All Objects in paymentjson query is invalid/empty";
                    taskResult = DTask_Results.TASK_FAILED;
                }
            }
            catch (Exception e)
            {
                taskResult = DTask_Results.TASK_FAILED;
                errorDescription = e.Message;
                ManagedCommon.Utils.Tracing.TraceMessage.Error(e.Message);
                Featuresbridge.LogOPSErrorMsg("TaskQueue: " + e.Message);
            }
            return taskResult;
        }

        /// <summary>
        /// Returns the stored last payment ID, or -1 when ReadPreference returns an empty
        /// dictionary. Convert.ToInt64 throws on a non-numeric value, which ExecuteTask's catch
        /// turns into TASK_FAILED.
        /// </summary>
        private Int64 GetLastPaymentID()
        {
            myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
            PrefDataRead preRead = new PrefDataRead();
            preRead.key = LAST_PAYMENT_ID;
            preRead.task_id = -1;
            List<PrefDataRead> lPrefDataRead = new List<PrefDataRead>();
            lPrefDataRead.Add(preRead);
            System.Threading.CancellationToken cnclTkn=myTaskObject.cln_tkn;
            Dictionary<string, string> DictPref = TQAPI.ReadPreference(lPrefDataRead,ref cnclTkn);
            if (DictPref.Count > 0)
                return Convert.ToInt64(DictPref[LAST_PAYMENT_ID]);
            return -1;
        }
        /// <summary>
        /// The ID is stored unchanged and later parsed back with Convert.ToInt64 by
        /// GetLastPaymentID, so stored IDs must be numeric strings.
        /// </summary>
        private void WriteLastPaymentID(string paymentID)
        {
            myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
            PrefDataWrite prefWrite = new PrefDataWrite();
            prefWrite.key = LAST_PAYMENT_ID;
            prefWrite.value = paymentID;
            List<PrefDataWrite> lPrefDataWrite = new List<PrefDataWrite>();
            lPrefDataWrite.Add(prefWrite);
            System.Threading.CancellationToken cnclTkn = myTaskObject.cln_tkn;
            TQAPI.WritePreference(lPrefDataWrite, waitForCompletion, ref cnclTkn);
        }
        /// <summary>
        /// Fetches one page after lastPaymentID and deserializes it into rebillPaymentJson. It
        /// returns TASK_SUCCESSFUL only for HTTP 200; otherwise it records the response body and
        /// status code as the error.
        /// </summary>
        private DTask_Results GetDataFromRebillCloud(Int64 lastPaymentID, Int32 pageSize,
                                            ref RebillPaymentsJSON rebillPaymentJson, out string tId)
        {
            myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
            DTask_Results taskResult = DTask_Results.TASK_FAILED;
            tId = string.Empty;
            RESTResponseModel rm = null;
            try
            {
                string key = "MAS.Rebill.DownloadPayment";

                RESTRequestModel rr = RESTRequestModel.GetRequestModel(SERVICE_AUTHORIZATION.OAUTH1);
                tId = rr.Intuit_Tid;
                // The URL path is the company file auth ID followed by the value read from the SBS
                // settings for the download-payment key.
                rr.URLParameter = $"{QBProxy.GetCompanyFileAuthId()}/{QBProxy.GetSBSSettingsParameterFor(key)}";
                rr.Method = "GET";
                rr.QueryParameter = "lastPaymentId=" + lastPaymentID.ToString();
                rr.QueryParameter += "&pageSize=" + pageSize.ToString();
                //These extra headers are needed and REST calls fail without it on server side
                rr.ContentEncoding = "gzip,deflate";

                // At most two requests are sent. A 401 on the first one refreshes the payment auth
                // cache and sign-in state and then retries; any other status, or a second 401,
                // ends the loop.
                int retry = 0;
                while (true)
                {
                    rm = RebillHelper.SendRequstToRebillCloud(ref rr);
                    //Retry once if BadToken
                    if (rm.StatusCode == 401 && retry == 0)
                    {
                        QBProxy.Instance.InitalizePaymentAuthCache();
                        bool wait = false;
                        QBProxy.Instance.IsUserSignedinToPayments(wait);
                        retry++;
                    }
                    else
                    {
                        break;
                    }
                }
                retry = 0;

                if (rm.StatusCode == 200)
                {
                    JavaScriptSerializer rSerializer = new JavaScriptSerializer();
                    // ExecuteTask turns a null result or an empty payments list into TASK_NO_DATA.
                    rebillPaymentJson = rSerializer.Deserialize<RebillPaymentsJSON>(rm.Body);
                    taskResult = DTask_Results.TASK_SUCCESSFUL;
                }
                else
                {
                    taskResult = DTask_Results.TASK_FAILED;
                    errorDescription = rm.Body;
                    errorCode = rm.StatusCode;
                }
            }
            catch (Exception ex)
            {
                taskResult = DTask_Results.TASK_FAILED;
                errorDescription = ex.Message;
                ManagedCommon.Utils.Tracing.TraceMessage.Error(ex.Message);
            }
            finally
            {
                // The response is disposed whatever the outcome, after its body has been
                // deserialized or copied into errorDescription.
                rm?.Dispose();
            }
           return taskResult;
        }

        /// <summary>
        /// Builds an ID of the form HEX-SECONDS from a record number and a creation time in
        /// milliseconds; the record number has its top bit flipped and is written as uppercase hex.
        /// For example, recnum "5" and creationDate "1000000" give "80000005-1000". An empty or "0"
        /// creation date, or any parse failure, yields an empty string.
        /// </summary>
        public static string GetListIDfromRecnum(string recnum, string creationDate)
        {
            string listID = string.Empty;
            try
            {
                int AttrBitsEnabled, AttrBitSet, CurListIDIndex;
                string HexRecnum = string.Empty;
                string CreationDateInSeconds = string.Empty;
                // Formatting to hex and parsing back with base 16 returns the same 32-bit value,
                // negative numbers included.
                AttrBitsEnabled = Convert.ToInt32((Convert.ToInt32(recnum)).ToString("x"), 16);
                // Parsed with base 16, this is the int whose only set bit is the sign bit, so the
                // XOR below flips bit 31.
                AttrBitSet = Convert.ToInt32("0x80000000", 16);
                CurListIDIndex = AttrBitsEnabled ^ AttrBitSet;
                HexRecnum = CurListIDIndex.ToString("X");
                
                if (creationDate != "0" && creationDate.Length > 0)
                {                    
                    // Milliseconds are converted to whole seconds and any fraction is dropped, so
                    // 1500 gives 1.
                    CreationDateInSeconds = ((Int64)TimeSpan.FromMilliseconds((Convert.ToInt64(creationDate))).TotalSeconds).ToString();
                    listID = HexRecnum + "-" + CreationDateInSeconds;
                }
            }
            catch (Exception ex)
            {
                listID = "";
                ManagedCommon.Utils.Tracing.TraceMessage.Error(ex.Message);
            }
            return listID;
        }
    }
}
