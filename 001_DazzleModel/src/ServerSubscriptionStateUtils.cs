/*
 * Predicates that group ServerSubscriptionState values for subscribe, unsubscribe, launch and
 * reporting decisions. Each is an equality test against a fixed set of states.
 */
namespace Dazzle.Model
{
    public static class ServerSubscriptionStateUtils
    {
        public static bool IsSubscribed(this ServerSubscriptionState s)
        {
            return s == ServerSubscriptionState.Subscribed;
        }

        // Locally treated as Subscribed
        public static bool IsSubscribedOrPending(this ServerSubscriptionState state)
        {
            // Subscribed or Pending gives true; Approved gives false here.
            return state.IsSubscribed() || state == ServerSubscriptionState.Pending;
        }

        public static bool IsApproved(this ServerSubscriptionState s)
        {
            return s == ServerSubscriptionState.Approved;
        }

        // Locally treated as Subscribed
        public static bool IsApprovedOrPending(this ServerSubscriptionState state)
        {
            return state == ServerSubscriptionState.Approved || state == ServerSubscriptionState.Pending;
        }

        public static bool IsDeniedOrRevoked(this ServerSubscriptionState state)
        {
            return state == ServerSubscriptionState.Denied || state == ServerSubscriptionState.Revoked;
        }

        public static bool IsApprovedPendingDeniedOrRevoked(this ServerSubscriptionState state)
        {
            return state == ServerSubscriptionState.Approved
                || state == ServerSubscriptionState.Denied
                || state == ServerSubscriptionState.Revoked
                || state == ServerSubscriptionState.Pending;
        }

        /// <summary>
        /// Only Subscribed is launchable; Pending and Approved are not.
        /// </summary>
        public static bool IsLaunchable(this ServerSubscriptionState state)
        {
            return state.IsSubscribed();
        }

        /// <summary>
        /// Unknown counts as subscribable. Approved is both subscribable and unsubscribable.
        /// </summary>
        public static bool IsSubscribable(this ServerSubscriptionState state)
        {
            return state == ServerSubscriptionState.Unknown
                || state == ServerSubscriptionState.NotSubscribed
                || state == ServerSubscriptionState.RequiresApproval
                || state == ServerSubscriptionState.Approved;
        }

        /// <summary>
        /// Denied and Revoked can be unsubscribed but not subscribed; NotSubscribed, Unknown and
        /// RequiresApproval can only be subscribed.
        /// </summary>
        public static bool IsUnsubscribable(this ServerSubscriptionState state)
        {
            return state == ServerSubscriptionState.Subscribed
                || state == ServerSubscriptionState.Pending
                || state == ServerSubscriptionState.Approved
                || state == ServerSubscriptionState.Denied
                || state == ServerSubscriptionState.Revoked;
        }
    }
}
