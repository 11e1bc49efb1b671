using System;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Dazzle.BaseClassLibrary.Collections.Specialized;

namespace Dazzle.Model
{
    /// <summary>
    /// A published application, with its local State and its ServerState kept separately. Those two
    /// drive SyncLogic.
    /// </summary>
    public interface IResource : INotifyPropertyChanged, IResourceViewModel, IDbDump
    {
        string RID { get; }

        // Network Info
        IProvider Provider { get; }
        string FriendlyName { get; } // localizable name from friendlyName xml tag
        string Description { get; }

        bool SupportsOfflineUse { get; set; }
        bool SupportsFallbackFromOffline { get; }
        bool HaveSuitableClient { get; }
        string ExtensionClientTypes { get; }

        // all of these files will lives in the self-service folder
        string ImageFile16 { get; }
        string ImageFile32 { get; }
        string ImageFile48 { get; }
        string ImageFile256 { get; }

        // Some applications don't have installers and are pre-installed
        // These will be IRegistry returned from provider[0]
        string LocalRegistryKey { get; set; }

        string GetThumbprint();

        string LocalThumbprint { get; set; }
        /// <summary>
        /// The local display order. ServerSideDisplayOrder is the order given by the server.
        /// </summary>
        IComparable DisplayOrder { get; set; } // the index in the master allResources list

        // Remote Publishing Specific
        string LaunchCommandLine { get; set; }

        // Dynamic Folders
        string StartmenuFolder { get; }

        bool IsPreLaunchResource { get; }
        // Resource
        ResourceType ResourceType { get; }
        bool ShowOnDesktop { get; }
        bool ShowOnStartmenu { get; }
        ObservableCollection<string> PublishedCategories { get; }
        RecommendedMode Recommended { get; }

        /// <summary>
        /// The local flags change through the ResourceSubscriptionStateUtils helpers. ServerState
        /// holds what the server last returned.
        /// </summary>
        SubscriptionState State { get; set; }
        ServerSubscriptionState ServerState { get; set; }

        // Debug info
        string SubscriptionResponseReason { get; }

        bool CanSubscribe { get; }
        bool CanUnSubscribe { get; }

        IComparable ServerSideDisplayOrder { get; set; } // the order from the Server xml

        // UI goop
        IProgressInfo Progress { get; set; }
        bool SupportsServerSideSubscription { get; }
        IEnumerable<string> FileExtensions { get; }

        void MergeFromNewerVersion(IResource newVersion);

        /// <summary>
        /// Returns the server's subscription data for this resource.
        /// </summary>
        ISubscriptionData Subscribe(ISubscriptionData subscriptionData, bool allowCredUi);
        void Unsubscribe(bool allowCredUi);
        void SetServerDisplayOrder(bool allowCredUi);
        /// <summary>
        /// isInitialSubscribe separates the first install after a subscribe from a reinstall or
        /// update.
        /// </summary>
        InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI);

        ObrotroOnlinePromptMode? ObrotroOnlinePromptMode { get; }
        bool IsLaunching { get; set; }
        bool PreLaunchSuccess { get; set; }

        // Debug Only
        string StoreToolTip { get; }
        string MyAppToolTip { get; }

        string Keywords { get; }
        bool RequiresReinstall();
    }

}
