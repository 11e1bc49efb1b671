/*
 * Checks whether a resource's local and server subscription states disagree.
 */
using System.Web;
using Dazzle.BaseClassLibrary.Collections.Generic;

namespace Dazzle.Model
{
    public static class IResourceExtensions
    {
        /// <summary>
        /// Anything other than NoChange counts as out of sync, so Adding, Removing and Revoked
        /// states report false.
        /// </summary>
        public static bool IsStateOutOfSync(this IResource resource)
        {
            var action = SyncLogic.ResolveRequiredSync(resource.State, resource.ServerState);
            return action != SyncAction.NoChange;
        }
    }
}
