using System;

namespace Dazzle.Model
{
    /// <summary>
    /// Local subscription flags of a resource; SubscriptionStateUtils and
    /// ResourceSubscriptionStateUtils read and change them.
    /// </summary>
    [Flags]
    public enum SubscriptionState
    {
        None = 0,
        LogicallyGot = 0x1,
        Subscribed = LogicallyGot,
        UpdateAvailable = 0x2,
        UpdateSelected = 0x4,
        NoPlugin = 0x8,
        DisabledApp = 0x10,
        DisabledProvider = 0x20,
        RemovedFromProvider = 0x40,
        Adding = 0x80,
        Removing = 0x100,
        RequestCancel = 0x200,
        Hidden = 0x400
    }

    /// <summary>
    /// The subscription state the server reports for a resource.
    /// </summary>
    public enum ServerSubscriptionState
    {
        Unknown,
        NotSubscribed,
        RequiresApproval,
        Pending,
        Approved,
        Subscribed,
        Denied,
        Revoked
    }

    public enum SyncAction
    {
        NoChange,
        AddToServer,
        RemoveFromServer,
        AddToHost,
        RemoveFromHost
    }

    public enum UserIntent
    {
        Unknown,
        Foreground,
        Background,
        Automation,
        Logoff
    }

    public enum JobType
    {
        None,
        Install
    }

    public enum ProgressErrorType
    {
        None,
        Failed
    }

    public enum ReconnectStatus
    {
        OK,
        Failed,
        Cancelled,
        ReconnectedToDesiredSession
    }

    public enum ResourceType
    {
        Unknownn,
        PublishedApp,
        HostedDesktop,
        Content
    }

    public enum RecommendedMode
    {
        Optional,
        Recommended,
        Mandatory,
        OnDesktopPlusAddRemovePrograms
    }

    public enum UIState
    {
    }

    public enum RefreshInProgress
    {
    }

    /// <summary>
    /// Network fetches the resources; CacheOrNetwork takes the cached list when there is one.
    /// </summary>
    public enum RefreshMode
    {
        Network,
        CacheOrNetwork
    }

    public enum PackageStatus
    {
    }

    public enum LastRefreshStatus
    {
        None,
        Succeeded,
        Failed
    }

    /// <summary>
    /// Legacy stores talk an XML protocol of their own rather than the web store's.
    /// </summary>
    public enum StoreType
    {
        Legacy
    }

    public enum ValidateURLStatus
    {
        OK,
        InvalidFormat,
        UnsupportedScheme,
        Unreachable
    }
}
