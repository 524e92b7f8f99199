/*
 * Holds the TQ preference keys for the rebill flags, plus small helpers shared by the rebill
 * tasks: reading the v2 flag back, pulling extId out of task JSON and sending a REST request.
 * RebillEligibilityCheck writes the flag preferences under these keys. UpdateCustomerTask sends
 * its request only when IsRebillV2Enabled reads the stored REBILL_V2ENABLED value as true.
 */
namespace TaskQueue.PTQTaskFactory
{
    using System.Collections.Generic;
    using ManagedCommon.Utils.Tracing;
    using PTQModel;
    using System.Linq;
    using System;
    using System.Threading;

    public class RebillHelper
    {
        public const String REBILL_MERCHANT = "REBILL_MERCHANT";
        public const String REBILL_V2ENABLED = "REBILL_V2ENABLED";
        public const String SEND_CUSTOMER_CREATE = "SEND_CUSTOMER_CREATE";
        public const String SEND_CUSTOMER_UPDATE = "SEND_CUSTOMER_UPDATE";
        public const String SEND_LINE_ITEM_CREATE = "SEND_LINE_ITEM_CREATE";
        public const String SEND_LINE_ITEM_UPDATE = "SEND_LINE_ITEM_UPDATE";
        public const String SEND_SALES_TAX_CREATE = "SEND_SALES_TAX_CREATE";
        public const String SEND_SALES_TAX_UPDATE = "SEND_SALES_TAX_UPDATE";
        /// <summary>
        /// Reported by UpdateCustomerTask as its failure detail when no request was sent.
        /// </summary>
        public const String REBILL_V2ENABLED_ERROR_STRING = "Rebill_V2enabled preference value is either undefined or false";

        public enum RebillItemStatus
        {
            UNDEFINED,
            ENABLED,
            DISABLED
        }

        public static RebillItemStatus CheckV2Status(ref TQEntities tqEntites)
        {
            string existingData = tqEntites.tq_map.Where(e => e.prefkey == REBILL_V2ENABLED).Select(e=>e.prefvalue).FirstOrDefault();

            // A missing or empty value is UNDEFINED, "true" in any case is ENABLED, and anything
            // else, such as "False" or "yes", is DISABLED.
            if (existingData == null || existingData == string.Empty)
            {
                return RebillItemStatus.UNDEFINED;
            }
            else if (String.Equals(existingData, "true", StringComparison.OrdinalIgnoreCase))
            {
                return RebillItemStatus.ENABLED;
            }
            else
            {
                return RebillItemStatus.DISABLED;
            }
        }

        /// <summary>
        /// Deserializes the task data and returns its extId; for example, {"extId":"42"} gives
        /// "42", and JSON without extId gives null.
        /// </summary>
        public static String ExtractRecnum(string taskData)
        {
            var javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            ExtractTaskExtId taskExtId = javaScriptSerializer.Deserialize<ExtractTaskExtId>(taskData);
            return taskExtId.extId;
        }

        public static Boolean IsRebillV2Enabled(CancellationToken cnclTkn)
        {
            Boolean isRebillV2Enabled = false;

            try
            {
                PrefDataRead taskIdPreference = new PrefDataRead();
                taskIdPreference.key = REBILL_V2ENABLED;
                taskIdPreference.task_id = -1;
                System.Collections.Generic.List<PrefDataRead> dataList = new System.Collections.Generic.List<PrefDataRead>();
                dataList.Add(taskIdPreference);

                var prefPair = TQAPI.ReadPreference(dataList, ref cnclTkn);
                if (prefPair != null && prefPair.Count > 0)
                {
                    foreach (var data in prefPair)
                    {
                        // Any returned value equal to "True", ignoring case, makes the result
                        // true. A null value throws and is caught below, giving false, as does any
                        // read failure.
                        if (data.Value.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase))
                        {
                            isRebillV2Enabled = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error(ex.Message);
                isRebillV2Enabled = false;
            }
            return isRebillV2Enabled;
        }

        /// <summary>
        /// A new RESTApiWrapper is created per call, and the request model is passed through to it
        /// by ref.
        /// </summary>
        public static RESTResponseModel SendRequstToRebillCloud(ref RESTRequestModel requestModel)
        {
            RESTApiWrapper restWrapper = new RESTApiWrapper();
            return restWrapper.GetRESTResponse(ref requestModel);
        }
    }

    public class ExtractTaskExtId
    {
        public string extId { get; set; }
    }
}
