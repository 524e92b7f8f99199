/*
 * Supplies run rules for the two rebill eligibility task types, each through a lazily created
 * shared instance with no lock. The check type runs only while QBProxy says eligibility tasks
 * should not stop, and it needs no OAuth token. On any state change it asks AddTask for another
 * eligibility task. The notification type always runs and needs no OAuth token. Both are deleted
 * on failure.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;

    public class RebillEligibilityCheckGeneric : IGeneric, ITaskStateEvents
    {
        private static RebillEligibilityCheckGeneric rebillEligibilityGeneric;

        public static RebillEligibilityCheckGeneric GetRebillEligibilityTaskGeneric()
        {
            if (rebillEligibilityGeneric == null)
            {
                rebillEligibilityGeneric = new RebillEligibilityCheckGeneric();
            }

            return rebillEligibilityGeneric;
        }
        public bool CanIRunInThisEnvironment()
        {
            bool isPermitted = false;
            if (!QBProxy.ShouldWeStopRunningEligibilityTasks())
            {
                isPermitted = true;
            }
            return isPermitted;
        }
        public bool DoINeedOAuthToken()
        {
            return false;
        }

        public bool DeleteOnFailure()
        {
            return true;
        }

        /// <summary>
        /// Called for every state, not only for failure or completion, so each transition triggers
        /// an AddRebillEligibilityTask attempt.
        /// </summary>
        public void OnTaskStateChange(TASK_STATE taskState)
        {
            AddTask.AddRebillEligibilityTask();
        }
    }

    public class RebillEligibilityNotificationCheckGeneric : IGeneric
    {
        private static RebillEligibilityNotificationCheckGeneric rebillEligibilityNotificationGeneric;

        public static RebillEligibilityNotificationCheckGeneric GetRebillEligibilityTaskGeneric()
        {
            if (rebillEligibilityNotificationGeneric == null)
            {
                rebillEligibilityNotificationGeneric = new RebillEligibilityNotificationCheckGeneric();
            }

            return rebillEligibilityNotificationGeneric;
        }
        public bool CanIRunInThisEnvironment()
        {
            bool isPermitted = true;
            return isPermitted;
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
}
