using System.Linq;

namespace Dazzle.Model
{
    public static class SubscriptionStateUtils
    {
        static bool HasAllFlags(this SubscriptionState state, SubscriptionState flags)
        {
            return (state & flags) == flags;
        }

        static bool HasNoFlags(this SubscriptionState state, SubscriptionState flags)
        {
            return (state & flags) == 0;
        }

        public static bool HasAnyFlag(this SubscriptionState state, SubscriptionState flags)
        {
            return (state & flags) != 0;
        }

        /// <summary>
        /// True when every hasAll flag is set and every hasNone flag is clear. Flags in neither
        /// mask are ignored. For example, with hasAll = A and hasNone = B, a state of A|C passes
        /// and A|B fails.
        /// </summary>
        static bool HasSelectedFlags(this SubscriptionState state,
            SubscriptionState hasAll, SubscriptionState hasNone)
        {
            return (state & (hasAll | hasNone)) == hasAll;
        }

        public static bool IsLogicallySubscribed(this SubscriptionState s)
        {
            return s.HasAllFlags(SubscriptionState.LogicallyGot);
        }

        public static bool UpdateIsSelected(this SubscriptionState s)
        {
            return s.HasAllFlags(SubscriptionState.UpdateSelected);
        }

        public static bool HasRequestCancel(this SubscriptionState s)
        {
            return s.HasAllFlags(SubscriptionState.RequestCancel);
        }

        public static bool HasNoPlugin(this SubscriptionState s)
        {
            return s.HasAllFlags(SubscriptionState.NoPlugin);
        }

        // An application can only be subscribed if
        // - it is *not* Logically subscribed
        // - the Provider is *not* Disabled
        // - the App was *not* Removed from the Provider
        // - The App is *not* being Added
        // - The App is *not* being Removed
        public static bool CanSubscribe(this SubscriptionState state)
        {
            // Requires all five flags to be clear. For example, a resource marked NoPlugin or
            // DisabledApp with none of these can still be subscribed.
            return state.HasNoFlags(SubscriptionState.LogicallyGot
                | SubscriptionState.DisabledProvider
                | SubscriptionState.RemovedFromProvider
                | SubscriptionState.Adding
                | SubscriptionState.Removing);
        }

        // An application can only be unsubscribed if
        // - it is Logically subscribed
        // - The App is *not* being Removed
        public static bool CanUnsubscribe(this SubscriptionState state)
        {
            // Requires LogicallyGot set and Removing clear. Adding is not checked here.
            return state.HasSelectedFlags(
                SubscriptionState.LogicallyGot
                , SubscriptionState.Removing);
        }

        // Check ansynchronous 'transition' states
        public static bool IsATranssitionState(this SubscriptionState state)
        {
            // Adding and Removing are modes, not subscription states. Sync logic skips any state
            // where either one is set.
            return state.HasAnyFlag(SubscriptionState.Adding | SubscriptionState.Removing);
        }

        public static bool IsUnSubscribing(this SubscriptionState state)
        {
            return state.HasAllFlags(SubscriptionState.Removing);
        }

        public static bool IsLogicallySubscribedOrSubscribing(this SubscriptionState state)
        {
            // True when either LogicallyGot or Adding is set, so the UI can treat an in-flight
            // subscribe as subscribed.
            return state.IsLogicallySubscribed() || state.IsSubscribing();
        }

        public static bool IsSubscribing(this SubscriptionState state)
        {
            return state.HasAllFlags(SubscriptionState.Adding);
        }

        // An application can be 'updated' if
        // - It is Logically subscribed
        // - It has an update available
        // - It has been targeted for update
        // - It does *not* have a missing plugin
        // - It is *not* Disabled
        // - The Provider is *not* Disabled
        // - The App was *not* Removed from the Provider
        // - The App is *not* being Added
        // - The App is *not* being Removed
        public static bool ReadyToUpdate(this SubscriptionState state)
        {
            // All three of LogicallyGot, UpdateAvailable and UpdateSelected must be set, and all
            // seven blocking flags must be clear.
            return state.HasSelectedFlags(
                SubscriptionState.LogicallyGot | SubscriptionState.UpdateAvailable
                | SubscriptionState.UpdateSelected, SubscriptionState.NoPlugin
                | SubscriptionState.DisabledApp | SubscriptionState.DisabledProvider
                | SubscriptionState.RemovedFromProvider
                | SubscriptionState.Adding | SubscriptionState.Removing);
        }

        public static bool InstalledAndNoUpdate(this SubscriptionState state)
        {
            // Subscribed with none of the blocking, update or transition flags set. A pending
            // update makes this false.
            return state.HasSelectedFlags(SubscriptionState.LogicallyGot,
                SubscriptionState.NoPlugin
                | SubscriptionState.DisabledApp | SubscriptionState.DisabledProvider
                | SubscriptionState.RemovedFromProvider | SubscriptionState.UpdateAvailable
                | SubscriptionState.UpdateSelected
                | SubscriptionState.Adding | SubscriptionState.Removing);
        }

        public static bool IsDisabled(this SubscriptionState state)
        {
            return state.HasAnyFlag(SubscriptionState.DisabledApp | SubscriptionState.DisabledProvider);
        }

        // Subscribed, with plugin
        public static bool LocallyInstalled(this SubscriptionState state)
        {
            // Only LogicallyGot and NoPlugin are checked. A disabled or removed app still counts
            // as installed here.
            return state.HasSelectedFlags(SubscriptionState.LogicallyGot, SubscriptionState.NoPlugin);
        }

        // Subscribed, with plugin, enabled
        public static bool LocallyInstalledAndEnabled(this SubscriptionState state)
        {
            return state.HasSelectedFlags(SubscriptionState.LogicallyGot,
                SubscriptionState.NoPlugin | SubscriptionState.DisabledApp | SubscriptionState.DisabledProvider | SubscriptionState.RemovedFromProvider);
        }

        // An update is available if these two flags are SET
        // LogicallyGot *and* UpdateAvailable
        public static bool UpdateAvailable(this SubscriptionState state)
        {
            // UpdateSelected and the disabled flags are not checked, unlike ReadyToUpdate.
            return state.HasAllFlags(SubscriptionState.LogicallyGot | SubscriptionState.UpdateAvailable);
        }

        public static bool IsSubscribedButNoPlugin(this SubscriptionState state)
        {
            return state.HasAllFlags(SubscriptionState.LogicallyGot
                | SubscriptionState.NoPlugin);
        }

        public static bool IsLogicallySubscribedAndRemovedFromProvider(this SubscriptionState state)
        {
            return state.HasAllFlags(SubscriptionState.LogicallyGot | SubscriptionState.RemovedFromProvider);
        }

        public static bool IsRemovedFromProvider(this SubscriptionState state)
        {
            return state.HasAllFlags(SubscriptionState.RemovedFromProvider);
        }
    }
}
