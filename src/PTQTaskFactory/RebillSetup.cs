/*
 * Seeds the rebill eligibility and download tasks when QBProxy reports MAS enabled. A false return
 * from either AddTask call is only logged and does not stop the other call. An exception from the
 * first call skips the second and is logged and swallowed.
 */
namespace TaskQueue.PTQTaskFactory
{
    using System;
    using ManagedCommon.Utils.Tracing;
    using PTQModel;

    public class RebillSetup
    {
        public static void AddRebillTasks()
        {
            try
            {
                //Add initial related tasks only when MAS is enabled
                if (QBProxy.Instance.IsMASEnable())
                {
                    if (!AddTask.AddRebillEligibilityTask())
                        TraceMessage.Info("Eligibility Task is not added. If there are no exceptions above, then we have a valid task existing in the system.");
                    if (!AddTask.AddDownloadTask())
                        TraceMessage.Info("Download Task is not added. If there are no exceptions above, then we have a valid task existing in the system.");
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error(ex.Message);
            }
        }
    }
}
