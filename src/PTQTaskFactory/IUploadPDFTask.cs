/*
 * Base class for tasks that upload a PDF file named in the task data and then report the outcome.
 * A subclass supplies ExecuteTask (PaymentsReceiptUploadTask's just calls UploadPDF) and
 * UploadFileAndProcessResponse, which performs the upload. UploadPDF parses the task data into
 * receipt data, logs start and finish messages, and maps the upload result to the task response.
 * It then deletes the local PDF once the task is done or can no longer be retried, and queues the
 * response unless the task was cancelled or timed out.
 */
using System;
using System.IO;

using ManagedCommon;
using ManagedCommon.Utils;
using ManagedCommon.Utils.Tracing;

namespace TaskQueue.PTQTaskFactory
{
    abstract class IUploadPDFTask : ITask
    {
        public TQTask myTaskObject;
        public TQTask tqTaskObject { get { return myTaskObject; } set { myTaskObject = value; } }

        /// <summary>
        /// Returns true when the upload succeeded and sets taskResult to a message that is logged
        /// and, on failure, used as the error details.
        /// </summary>
        public abstract bool UploadFileAndProcessResponse(TQAPI.UploadReceiptData pdfData, out string taskResult);
        public abstract void ExecuteTask();

        /// <summary>
        /// Returns true only when the current process can access the PDF path and the file exists;
        /// parse errors and other exceptions are logged and give false.
        /// </summary>
        private bool ValidateTask(string taskData)
        {
            try
            {
                // Parses the same task data that UploadPDF parses again with
                // GetPaymentsReceiptData.
                var uploadData = TQAPI.GetPaymentsReceiptData(taskData);
                if (QMTHelper.IsFileAccess(uploadData.pdfPath) == false)
                {
                    TraceMessage.Error(string.Format(
                        "UploadPDFTask: ValidateTask - Current system user: {0}, User who Scheduled the task :{1}, Current process not able to access path: {2}", 
                            Environment.UserName, uploadData.systemUser, uploadData.pdfPath));
                    return false;
                }

                bool fileExists = File.Exists(uploadData.pdfPath);
                if (fileExists == true)
                {
                    TraceMessage.Info(string.Format(
                            "UploadPDFTask: ValidateTask - Current system user: {0}, User who Scheduled the task :{1}, Current process able to access path: {2} and File Exists: {3}", Environment.UserName, 
                                uploadData.systemUser, uploadData.pdfPath, fileExists));
                    return true;
                }

                TraceMessage.Error(string.Format(
                        "UploadPDFTask: ValidateTask - Current system user: {0}, User who Scheduled the task :{1}, Current process able to access path: {2} and File Exists: {3}", Environment.UserName, 
                            uploadData.systemUser, uploadData.pdfPath, fileExists));

            }
            catch (Exception ex)
            {
                TraceMessage.Error("UploadPDFTask: ValidateTask - Error " + ex.Message);
            }

            return false;
        }

        public class UploadTaskData
        {
            public string authId;
            public string tId;
        }

        /// <summary>
        /// Sets the auth ID first and then the given tId. If reading the auth ID throws, the error
        /// is logged and the data is returned with tId unset.
        /// </summary>
        public TaskSpecificData BuildUploadTaskData(string tId)
        {
            TaskSpecificData taskData = new TaskSpecificData();
            try
            {
                taskData.authId = QBProxy.GetCompanyFileAuthId();
                taskData.tId = tId;
            }
            catch (Exception ex)
            {
                TraceMessage.Error("Error in BuildTaskSpecificData for  upload pdf task " + ex.Message);
            }
            return taskData;
        }
        public void UploadPDF()
        {
            try
            {
                myTaskObject.GetCancellationToken().ThrowIfCancellationRequested();
                TaskResponse taskResponse = myTaskObject.GetTaskResponseTemplate();
                TQAPI.UploadReceiptData pdfData = null;
                // actionWarrantsCleanUp is set only on success; taskCompleted stays false unless
                // an upload is attempted and succeeds.
                bool actionWarrantsCleanUp = false;
                bool taskCompleted = false;
                string taskResult = string.Empty;
                string taskID = string.Empty;
                try
                {
                    if (myTaskObject.task_data != null)
                    {
                        ValidateTask(myTaskObject.task_data);
                        pdfData = TQAPI.GetPaymentsReceiptData(myTaskObject.task_data);
                        QBProxy.Instance.LogPaymentsMessage(
                            string.Format("Feature=PaymentsMTLReceipt, action_type=UploadPDF_PTQ, state=PAYMENTS_MTL_PTQ_TASK_STARTED, transactionid={0}, payments_auth_id={1}, action_message=PTQ task to upload payments receipt started",pdfData.transactionID,
                                        QBProxy.GetCompanyFileAuthId()));
                        // An empty pdfPath skips the upload and leaves taskCompleted false, which
                        // is then reported as a failure.
                        if (!(string.IsNullOrEmpty(pdfData.pdfPath)))
                            taskCompleted = UploadFileAndProcessResponse(pdfData, out taskResult);
                    }

                    // Logged after every successful parse, with a success or fail state chosen
                    // from taskCompleted and the upload's message.
                    QBProxy.Instance.LogPaymentsMessage(
                    string.Format("Feature=PaymentsMTLReceipt, action_type=UploadPDF_PTQ, state={0}, transactionid={1}, payments_auth_id={2}, action_message={3}",
                        taskCompleted == true ? "PAYMENTS_MTL_PTQ_TASK_SUCCESS" : "PAYMENTS_MTL_PTQ_TASK_FAIL",
                        pdfData.transactionID, QBProxy.GetCompanyFileAuthId(), taskResult));

                    if (taskCompleted == true)
                    {
                        taskResponse.taskResult = TASK_STATE.DONE;
                        actionWarrantsCleanUp = true;
                        taskResponse.taskSpecificData = BuildUploadTaskData(taskID);
                    }

                    else if (taskCompleted == false && pdfData != null)
                    {
                        // task has failed in REST call to QBO/Content Service
                        taskResponse.ErrorDetails = taskResult;

                        // A missing file cannot be uploaded on a later retry, so the task is
                        // failed permanently; otherwise the template's result is left as it is.
                        if (!(File.Exists(pdfData.pdfPath)))
                        {
                            //any error but file is missing then we need to discard the task
                            taskResponse.taskResult = TASK_STATE.FAILED_PERMANENTLY;
                        }

                        // Task data is attached only while the response is still in the FAILED
                        // state, not after it was made permanent.
                        if (taskResponse.taskResult == TASK_STATE.FAILED)
                        {
                            taskResponse.taskSpecificData = BuildUploadTaskData(taskID);
                        }
                    }
                    else
                    {
                        taskResponse.ErrorDetails = taskResult;
                        taskResponse.taskSpecificData = BuildUploadTaskData(taskID);
                    }
                }
                catch (Exception e)
                {
                    taskResponse.ErrorDetails = e.Message;
                    TraceMessage.Error("uploading PDF failed" + e.Message);
                    // With no parsed receipt data there is nothing to retry, so the task is failed
                    // permanently.
                    if (pdfData == null)
                    {
                        //any error but file is missing then we need to discard the task
                        taskResponse.taskResult = TASK_STATE.FAILED_PERMANENTLY;
                    }

                    if (taskResponse.taskResult == TASK_STATE.FAILED)
                    {
                        if (pdfData != null)
                        {
                            taskResponse.taskSpecificData = BuildUploadTaskData(taskID);
                        }
                    }
                }

                // actionWarrantsCleanUp is set only on success, so this deletes after success,
                // when no retries remain, or on permanent failure.
                if (actionWarrantsCleanUp == true || myTaskObject.pendingRetries == 0
                    || taskResponse.taskResult == TASK_STATE.FAILED_PERMANENTLY)
                {
                    //On DONE, pendingRetries == 0, FAILED_PERMANENTLY delete the pdf file present in ReceiptPDF folder.
                    if (pdfData != null)
                    {
                        CleanUpTask(pdfData.pdfPath);
                    }
                }

                // A cancelled or timed-out task queues no response, although the PDF clean-up
                // above may already have run.
                if ((myTaskObject.cln_tkn.IsCancellationRequested == false) &&
                    (myTaskObject.is_timeOut == false))
                {
                    ResultsQueue.GetResultsQueue().Add(ref taskResponse);
                }
            }
            catch (AggregateException e)
            {
                // Only AggregateException is caught here; other exceptions, such as from the
                // cancellation check or the response template, propagate to the caller.
                TraceMessage.Error(e.Message);
            }
        }

        public void CleanUpTask(string pdfFilePath)
        {
            QBProxy.Instance.DeletePdfFile(pdfFilePath);
        }
    }
}
