// Stand-in: the host's proxy that hands the task queue the company database connection string
// (settings key ConnectionString, "UID=..;PWD=..;ENG=..;DBF=..") and the multi-user mode
// (settings key MultiUserMode, true or false).
using ManagedConfigEngine;

namespace ManagedCommon.Utils
{
    public class ProxyToQb
    {
        public string GetDbConnectionString()
        {
            return Settings.Get("ConnectionString");
        }

        public bool IsMultiUserMode()
        {
            return Settings.Get("MultiUserMode").ToLowerInvariant() == "true";
        }
    }
}
