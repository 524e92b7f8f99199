using TaskQueue.DataAccess;

namespace TaskQueue.PTQTaskFactory
{
    /// <summary>
    /// Generic Class that tells us if the task should be restricted
    /// to run only on certain conditions. Example a upload task that
    /// should run only when the next scheduled date set to 1900/01/01
    /// </summary>
    public interface IGeneric
    {
        /// <summary>
        /// A false result means the task is held back under the current conditions, such as a
        /// schedule date.
        /// </summary>
        bool CanIRunInThisEnvironment();
        bool DoINeedOAuthToken();
        bool DeleteOnFailure();
    }
}
