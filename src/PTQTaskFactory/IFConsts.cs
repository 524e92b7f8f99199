/*
 * Groups string constants for a configuration group, its enabled and scheduled-days keys, a
 * feature flag key, and task entity ID, name and owner values.
 */
namespace TaskQueue.PTQTaskFactory
{
    class IFConsts
    {
        public const string DCE_CONFIG_GROUP = "INSTANTFUNDING";
        public const string InstantFundingTaskEnabledConfig = "Enabled";
        public const string InstantFundingScheduledDaysConfig = "ScheduledDays";
        public const string InstantFundingEnabled = "INSTANT_FUNDING_ENABLED";
        public const string InstantFundingTaskEntityId = "NO_ID";
        public const string InstantFundingTaskName = "INSTANT";
        public const string InstantFundingTaskPermission = "admin";
        public const string MMA = "MMa";
    }
}
