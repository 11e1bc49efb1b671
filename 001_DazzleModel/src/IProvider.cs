using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;

namespace Dazzle.Model {
    /// <summary>
    /// A store that publishes resources. Enabled is read-only and is derived from EnabledByAdmin
    /// and EnabledUserOverride.
    /// </summary>
    public interface IProvider : INotifyPropertyChanged, IDisposable, IDbDump {

        string ID { get; }

        IProviderSettings Settings { get; }

        /// <summary>
        /// The provider factory, if it is a wi, expose its information
        /// </summary>
        IProviderFactory Factory { get; }

        string FriendlyName { get; set; }
        string Description { get; set; }
        string ConfigURL { get; set; }
        string ServiceRecordId { get; set; }
        bool Enabled { get; }
        bool EnabledByAdmin { get; set; }
        /// <summary>
        /// Null means no user choice, so the admin setting applies.
        /// </summary>
        bool? EnabledUserOverride { get; set; }
        string ConfiguredByAdministator { get; set; }
        LastRefreshStatus LastRefreshStatus { get; set; }

        /// <summary>
        /// keepUsername keeps the user name so it can be filled in at the next prompt.
        /// </summary>
        void FlushCredentials(bool keepUsername);

        // Network calls specialized to return less date
        // If localResources is null it's a pure network refresh
        // otherwise if the result succeeds, and there wasn't a discovery document update
        // it returns the result of merging the network results ontop of the data passed
        // to this function
        //
        // Merging also respects the "Inform Me" flag on resources which have just been removed
        // from the provider, so they aren't instantly deleted from the UI
        //
        // Must call UI.PostCurrentSetOfResources to actually update the app set
        bool RefreshResources(IList<IResource> localResources, RefreshMode refreshMode,
            bool allowCredUi, Action actionOnNetwork);

        // Our list of categories
        ObservableCollection<string> Categories { get; }

        // Dest = Combine(local, Share(src))
        IProvider MergeChanges(IProvider newVersion);

        // Deletes the Provider and all its resources completely
        void Delete();

        // Returns True if the admin hasn't enabled CannotChangeNameOrConfig for this provider
        bool MayChangeNameOrConfig { get; }

        // Feature commonality (or lack thereof)

        StoreType StoreType { get; }
        bool SupportsSubscription { get; }
        void CacheResourceList(bool overrideIfAlredyExists, IEnumerable<IResource> rlist);

        /// <summary>
        /// True when the last enumeration returned only part of the resources. Removal decisions
        /// based on that result should be treated with care.
        /// </summary>
        bool LastEnemerationWasPartial { get; }
        ReconnectStatus ReconnectUserSessions(bool allowCredUi,
            string internalAppToLookFor);
        bool DisconnectAllUserSessions();
        bool DisconnectUserSessions(string username, string domain = "");
        bool LogoffUserSessions();
        /// <summary>
        /// discoveryDoc goes in as the current document and comes back updated. The bool reports
        /// whether it was updated.
        /// </summary>
        bool CheckForUpdatedDiscoveryDocument(ref string discoveryDoc, bool allowCredUi);
        UserInfo GetUserInfo(bool allowCredUi);

        // Clears out any cached information that isn't already in the 'xml' set which has
        // just been loaded from disk - used for testing 'dirty flows' to connect one 'logical' store to
        // another or when a store is recreated after being deleted
        void Reset(bool clearPersistentCaches);

        /// <summary>
        /// ID of the parent provider, if this provider belongs to one.
        /// </summary>
        string IsSubProviderOf { get; set; }
        Uri GetStoreURL();
        bool GetWebCookies(bool allowCredUi);
        bool HaveReadFromCacheOrNetwork { get; }

        // We are a web type store and have had a successful refresh for offline
        // i.e. saved information to a persistent cache (when online) and can
        // now serve offline (without network) 
        bool OfflineWebStoreReady { get; set; }

      DateTime LastRefreshTime { get; set; }
    }
} // end namespace
