/*
 * Gives the preference update task's environment answers: it can run only when the payment API is
 * initialized and a payment header collection is available, it always needs an OAuth token, and it
 * is always deleted on failure. A single instance is created on the first request and reused
 * afterwards.
 */
using ManagedCommon.Utils;

namespace TaskQueue.PTQTaskFactory
{
    class UpdatePreferenceTaskGeneric : IGeneric
    {
        #region Data Members
        private static UpdatePreferenceTaskGeneric updatePreferenceTaskGeneric = null;
        #endregion
        #region methods
        public static UpdatePreferenceTaskGeneric GetUpdatePreferenceGeneric()
        {
            if (updatePreferenceTaskGeneric == null)
            {
                updatePreferenceTaskGeneric = new UpdatePreferenceTaskGeneric();
            }
            return updatePreferenceTaskGeneric;
        }
        #endregion
        #region IGeneric
        public bool CanIRunInThisEnvironment()
        {
            bool RetVal = false;
            if (QueueMonitor.PaymentApiInitialize 
                && QBProxy.Instance.GetPayWebHeaderCollection() != null)
            {
                RetVal = true;
               
            }
            else
            {
                RetVal = false;
            }
            return RetVal;
        }
        public bool DoINeedOAuthToken()
        {
            return true;
        }
        public bool DeleteOnFailure()
        {
            return true;
        }
        #endregion
    }
}
