/*
 * Supplies run rules for the tracking task through one lazily created instance behind a private
 * constructor. The task runs in any environment, needs no OAuth token and is deleted on failure.
 */
namespace TaskQueue.PTQTaskFactory
{
    using ManagedCommon.Utils.Tracing;

    class TrackingTaskGeneric : IGeneric
    {
        private static TrackingTaskGeneric trackingTaskGeneric;

        private TrackingTaskGeneric()
        {
        }

        public static TrackingTaskGeneric GetTrackingTaskGeneric()
        {
            if (trackingTaskGeneric == null)
            {
                trackingTaskGeneric = new TrackingTaskGeneric();
            }

            return trackingTaskGeneric;
        }
        public bool CanIRunInThisEnvironment()
        {
            return true;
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
