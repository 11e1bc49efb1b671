using System;
using System.Collections.Generic;
using System.Linq;
using Dazzle.BaseClassLibrary.Collections.Generic;

namespace Dazzle.Model
{
    // Pure logic
    public class SyncLogic
    {
        // ONLY USE THIS FOR SYNCH AFTER INITIAL INSTALL
        // DURING NORMAL OPERATION THE FAKE STATES ARE IN THE WAY
        public static SyncAction ResolveRequiredSync(SubscriptionState localState, ServerSubscriptionState serverState)
        {
            // Removing, Adding are not 'real' subscription states, as we treat these as modes.
            // The next response from the server will progess us out of those modes.
            // So the 'Server sync' check should ignore those states
            if (localState.IsATranssitionState())
            {
                // Returning NoChange while Adding or Removing is set keeps a pending request from
                // being undone by a stale server state.
                return SyncAction.NoChange; // Ignore
            }

            // The comparison uses only LogicallyGot and server Subscribed. Pending or Approved on
            // the server count as not subscribed here.
            bool isLocallySubscribed = localState.IsLogicallySubscribed();
            bool isServerSubscribed = serverState.IsSubscribed();

            if (isLocallySubscribed == isServerSubscribed)
            {
                return SyncAction.NoChange;
            }

            // Revoked with a local subscription is left unchanged so the UI can show the
            // revocation instead of removing the app.
            if (serverState == ServerSubscriptionState.Revoked)
            {
                // We need to see the Revoked state to present that information, so
                // just digest the info, don't try and change the result on the Provider
                return SyncAction.NoChange;
            }

            // The server always wins here. This method never returns AddToServer or
            // RemoveFromServer.
            return MatchServerState(serverState);
        }

        static SyncAction MatchServerState(ServerSubscriptionState serverState)
        {
            if (!serverState.IsSubscribed())
            {
                return SyncAction.RemoveFromHost;
            }
            else
            {
                return SyncAction.AddToHost;
            }
        }

        /// <summary>
        /// Each Contains is a linear scan, so cost is about local times (server plus backup). Both
        /// results are lazy and re-evaluate on every enumeration.
        /// </summary>
        public static IEnumerable<T> GetItemsToAddToServer<T>(IEnumerable<T> localList,
            IEnumerable<T> serverList, IEnumerable<T> backupList)
            where T : IEquatable<T>
        {
            // Items in the client list, not in the server list, and not in the backup list
            // Exclude things just added, which might not have propagated back to the server yet
            return localList
                .Where(item => !serverList.Contains(item))
                .Where(item => !backupList.Contains(item));
        }

        /// <summary>
        /// Only items found in the backup list are removed. Anything the backup has never seen may
        /// be newly added elsewhere, so it is left alone.
        /// </summary>
        public static IEnumerable<T> GetItemsToRemoveFromServer<T>(IEnumerable<T> localList,
            IEnumerable<T> serverList, IEnumerable<T> backupList)
            where T : IEquatable<T>
        {
            // Items in the server list, not in the client list, in the backup list
            // Exclude thinge just removed, as the deletion might not have saved yet
            return serverList
                .Where(item => !localList.Contains(item))
                .Where(item => backupList.Contains(item));
        }

        public static IEnumerable<T> GetItemsToAddLocally<T>(IEnumerable<T> localList,
            IEnumerable<T> serverList)
            where T : IEquatable<T>
        {
            // Items in the server list, not in the client list
            return serverList.Where(item => !localList.Contains(item));
        }

        public static IEnumerable<T> GetItemsToRemoveLocally<T>(IEnumerable<T> localList,
            IEnumerable<T> serverList)
            where T : IEquatable<T>
        {
            // Items in the client list, not in the server list
            return localList.Where(item => !serverList.Contains(item));
        }

        public static IEnumerable<string> ResolvePlaylists(IEnumerable<string> local,
            IEnumerable<string> server, IEnumerable<string> lastKnown)
        {
            // The sync algorithm for non-mandatory items is the same,
            // we produce the intersection of the client and server lists,
            // the items which are moved are no longer part of the lists

            var intersection = server.Intersect(local);
            // Items on only one side are kept unless lastKnown had them. For example, with local
            // {a,b}, server {a,c} and lastKnown {b}, the result is {a,c}: b is treated as removed
            // on the server and c as new there.
            var toRemoveFromClient = local.Except(server).Except(lastKnown);
            var toRemoveFromServer = server.Except(local).Except(lastKnown);

            // Ordered as the shared items, then local-only items, then server-only items. The
            // result is an array, so it is evaluated once.
            return intersection.Concat(toRemoveFromClient).Concat(toRemoveFromServer).ToArray();
        }

        public static IEnumerable<string> ResolvePlaylists(IEnumerable<string> local,
            IEnumerable<string> server)
        {
            // Without a last-known list the server list is simply taken. A null server list gives
            // an empty result, not null.
            return server == null ? Enumerable.Empty<string>() : server.CopyShallow();
        }
    }
}
