/*
 * Application-wide state shared across the model. It holds the provider and resource collections,
 * download and refresh status, UI flags, account logon details and the current provider. It also
 * offers lookup by ID and filtered resource lists used for syncing and for server-side notices. It
 * raises property changes and is disposable.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Microsoft.Win32;

namespace Dazzle.Model {
  public interface IGlobalState : INotifyPropertyChanged, System.IDisposable {
    // Collections
    ObservableCollection<IProvider> Providers { get; }
    ObservableCollection<IResource> Resources { get; }

    // Updates and Downloads
    bool DownloadPaused { get; }
    bool HasDownloads { get; }

    // Load/Save
    RefreshInProgress IsRefreshInProgress { get; }

    // UI State
    bool Busy { get; }
    bool Initializing { get; }
    bool SecondaryDialogOpen { get; set; }
    UIState CurrentUiState { get; }
    /// <summary>
    /// Exposes the dispatcher abstraction rather than a raw WPF Dispatcher, so callers marshal work
    /// through IDispatcher.
    /// </summary>
    IDispatcher Dispatcher { get; }
    /// <summary>
    /// Settable, so any IProgressInfo, for example DummyProgressInfo.Singleton, can be plugged in
    /// as the global progress source.
    /// </summary>
    IProgressInfo GlobalProgress { get; set; }
    string InitialSearch { get; }
    bool StartInStore { get; }
    bool AllowUIPrompts { get; }

    // Retrieval And Lookup
    IProvider GetProviderById(string pid);
    IResource GetResourceById(string rid);

    // Sync
    IList<IResource> GetResourcesSubscribedButRemovedFromProvider();
    IList<IResource> GetResourcesWithUpdatesAvailable();
    /// <summary>
    /// Unlike its neighbours, this returns a lazy IEnumerable rather than an IList, so callers
    /// should not assume it can be counted or indexed cheaply.
    /// </summary>
    IEnumerable<IResource> GetSyncableResourcesExceptRevoked();
    IList<IResource> GetApprovedResources();
    IList<IResource> GetDeniedResources();
    IList<IResource> GetRevokedResources();

    // Server Side UI Distinctions
    IList<IResource> InformedUpdates { get; }
    IList<IResource> InformedApprovals { get; }
    IList<IResource> InformedDenied { get; }
    IList<IResource> InformedDeletedOrRevoked { get; }

    bool HasPrimaryAccount { get; set; }
    bool IsPrimaryAccountLoggedOn { get; set; }
    bool IsAtLeastOneAccountLoggedOn { get; set; }
    string PrimaryStoreName { get; set; }
    string LoggedOnUser { get; set; }
    IPassthroughClientHelper PassthroughHelper { get; set; }
    IProvider CurrentProvider { get; }
    bool EditStoreDialogClosed { get; }
  }
} // end namespace
