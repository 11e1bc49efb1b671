/*
 * Implements IGlobalState for a host with no UI. Providers and resources live in two observable
 * collections, and the lookup and filter methods query those collections. Every UI-facing member
 * returns a fixed value: no dispatcher, no prompts, nothing busy, refreshing or downloading.
 * PropertyChanged is never raised here.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Dazzle.Model;

/// <summary>
/// The host's application state, as far as a store asks for it: no UI, so no dispatcher and no
/// prompts, and the passthrough check of this machine.
/// </summary>
sealed class HostState : IGlobalState
{
    public event PropertyChangedEventHandler PropertyChanged;

    public ObservableCollection<IProvider> Providers { get; } = new ObservableCollection<IProvider>();
    public ObservableCollection<IResource> Resources { get; } = new ObservableCollection<IResource>();
    public IPassthroughClientHelper PassthroughHelper { get; set; } = new PassthroughClientHelper();
    public IDispatcher Dispatcher => null;
    public bool SecondaryDialogOpen { get; set; }
    public bool AllowUIPrompts => false;

    /// <summary>
    /// Matching is exact and case-sensitive. With no match the result is null, and with duplicate
    /// IDs the one added first wins.
    /// </summary>
    public IProvider GetProviderById(string pid) => Providers.FirstOrDefault(p => p.ID == pid);
    public IResource GetResourceById(string rid) => Resources.FirstOrDefault(r => r.RID == rid);
    /// <summary>
    /// Each list method copies its matches into a new list at call time, so later changes to
    /// Resources don't show in a list already returned.
    /// </summary>
    public IList<IResource> GetResourcesSubscribedButRemovedFromProvider() => Resources.Where(r => r.State.IsLogicallySubscribedAndRemovedFromProvider()).ToList();
    public IList<IResource> GetResourcesWithUpdatesAvailable() => Resources.Where(r => r.State.UpdateAvailable()).ToList();
    /// <summary>
    /// Unlike its neighbours, this returns the Where query itself. It is evaluated anew each time
    /// it is enumerated and reflects Resources as it is at that moment.
    /// </summary>
    public IEnumerable<IResource> GetSyncableResourcesExceptRevoked() => Resources.Where(r => r.ServerState != ServerSubscriptionState.Revoked);
    public IList<IResource> GetApprovedResources() => Resources.Where(r => r.ServerState.IsApproved()).ToList();
    public IList<IResource> GetDeniedResources() => Resources.Where(r => r.ServerState == ServerSubscriptionState.Denied).ToList();
    public IList<IResource> GetRevokedResources() => Resources.Where(r => r.ServerState == ServerSubscriptionState.Revoked).ToList();

    /// <summary>
    /// These members are constants or defaults, since nothing in this class downloads, refreshes or
    /// initializes.
    /// </summary>
    public bool DownloadPaused => false;
    public bool HasDownloads => false;
    public RefreshInProgress IsRefreshInProgress => default(RefreshInProgress);
    public bool Busy => false;
    public bool Initializing => false;
    public UIState CurrentUiState => default(UIState);
    /// <summary>
    /// Settable, and starts as the shared NullProgressInfo.Singleton rather than null.
    /// </summary>
    public IProgressInfo GlobalProgress { get; set; } = NullProgressInfo.Singleton;
    public string InitialSearch => "";
    public bool StartInStore => false;
    /// <summary>
    /// The Informed lists start empty and nothing in this class adds to them; callers may fill
    /// them.
    /// </summary>
    public IList<IResource> InformedUpdates { get; } = new List<IResource>();
    public IList<IResource> InformedApprovals { get; } = new List<IResource>();
    public IList<IResource> InformedDenied { get; } = new List<IResource>();
    public IList<IResource> InformedDeletedOrRevoked { get; } = new List<IResource>();
    public bool HasPrimaryAccount { get; set; }
    public bool IsPrimaryAccountLoggedOn { get; set; }
    public bool IsAtLeastOneAccountLoggedOn { get; set; }
    public string PrimaryStoreName { get; set; }
    public string LoggedOnUser { get; set; }
    /// <summary>
    /// The first provider in Providers, or null while it is empty; nothing else here selects a
    /// current provider.
    /// </summary>
    public IProvider CurrentProvider => Providers.FirstOrDefault();
    public bool EditStoreDialogClosed => true;

    public void Dispose()
    {
    }
}
