using ManagedCommon.Utils.Tracing;
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using TaskQueue.PTQTaskFactory;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Threading;

namespace TaskQueue
{
    public class TQAPI
    {
        /// <summary>
        /// All SDK state is static and shared by every caller, so only one connection and session
        /// exist at a time.
        /// </summary>
        static bool sessionBegun = false;
        static bool connectionOpen = false;
        static Interop.QBXMLRP2.RequestProcessor2 rp = null;
        static string ticket = string.Empty;
        private static object sdklock = new Object();
        static bool PaymentsLoginAvailable = true;
        // this flag is to enable payments login on each time after update in havecenne platfrom we need to login once ,otherwise
        // invoice will generated in invalid assets instead of valid assets.
        public static bool PaymentsAuthTokenAvailable = false;

		//Used to set ReadPreference time out while unit testing
		static int unitTestingTimeout = 0;
		static bool isUnitTesting = false;

		public class UploadPDFData
        {
            public string DomainID = string.Empty;
            public string PDFPath = string.Empty;
            public string SystemUser = string.Empty;
        }

        //payments-receipt-related data
        public class UploadReceiptData
        {
            public string transactionID = string.Empty;
            public string pdfPath = string.Empty;
            public string systemUser = string.Empty;
        }

        /// <summary>
        /// This function is required to open SDK connection in Task Queue SDK Thread context.
        /// From the same thread SDK connection and session should be closed otherwise function
        /// call will fail.
        /// </summary>
        /// <returns></returns>
        public static bool OpenSDKConnection(ref CancellationToken cnclTkn)
        {

            try
            {
                // The connection and session are opened in this order and must be closed in
                // reverse, from the same thread.
                rp = new Interop.QBXMLRP2.RequestProcessor2();
                
                rp.OpenConnection("", "PaymentAddQueryFromTaskQueue");                
                connectionOpen = true;
                cnclTkn.ThrowIfCancellationRequested();
                
                ticket = rp.BeginSession("", Interop.QBXMLRP2.QBFileMode.qbFileOpenDoNotCare);                
                sessionBegun = true;

                // A cancellation that arrives during BeginSession tears everything down and
                // reports failure.
                if (cnclTkn.IsCancellationRequested)
                {
                    CloseSDKConnection();
					return false;
                }

                TraceMessage.Info("OpenSDKConnection: success");
                return true;
            }
            catch (Exception ex)
            {
                TraceMessage.Error(ex.Message);
                Featuresbridge.LogOPSErrorMsg("TaskQueue: " + ex.Message);
                // Whatever was opened before the failure is closed again.
                CloseSDKConnection();
                return false;
            }
        }

        public static void CloseSDKConnection()
        {
            if (rp == null)
            {
                return;
            }

            try
            {
                lock (sdklock)
                {
                    // Each close step runs only if its open step succeeded, so a partial open
                    // closes cleanly.
                    if (ticket != null && true == sessionBegun)
                    {
                        rp.EndSession(ticket);
                        sessionBegun = false;
                        
                    }

                    if (rp != null && true == connectionOpen)
                    {
                        rp.CloseConnection();
                        connectionOpen = false;
                    }

                    rp = null;
                    ticket = null;
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error("TaskQueue:" + ex.Message);
            }
            finally
            {
                // Make sure these variables are NULL
                rp = null;
                ticket = null;
                sessionBegun = false;
                connectionOpen = false;

                TraceMessage.Info("Close SDK connection");
            }
        }

        /// <summary>
        /// This api assumes there is 1:1 mapping between SDK request and response, so it can not handle
        /// callbaks and notifications.
        /// 
        /// One more asumption is that this api will be called from non UI thread ONLY !, because it might result
        /// into deadlock if called from UI thread (QBProxy.mSDKEvent.WaitOne)
        /// </summary>
        /// <param name="xmldoc"></param>
        /// <returns></returns>
        public static string ExecuteQuery(XmlDocument xmldoc, ref CancellationToken cnclTkn)
        {
            string response = string.Empty;
            
            // Waits at least 5 seconds; a configured delay is used only above 5, e.g. 8 gives 8000
            // milliseconds.
            int QBSDKTimeout = 5 * 1000; // Use default
            int timeoutParam = QBProxy.GetSDKQueryDelayInSeconds(); // get from config
            if (timeoutParam > 5)
            {
                // Override default value if the one received is higher
                QBSDKTimeout = timeoutParam * 1000;
            }

            cnclTkn.ThrowIfCancellationRequested();

            // Reset then WaitOne lets the other side of mSDKEvent signal before the query goes
            // out; after the timeout it proceeds anyway.
            QBProxy.mSDKEvent.Reset();
            cnclTkn.ThrowIfCancellationRequested();
            
            QBProxy.mSDKEvent.WaitOne(QBSDKTimeout);

            try
            {
                cnclTkn.ThrowIfCancellationRequested();

                if (rp == null)
                {
                    TraceMessage.Error("ExecuteQuery: RequestProcess is null");
                    return String.Empty;
                }

                cnclTkn.ThrowIfCancellationRequested();

                // Encode non-ASCII characters of the request before sending it to qbxmlrp2
                string sendString = ConvertDecodedXMLToEncoded(xmldoc.OuterXml);

                cnclTkn.ThrowIfCancellationRequested();

                //now make the QBSDK call
                response = rp.ProcessRequest(ticket, sendString);
            }
            catch (Exception ex)
            {
                response = String.Empty;
                TraceMessage.Error(ex.Message);
            }
            finally
            {
                // A cancelled query closes the connection, so the next call must reopen it.
                if (cnclTkn.IsCancellationRequested)
                {
                    CloseSDKConnection();
                }
                
                // Always signals the event, even on failure, so later queries are not held back by
                // it.
                QBProxy.mSDKEvent.Set();
            }
            return response;
        }

        /// <summary>
        /// Every character above 127 becomes a numeric character reference, e.g. 'é' (233) becomes
        /// "&amp;#233;".
        /// </summary>
        private static string ConvertDecodedXMLToEncoded(string decodedXML)
        {
            StringBuilder returnXML = new StringBuilder();
            string inXML = decodedXML.Trim();

            for (int index = 0; index < inXML.Length; index++)
            {
                char c = inXML[index];
                if (char.IsSurrogatePair(inXML, index))
                {
                    // A character outside the basic plane is one reference, not two halves.
                    returnXML.Append(string.Format("&#{0};", char.ConvertToUtf32(inXML, index)));
                    index++;
                }
                else if (c > 127)
                {
                    returnXML.Append(string.Format("&#{0};", (int)c));
                }
                else
                {
                    returnXML.Append(c);
                }
            }

            return returnXML.ToString();
        }

        public static void NotifyUserForPaymentsLogin(Dispatcher uiDispatcher, bool bUpdateDB)
        {
            try
            {
                // Shows the login icon once; it shows again only after SetPaymentsLoginAvailable
                // resets the flag.
                if (PaymentsLoginAvailable == true)
                {
                    // The (priority, delegate) form: Mono's WindowsBase leaves the
                    // (delegate, priority, args) form unimplemented.
                    uiDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        QBProxy.Instance.ShowLoginIcon(bUpdateDB);
                    }));
                    PaymentsLoginAvailable = false;
                }
            }
            catch (Exception e)
            {
                TraceMessage.Info("failed to Notify user about PaymentsLogin" + e.Message);
            }
        }

        public static void SetPaymentsLoginAvailable()
        {
            PaymentsLoginAvailable = true;
        }

        public static bool GetPaymentsLoginAvailable()
        {
            return PaymentsLoginAvailable;
        }

        /// <summary>
        /// handle Unauthorized auth as Payment must login before to interact with server.
        /// </summary>
        /// <param name="webResponse">webResponse</param>
        /// <returns>return true or false depending upon webResponse</returns>
        public static bool IsUnauthorizedAuth(WebResponse webResponse)
        {
            bool isUnauthorizedAuth = false;

            try
            {
                // A response that is not an HttpWebResponse throws in the cast, which is caught
                // and reported as not unauthorized.
                if (webResponse != null && ((HttpWebResponse)webResponse).StatusCode == HttpStatusCode.Unauthorized)
                {
                    TraceMessage.Error("Authentication Failure While interacting with ICN");
                    isUnauthorizedAuth = true;
                }

            }
            catch (Exception ex)
            {
                TraceMessage.Error("Exception in IsUnauthorizedAuth: " + ex.Message);
            }

            return isUnauthorizedAuth;
        }

        /// <summary>
        /// to Set the flag as True or False depending upon auth token available or not
        /// </summary>
        /// <param name="bValue">Boolean</param>
        public static void SetPaymentsAuthTokenAvailable(bool bValue)
        {
            PaymentsAuthTokenAvailable = bValue;
        }


        /// <summary>
        /// Returns the AuthTokenAvailable flag as True or False 
        /// </summary>
        /// <returns>boolean</returns>
        public static bool GetPaymentsAuthTokenAvailable()
        {
            return PaymentsAuthTokenAvailable;
        }

        /// <summary>
        /// This Api is required for notifying the QMT that task processing is going on.
        /// </summary>
        /// <param name="task_id">task_id</param>
        public static void NotifyAlive(long task_id)
        {
            PTQTaskFactory.TaskResponse tr = new PTQTaskFactory.TaskResponse();
            tr.task_id = task_id;
            tr.taskResult = TASK_STATE.ALIVE;
        }

        public static UploadPDFData GetPDFData(string task_data)
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            return ser.Deserialize<UploadPDFData>(task_data);
        }

        /// <summary>
        /// Takes payments-receipt-task data (using its task_data as an argument) and deserializes it to find out
        /// the transaction-id/pdf-path associated with the task. Returns a struct UploadReceiptData with transaction-id/
        /// pdf-path of the task
        /// </summary>
        /// <param name="task_data"></param>
        /// <returns></returns>
        public static UploadReceiptData GetPaymentsReceiptData(string task_data)
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            return ser.Deserialize<UploadReceiptData>(task_data);

        }

        /// <summary>
        /// This API is use to Read prefences. This Api is Blocking untill Prerences are read.
        /// </summary>
        /// <param name="prefRead">list of prefences</param>
        /// <param name="cnclTkn">cnclTkn</param>
        /// <returns>Dictionary of read preferences</returns>
        public static Dictionary<string, string> ReadPreference(List<PTQTaskFactory.PrefDataRead> prefRead, ref CancellationToken cnclTkn)
        {
            // Sends the read through the shared results queue and blocks on the response's own
            // queue until the monitor answers.
            PTQTaskFactory.TaskResponse tr = new PTQTaskFactory.TaskResponse();
            tr.taskResult = TASK_STATE.READ_DATA;
            tr.readData = prefRead;
            tr.prefResultsQueue = new PTQTaskFactory.PreferenceResultsQueue();

            TraceMessage.Info("Waiting for reading preferences");
            ResultsQueue.GetResultsQueue().Add(ref tr);
			
			//Reduces the time out period while unit testing
			if (isUnitTesting == true)
			{
				// Set after the request is queued, so a quick reply could come back before the
				// shorter timeout applies.
				tr.prefResultsQueue.SetUnitTestingTimeOut(unitTestingTimeout);
			}

			Dictionary<string, string> result = tr.prefResultsQueue.GetResults(ref cnclTkn);

            // A timeout or empty reply yields an empty dictionary, never null.
            if(result == null)
            {
                result = new Dictionary<string, string>();
            }

            return result;
        }

        /// <summary>
        /// This API is use to Write prefences.
        /// </summary>
        /// <param name="writePref">list of prefences</param>
        /// <param name="blockMe">wait for completion</param>
        /// <param name="cnclTkn">cnclTkn</param>
        public static void WritePreference(List<PTQTaskFactory.PrefDataWrite> writePref, bool blockMe, ref CancellationToken cnclTkn)
        {
            PTQTaskFactory.TaskResponse tr = new PTQTaskFactory.TaskResponse();
            tr.taskResult = TASK_STATE.WRITE_DATA;
            tr.writeData = writePref;
            tr.prefResultsQueue = new PTQTaskFactory.PreferenceResultsQueue();
            ResultsQueue.GetResultsQueue().Add(ref tr);

            // Without blockMe the write is only queued and its result is never read here.
            if (blockMe)
            {
                TraceMessage.Info("Waiting for write preference completion");
                tr.prefResultsQueue.GetResults(ref cnclTkn);
            }
        }
        
		/// <summary>
        /// Added to reduce ReadPref time out period for Unit Testing, when a machine/user level pref task exists in the queue
        /// This is to avoid this process wait for the time out period
        /// </summary>
        /// <param name="timeout"></param>
        public static void SetReadPrefTimeOut(int timeout)
        {
			// Once set, every later ReadPreference in the process uses this timeout.
			isUnitTesting     = true;
			unitTestingTimeout = timeout;
		}
    }
}
