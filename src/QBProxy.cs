/*
 * Lets the task queue call into the host application. A lazily created shared instance forwards
 * feature queries to Featuresbridge and ProxyToQb. Static fields cache company-file values, stop
 * flags and timeouts, and InitializeCoreVariables fills them in one pass. Payment work goes
 * through reflection: InitializeQBPaymentsAPI loads the payments assembly and stores its types,
 * methods and singleton objects in instance fields. Every later payments wrapper checks those
 * fields for null and does nothing, or returns a default, when a lookup failed. So
 * InitializeQBPaymentsAPI must run on the same QBProxy object first, and each static Initialize
 * method must run before its getter returns anything but the starting value.
 */
using System;
using System.Net;
using System.Reflection;
using ManagedCommon.Utils;
using ManagedCommon.Utils.Tracing;
using Intuit.IntuitSyncManager.SyncManagerServiceCommonTypes;
using System.Runtime.InteropServices;
using TaskQueue.PTQTaskFactory;

namespace TaskQueue
{
    /// <summary>
    /// This class provides an method of callng into the QB .Net Api.
    /// This class is a singleton.
    /// </summary>
	public class QBProxy
	{
        /// <summary>
        /// Bridge used by DBConnectionString and IsMuMode; each QBProxy object gets its own,
        /// created with the object.
        /// </summary>
        private readonly ProxyToQb _proxyToQB = new ProxyToQb();

        /// <summary>
        /// Backing field for Instance; stays null until the first read of Instance or until a
        /// caller assigns one.
        /// </summary>
        private static QBProxy _qbProxy = null;
        private string _dbConnectionString = string.Empty;
        /// <summary>
        /// These statics are shared by every QBProxy object and keep their starting value until the
        /// matching Initialize method runs; for example, GetCompanyFileGuid returns an empty string
        /// before InitializeCompanyFileGuid has been called.
        /// </summary>
        private static string company_guid = string.Empty;
        private static string company_authId = string.Empty;
        private static string company_uid = string.Empty;
        private static bool isFileAccountantCopy = false;
        private static string custom_field_ownerguid = string.Empty;
        private static string custom_field_name = string.Empty;
        /// <summary>
        /// The Int32 setters only ever turn these stop flags on (a value above 0), while the
        /// Boolean overloads can set them either way, so only the Boolean overloads can clear a
        /// flag again.
        /// </summary>
        private static bool stopRunningDownloadTasks = false;
        private static bool stopRunningInstantFundingTasks = false;
        private static bool stopRunningEligibility = false;
        /// <summary>
        /// Zero means no delay. SetSDKQueryDelayInSeconds ignores values of 0 or less, so once a
        /// delay is set it cannot be brought back to zero through that setter.
        /// </summary>
        private static int delaySDKQueriesBySeconds = 0;     
        /// <summary>
        /// Stays -1 until InitializeUsersAtStart runs, which only happens inside
        /// InitializeCoreVariables.
        /// </summary>
        private static int numberofConnectedUsersAtStart = -1;
        /// <summary>
        /// Held in milliseconds. InitializeRequestTimeOut overwrites it only when the host returns
        /// a positive number of seconds.
        /// </summary>
        private static int request_timeout = 30000;//30 seconds

        /// <summary>
        /// Created signaled, so the first wait passes at once. As an AutoResetEvent, it then lets
        /// one waiter through per Set and resets itself; InitializeSDKEvent signals it again.
        /// </summary>
        public static System.Threading.AutoResetEvent mSDKEvent = new System.Threading.AutoResetEvent(true);


		/// <summary>
		/// Default constructor.
		/// </summary>
		public QBProxy()
		{
        }



		#region Public members

		/// <summary>
		/// Returns a db connection string
		/// </summary>
		public string DBConnectionString
		{
			set { _dbConnectionString = value; }
			get
			{
				// Both empty and null count as unset. The string is fetched from ProxyToQb on the
				// first read and then cached, so later host-side changes are only picked up if a
				// caller first sets the property back to empty.
				if (_dbConnectionString == string.Empty || _dbConnectionString == null)
					_dbConnectionString = string.Copy(_proxyToQB.GetDbConnectionString());

				return _dbConnectionString;
			}
		}

        

        /// <summary>
        /// Gets the current auto-login setting.
        /// </summary>
        public bool HasAutoLoginAvailable()
        {
                // Asked of the bridge on each call; the result is not cached.
                return Featuresbridge.GetAutoLoginStatus();
        }



		//Making this a singleton
		public static QBProxy Instance
		{
			get
			{
				// Created on first read. The setter lets a caller replace the instance, and
				// assigning null makes the next read build a fresh one.
				if (_qbProxy == null)
					_qbProxy = new QBProxy();

				return _qbProxy;
			}

			set { _qbProxy = value; }
		}

        /// <summary>
        /// Gets value that indicates if current mode of operation is multi-user (CS/Hosting) mode
        /// </summary>
        public bool IsMuMode()
		{
			return _proxyToQB.IsMultiUserMode();
		}
        #endregion


        #region QBProxy-From-Payroll




        /// <summary>
        /// The combined CA/UK check runs first and the UK check only inside it. For example, a UK
        /// company gives "UK", a Canadian one gives "CA", and any other answer falls through to
        /// "US".
        /// </summary>
        public static string getCountry()
        {
            if (Featuresbridge.IsCountryCAUK())
            {
                if (Featuresbridge.IsCountryUK())
                    return "UK";
                return "CA";
            }
            return "US";
        }

        public static bool IsAdminUser()
        {
           return Featuresbridge.IsAdminUser();
        }

        #region Payments Sign in

        /// <summary>
        /// Helper type, its CheckInstantFundingStatus method and its Instance object, all filled by
        /// InitializeQBPaymentsAPI. When the type is not found they stay null, and
        /// CheckInstantFundingStatus then returns null.
        /// </summary>
        private Type qbPaymentsSignInHelperType;
        private MethodInfo qbPayments_CheckInstantFundingStatus_Method;
        private Object qbPaymentsSignInHelperObj;


        /// <summary>
        /// Reflection handles into the payments assembly, all set by InitializeQBPaymentsAPI; each
        /// public wrapper below checks the ones it needs before invoking.
        /// </summary>
        Assembly qbPaymentsAssembly;
        Type qbPaymentsSignInType;
        MethodInfo qbPayments_determineMethodToUse_Method;
        MethodInfo qbPayments_whichMethodTouse_Method;        

        MethodInfo qbPaymentsInitalizePayCacheMethod;
        MethodInfo qbPaymentsInitalizePayCacheMethodSharedTokens;
        MethodInfo qbPaymentsGetOAuthCredentialsMethod;
        Type qbICNInteractionType;
        MethodInfo qbICNInteractionMethod;
        Type qbEmvParameterUpdateType;
        MethodInfo qbEMVParameterUpdater;
        Type qbPaymentsUtilType;
        MethodInfo qbEMVFeatureAvailable;

        Type qbPaymentReceiptHandlerType;
        MethodInfo qbPaymentReceiptHandlerMethod;

        MethodInfo qbIsPaymentTokenCachedMethod;
        MethodInfo qbSignInMethod;
        MethodInfo qbPaymentsGetWebRequestHeaderMethod;
        MethodInfo qbClearQBPaymentsInstance;
        MethodInfo qbClearQBPaymentsAllInstance;
        Object qbPaymentsSignInObj;
        Object qbICNInteractionObj;
        Object qbPaymentReceiptHandlerObj;

        /// <summary>
        /// One flag per required part of the payments API; InitializeQBPaymentsAPI reports success
        /// only when all three are true.
        /// </summary>
        bool isPaySignInApiInitialize = false;
        bool isICNInteractionApiInitialize = false;
        bool isPaymentsReceiptUpdaterInitialized = false;



        /// <summary>
        /// Loads the payments assembly and caches the handles the wrappers below use. Returns true
        /// only when the sign-in adapter, ICN interaction and receipt handler types were all found;
        /// the helper, EMV and utils lookups are optional. Any exception, such as a missing file,
        /// is logged and gives false, but handles found before the exception stay set and usable.
        /// </summary>
        public bool InitializeQBPaymentsAPI()
        {
            bool isPaymentsInitialized = false;
            try
            {
                // Built from Application.StartupPath, so the assembly must sit in the same folder
                // as the running executable.
                string assemblyLocationOnDisk = System.Windows.Forms.Application.StartupPath + "\\" + "QBPayments.dll";
                qbPaymentsAssembly = Assembly.LoadFrom(assemblyLocationOnDisk);
                if(qbPaymentsAssembly != null)
                {
                    qbPaymentsSignInType = qbPaymentsAssembly.GetType("QBPayments.QBPaymentsSignInAdapter");
                    qbPaymentsSignInHelperType = qbPaymentsAssembly.GetType(" QBPayments.PaymentsIdentity.PaymentsIdentitySignIn");
                    if (qbPaymentsSignInHelperType != null)
                    {
                        object[] lstArgs = new object[0];
                        qbPayments_CheckInstantFundingStatus_Method = qbPaymentsSignInHelperType.GetMethod("CheckInstantFundingStatus");
                        // Reads a property named Instance with a null target, which fetches the
                        // type's static singleton instead of constructing a new object; the same
                        // pattern is used for the other Instance lookups below.
                        qbPaymentsSignInHelperObj = qbPaymentsSignInHelperType.InvokeMember("Instance", BindingFlags.Static |
                             BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, null, lstArgs);
                    }

                    if(qbPaymentsSignInType !=null)
                    {

                        qbPaymentsInitalizePayCacheMethod = qbPaymentsSignInType.GetMethod("InitalizePaymentCache");
                        qbPaymentsInitalizePayCacheMethodSharedTokens = qbPaymentsSignInType.GetMethod("InitalizePaymentCacheSharedTokens");
                        qbPaymentsGetOAuthCredentialsMethod = qbPaymentsSignInType.GetMethod("GetOAuthCredentials");
                        qbPayments_determineMethodToUse_Method = qbPaymentsSignInType.GetMethod("determineMethodToUse");
                        qbPayments_whichMethodTouse_Method = qbPaymentsSignInType.GetMethod("whichMethodTouse");
                        qbClearQBPaymentsInstance = qbPaymentsSignInType.GetMethod("ClearQBPaymentsInstance");
                        qbClearQBPaymentsAllInstance = qbPaymentsSignInType.GetMethod("ClearQBPaymentsInstanceAll");
                        qbIsPaymentTokenCachedMethod = qbPaymentsSignInType.GetMethod("IsPaymentTokenCached");
                        // Picks the SignIn overload that takes two bools; IsUserSignedinToPayments
                        // and SignIn both invoke this one handle.
                        qbSignInMethod = qbPaymentsSignInType.GetMethod("SignIn", new Type[] { typeof(bool), typeof(bool) });

                        object[] lstArgs = new object[0];
                        qbPaymentsSignInObj = qbPaymentsSignInType.InvokeMember("Instance", BindingFlags.Static |
                             BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, null, lstArgs);

                        // The header method takes its WebHeaderCollection by reference, hence
                        // MakeByRefType; GetPayWebHeaderCollection reads the filled value back out
                        // of the argument array.
                        qbPaymentsGetWebRequestHeaderMethod = qbPaymentsSignInType.GetMethod("GetWebRequestHeaders", new Type[] { typeof(WebHeaderCollection).MakeByRefType() });

                        isPaySignInApiInitialize = true;    
                    }


                    // The ICN interaction type is a required part: when it is missing, the upload
                    // wrapper does nothing and initialization returns false.
                    qbICNInteractionType = qbPaymentsAssembly.GetType("QBPayments.ICNInteraction");
                    if(qbICNInteractionType !=null)
                    {
                        qbICNInteractionMethod = qbICNInteractionType.GetMethod("UploadInvoicePDFViaTaskQueue");

                        object[] lstArgs = new object[0];
                        qbICNInteractionObj = qbICNInteractionType.InvokeMember("Instance", BindingFlags.Static |
                             BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, null, lstArgs);
                        isICNInteractionApiInitialize = true;

                    }


                    //EMV Parameter download for Payments client 4.1 - MXP-14659
                    qbEmvParameterUpdateType = qbPaymentsAssembly.GetType("QBPayments.EMVParameterDownload.PTQTask");
                    // The EMV types are optional. When they are missing, ApplyEMVParameterUpdates
                    // returns its default code and IsEMVFeatureEnabled returns true.
                    if (qbEmvParameterUpdateType != null)
                    {
                        qbEMVParameterUpdater = qbEmvParameterUpdateType.GetMethod("DownloadAndApplyUpdates", new Type[] { typeof(ITask) });
                    }
                    qbPaymentsUtilType = qbPaymentsAssembly.GetType("QBPayments.Utils");
                    if (qbPaymentsUtilType != null)
                    {
                        qbEMVFeatureAvailable = qbPaymentsUtilType.GetMethod("IsEmvFeatureEnabled");
                    }

                    // Payments Receipt Updater in Pay API -  Starting  Payments Beta 1.1 0n IAS Automated
                    qbPaymentReceiptHandlerType = qbPaymentsAssembly.GetType("QBPayments.PaymentsMTLReceiptHandler");
                    // Receipt handler, the third required part; UpdatePaymentsReceiptInPayAPI
                    // depends on the method and object set here.
                    if (qbPaymentReceiptHandlerType != null)
                    {
                        qbPaymentReceiptHandlerMethod = qbPaymentReceiptHandlerType.GetMethod("UpdatePaymentReceipt");

                        object[] lstArgs = new object[0];
                        qbPaymentReceiptHandlerObj = qbPaymentReceiptHandlerType.InvokeMember("Instance", BindingFlags.Static |
                             BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, null, lstArgs);
                         isPaymentsReceiptUpdaterInitialized = true;
                    }


                    // For example, if the sign-in adapter and ICN types were found but the receipt
                    // handler was not, the result is false, yet the handles that were found stay
                    // usable by their wrappers.
                    if ((isPaySignInApiInitialize == true) && (isICNInteractionApiInitialize == true) && (isPaymentsReceiptUpdaterInitialized == true))
                    {
                        isPaymentsInitialized = true;
                    }


                }

            }
            catch(Exception e)
            {
                TraceMessage.Error("Failed to Initialize QBPayments API " + e.Message);
                isPaymentsInitialized = false;
            }
            return isPaymentsInitialized;
        }


        /// <summary>
        /// Invokes the two-bool SignIn overload with false as the first argument and the caller's
        /// thread flag as the second. Returns false without calling anything when the token-cache
        /// method, the sign-in object or the SignIn method is missing.
        /// </summary>
        public bool IsUserSignedinToPayments(bool areWeInMainThread)
        {
            bool isSignedin = false;
            if ((qbIsPaymentTokenCachedMethod != null) && (qbPaymentsSignInObj != null) && (!isSignedin))
            {
                if (qbSignInMethod != null)
                {
                    if (qbPaymentsSignInObj != null)
                    {
                        object[] lstArgs = new object[] { false, areWeInMainThread };
                        isSignedin = (bool)qbSignInMethod.Invoke(qbPaymentsSignInObj, lstArgs);
                    }
                }
            }

            return isSignedin;
        }

        /// <summary>
        /// Returns false when either handle is missing; otherwise returns the reflected method's
        /// Boolean result unchanged.
        /// </summary>
        public bool IsPaymentTokenCached()
        {
            bool isTokenCached = false;

            if ((qbIsPaymentTokenCachedMethod != null) && (qbPaymentsSignInObj != null))
            {
                isTokenCached = (Boolean)qbIsPaymentTokenCachedMethod.Invoke(qbPaymentsSignInObj, null);
            }
            return isTokenCached;
        }


        /// <summary>
        /// Uses the same overload as IsUserSignedinToPayments but passes true first. The thread
        /// flag is computed here: true only when QueueMonitor has a dispatcher and the current
        /// thread owns it.
        /// </summary>
        public bool SignIn()
        {
            bool isSignedin = false;


            if (qbSignInMethod != null)
            {
                if (qbPaymentsSignInObj != null)
                {
                  // The bound overload takes two bools: show the sign-in, and whether the caller
                  // is on the UI thread.
                  object[] lstArgs = new object[] { true, QueueMonitor.uiDispatcher != null && QueueMonitor.uiDispatcher.CheckAccess() };
                  isSignedin = (bool)qbSignInMethod.Invoke(qbPaymentsSignInObj, lstArgs);
                    
                }
            }


            return isSignedin;
        }


        /// <summary>
        /// Wraps the reflected upload method, which returns its response, error text and id through
        /// three out parameters. The outputs are preset, so callers get null or empty values when
        /// the method is not available.
        /// </summary>
        public bool UplaodEInvociePDF(string DomainID, string PDFPath, out WebResponse ICNResponse, out string LastError, out string tId)
        {
            bool isUploaded = false;
            ICNResponse = null;
            LastError = "";
            tId = "";
         
            try
            {
                if ((qbICNInteractionMethod != null) && (qbICNInteractionObj != null) && (qbICNInteractionMethod.GetParameters().Length > 0))
                {
                    // Reflection writes out-parameter results back into this array, so the values
                    // are read from indexes 2, 3 and 4 after Invoke; the order here must match the
                    // reflected signature.
                    object[] prmAnswers = new object[] { DomainID,
                                                            PDFPath,
                                                            ICNResponse,
                                                            LastError,
                                                            tId
                                                        };

                    isUploaded = (bool)qbICNInteractionMethod.Invoke(qbICNInteractionObj, prmAnswers);
                    ICNResponse = (WebResponse)prmAnswers[2];
                    LastError = (string)prmAnswers[3];
                    tId = (string)prmAnswers[4];
                    // The response is closed here, so callers receive it already closed and must
                    // not try to read its body.
                    if (ICNResponse != null)
                    {
                        //Ideally QBPayments should have closed this                    
                        ICNResponse.Close();
                    }
                }

            }
            catch(Exception e)
            {
                // On any exception, the message is passed back in LastError and false is returned;
                // tId keeps whatever value it had before the failure.
                ICNResponse = null;
                LastError = e.Message;
            }
            return isUploaded;
        }

        /// <summary>
        /// Sends the cached company_authId, so InitializeCompanyFileAuthId must run first, or an
        /// empty string is passed on.
        /// </summary>
        public bool UpdatePaymentsReceiptInPayAPI(string txnId,string pdfPath, out string resultMsg)
        {
            bool isUploadSuccess = false;
            resultMsg = string.Empty;

            try
            {
                if ((qbPaymentReceiptHandlerMethod != null) && (qbPaymentReceiptHandlerObj != null) && (qbPaymentReceiptHandlerMethod.GetParameters().Length > 0))
                {
                    

                    object[] args = new object[] {   pdfPath,
                                                     txnId,
                                                     company_authId,
                                                     resultMsg
                                                  };

                    isUploadSuccess = (bool)qbPaymentReceiptHandlerMethod.Invoke(qbPaymentReceiptHandlerObj, args);
                     // The result message comes back through the reflected method's out parameter
                     // at index 3.
                     resultMsg = (string)args[3];
                }

            }
            catch (Exception e)
            {
                resultMsg = e.Message;
                TraceMessage.Error("UpdatePaymentsReceiptInPayAPI:: Exception : " + e.Message);
            }

            return isUploadSuccess;
        }



        /// <summary>
        /// Creates a new instance of the EMV task type on each call, which needs a public
        /// parameterless constructor, and runs DownloadAndApplyUpdates with the given task. Returns
        /// 6 unchanged when the type or method was not found or creation gave null; exceptions from
        /// Invoke are not caught here.
        /// </summary>
        public Int32 ApplyEMVParameterUpdates(ITask taskObj)
        {
            Int32 resultCode = 6;
            if (qbEmvParameterUpdateType != null && qbEMVParameterUpdater != null)
            {

                object[] args = new object[] { taskObj };
                object emvParameterUpdater = Activator.CreateInstance(qbEmvParameterUpdateType);
                if (emvParameterUpdater == null)
                {
                    return resultCode;
                }
                resultCode = (Int32)qbEMVParameterUpdater.Invoke(emvParameterUpdater, args);
            }
            return resultCode;
        }

        public bool IsEMVFeatureEnabled()
        {
            if (qbEMVFeatureAvailable == null)
            {
                return true;//for acqCo version feature is not there, so no checks needed, we will assume true
            }
            // The reflected method is static, so it is invoked with a null target and no
            // arguments.
            bool isEMVFeatureEnabled = (bool)qbEMVFeatureAvailable.Invoke(null, null);
            return isEMVFeatureEnabled;
        }


        /// <summary>
        /// Both clear methods do nothing when their reflected method or the sign-in object is
        /// missing.
        /// </summary>
        public void ClearQBPaymentsInstance()
        {
            if (qbClearQBPaymentsInstance != null && qbPaymentsSignInObj != null)
            {
                qbClearQBPaymentsInstance.Invoke(qbPaymentsSignInObj, null);
            }
        }

        public void ClearAllQBPaymentsInstance()
        {
            if (qbClearQBPaymentsAllInstance != null && qbPaymentsSignInObj != null)
            {
                qbClearQBPaymentsAllInstance.Invoke(qbPaymentsSignInObj, null);
            }
        }


        /// <summary>
        /// Returns -1 when the method was not found; otherwise returns the reflected integer as is.
        /// </summary>
        public int getCurrentTokenMethodInUse()
        {
            if (qbPayments_whichMethodTouse_Method != null)
            {
                return (int)qbPayments_whichMethodTouse_Method.Invoke(qbPaymentsSignInObj, null);
            }
            return -1;
        }

        /// <summary>
        /// For example, fromWhere "Startup" with method 2 in use logs "LoggingTokMethod::Startup::
        /// Current method = [2]" and returns 2.
        /// </summary>
        public int logCurrentTokenMethodInUse(string fromWhere)
        {
            int currentTokenMethodInUse = getCurrentTokenMethodInUse();
            TraceMessage.Info("LoggingTokMethod::" + fromWhere + ":: Current method = [" + currentTokenMethodInUse + "]");
            return currentTokenMethodInUse;
        }



        /// <summary>
        /// Invokes determineMethodToUse on the sign-in object with the fixed string argument below;
        /// nothing happens when the method was not found.
        /// </summary>
        public void determineTokenMethodToUse(string fromWhere)
        {
            if (qbPayments_determineMethodToUse_Method != null)
            {
                object[] lstArgs = new object[] { "TaskQ-InPaAuCa" };
                qbPayments_determineMethodToUse_Method.Invoke(qbPaymentsSignInObj, lstArgs);
            }
        }

        /// <summary>
        /// Both cache initializers do nothing when either their method or the sign-in object is
        /// missing.
        /// </summary>
        public void InitalizePaymentAuthCache()
        {
            if (qbPaymentsInitalizePayCacheMethod != null)
            {
                if (qbPaymentsSignInObj != null)
                {
                    qbPaymentsInitalizePayCacheMethod.Invoke(qbPaymentsSignInObj, null);
                }
            }
        }

        public void InitalizePaymentAuthCacheSharedTokens()
        {
            if (qbPaymentsInitalizePayCacheMethodSharedTokens != null)
            {
                if (qbPaymentsSignInObj != null)
                {
                    qbPaymentsInitalizePayCacheMethodSharedTokens.Invoke(qbPaymentsSignInObj, null);
                }
            }
        }

        /// <summary>
        /// Returns null when a handle is missing. The cast requires the reflected method to return
        /// this code's OAuthCredentials type, or null.
        /// </summary>
        public OAuthCredentials GetPayOAuthCredentials()
        {
            OAuthCredentials cred = null;
            if(qbPaymentsGetOAuthCredentialsMethod != null)
            {
                if (qbPaymentsSignInObj != null)
                {
                    cred = (OAuthCredentials)qbPaymentsGetOAuthCredentialsMethod.Invoke(qbPaymentsSignInObj, null);   
                }
            }

            return cred;
        }

        /// <summary>
        /// Returns null when a handle is missing, when the reflected call returns false, or when
        /// any exception occurs; exceptions are swallowed without being logged.
        /// </summary>
        public WebHeaderCollection GetPayWebHeaderCollection()
        {
            WebHeaderCollection args = null;
            try
            {
                if (qbPaymentsInitalizePayCacheMethod != null)
                {
                    if (qbPaymentsSignInObj != null)
                    {
                        object[] lstArgs = new object[] { args };
                        if ((bool)qbPaymentsGetWebRequestHeaderMethod.Invoke(qbPaymentsSignInObj, lstArgs))
                        {
                            // The filled collection comes back through the by-reference argument,
                            // so it is read from lstArgs only after Invoke returns true.
                            args = (WebHeaderCollection)lstArgs.GetValue(0);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return args;
        }

        #endregion


        

        public void ShowLoginIcon(Boolean bUpdateDB)
        {
            Featuresbridge.ShowLoginIcon(bUpdateDB);
        }

        public bool IsMASEnable()
        {
            return Featuresbridge.IsMASEnable();
        }

        /// <summary>
        /// Returns null when the helper handles are missing; otherwise returns the reflected string
        /// for the given id.
        /// </summary>
        public string CheckInstantFundingStatus(string tid)
        {
            string strResponse = null;

            if (qbPayments_CheckInstantFundingStatus_Method != null)
            {
                if (qbPaymentsSignInHelperObj != null)
                {
                    object[] lstArgs = new object[] { tid };
                    strResponse = (string)qbPayments_CheckInstantFundingStatus_Method.Invoke(qbPaymentsSignInHelperObj, lstArgs);
                }
            }

            return strResponse;
        }


        /// <summary>
        /// Logs the information
        /// </summary>
        public void LogMessage(string message)
        {
            // Writes the same text both to the bridge's login-sync tracking and to the trace log;
            // LogPaymentsMessage does the same with the payments event tracker.
            Featuresbridge.TrackLoginSync(message);
            TraceMessage.Info(message);
        }

        public void LogPaymentsMessage(string message)
        {
           Featuresbridge.TrackPaymentsEvent(message);
           TraceMessage.Info(message);
        }


        /// <summary>
        /// A missing file is skipped silently. Deletion itself goes through the bridge, and any
        /// exception is logged rather than rethrown.
        /// </summary>
        public virtual void DeletePdfFile(string pdfFilePath)
        {
            try
            {
                //delete the PDF file.  ignore return code as we don't care
                if (System.IO.File.Exists(pdfFilePath))
                {
                    Featuresbridge.DeletePDFFile(pdfFilePath);
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error("Exception in DeletePDFFile method:" + ex.Message);
            }
        }


        /// <summary>
        /// These static getters forward every call to Featuresbridge without caching, unlike the
        /// Initialize/Get pairs below.
        /// </summary>
        public static string GetActiveSkuName()
        {
            return Featuresbridge.GetActiveSkuName();
        }

        public static string GetClientVersion()
        {
            return Featuresbridge.GetClientVersion();
        }

        public static int GetQBVersion()
        {
            return Featuresbridge.GetQBVersion();
        }

        public static string GetInstalledFlavor()
        {
            return Featuresbridge.GetInstalledFlavor();
        }

        public static string GetFlavor()
        {
            return Featuresbridge.GetFlavor();
        }

        public static int GetQBReleaseVersion()
        {           
                return Featuresbridge.GetQBReleaseVersion();
        }

        public static string GetSBSSettingsFor(string pParam)
        {
                return Featuresbridge.GetSBSSettingsFor(pParam);
        }

        public static string GetSBSSettingsParameterFor(string pParam)
        {
            return Featuresbridge.GetSBSSettingsParameterFor(pParam);
        }

        #region Company File GUID

        /// <summary>
        /// Each region below follows one pattern: an Initialize method asks the host once and
        /// stores the answer in a static field, and a Get method returns the stored value.
        /// </summary>
        public static void InitializeCompanyFileGuid()
        {
            //I would have liked to use the constructor to initalise the cache varaible
            //but this object is constructed to quickly and the call to the 
            //SBS service fails. 
            company_guid = GetCompanyFileGUIDInternal();
        }

        public static string GetCompanyFileGuid()
        {
            return company_guid;
        }

        private static string GetCompanyFileGUIDInternal()
        {
            string getGUIDresult = string.Empty;

            try
            {
                // The bridge fills in a pointer to an unmanaged ANSI string. It is copied into a
                // managed string and then handed back to DeleteString to release it. A zero
                // pointer or an exception leaves the result empty.
                IntPtr LocalPtr = IntPtr.Zero; //Internal pointer for some IPC/PInvoke irregularity
                Featuresbridge.GetCompanyGuid(ref LocalPtr);
                if (LocalPtr != IntPtr.Zero) // Double check data-type
                {
                    getGUIDresult = Marshal.PtrToStringAnsi(LocalPtr); // Cast as CompanyGUID
                    Featuresbridge.DeleteString(LocalPtr);
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error("Get Company GUID failed. Error:" + ex.ToString());
            }

            return getGUIDresult;
		}

        #endregion

        #region Company File auth id

        public static void InitializeCompanyFileAuthId()
        {
            //I would have liked to use the constructor to initalise the cache varaible
            //but this object is constructed to quickly and the call to the 
            //SBS service fails. 
            company_authId = GetCompanyFileAuthIdInternal();
        }

        /// <summary>
        /// Returns the cached value; UpdatePaymentsReceiptInPayAPI also reads the underlying field
        /// directly.
        /// </summary>
        public static string GetCompanyFileAuthId()
        {
            return company_authId;
        }

        private static string GetCompanyFileAuthIdInternal()
        {
            return Featuresbridge.GetCompanyFileAuthId();
        }

        #endregion

        #region Company File UID

        public static void InitializeCompanyFileUID()
        {
            //I would have liked to use the constructor to initalise the cache varaible
            //but this object is constructed to quickly and the call to the 
            //SBS service fails. 
            company_uid = GetCompanyUIDInternal();
        }

        public static string GetCompanyFileUID()
        {
            return company_uid;
        }

        private static string GetCompanyUIDInternal()
        {

            return Featuresbridge.GetCompanyUID();
        }

        #endregion


        #region Company Copy Flag

        /// <summary>
        /// Holds false until this runs, so GetIsFileAnAccountantCopy reports a regular file before
        /// initialization.
        /// </summary>
        public static void InitializeFileIsAnAccountantCopy()
        {
            isFileAccountantCopy = GetFileIsAnAccountantCopyInternal();
        }

        public static bool GetIsFileAnAccountantCopy()
        {
            return isFileAccountantCopy;
        }

        private static Boolean GetFileIsAnAccountantCopyInternal()
        {
            return Featuresbridge.IsAccountantCopy();
        }

        #endregion

        //Custom Field

        public static void InitializeCustomFieldOwnerGuid()
        {
            // The custom-field owner GUID and name are each fetched once here and read back by
            // their getters.
            custom_field_ownerguid = GetCustomFieldOwnerGuidInternal();
        }

        private static string GetCustomFieldOwnerGuidInternal()
        {
            return Featuresbridge.GetRebillCustomFieldOwnerGuid();
        }

        public static string GetcustomFieldOwnerGuid()
        {
            return custom_field_ownerguid;
        }


        public static void InitializeCustomFieldName()
        {
            custom_field_name = GetCustomFieldNameInternal();
        }

        private static string GetCustomFieldNameInternal()
        {
            return Featuresbridge.GetRebillCustomFieldName();
        }

        public static string GetCustomFieldName()
        {
            return custom_field_name;
        }

        /// <summary>
        /// Any positive value turns the flag on; zero or a negative value leaves it unchanged
        /// rather than clearing it.
        /// </summary>
        public static void StopRunningDownloadTasks(Int32 stopDownloadTask)
        {
                if (stopDownloadTask > 0)
                    stopRunningDownloadTasks = true;
        }

        public static Boolean ShouldWeStopRunningDownloadTasks()
        {
            return stopRunningDownloadTasks;
        }

        public static Boolean ShouldWeStopRunningInstantFundingTask()
        {
            return stopRunningInstantFundingTasks;
        }

        public static void StopRunningInstantFundingTask(Boolean stopInstantFundingTask)
        {
            stopRunningInstantFundingTasks = stopInstantFundingTask;
        }

        /// <summary>
        /// Same rule for instant funding: positive sets true, anything else keeps the current
        /// value.
        /// </summary>
        public static void StopRunningInstantFundingTasks(Int32 stopInstantFundingTask)
        {
            if (stopInstantFundingTask > 0)
                stopRunningInstantFundingTasks = true;
        }

        public static void StopRunningDownloadTasks(Boolean stopDownloadTask)
        {
            stopRunningDownloadTasks = stopDownloadTask;
        }


        public static void SetSDKQueryDelayInSeconds(Int32 seconds)
        {
            if (seconds > 0)
                delaySDKQueriesBySeconds = seconds;
        }

        public static Int32 GetSDKQueryDelayInSeconds()
        {
            return delaySDKQueriesBySeconds;
        }


        public static void StopRunningEligibilityTasks(Int32 stopEligibility)
        {
            if (stopEligibility > 0)
                stopRunningEligibility = true;
        }

        public static Boolean ShouldWeStopRunningEligibilityTasks()
        {
            return stopRunningEligibility;
        }

        public static void StopRunningEligibilityTasks(Boolean stopEligibility)
        {
            stopRunningEligibility = stopEligibility;
        }


        /// <summary>
        /// Private, so it can only run through InitializeCoreVariables; until then
        /// GetNumberOfUsersAtStart returns -1.
        /// </summary>
        private static void InitializeUsersAtStart()
        {
            numberofConnectedUsersAtStart = Featuresbridge.GetNumOfConnectedUsers();
        }

        public static int GetNumberOfUsersAtStart()
        {
            
            return numberofConnectedUsersAtStart;
        }

        


        #region Request timeout

        /// <summary>
        /// For example, 45 seconds from the host becomes 45000 ms. A value of 0 or less keeps the
        /// previous setting, which is 30000 at start.
        /// </summary>
        public static void InitializeRequestTimeOut()
        {
            int timeout_sec = Featuresbridge.GetRequestTimeOut();
            
            if(timeout_sec >0)
            {
                request_timeout = timeout_sec * 1000;
            }
        }

        public static int GetRequestTimeOut()
        {
            return request_timeout;
        }

        #endregion


        #region SDK Events

        public static void InitializeSDKEvent()
        {
            // Signals the shared event so the next waiter can pass.
            mSDKEvent.Set();
        }


        #endregion



        /// <summary>
        /// Runs every static initializer in sequence, and each one queries the host once. The
        /// cached values are not refreshed unless this, or the individual Initialize method, is
        /// called again.
        /// </summary>
        public static void InitializeCoreVariables()
        {
            InitializeCustomFieldName();
            InitializeCustomFieldOwnerGuid();
            InitializeCompanyFileGuid();
            InitializeCompanyFileAuthId();
            InitializeCompanyFileUID();
            InitializeFileIsAnAccountantCopy();
            InitializeUsersAtStart();
            InitializeRequestTimeOut();
            InitializeSDKEvent();
            
        }

        #endregion

    }
}
