// Stand-in: the host's OAuth credentials type. QBProxy.cs only names the type and calls none of
// its members.
namespace Intuit.IntuitSyncManager.SyncManagerServiceCommonTypes
{
    public class OAuthCredentials
    {
    }
}
