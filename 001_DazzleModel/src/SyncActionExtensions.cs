/*
 * Classifies sync actions: AddToServer and RemoveFromServer are server changes, AddToHost and
 * RemoveFromHost local ones; any other action is neither.
 */
namespace Dazzle.Model
{
    public static class SyncActionExtensions
    {
        public static bool IsServerChange(this SyncAction action)
        {
            return action == SyncAction.AddToServer || action == SyncAction.RemoveFromServer;
        }

        public static bool IsLocalChange(this SyncAction action)
        {
            return action == SyncAction.AddToHost || action == SyncAction.RemoveFromHost;
        }
    }
}
