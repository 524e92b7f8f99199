/*
 * Gates the instant funding task on DCE config and reads back the stored instant funding
 * preference. AddInstantFundingTasks asks AddTask for a task only when the DCE flag reads exactly
 * 1 and QBProxy reports MAS enabled. GetIntValueFromDCEConfig supplies both the flag and the
 * scheduled-days value. CheckInstantFundingStatus works on the caller's TQEntities context and may
 * delete rows from it.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;
    using PTQModel;
    using System;
    using System.Linq;

    public class InstantFundingHelper
    {
        /// <summary>
        /// Only the value 1 enables the feature; a missing key falls back to 0, so the feature is
        /// off by default.
        /// </summary>
        public static bool IsFeatureEnabledFromDCEConfig
        {
            get
            {
                return GetIntValueFromDCEConfig(IFConsts.InstantFundingTaskEnabledConfig, 0) == 1;
            }
        }

        public static int InstantFundingScheduledDaysConfig
        {
            get
            {
                return GetIntValueFromDCEConfig(IFConsts.InstantFundingScheduledDaysConfig, 1);
            }
        }

        public static void AddInstantFundingTasks()
        {
            // Every failure here, including one from QBProxy or AddTask, is logged as a warning
            // and swallowed, so the caller never sees an exception.
            try
            {
                if (!IsFeatureEnabledFromDCEConfig || !QBProxy.Instance.IsMASEnable())
                {
                    return;
                }

                if (!AddTask.AddInstantFundingTask())
                {
                    TraceMessage.Info("InstantFundingTask: Message=In AddInstantFundingTasks Task is not added. If there are no exceptions above, then we have a valid task existing in the system.");
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Warning("InstantFundingTask: Message=In AddInstantFundingTasks Exception while adding task Exception=" + ex.Message);
            }
        }

        private static int GetIntValueFromDCEConfig(string key, int defaultValue)
        {
            int result = defaultValue;
            try
            {
                string stringValue = ManagedConfigEngine.ConfigEngine.Instance.GetValue(IFConsts.DCE_CONFIG_GROUP, key);
                if (!string.IsNullOrEmpty(stringValue))
                {
                    // A value that does not parse, such as "abc", makes TryParse set result to 0
                    // instead of keeping defaultValue, so the scheduled-days setting would then
                    // read 0.
                    int.TryParse(stringValue, out result);
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Warning("InstantFundingTask: Message=In GetIntValueFromDCEConfig Exception=" + ex.Message + " Key=" + key);
            }
            return result;
        }

        public static string CheckInstantFundingStatus(ref TQEntities tqEntites)
        {
            string existingData = tqEntites.tq_map.Where(e => e.prefkey == IFConsts.InstantFundingEnabled).Select(e => e.prefvalue).FirstOrDefault();

            // Three cases: no row or an empty value reads as "False"; "true" in any case is
            // returned as stored, so the caller may get "true" rather than "True"; any other value
            // is deleted from tq_map and saved, then read as "False".
            if (string.IsNullOrEmpty(existingData))
            {
                return bool.FalseString;
            }
            else if (string.Equals(existingData, bool.TrueString, StringComparison.OrdinalIgnoreCase))
            {
                return existingData;
            }
            else
            {
                var preference = tqEntites.tq_map.Where(e => e.prefkey == IFConsts.InstantFundingEnabled);
                foreach (var pref in preference)
                {
                    tqEntites.tq_map.DeleteObject(pref);
                }

                tqEntites.SaveChanges();

                return bool.FalseString;
            }
        }
    }
}
