/*
 * Holds helper checks for the task queue: a network reachability probe, and a filter that drops
 * machine-owned tasks whose PDF file the current process account cannot read. The filter works on
 * tq_task_queue rows. It matches the type string against TaskHelper's string forms, parses
 * task_data through TQAPI.GetPDFData and probes the path with IsFileAccess. A static flag limits
 * the access failure log to the first occurrence per process.
 */
using ManagedCommon.Utils.Tracing;
using PTQModel;
using TaskQueue.PTQTaskFactory;
using System;
using System.Net;
using System.Net.NetworkInformation;


namespace TaskQueue
{
    public class QMTHelper
    {
        /// <summary>
        /// Resolves a fixed public host name through DNS, so it tests name resolution only, not a
        /// connection. Any exception, including a failed lookup, counts as no connection, and the
        /// call blocks for as long as resolution takes.
        /// </summary>
        public static bool IsInternetConnectionAvailable()
        {
            bool IsInternetAvailable = false;
            try
            {
                Dns.GetHostEntry("www.google.com");
                IsInternetAvailable = true;
            }
            catch (Exception)
            {
                IsInternetAvailable = false;
            }
            return IsInternetAvailable;
        }

        /// <summary>
        /// At above time of forwarding PDF file to ICN invoice generation process is getting file 
        /// path from %appdata% (user level) path, this file is not accessible from Quicktaskqueue_main 
        /// process which is running by service user. At this moment this function to filter Machine 
        /// specific user task for SendPDFToICN file send to ICN.
        /// </summary>
        /// <param name="taskType">taskType</param>
        /// <returns></returns>
        public static bool IsTaskRequiredUserLevelFilePathPermission(string taskType)
        {
            // Compares the type string with the string forms of EINVOICE and
            // UPLOAD_PAYMENTS_RECEIPT_TASK; any other type returns false.
            if ((taskType == TaskHelper.GetTaskTypeString(TASK_TYPE.EINVOICE)) || (taskType == TaskHelper.GetTaskTypeString(TASK_TYPE.UPLOAD_PAYMENTS_RECEIPT_TASK)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shared by all calls. After the first logged access failure it turns false, so later
        /// filtered tasks are dropped without logging for the rest of the process.
        /// </summary>
        static bool bLogErrorOnceFilterMachineSpecificUserTask = true;
        /// <summary>
        /// A true result means drop the task. The result is false for input that is not a
        /// tq_task_queue, for other task types or owner types, when the file can be read, and when
        /// any exception occurs, such as task_data that fails to parse. In all those cases the task
        /// is kept.
        /// </summary>
        public static bool FilterMachineSpecificeUserTask(object input)
        {
            try
            {
                tq_task_queue temptask = input as tq_task_queue;
                if (temptask != null)
                {
                    if (IsTaskRequiredUserLevelFilePathPermission(temptask.task_type) == true && temptask.task_owner_type == TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC))
                    {
                        TQAPI.UploadPDFData uploadPDFData = TQAPI.GetPDFData(temptask.task_data);
                        // IsFileAccess returns false on any exception, so a null path or an
                        // unreadable one filters the task, not only a permission failure.
                        if (IsFileAccess(uploadPDFData.PDFPath) == false)
                        {
                            if (bLogErrorOnceFilterMachineSpecificUserTask == true)
                            {
                                bLogErrorOnceFilterMachineSpecificUserTask = false;
                                TraceMessage.Error(string.Format("FilterMachineSpecificeUserTask: Filter out (SendPDFToICN) Invoice ID: {0}, Current system user: {1}, User who Scheduled the task :{2}," +
                                    " Current process not able to access path: {3}", uploadPDFData.DomainID, Environment.UserName, uploadPDFData.SystemUser, uploadPDFData.PDFPath));
                            }
                            //filter out machine specific & user level data without environment specific user name.
                            return true;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Parse or lookup failures land here and fall through to false, keeping the task.
                TraceMessage.Error(string.Format("FilterMachineSpecificeUserTask: (SendPDFToICN) Exception caught ex: {0}", ex.Message));
            }

            return false;
        }

        /// <summary>
        /// Treats a successful File.GetCreationTime as access. Any exception gives false, but only
        /// non-permission exceptions are logged. A path that does not exist does not throw from
        /// this call, so it reports true.
        /// </summary>
        public static bool IsFileAccess(string path)
        {
            bool bIsFileAccess = false;
            try
            {
                System.IO.File.GetCreationTime(path);
                bIsFileAccess = true;
            }
            catch (UnauthorizedAccessException)
            {
                bIsFileAccess = false;
            }
            catch (Exception ex)
            {
                TraceMessage.Error($" IsFileAccess: (SendPDFToICN) Error " + ex.Message);
            }
            return bIsFileAccess;
        }
    }
}
