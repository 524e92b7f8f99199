/*
 * Maps status codes returned by the SDK into outcome kinds and drives adding one payment, and if
 * needed its customer, to the file. The constructor stores the payment and takes its customer;
 * BuildandExecuteSDKQuery first asks whether the payment already exists, then adds it, and
 * classifies each returned SDKError with GetSDKErrorType to decide whether to add the customer,
 * switch to name-based customer IDs, wait and retry, or stop. The loop makes at most two passes,
 * and the caller learns whether to go on to the next payment or abort the whole download.
 */
using ManagedCommon.Utils.Tracing;
using System;
using System.Linq;
using System.Threading;

namespace TaskQueue.PTQTaskFactory.RebillDownloadTask
{
    /// <summary>
    ///  contains QBSDK error description
    /// </summary>
    public class SDKError
    {
        /// <summary>
        /// All three fields start null; GetSDKErrorType reads the length of errStatusCode and calls
        /// Contains on errMessage without null checks.
        /// </summary>
        public SDKError() { }
        public string errStatusCode;
        public string errSeverity;
        public string errMessage;

    }


    /// <summary>
    /// SDKErrCodes, SDK error codes
    /// </summary>
    enum SDKErrCodes
    {
        /// <summary>
        /// UNHANDLED is the value GetSDKErrorType uses when errStatusCode is empty; codes missing
        /// from this list fall to its default case.
        /// </summary>
        UNHANDLED = -1,
        SUCCESS = 0,
        INVALID_OBJECTID = 3000,
        SYSTEM_NOT_AVAILABLE = 1010,
        NAME_NOT_UNIQUE = 3100,
        INVALID_ARGUMENT = 3120,
        REFERENCE_NOT_FOUND = 3140,
        NOT_ALLOWED_IN_MULTI_UESR_MODE = 3162,
        OBJECT_IS_IN_USE = 3175,
        RELATED_OBJECT_IS_IN_USE = 3176,
        DUPLICATE_APPLIEDTOTXN_IDS = 3177,
        NOT_AUTHORIZED_OPERATION = 3220,
        INVALID_OBJECTID_LISTID = 3240,
        APPLICATION_HAS_NO_SENSITIVE_DATA = 3261,
        NOT_AUTHROIZED_FOR_WRITE_ACCES = 3263,
        NOT_ALLOWED_IN_UNATTENDED_MODE = 3301,
        MACRO_NAME_NOT_UNIQUE = 9100,
        MACRO_NAME_TOO_LOG = 9101,
        MACRO_NAME_INVALID = 9102,
        MACRO_SUBSTITUION_FAILURE = 9103,
        PAYMENT_NOT_EXIST_STATUSCODE = 500,


    }

    /// <summary>
    /// SDKErrorType,ErrorMesssages 
    /// </summary>
    public enum SDKErrorType
    {
        //Specifice to SDK Errors
        CUSTOMER_NOT_EXIST = 0,
        ITEM_NOT_EXIST = 1,
        RETRY = 2,
        FAILED = 3,
        SUCCESS = 4,
        ABORT = 5,
        PAYMENT_NOT_EXIST = 6,
        FAILED_WITH_LISTID = 7
    }
    public class SDKQueryBuilder
    {
        /// <summary>
        /// Set once by the constructor from the payment; GetSDKErrorType reads the customer's list
        /// ID, so it must not be null when a REFERENCE_NOT_FOUND or list-ID code arrives.
        /// </summary>
        private Customer customer = null;
        private Payment payment = null;

        /// <summary>
        /// A null error maps to FAILED, an empty status code to UNHANDLED and so ABORT; a status
        /// code that is not numeric makes Convert.ToInt32 throw, which the caller's catch turns
        /// into ABORT_ALL.
        /// </summary>
        SDKErrorType GetSDKErrorType(SDKError sdkError)
        {
            if (sdkError == null)
                return SDKErrorType.FAILED;

            int statusCode = -1;
            if (sdkError.errStatusCode.Length > 0)
                statusCode = Convert.ToInt32(sdkError.errStatusCode);
            SDKErrorType sdkRetVal = SDKErrorType.FAILED;

            switch ((SDKErrCodes)statusCode)
            {

                // Every code in this group makes the caller stop the whole run rather than move on
                // to the next payment.
                case SDKErrCodes.UNHANDLED:
                case SDKErrCodes.SYSTEM_NOT_AVAILABLE:

                //MULTIUSER MODE ERROR
                case SDKErrCodes.NOT_ALLOWED_IN_MULTI_UESR_MODE:
                //OBJECT IN USE
                case SDKErrCodes.NOT_ALLOWED_IN_UNATTENDED_MODE:
                case SDKErrCodes.OBJECT_IS_IN_USE:
                case SDKErrCodes.NOT_AUTHORIZED_OPERATION:
                case SDKErrCodes.RELATED_OBJECT_IS_IN_USE:
                case SDKErrCodes.DUPLICATE_APPLIEDTOTXN_IDS:
                case SDKErrCodes.NOT_AUTHROIZED_FOR_WRITE_ACCES:
                case SDKErrCodes.APPLICATION_HAS_NO_SENSITIVE_DATA:
                case SDKErrCodes.MACRO_NAME_NOT_UNIQUE:
                case SDKErrCodes.MACRO_NAME_INVALID:
                case SDKErrCodes.MACRO_NAME_TOO_LOG:
                case SDKErrCodes.MACRO_SUBSTITUION_FAILURE:
                    sdkRetVal = SDKErrorType.ABORT;  // to handle errors genearlizely.
                    break;

                case SDKErrCodes.SUCCESS:   //NO NEED TO ADD THE OBJECT
                    sdkRetVal = SDKErrorType.SUCCESS;
                    break;

                // Treated like SUCCESS, so when adding a customer returns it the payment add is
                // run again as if the customer had just been created.
                case SDKErrCodes.NAME_NOT_UNIQUE:
                    sdkRetVal = SDKErrorType.SUCCESS; //Pay attention to Customer and Payment error code returned
                    break;

                case SDKErrCodes.REFERENCE_NOT_FOUND:   //NOT EXIST TO EITHER CUSTOMER NOT ITEM NOT EXIST , FUTURE USE
                    // Example: with list ID "L1" and a message naming Customer and L1, the result
                    // is FAILED; with an empty list ID, Contains("") is true but the length test
                    // fails, so the next branch gives CUSTOMER_NOT_EXIST.
                    if (sdkError.errSeverity == "Error" && sdkError.errMessage.Contains("Customer")
                        && sdkError.errMessage.Contains(customer.GetCustomerListID()) && customer.GetCustomerListID().Length > 0)
                    {
                        sdkRetVal = SDKErrorType.FAILED;
                        TraceMessage.Error(sdkError.errMessage);
                    }
                    else if (sdkError.errSeverity == "Error" && sdkError.errMessage.Contains("Customer"))
                    {
                        if (customer.GetCustomerListID().Length > 0)
                            sdkRetVal = SDKErrorType.FAILED;  // outside of extraction window,  bug#403
                        else
                            sdkRetVal = SDKErrorType.CUSTOMER_NOT_EXIST;
                    }
                    else if (sdkError.errSeverity == "Error" && sdkError.errMessage.Contains("Item"))
                    {
                        sdkRetVal = SDKErrorType.ITEM_NOT_EXIST;
                    }
                    else
                    {
                        // Also reached when severity is not "Error" or the message names neither
                        // Customer nor Item.
                        sdkRetVal = SDKErrorType.RETRY;
                    }
                    break;

                case SDKErrCodes.INVALID_OBJECTID: //Pay attention to Customer and Payment error code returned
                    sdkRetVal = SDKErrorType.FAILED;
                    break;
                case SDKErrCodes.PAYMENT_NOT_EXIST_STATUSCODE:
                    sdkRetVal = SDKErrorType.PAYMENT_NOT_EXIST;
                    break;
                case SDKErrCodes.INVALID_ARGUMENT:
                case SDKErrCodes.INVALID_OBJECTID_LISTID: //Pay attention to Customer and Payment error code returned
                    // Only when the message holds the trimmed customer list ID does this become
                    // FAILED_WITH_LISTID; otherwise the initial FAILED stands.
                    if ((sdkError.errSeverity == "Error" && customer.GetCustomerListID().Trim().Length >0 &&
                        sdkError.errMessage.Contains(customer.GetCustomerListID().Trim()))) // if Invalid ID exactly same as in Customer
                    {
                        sdkRetVal = SDKErrorType.FAILED_WITH_LISTID;
                        TraceMessage.Error(sdkError.errMessage);
                    }
                    TraceMessage.Error(sdkError.errMessage);
                    break;

                default:
                    sdkRetVal = SDKErrorType.FAILED;
                    break;

            }
            return sdkRetVal;
        }

        /// <summary>
        /// A null payment leaves customer null too, and BuildandExecuteSDKQuery then returns
        /// without calling the SDK.
        /// </summary>
        public SDKQueryBuilder(Payment payment)
        {
            this.payment = payment;
            if (payment != null)
                customer = payment.GetCustomer();

        }
        /// <summary>
        /// Returns ABORT_ALL only on an ABORT result or any exception, including a cancellation
        /// from the token; every other path, running out of passes included, returns
        /// CONTINUE_TO_NEXT_PAYMENT. errDesc and errcode are written only on failure paths and keep
        /// the caller's values otherwise.
        /// </summary>
        public DTErrorType BuildandExecuteSDKQuery(ref DTDownloadResults dtDownloadResults, ref string errDesc, ref int errcode, ref CancellationToken clnTkn)
        {
            if (customer == null || payment == null)
            {
                // Trace LOG
                TraceMessage.Error("BuildandExecuteSDKQuery: Customer or Payment objects are null");
                Featuresbridge.LogOPSErrorMsg("TaskQueue: Build and Execute SDK Query - Customer or Payment objects are null");
                return DTErrorType.CONTINUE_TO_NEXT_PAYMENT;
            }
            int tryCount = 0;
            bool runAgain = false;
            DTErrorType eDtErrorType = DTErrorType.CONTINUE_TO_NEXT_PAYMENT;
            bool doneWithPaymentCheck = false;
            SDKError sdkError = null;
            SDKErrorType errorType = SDKErrorType.FAILED;
            bool isListIdMismatchErr = false;

            do
            {

                try
                {
                    runAgain = false;
                    clnTkn.ThrowIfCancellationRequested();
                    // The existence check runs on the first pass only; ABORT stops everything, and
                    // any result other than PAYMENT_NOT_EXIST, success included, skips this
                    // payment without adding it.
                    if (!doneWithPaymentCheck)
                    {
                        sdkError = payment.IsAlreadyDownloaded(ref clnTkn);
                        clnTkn.ThrowIfCancellationRequested();

                        errorType = GetSDKErrorType(sdkError);
                        if (SDKErrorType.ABORT == errorType)
                            return DTErrorType.ABORT_ALL;
                        else if (SDKErrorType.PAYMENT_NOT_EXIST != errorType)
                            return DTErrorType.CONTINUE_TO_NEXT_PAYMENT;

                        doneWithPaymentCheck = true;

                    }
                    sdkError = payment.AddPaymentToFile(ref dtDownloadResults, ref clnTkn);
                    errorType = GetSDKErrorType(sdkError);
                    clnTkn.ThrowIfCancellationRequested();
                    // The custom field is added only on the pass right after a list-ID mismatch,
                    // and only if that re-add succeeded; the flag is cleared at once so later
                    // passes skip it.
                    if (SDKErrorType.SUCCESS == errorType && isListIdMismatchErr)
                    {
                        customer.AddCustomFieldToCustomer(ref clnTkn);
                    }
                    isListIdMismatchErr = false;

                    // A created customer switches both payment and customer to name-based IDs and
                    // asks for another pass to add the payment; a FAILED customer add records the
                    // error and counts it, while other results leave runAgain false.
                    if (SDKErrorType.CUSTOMER_NOT_EXIST == errorType)
                    {
                        sdkError = customer.AddCustomerToFile(ref clnTkn);
                        clnTkn.ThrowIfCancellationRequested();
                        SDKErrorType tempErrorType = GetSDKErrorType(sdkError);
                        if (SDKErrorType.SUCCESS == tempErrorType)
                        {
                            runAgain = true;
                            ++dtDownloadResults.customerCreated;
                            payment.SetCustomerID(CUSTTYPE.NAME, customer.GetCustomerName());
                            customer.SetUniqueCustomerId(CUSTTYPE.NAME, customer.GetCustomerName());
                        }
                        if (SDKErrorType.FAILED == tempErrorType)
                        {
                            errcode = sdkError != null && sdkError.errStatusCode.Length > 0 ? Convert.ToInt32(sdkError.errStatusCode) : -1;
                            errDesc = sdkError?.errMessage ?? errDesc;
                            ++dtDownloadResults.customerFailed;
                            eDtErrorType = DTErrorType.CONTINUE_TO_NEXT_PAYMENT;   //Dont Stop All customer just continue with rest
                            runAgain = false;
                        }

                        TraceMessage.Error("BuildandExecuteSDKQuery: CUSTOMER_NOT_EXIST runAgain" + runAgain.ToString());
                    }
                    // The two payment counters are only read and logged here; this method does not
                    // change them.
                    if (SDKErrorType.SUCCESS == errorType)
                    {
                        TraceMessage.Info("BuildandExecuteSDKQuery: SUCCESS" + payment.GetPaymentID().ToString());
                        TraceMessage.Info("Number of Payments created so far :" + (dtDownloadResults.totalpaymentsCreated + dtDownloadResults.paymentsCreated).ToString());
                    }
                    if (SDKErrorType.FAILED == errorType)
                    {
                        // errcode falls back to -1 for a null error or an empty status code;
                        // errDesc keeps its prior value when the SDK message is null.
                        errcode = sdkError != null && sdkError.errStatusCode.Length > 0 ? Convert.ToInt32(sdkError.errStatusCode) : -1;
                        errDesc = sdkError?.errMessage ?? errDesc;
                        TraceMessage.Error("BuildandExecuteSDKQuery: Failed to add payment " + payment.GetPaymentID().ToString());
                        TraceMessage.Info("Number of Payments failed so far :" + (dtDownloadResults.totalpaymentsFailed + dtDownloadResults.paymentsFailed).ToString());
                    }
                    if (SDKErrorType.ABORT == errorType)
                    {

                        // sdkError cannot be null here, because GetSDKErrorType maps a null error
                        // to FAILED, never ABORT.
                        errcode = sdkError.errStatusCode.Length > 0 ? Convert.ToInt32(sdkError.errStatusCode) : -1;
                        errDesc = sdkError.errMessage;
                        eDtErrorType = DTErrorType.ABORT_ALL; //Bug#528
                        runAgain = false;
                    }
                    if (SDKErrorType.RETRY == errorType)
                    {
                        TraceMessage.Error("BuildandExecuteSDKQuery: RETRY");
                        // Waits three seconds before the next pass; a RETRY on the second pass
                        // still ends the loop.
                        System.Threading.Thread.Sleep(3000); //Fixed Bug#449 - Upload fails with Error "Failed to initialize COM handle"
                        runAgain = true;
                    }
                    if (SDKErrorType.FAILED_WITH_LISTID == errorType)
                    {
                        TraceMessage.Error("BuildandExecuteSDKQuery: Customer ListId Mismatch.");
                        // Retries the add with name-based customer IDs instead of the mismatched
                        // list ID.
                        payment.SetCustomerID(CUSTTYPE.NAME, customer.GetCustomerName());
                        customer.SetUniqueCustomerId(CUSTTYPE.NAME, customer.GetCustomerName());
                        isListIdMismatchErr = true;
                        runAgain = true;
                    }
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    TraceMessage.Error("Exception BuildandExecuteSDKQuery" + ce.Message);
                    Featuresbridge.LogOPSErrorMsg("TaskQueue: Exception Build and Execute SDK Query - " + ce.Message);
                    errDesc = ce.Message;
                    // ErrorCode is the COM HRESULT; the general catch below leaves errcode
                    // unchanged.
                    errcode = ce.ErrorCode;
                    runAgain = false;
                    eDtErrorType = DTErrorType.ABORT_ALL;
                }
                catch (Exception e)
                {
                    TraceMessage.Error("Exception BuildandExecuteSDKQuery" + e.Message);
                    Featuresbridge.LogOPSErrorMsg("TaskQueue: Exception Build and Execute SDK Query - " + e.Message);
                    errDesc = e.Message;
                    runAgain = false;
                    eDtErrorType = DTErrorType.ABORT_ALL;
                }
                // With tryCount below 2, at most two passes run: for example, pass one adds a
                // missing customer and sets runAgain, pass two adds the payment, and a further
                // runAgain from pass two is ignored.
                ++tryCount;
            } while (runAgain && tryCount < 2);
            return eDtErrorType;
        }
    }
}
