/*
 * Extension methods that change one resource's SubscriptionState flags. Each method reads State,
 * combines it with set or cleared flags, and writes the whole value back through the setter; flags
 * it does not name are kept.
 */
namespace Dazzle.Model
{
    public static class ResourceSubscriptionStateUtils
    {
        public static void SetFlag(this IResource resource, SubscriptionState state)
        {
            resource.State = resource.State | state;
        }

        public static void ClearFlag(this IResource resource, SubscriptionState state)
        {
            resource.State = resource.State & ~state;
        }

        /// <summary>
        /// Clears first, then sets, so a flag passed in both masks ends up set.
        /// </summary>
        public static void AdjustFlags(this IResource resource, SubscriptionState setFlags, SubscriptionState clearFlags)
        {
            resource.State = (resource.State & ~clearFlags) | setFlags;
        }

        /// <summary>
        /// Drops LogicallyGot and UpdateAvailable and adds Adding, after which CanSubscribe is
        /// false and IsSubscribing is true.
        /// </summary>
        public static void MarkRequestedSubscription(this IResource resource)
        {
            resource.State = (resource.State
                & ~SubscriptionState.LogicallyGot
                & ~SubscriptionState.UpdateAvailable)
                | SubscriptionState.Adding;
        }

        /// <summary>
        /// Same as MarkRequestedSubscription but also clears NoPlugin.
        /// </summary>
        public static void MarkRequestedSubscriptionWithPlugin(this IResource resource)
        {
            resource.State = (resource.State
                & ~SubscriptionState.LogicallyGot
                & ~SubscriptionState.UpdateAvailable
                & ~SubscriptionState.NoPlugin)
                | SubscriptionState.Adding;
        }

        public static void MarkRequestedCancel(this IResource resource)
        {
            resource.State = resource.State | SubscriptionState.RequestCancel;
        }

        /// <summary>
        /// LogicallyGot stays set while Removing is added, so CanUnsubscribe becomes false until
        /// removal finishes.
        /// </summary>
        public static void MarkRequestedUnsubscription(this IResource resource)
        {
            resource.State = (resource.State | SubscriptionState.Removing) & ~SubscriptionState.UpdateAvailable;
        }

        /// <summary>
        /// Clears LogicallyGot, UpdateAvailable, Adding and Removing, but leaves UpdateSelected,
        /// NoPlugin, RequestCancel and the disabled or removed flags.
        /// </summary>
        public static void MarkNotSubscribed(this IResource resource)
        {
            resource.State &= ~(SubscriptionState.LogicallyGot | SubscriptionState.UpdateAvailable |
                SubscriptionState.Adding | SubscriptionState.Removing);
        }

        /// <summary>
        /// When a download is required, UpdateAvailable and UpdateSelected are added too, which
        /// ReadyToUpdate needs unless a blocking flag such as NoPlugin is set.
        /// </summary>
        public static void MarkSubscriptionSucceeded(this IResource resource, bool downloadRequired)
        {
            if (downloadRequired)
            {
                resource.State = (resource.State | SubscriptionState.LogicallyGot | SubscriptionState.UpdateAvailable |
                  SubscriptionState.UpdateSelected)
                  & ~SubscriptionState.Adding;
            }
            else
            {
                resource.State = (resource.State | SubscriptionState.LogicallyGot)
                  & ~SubscriptionState.Adding;
            }
        }

        /// <summary>
        /// Because NoPlugin is set, LocallyInstalled is false while IsSubscribedButNoPlugin is
        /// true.
        /// </summary>
        public static void MarkSubscriptionSucceededWithNoPlugin(this IResource resource)
        {
            resource.State = (resource.State | SubscriptionState.LogicallyGot | SubscriptionState.NoPlugin)
                  & ~SubscriptionState.Adding;
        }

        /// <summary>
        /// Removing is left untouched, so a failure during removal keeps that mode.
        /// </summary>
        public static void MarkSubscriptionFailed(this IResource resource)
        {
            resource.State &= ~(SubscriptionState.LogicallyGot | SubscriptionState.Adding);
        }

        /// <summary>
        /// Once both transition flags are cleared, ResolveRequiredSync stops ignoring the resource.
        /// </summary>
        public static void MarkNotAddingOrRemoving(this IResource resource)
        {
            resource.State &= ~(SubscriptionState.Removing | SubscriptionState.Adding);
        }
    }
}
