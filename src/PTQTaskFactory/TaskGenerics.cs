/*
 * Translates task-queue values between enums and the short text codes stored in the database, and
 * decides which task types this process can handle, which need an OAuth token and which are
 * deleted on failure. TaskHelper asks each type's IGeneric descriptor, a lazily created shared
 * instance, for those answers while walking every TASK_TYPE value. PTQTaskFactoryClass builds a
 * fresh ITask executor per type. A caller sets its tqTaskObject and runs ExecuteTask. The executor
 * fills the TaskResponse template from TQTask and adds it to ResultsQueue unless cancellation has
 * been requested. PreferenceResultsQueue is a separate blocking hand-off of preference
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using ManagedCommon.Utils.Tracing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;


namespace TaskQueue.PTQTaskFactory
{
	/// <summary>
	/// Static helpers that pair each enum with its database code; each To-string method and its
	/// From-string partner must list the same pairs, e.g. DONE becomes "DN" and "DN" reads back as
	/// DONE.
	/// </summary>
	public class TaskHelper
	{
		/// <summary>
		///	Returns the corresponding String enum value for task state. String enum is placed in the DB.
		/// </summary>
		/// <param name="taskState"></param>
		/// <returns></returns>
	public static string GetTaskStateAsString(TASK_STATE taskState)
		{
			// Codes are two characters; a new state needs a case here and a matching case in
			// GetTaskStateAsEnum, otherwise its stored code reads back as FAILED_PERMANENTLY.
			switch(taskState)
			{
				case TASK_STATE.SCHEDULED:
					return "SH";
				case TASK_STATE.STARTED:
					return "ST";
				case TASK_STATE.DONE:
					return "DN";
				case TASK_STATE.FAILED:
					return "FL";
				case TASK_STATE.SKIPPED:
					return "SK";
				case TASK_STATE.EXPIRED:
					return "EX";
				case TASK_STATE.ABORTED:
					return "AB";
				case TASK_STATE.FAILED_PERMANENTLY:
					return "FP";
				case TASK_STATE.ALIVE:
					return "AL";
				default:
					// An enum value with no case is written as "UNDEFINED".
					return "UNDEFINED";
			}

		}

		/// <summary>
		/// Returns the TASK_STATE enum value for task state.
		/// </summary>
		/// <param name="taskState"></param>
		public static TASK_STATE GetTaskStateAsEnum(string taskState)
		{
			// Any code not listed falls back to FAILED_PERMANENTLY. This includes null and
			// "UNDEFINED".
			switch(taskState)
			{
				case "SH":
					return TASK_STATE.SCHEDULED;
				case "ST":
					return TASK_STATE.STARTED;
				case "DN":
					return TASK_STATE.DONE;
				case "FL":
					return TASK_STATE.FAILED;
				case "SK":
					return TASK_STATE.SKIPPED;
				case "EX":
					return TASK_STATE.EXPIRED;
				case "AB":
					return TASK_STATE.ABORTED;
				case "FP":
					return TASK_STATE.FAILED_PERMANENTLY;
				case "AL":
					return TASK_STATE.ALIVE;
				default:
					return TASK_STATE.FAILED_PERMANENTLY;
			}
		}

        /// <summary>
        /// Returns teh string value corresponding to enum TASK_OWNER_TYPE. This String value is placed in the DB.
        /// </summary>
        /// <param name="taskOwnerType"></param>
        /// <returns></returns>
        public static string GetTaskOwnerTypeAsString(TASK_OWNER_TYPE taskOwnerType)
        {
            // Owner codes written here are read back by GetTaskOwnerType; an unlisted value is
            // stored as "UNDEFINED", which reads back as MACHINE_SPECIFIC.
            switch (taskOwnerType)
            {
                case TASK_OWNER_TYPE.GLOBAL_TASK:
                    return "GLOBAL";
                case TASK_OWNER_TYPE.MACHINE_SPECIFIC:
                    return "MSPECIFIC";
                case TASK_OWNER_TYPE.USER_SPECIFIC:
                    return "USPECIFIC";
                case TASK_OWNER_TYPE.SINGLETON:
                    return "SINGLETON";
                default:
                    return "UNDEFINED";
            }
        }

        /// <summary>
        /// Retruns teh Enum value corresponding to the string read from the DB
        /// .
        /// </summary>
        /// <param name="taskOwnerType"></param>
        /// <returns></returns>
        public static TASK_OWNER_TYPE GetTaskOwnerType(string taskOwnerType)
        {
            // A string switch sends null to default, so null, "UNDEFINED" and any unknown code all
            // become MACHINE_SPECIFIC, the same as "MSPECIFIC".
            switch (taskOwnerType)
            {
                case "SINGLETON":
                    return TASK_OWNER_TYPE.SINGLETON;
                case "GLOBAL":
                    return TASK_OWNER_TYPE.GLOBAL_TASK;
                case "USPECIFIC":
                    return TASK_OWNER_TYPE.USER_SPECIFIC;
                case "MSPECIFIC":
                default:
                    return TASK_OWNER_TYPE.MACHINE_SPECIFIC;
            }
        }

        /// <summary>
        /// Converts the string value retreived from DB to its corresponding enum value
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public static TASK_TYPE GetTaskTypeEnum(string taskType)
        {
            // Unknown codes, null and "TTFAILURE" (which has no case of its own) all land on
            // default, so TEST_TASK_FAILURE still round-trips through GetTaskTypeString.
            switch (taskType)
            {
                case "EINVOICE":
                    return TASK_TYPE.EINVOICE;
                case "ULDSASTAX":
                    return TASK_TYPE.UPLOAD_SALES_TAX;
                case "ULDCUINFO":
                    return TASK_TYPE.UPLOAD_CUSTOMER_INFO;
                case "ULDIMINFO":
                    return TASK_TYPE.UPLOAD_ITEM_INFO;
                case "DWLDTASK":
                    return TASK_TYPE.DOWNLOAD_TASK;
                case "RBLELIG":
                    return TASK_TYPE.REBILL_ELIGIBILITY_CHECK;
                case "INSTANT":
                    return TASK_TYPE.INSTANT_FUNDING_TASK;
                case "RBLNOTIFN":
                    return TASK_TYPE.REBILL_ELIGIBILITY_NOTIFICATION;
                case "EMVDWLD":
                    return TASK_TYPE.EMV_PARAMETER_DOWNLOAD_TASK;
                case "UCOMPPREF":
                    return TASK_TYPE.UPDATE_COMPANY_PREF_CHANGE;
                case "PMTSRCPT":
                    return TASK_TYPE.UPLOAD_PAYMENTS_RECEIPT_TASK;
                case "TRACK_FEA":
                    return TASK_TYPE.FEATURE_TRACKING_TASK;
                case "TTSUCCESS":
                    return TASK_TYPE.TEST_TASK_SUCCESS;
                default:
                    return TASK_TYPE.TEST_TASK_FAILURE;
            }
        }

        /// <summary>
        /// Inverse of GetTaskTypeEnum, used to build the type lists below; an enum value with no
        /// case gives "UNDEFINED", which GetTaskTypeEnum would turn into TEST_TASK_FAILURE.
        /// </summary>
        public static string GetTaskTypeString(TASK_TYPE taskType)
        {
            switch (taskType)
            {
                case TASK_TYPE.EINVOICE:
                    return "EINVOICE";
                case TASK_TYPE.UPLOAD_SALES_TAX:
                    return "ULDSASTAX";
                case TASK_TYPE.UPLOAD_CUSTOMER_INFO:
                    return "ULDCUINFO";
                case TASK_TYPE.UPLOAD_ITEM_INFO:
                    return "ULDIMINFO";
                case TASK_TYPE.DOWNLOAD_TASK:
                    return "DWLDTASK";
                case TASK_TYPE.REBILL_ELIGIBILITY_CHECK:
                    return "RBLELIG";
                case TASK_TYPE.INSTANT_FUNDING_TASK:
                    return "INSTANT";
                case TASK_TYPE.REBILL_ELIGIBILITY_NOTIFICATION:
                    return "RBLNOTIFN";
                case TASK_TYPE.EMV_PARAMETER_DOWNLOAD_TASK:
                    return "EMVDWLD";
                case TASK_TYPE.UPDATE_COMPANY_PREF_CHANGE:
                    return "UCOMPPREF";
                case TASK_TYPE.UPLOAD_PAYMENTS_RECEIPT_TASK:
                    return "PMTSRCPT";
                case TASK_TYPE.FEATURE_TRACKING_TASK:
                    return "TRACK_FEA";
                case TASK_TYPE.TEST_TASK_SUCCESS:
                    return "TTSUCCESS";
                case TASK_TYPE.TEST_TASK_FAILURE:
                    return "TTFAILURE";
                default:
                    return "UNDEFINED";
            }
        }

        /// <summary>
        /// Returns the string value corresponding to a linked entity type
        /// </summary>
        /// <returns></returns>
        public static string GetLinkedTransTypeAsString(LINKED_ENTITY_TYPE lnkdEntityType)
        {
            // An unlisted entity type is written as "NOTSUPPTD", which
            // GetLinkedTransTypeFromString reads back as LET_NONE, the same as "OTHERS".
            switch (lnkdEntityType)
            {
                case LINKED_ENTITY_TYPE.LET_INVOICE:
                    return "INVOICE";
                case LINKED_ENTITY_TYPE.LET_SALES_TAX:
                    return "ITM_STAX";
                case LINKED_ENTITY_TYPE.LET_ITEM:
                    return "ITEM";
                case LINKED_ENTITY_TYPE.LET_CUSTOMER:
                    return "ITEM_CUST";
                case LINKED_ENTITY_TYPE.LET_NONE:
                    return "OTHERS";
                case LINKED_ENTITY_TYPE.LET_PAYMENTS_RECEIPT:
                    return "PMTS_RCPT";
                default:
                    return "NOTSUPPTD";
            }
        }

        /// <summary>
        /// Reads a stored linked-entity code back into the enum; null and any code not listed give
        /// LET_NONE.
        /// </summary>
        public static LINKED_ENTITY_TYPE GetLinkedTransTypeFromString(string lnkdTransType)
        {
            switch(lnkdTransType)
            {
                case "INVOICE":
                    return LINKED_ENTITY_TYPE.LET_INVOICE;
                case "ITM_STAX":
                    return LINKED_ENTITY_TYPE.LET_SALES_TAX;
                case "ITEM":
                    return LINKED_ENTITY_TYPE.LET_ITEM;
                case "ITEM_CUST":
                    return LINKED_ENTITY_TYPE.LET_CUSTOMER;
                case "OTHERS":
                    return LINKED_ENTITY_TYPE.LET_NONE;
                case "PMTS_RCPT":
                    return LINKED_ENTITY_TYPE.LET_PAYMENTS_RECEIPT;
                default:
                    return LINKED_ENTITY_TYPE.LET_NONE;
            }
        }
        /// <summary>
        /// Generates an IGeneric object for a tasktype.
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public static IGeneric GetIGenericTaskType(TASK_TYPE taskType)
        {
            // Each case checks by reflection that the descriptor class implements IGeneric before
            // calling its static getter, which returns that class's shared instance; a failed
            // check breaks out of the switch and reaches the null return.
            switch (taskType)
            {
                case TASK_TYPE.EINVOICE:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(EInvoicingTaskGeneric)))
                    {
                        return EInvoicingTaskGeneric.GetEInvoicingTaskGeneric();
                    }
                    break;
                case TASK_TYPE.DOWNLOAD_TASK:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(DownloadTaskGeneric)))
                    {
                        return DownloadTaskGeneric.GetDownloadTaskGeneric();
                    }
                    break;
                case TASK_TYPE.REBILL_ELIGIBILITY_CHECK:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(RebillEligibilityCheckGeneric)))
                    {
                        return RebillEligibilityCheckGeneric.GetRebillEligibilityTaskGeneric();
                    }
                    break;
                case TASK_TYPE.INSTANT_FUNDING_TASK:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(InstantFundingTaskGeneric)))
                    {
                        return InstantFundingTaskGeneric.GetInstantFundingTaskGeneric();
                    }
                    break;
                case TASK_TYPE.REBILL_ELIGIBILITY_NOTIFICATION:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(RebillEligibilityNotificationCheckGeneric)))
                    {
                        return RebillEligibilityNotificationCheckGeneric.GetRebillEligibilityTaskGeneric();
                    }
                    break;
                case TASK_TYPE.EMV_PARAMETER_DOWNLOAD_TASK:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(EMVDownloadTaskGeneric)))
                    {
                        return EMVDownloadTaskGeneric.GetEMVDownloadTaskGeneric();
                    }
                    break;
                case TASK_TYPE.UPLOAD_CUSTOMER_INFO:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(UpdateCustomerTaskGeneric)))
                    {
                        return UpdateCustomerTaskGeneric.GetUpdateCustomerDataTaskGeneric();
                    }
                    break;
                case TASK_TYPE.UPLOAD_ITEM_INFO:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(UpdateLineItemTaskGeneric)))
                    {
                        return UpdateLineItemTaskGeneric.GetUpdateLineItemTaskGeneric();
                    }
                    break;
                case TASK_TYPE.UPLOAD_SALES_TAX:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(UpdateSalesTaxGeneric)))
                    {
                        return UpdateSalesTaxGeneric.GetUpdateSalesTaxGeneric();
                    }
                    break;
                case TASK_TYPE.UPDATE_COMPANY_PREF_CHANGE:
                    if(typeof(IGeneric).IsAssignableFrom(typeof(UpdatePreferenceTaskGeneric)))
                    {
                        return UpdatePreferenceTaskGeneric.GetUpdatePreferenceGeneric();
                    }
                    break;
                case TASK_TYPE.UPLOAD_PAYMENTS_RECEIPT_TASK:
                    if(typeof(IGeneric).IsAssignableFrom(typeof(PaymentsReceiptUploadTaskGeneric)))
                    {
                        return PaymentsReceiptUploadTaskGeneric.GetPaymentsReceiptUploadTaskGeneric();
                    }
                    break;
                case TASK_TYPE.FEATURE_TRACKING_TASK:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(TrackingTaskGeneric)))
                    {
                        return TrackingTaskGeneric.GetTrackingTaskGeneric();
                    }
                    break;
                case TASK_TYPE.TEST_TASK_SUCCESS:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(TestTaskSuccessGeneric)))
                    {
                        return TestTaskSuccessGeneric.GetTestTaskSuccessGeneric();
                    }
                    break;
                case TASK_TYPE.TEST_TASK_FAILURE:
                    if (typeof(IGeneric).IsAssignableFrom(typeof(TestTaskFailureGeneric)))
                    {
                        return TestTaskFailureGeneric.GetTestTaskFailureGeneric();
                    }
                    break;
            }
            // Reached for a type with no case or a failed check; the list builders below skip null
            // descriptors.
            return null;
        }

        /// <summary>
        /// Generates an ITaskStateEvents obejct for a given tasktype.
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public static ITaskStateEvents GetITaskStateEventsTaskType(TASK_TYPE taskType)
        {
            // Only the download and rebill-eligibility-check types have state-event handlers here;
            // REBILL_ELIGIBILITY_NOTIFICATION gets null even though CreateTask gives it the same
            // executor class as the check.
            switch (taskType)
            {
                case TASK_TYPE.DOWNLOAD_TASK:
                    if (typeof(ITaskStateEvents).IsAssignableFrom(typeof(DownloadTaskGeneric)))
                    {
                        return DownloadTaskGeneric.GetDownloadTaskGeneric();
                    }
                    break;
                case TASK_TYPE.REBILL_ELIGIBILITY_CHECK:
                    if (typeof(ITaskStateEvents).IsAssignableFrom(typeof(RebillEligibilityCheckGeneric)))
                    {
                        return RebillEligibilityCheckGeneric.GetRebillEligibilityTaskGeneric();
                    }
                    break;
                default:
                    return null;
            }
            // Reached when a matched type's assignability check fails.
            return null;
        }

        /// <summary>
        /// Walks Enum.GetValues, so a type appears only if GetIGenericTaskType has a case for it
        /// and its descriptor says it can run; e.g. EINVOICE is listed only when the payment API
        /// flag is set and a header collection exists, while the two test types are always listed.
        /// </summary>
        public static List<string> GetHandleableTaskTypes()
        {

            // Holds database codes, not enum values, via GetTaskTypeString.
            List<string> taskTypeList = new List<string>();

            // iterate over known TASK_TYPE types
            foreach (TASK_TYPE taskType in Enum.GetValues(typeof(TASK_TYPE)))
            {
                // get an instance of the task generic object
                IGeneric objTaskGeneric = GetIGenericTaskType(taskType);

                // make sure we found the thing..
                if (objTaskGeneric != null)
                {
                    // ask it if it can run on this machine..
                    if (objTaskGeneric.CanIRunInThisEnvironment())
                    {
                        // it can run, add this task type to our list of available tasks
                        taskTypeList.Add(GetTaskTypeString(taskType));
                    }
                }
            }

            return taskTypeList;
        }

        /// <summary>
        /// Same walk as GetHandleableTaskTypes but filtered on DoINeedOAuthToken; of the
        /// descriptors in this file only EINVOICE answers true.
        /// </summary>
        public static List<string> GetTaskTypesRequiredAuthToken()
        {

            List<string> taskTypeList = new List<string>();

            // iterate over known TASK_TYPE types
            foreach (TASK_TYPE taskType in Enum.GetValues(typeof(TASK_TYPE)))
            {
                // get an instance of the task generic object
                IGeneric objTaskGeneric = GetIGenericTaskType(taskType);

                // make sure we found the thing..
                if (objTaskGeneric != null)
                {
                    // ask it if it needs an OAuth token..
                    if (objTaskGeneric.DoINeedOAuthToken())
                    {
                        // it sure needs AUth token, add thiis task to the list
                        taskTypeList.Add(GetTaskTypeString(taskType));
                    }
                }
            }

            return taskTypeList;
        }

        /// <summary>
        /// Same walk filtered on DeleteOnFailure; every descriptor defined in this file answers
        /// true.
        /// </summary>
        public static List<string> GetDeletableTaskTypes()
        {

            List<string> taskTypeList = new List<string>();

            // iterate over known TASK_TYPE types
            foreach (TASK_TYPE taskType in Enum.GetValues(typeof(TASK_TYPE)))
            {
                // get an instance of the task generic object
                IGeneric objTaskGeneric = GetIGenericTaskType(taskType);

                // make sure we found the thing..
                if (objTaskGeneric != null)
                {
                    if (objTaskGeneric.DeleteOnFailure())
                    {
                        taskTypeList.Add(GetTaskTypeString(taskType));
                    }
                }
            }

            return taskTypeList;
        }

        /// <summary>
        /// Builds a new execution row for a task; both dates are taken from separate
        /// DateTime.UtcNow reads, so they can differ by a tick.
        /// </summary>
        public static PTQModel.tq_task_execution GetTaskExecutionEntry(long task_id, DateTime expiry_date,
                                                                 short retry_count, TASK_STATE taskState, long currentQMTId)
        {
            PTQModel.tq_task_execution taskExecutionRecord = new PTQModel.tq_task_execution();
            taskExecutionRecord.task_id = task_id;
            taskExecutionRecord.next_execution_date = DateTime.UtcNow;
            taskExecutionRecord.create_date = DateTime.UtcNow;

            // SKIPPED, EXPIRED and FAILED_PERMANENTLY describe a task that was not run, so
            // started_date is left unset for them.
            if (taskState != TASK_STATE.SKIPPED && taskState != TASK_STATE.EXPIRED && taskState != TASK_STATE.FAILED_PERMANENTLY)
            {
                taskExecutionRecord.started_date = DateTime.UtcNow;
            }

            // Stored as the short code, e.g. STARTED becomes "ST".
            taskExecutionRecord.execution_status = GetTaskStateAsString(taskState);
            taskExecutionRecord.expiry_date = expiry_date;
            taskExecutionRecord.pending_retries = retry_count;
            // Starts empty rather than null.
            taskExecutionRecord.error_details = string.Empty;
            taskExecutionRecord.qmt_id = currentQMTId;

            return taskExecutionRecord;
        }

    }

    /// <summary>
    /// Descriptor for the TEST_TASK_FAILURE type: it can run anywhere, needs no OAuth token and is
    /// deleted on failure.
    /// </summary>
    class TestTaskFailureGeneric : IGeneric
    {
        /// <summary>
        /// Created on the first GetTestTaskFailureGeneric call and returned on every later call.
        /// </summary>
        static TestTaskFailureGeneric testTaskFailureGeneric = null;

        /// <summary>
        /// Private so instances come only through the static getter.
        /// </summary>
        private TestTaskFailureGeneric()
        {

        }

        public static TestTaskFailureGeneric GetTestTaskFailureGeneric()
        {
            if (testTaskFailureGeneric == null)
            {
                testTaskFailureGeneric = new TestTaskFailureGeneric();
            }

            return testTaskFailureGeneric;
        }

        public bool CanIRunInThisEnvironment()
        {
            return true;
        }

        public bool DoINeedOAuthToken()
        {
            return false;
        }

        public bool DeleteOnFailure()
        {
            return true;
        }
    }

    /// <summary>
    /// Test executor that waits three seconds and then reports FAILED.
    /// </summary>
    class TestTaskFailure : ITask
    {

        /// <summary>
        /// Must be set through tqTaskObject before ExecuteTask, which dereferences it without a
        /// null check.
        /// </summary>
        private TQTask myTaskObject = null;
        public TQTask tqTaskObject
        {
            set
            {
                myTaskObject = value;
            }
            get
            {
                return myTaskObject;
            }
        }

        public void ExecuteTask()
        {
            try
            {
                // thow an exception if time is up
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();

                // The sleep blocks the thread and does not watch the token, so a cancellation
                // during it is seen only by the check after it.
                System.Threading.Thread.Sleep(3000);


                // send the task response
                TaskResponse taskResponse = myTaskObject.GetTaskResponseTemplate();
                // The template already holds FAILED; setting it states the intended result.
                taskResponse.taskResult = TASK_STATE.FAILED;

                // A task cancelled during the sleep adds no response.
                if (!myTaskObject.cln_tkn.IsCancellationRequested)
                {
                    ResultsQueue.GetResultsQueue().Add(ref taskResponse);
                }
            }
            catch (AggregateException aggE)
            {
                // ThrowIfCancellationRequested raises OperationCanceledException, which is not an
                // AggregateException, so an early cancellation leaves this method as an exception.
                TraceMessage.Error(aggE.Message);
            }
        }
    }

    /// <summary>
    /// Descriptor for the TEST_TASK_SUCCESS type, with the same answers and shared-instance pattern
    /// as the failure descriptor.
    /// </summary>
    class TestTaskSuccessGeneric : IGeneric
    {
        /// <summary>
        /// Created on the first GetTestTaskSuccessGeneric call and reused after that.
        /// </summary>
        static TestTaskSuccessGeneric testTaskSuccessGeneric = null;

        private TestTaskSuccessGeneric()
        {

        }

        public static TestTaskSuccessGeneric GetTestTaskSuccessGeneric()
        {
            if (testTaskSuccessGeneric == null)
            {
                testTaskSuccessGeneric = new TestTaskSuccessGeneric();
            }

            return testTaskSuccessGeneric;
        }

        public bool CanIRunInThisEnvironment()
        {
            return true;
        }

        public bool DoINeedOAuthToken()
        {
            return false;
        }

        public bool DeleteOnFailure()
        {
            return true;
        }
    }

    /// <summary>
    /// Test executor that waits three seconds and then reports DONE; otherwise it behaves like
    /// TestTaskFailure.
    /// </summary>
    class TestTaskSuccess : ITask
    {

        private TQTask myTaskObject = null;
        public TQTask tqTaskObject
        {
            set
            {
                myTaskObject = value;
            }
            get
            {
                return myTaskObject;
            }
        }

        public void ExecuteTask()
        {
            try
            {
                // thow an exception if time is up
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();

                // Blocks for 3000 ms without watching the token.
                System.Threading.Thread.Sleep(3000);

                // send the task response
                TaskResponse taskResponse = myTaskObject.GetTaskResponseTemplate();
                taskResponse.taskResult = TASK_STATE.DONE;

                // Skips the queue if cancellation was requested during the wait.
                if (!myTaskObject.cln_tkn.IsCancellationRequested)
                {
                    ResultsQueue.GetResultsQueue().Add(ref taskResponse);
                }
            }
            catch (AggregateException aggE)
            {
                TraceMessage.Error(aggE.Message);
            }
        }
    }

    /// <summary>
    /// Handles conversion of EinvoicingTask items received from the TQ
    /// </summary>
    class EInvoicingTaskGeneric : IGeneric
    {
        /// <summary>
        /// Shared descriptor instance, created on the first GetEInvoicingTaskGeneric call.
        /// </summary>
        static EInvoicingTaskGeneric eInvoicingTaskGeneric = null;

        private EInvoicingTaskGeneric()
        {

        }

        public static EInvoicingTaskGeneric GetEInvoicingTaskGeneric()
        {
            if (eInvoicingTaskGeneric == null)
            {
                eInvoicingTaskGeneric = new EInvoicingTaskGeneric();
            }

            return eInvoicingTaskGeneric;
        }

        /// <summary>
        /// True only when QueueMonitor.PaymentApiInitialize is set and QBProxy has a non-null
        /// payment header collection; if the flag is off, the proxy is never asked.
        /// </summary>
        public bool CanIRunInThisEnvironment()
        {
            bool returnStatus = false;
            if (QueueMonitor.PaymentApiInitialize)
            {
                if (QBProxy.Instance.GetPayWebHeaderCollection() != null)
                {
                    returnStatus = true;
                }
                else
                {
                    returnStatus = false;
                }
            }
            return returnStatus;
        }

        public bool DoINeedOAuthToken()
        {
            // yes we allways need oauth token
            return true;
        }

        public bool DeleteOnFailure()
        {
            return true;
        }
    }

    /// <summary>
    /// Data attached to an e-invoice TaskResponse: the company-file auth id, the upload response
    /// text stored as tId, and the invoice domain id.
    /// </summary>
    class TaskSpecificData
    {
        public string authId;
        public string tId;
        public string domainId;
    }

    class EInvoicingTask : ITask
    {
        /// <summary>
        /// Backing field for tqTaskObject; ExecuteTask reads it directly.
        /// </summary>
        public TQTask myTaskObject = null;
        public TQTask tqTaskObject
        {
            set
            {
                myTaskObject = value;
            }
            get
            {
                return myTaskObject;
            }
        }

        /// <summary>
        /// Parses the task data into PDF upload data and returns true only if the process can
        /// access the PDF path and the file exists; every outcome is traced, and any exception is
        /// logged and gives false.
        /// </summary>
        private bool ValidateEInvoiceTask(string taskData)
        {
            try
            {
                TQAPI.UploadPDFData pdfData = TQAPI.GetPDFData(taskData);
                //Adding Trace to know file access permission 
                if (!QMTHelper.IsFileAccess(pdfData.PDFPath))
                {
                    TraceMessage.Error(String.Format("ValidateEInvoiceTask: (SendPDFToICN) Invoice ID: {0}, Current system user: {1}, User who Scheduled the task :{2}, Current process not able to access path: {3}",
                        pdfData.DomainID, Environment.UserName, pdfData.SystemUser, pdfData.PDFPath));
                    return false; 
                }
                bool fileExist = System.IO.File.Exists(pdfData.PDFPath);
                if (fileExist)
                {
                    TraceMessage.Info(String.Format("ValidateEInvoiceTask: (SendPDFToICN) Invoice ID: {0}, Current system user: {1}, User who Scheduled the task :{2}, Current process able to access path: {3} and File Exists: {4}",
                        pdfData.DomainID, Environment.UserName, pdfData.SystemUser, pdfData.PDFPath, fileExist));
                    return true;
                }
                TraceMessage.Error(String.Format("ValidateEInvoiceTask: (SendPDFToICN) Invoice ID: {0}, Current system user: {1}, User who Scheduled the task :{2}, Current process able to access path: {3} and File Exists: {4}",
                        pdfData.DomainID, Environment.UserName, pdfData.SystemUser, pdfData.PDFPath, fileExist));
            }
            catch(Exception e)
            {
                TraceMessage.Error(" ValidateEInvoiceTask: (SendPDFToICN) Error " + e.Message);
            }
            
            return false;
        }
        /// <summary>
        /// Deletes the generated Invoice PDF from the system.
        /// </summary>
        /// <param name="pdfFilePath"></param>


        public void CleanUpTask(string pdfFilePath)
        {
            // Delegates deletion of the PDF at the given path to QBProxy.
            QBProxy.Instance.DeletePdfFile(pdfFilePath);
        }

        /// <summary>
        /// If GetCompanyFileAuthId throws, the error is logged and the object comes back with all
        /// three fields still null, because tId and domainId are assigned after it.
        /// </summary>
        public TaskSpecificData BuildTaskSpecificData(string tId, string domainId)
        {
            TaskSpecificData taskSpecificData = new TaskSpecificData();
            try
            {
                taskSpecificData.authId = QBProxy.GetCompanyFileAuthId();
                taskSpecificData.tId = tId;
                taskSpecificData.domainId = domainId;
            }
            catch(Exception e)
            {
                TraceMessage.Error("Error in BuildTaskSpecificData for  upload Einvoice pdf tas " + e.Message);
            }

            return taskSpecificData;
        }

        /// <summary>
        /// Uploads the invoice PDF named in the task data, maps the HTTP outcome to a task state,
        /// deletes the PDF when no further attempt will need it, and queues the response unless
        /// cancelled or timed out.
        /// </summary>
        public void ExecuteTask()
        {
            try
            {
                // throw an exception if time is up
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                
                // send the task response
                TaskResponse taskResponse = myTaskObject.GetTaskResponseTemplate();
                // Stays null when task_data is null or parsing throws, and the branches below
                // depend on that.
                TQAPI.UploadPDFData pdfData = null;
                // Set only when the upload returns 200 OK.
                bool actionWarrantsCleanUp = false;

                string errorMsg = string.Empty;
                WebResponse taskWebResp = null;
                HttpWebResponse httpWebResp = null;
                string response  = string.Empty;
                try
                {
                    if (myTaskObject.task_data != null)
                    {
                        // Traces whether the PDF is accessible and present before the upload is
                        // tried.
                        ValidateEInvoiceTask(myTaskObject.task_data);
                        pdfData = TQAPI.GetPDFData(myTaskObject.task_data);
                        // The upload is attempted only when both the PDF path and the domain id
                        // are non-empty.
                        if (!string.IsNullOrEmpty(pdfData.PDFPath) && !string.IsNullOrEmpty(pdfData.DomainID))
                        {
                            int retryAttempts = 0;
                            // At most two uploads: a first 401 refreshes the payment auth cache
                            // and loops once more; any other result, or a 401 when retryAttempts
                            // is already 1, breaks out.
                            do
                            {
                                QBProxy.Instance.UplaodEInvociePDF(pdfData.DomainID, pdfData.PDFPath, out taskWebResp, out errorMsg, out response);

                                httpWebResp = taskWebResp as HttpWebResponse;

                                if (httpWebResp != null && httpWebResp.StatusCode == System.Net.HttpStatusCode.Unauthorized && retryAttempts == 0)
                                {
                                    // The first response is closed here because the next upload
                                    // call overwrites taskWebResp.
                                    httpWebResp.Close();
                                    QBProxy.Instance.InitalizePaymentAuthCache();
                                    bool isLoggedin = false;
                                    QBProxy.Instance.IsUserSignedinToPayments(isLoggedin);
                                    
                                }
                                else
                                {
                                    break;
                                }
                                
                                retryAttempts++;

                            } while (true);

                            retryAttempts = 0;
                        }
                    }


                    // On 200 OK the upload response text becomes tId in the subtask data.
                    if (httpWebResp != null && httpWebResp.StatusCode == HttpStatusCode.OK)
                    {
                        taskResponse.taskResult = TASK_STATE.DONE;
                        actionWarrantsCleanUp = true;

                        // Sending taskData in Subtask
                        taskResponse.taskSpecificData = BuildTaskSpecificData(response, pdfData.DomainID);
                    }
                    else if (TQAPI.IsUnauthorizedAuth(httpWebResp))
                    {
                        // Taken when TQAPI.IsUnauthorizedAuth accepts the response, i.e. after the
                        // single retry; error_code holds the numeric HTTP status, e.g. 401.
                        taskResponse.ErrorDetails = errorMsg;
                        taskResponse.error_code = (int)httpWebResp.StatusCode;
                        taskResponse.taskSpecificData = BuildTaskSpecificData(response, pdfData.DomainID);
                        // If the status code is Unauthorized then return the task to the Queue for retry.
                        taskResponse.taskResult = TASK_STATE.FAILED;
                    }
                    else if (httpWebResp == null && pdfData != null)
                    {

                        // No HTTP response but parsed data, e.g. an empty path or domain id
                        // skipped the upload; a missing file makes the failure permanent,
                        // otherwise the template's FAILED stands.
                        taskResponse.ErrorDetails = errorMsg;

                        if (!File.Exists(pdfData.PDFPath))
                        {
                            taskResponse.taskResult = TASK_STATE.FAILED_PERMANENTLY;

                        }

                        // True only when the file still exists, since FAILED_PERMANENTLY was not
                        // set above.
                        if (taskResponse.taskResult == TASK_STATE.FAILED)
                        {
                            // Sending taskData in Subtask
                            taskResponse.taskSpecificData = BuildTaskSpecificData(response, pdfData.DomainID);
                        }

                    }
                    else
                    {
                        // Any other HTTP status, or no parsed data at all; the result stays FAILED
                        // and the domain id is empty when nothing was parsed.
                        taskResponse.ErrorDetails = errorMsg;

                        if (pdfData != null)
                        {
                            taskResponse.taskSpecificData = BuildTaskSpecificData(response, pdfData.DomainID);
                        }
                        else
                        {
                            taskResponse.taskSpecificData = BuildTaskSpecificData(response, "");
                        }
                    }
                }
                catch (System.Exception httpE)
                {
                    // Any exception from parsing or uploading lands here; the error text goes into
                    // the response.
                    taskResponse.ErrorDetails = httpE.Message;
                    TraceMessage.Error("uploading EInvoice PDF failed" + httpE.Message);

                    // With no parsed data, the task is marked FAILED_PERMANENTLY instead of
                    // FAILED.
                    if (pdfData == null)
                    {
                        taskResponse.taskResult = TASK_STATE.FAILED_PERMANENTLY;
                    }

                    // With parsed data and a result still FAILED, subtask data is attached as in
                    // the non-throwing paths.
                    if (taskResponse.taskResult == TASK_STATE.FAILED && pdfData != null)
                    {
                        // Sending taskData in Subtask
                        taskResponse.taskSpecificData = BuildTaskSpecificData(response, pdfData.DomainID);
                    }
                }

                // The PDF is deleted after a success, on the last attempt (pendingRetries 0) or on
                // a permanent failure; e.g. a 401 with pendingRetries 2 keeps the file for the
                // next attempt.
                if (actionWarrantsCleanUp || myTaskObject.pendingRetries == 0 ||
                      taskResponse.taskResult == TASK_STATE.FAILED_PERMANENTLY)
                {
                    //CleanUping up the task..
                    if (pdfData != null)
                    {
                        CleanUpTask(pdfData.PDFPath);
                    }
                }

                // Cleanup has already run by this point, so a cancelled or timed-out task may
                // still have had its PDF deleted.
                if (!myTaskObject.cln_tkn.IsCancellationRequested && !myTaskObject.is_timeOut)
                {
                    ResultsQueue.GetResultsQueue().Add(ref taskResponse);
                }

                // Dispose the Response Stream to clean up properly on Unic API Calls
                if (taskWebResp != null)
                {
                    // Closes the last response; an earlier 401 response was closed inside the
                    // loop.
                    taskWebResp.Close();
                }
            }
            catch (AggregateException aggE)
            {
                // A cancellation raised before the inner try is an OperationCanceledException and
                // is not caught here.
                TraceMessage.Error(aggE.Message);
            }
        }
    }

    /// <summary>
    /// A factory class that creates and returns PTQTask objects
    /// </summary>

    public class PTQTaskFactoryClass
    {

        /// <summary>
        /// Creates and returns a PTQ Task
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns> A ITask object..</returns>
        public static ITask CreateTask(TASK_TYPE taskType)
        {
            // Stays null for a type with no case below.
            ITask newTask = null;

            // Unlike the descriptors, every call creates a new executor, and the caller must set
            // tqTaskObject before calling ExecuteTask.
            switch (taskType)
            {
                case TASK_TYPE.EINVOICE:
                    newTask = new EInvoicingTask();
                    break;
                case TASK_TYPE.DOWNLOAD_TASK:
                    newTask = new DownloadTask();
                    break;
                case TASK_TYPE.REBILL_ELIGIBILITY_CHECK:
                // Both rebill types share one executor class.
                case TASK_TYPE.REBILL_ELIGIBILITY_NOTIFICATION:
                    newTask = new RebillEligibilityCheck();
                    break;
                case TASK_TYPE.EMV_PARAMETER_DOWNLOAD_TASK:
                    newTask = new EMVDownloadParameterFileTask();
                    break;
                case TASK_TYPE.UPLOAD_CUSTOMER_INFO:
                    newTask = new UpdateCustomerTask();
                    break;
                case TASK_TYPE.UPLOAD_ITEM_INFO:
                    newTask = new UpdateLineItemTask();
                    break;
                case TASK_TYPE.UPLOAD_SALES_TAX:
                    newTask = new UpdateSalesTaxTask();
                    break;
                case TASK_TYPE.UPDATE_COMPANY_PREF_CHANGE:
                    newTask = new UpdatePreferenceTask();
                    break;
                case TASK_TYPE.INSTANT_FUNDING_TASK:
                    newTask = new InstantFundingTask();
                    break;
                case TASK_TYPE.UPLOAD_PAYMENTS_RECEIPT_TASK:
                    newTask = new PaymentsReceiptUploadTask();
                    break;
                case TASK_TYPE.FEATURE_TRACKING_TASK:
                    newTask = new TrackingTask();
                    break;
                case TASK_TYPE.TEST_TASK_FAILURE:
                    newTask = new TestTaskFailure();
                    break;
                case TASK_TYPE.TEST_TASK_SUCCESS:
                    newTask = new TestTaskSuccess();
                    break;
            }

            return newTask;
        }
    }

    /// <summary>
    /// Hands preference dictionaries from producers to a consumer through a BlockingCollection.
    /// </summary>
    public class PreferenceResultsQueue
    {
        /// <summary>
        /// The ref parameter is never reassigned; the dictionary is simply added to the collection.
        /// </summary>
        public void Add(ref System.Collections.Generic.Dictionary<string, string> prefValues)
        {
            blockingResultsCollection.Add(prefValues);
        }

        /// <summary>
        /// Waits up to timeOut milliseconds for an item; on timeout TryTake leaves pref null, and a
        /// cancelled token makes TryTake throw OperationCanceledException.
        /// </summary>
        public Dictionary<string, string> GetResults(ref System.Threading.CancellationToken cncl_tkn)
        {
            System.Collections.Generic.Dictionary<string, string> pref;
            blockingResultsCollection.TryTake(out pref, timeOut, cncl_tkn);

            return pref;
        }

        /// <summary>
        /// Value is in milliseconds and applies to later GetResults calls.
        /// </summary>
        public void SetUnitTestingTimeOut(int timeout)
        {
            timeOut = timeout;
        }

        /// <summary>
        /// 30 * 60 * 1000 = 1,800,000 ms.
        /// </summary>
        int timeOut = 30 * 60 * 1000; //30 mins..

        System.Collections.Concurrent.BlockingCollection<System.Collections.Generic.Dictionary<string, string>> blockingResultsCollection =
                       new System.Collections.Concurrent.BlockingCollection<System.Collections.Generic.Dictionary<string, string>>();

    }


        /// <summary>
        /// Defaults give an empty key and task_id -1, so a new instance never has a null key.
        /// </summary>
        public class PrefDataRead
        {
            public string key;
            public long task_id;
            
            public PrefDataRead()
            {
                key = string.Empty;
                task_id = -1;
            }
        }

        public class PrefDataWrite : PrefDataRead
        {
            public string value;
            /// <summary>
            /// The base constructor sets key and task_id before value is set to empty.
            /// </summary>
            public PrefDataWrite() : base()
            {
                value = string.Empty;
            }
        }


    /// <summary>
    /// One queued task as handed to an executor; the constructor turns the stored type and owner
    /// codes into enums.
    /// </summary>
    public class TQTask
    {
        public TQTask(long task_id, string task_uuid, string taskOwnerType,
                        string taskType, string task_data, string client_version, 
                        short pendingRetries, DateTime scheduledDate, DateTime expiryDate, 
                        ref System.Threading.CancellationToken cancel_token)

        {
            this.task_id = task_id;
            // Goes through GetTaskTypeEnum, so an unknown code becomes TEST_TASK_FAILURE, e.g.
            // "EMVDWLD" gives EMV_PARAMETER_DOWNLOAD_TASK.
            this.taskType = TaskHelper.GetTaskTypeEnum(taskType);
            // An unknown or null owner code becomes MACHINE_SPECIFIC.
            this.taskOwnerType = TaskHelper.GetTaskOwnerType(taskOwnerType);
            this.task_uuid = task_uuid;
            this.task_data = task_data;
            this.pendingRetries = pendingRetries;
            this.client_version = client_version;
            this.scheduledDate = scheduledDate;
            this.expiryDate = expiryDate;
            // CancellationToken is a struct, so this stores a copy that still observes the same
            // cancellation source.
            this.cln_tkn = cancel_token;
            // Starts false; EInvoicingTask checks it before queuing its response.
            this.is_timeOut = false;
        }

        /// <summary>
        /// provides the cancellation token, to suspend/cancel
        /// an ongoing activity
        /// </summary>
        /// <returns></returns>
        public System.Threading.CancellationToken GetCancellationToken()
        {
            // The same token as the cln_tkn property.
            return cln_tkn;
        }

        /// <summary>
        /// Prepares a task respons to return
        /// </summary>
        /// <returns></returns>
        public TaskResponse GetTaskResponseTemplate()
        {
            // Each call returns a new response whose result starts as FAILED, so an executor that
            // sets nothing reports failure.
            TaskResponse taskResponse = new TaskResponse();

            taskResponse.task_id = this.task_id;
            taskResponse.taskType = this.taskType;
            taskResponse.task_uuid = this.task_uuid;
            taskResponse.task_owner_type = this.taskOwnerType;
            taskResponse.ErrorDetails = string.Empty;
            taskResponse.taskResult = TASK_STATE.FAILED;
            taskResponse.addSubTask = false;
            taskResponse.taskObject = null;

            return taskResponse;
        }

        public long task_id { get; set; }
        public TASK_OWNER_TYPE taskOwnerType { get; set; }
        public TASK_TYPE taskType { get; set; }
        /// <summary>
        /// EInvoicingTask deletes its PDF when this is 0.
        /// </summary>
        public short pendingRetries { get; set; }
        public string task_uuid { get; set; }
        public string task_data { get; set; }
        public string client_version { get; set; }
        public DateTime expiryDate { get; set; }

        /// <summary>
        /// The time at which this task was scheduled.
        /// Used for scheduled task types.
        /// </summary>
        public DateTime scheduledDate { get; set; }

        /// <summary>
        /// A cancellation token to check client timeouts..
        /// </summary>
        public System.Threading.CancellationToken cln_tkn { get; set; }

        /// <summary>
        /// When true, EInvoicingTask does not queue its response.
        /// </summary>
        public bool is_timeOut { get; set; }
    }
}
