/*
 * Checks the subscription flag rules on SubscriptionState and ServerSubscriptionState through
 * their extension methods. Resources are Moq stubs, so helpers that assign State can be observed.
 * SyncLogic is checked in three ways: how it picks a sync action, how it reconciles local, server
 * and backup lists, and how it merges playlists. SubscriptionData is checked for keyed values,
 * copied lists and its copy constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Dazzle.Model;
using Moq;
using Xunit;
using S = Dazzle.Model.SubscriptionState;
using Server = Dazzle.Model.ServerSubscriptionState;

public class SubscriptionRulesTests
{
    /// <summary>
    /// SetupProperty turns State and ServerState into read-write stubs that start at the given
    /// values.
    /// </summary>
    static IResource Resource(S state, Server server = Server.Unknown)
    {
        var resource = new Mock<IResource>();
        resource.SetupProperty(r => r.State, state);
        resource.SetupProperty(r => r.ServerState, server);
        return resource.Object;
    }

    [Fact]
    public void SubscribingAnAppMovesItThroughAddingToInstalled()
    {
        var app = Resource(S.UpdateAvailable | S.NoPlugin);
        Assert.True(app.State.CanSubscribe());

        // UpdateAvailable and NoPlugin are cleared, leaving exactly Adding.
        app.MarkRequestedSubscriptionWithPlugin();
        Assert.Equal(S.Adding, app.State);
        Assert.True(app.State.IsLogicallySubscribedOrSubscribing());
        Assert.False(app.State.CanSubscribe());

        app.MarkSubscriptionSucceeded(true);
        Assert.True(app.State.ReadyToUpdate());
        Assert.False(app.State.InstalledAndNoUpdate());

        app.ClearFlag(S.UpdateAvailable | S.UpdateSelected);
        Assert.True(app.State.InstalledAndNoUpdate());
        Assert.True(app.State.CanUnsubscribe());

        // While removing, the app still counts as logically subscribed; MarkNotSubscribed then
        // clears everything to None.
        app.MarkRequestedUnsubscription();
        Assert.True(app.State.IsUnSubscribing());
        Assert.True(app.State.IsLogicallySubscribed());
        Assert.False(app.State.CanUnsubscribe());

        app.MarkNotSubscribed();
        Assert.Equal(S.None, app.State);
    }

    [Fact]
    public void BlockingFlagsStopSubscribeUpdateAndEnabledInstall()
    {
        foreach (var blocking in new[] { S.LogicallyGot, S.DisabledProvider, S.RemovedFromProvider, S.Adding, S.Removing })
            Assert.False(blocking.CanSubscribe());
        // NoPlugin and DisabledApp do not block subscribing.
        Assert.True((S.NoPlugin | S.DisabledApp).CanSubscribe());

        var ready = S.LogicallyGot | S.UpdateAvailable | S.UpdateSelected;
        Assert.True(ready.ReadyToUpdate());
        Assert.False((S.LogicallyGot | S.UpdateAvailable).ReadyToUpdate());
        Assert.False((ready | S.DisabledApp).ReadyToUpdate());
        Assert.True((S.LogicallyGot | S.UpdateAvailable).UpdateAvailable());

        Assert.True((S.LogicallyGot | S.DisabledApp).LocallyInstalled());
        Assert.False((S.LogicallyGot | S.DisabledApp).LocallyInstalledAndEnabled());
        Assert.False((S.LogicallyGot | S.NoPlugin).LocallyInstalled());
        Assert.True((S.LogicallyGot | S.NoPlugin).IsSubscribedButNoPlugin());
        Assert.True(S.DisabledProvider.IsDisabled());
        Assert.True((S.LogicallyGot | S.RemovedFromProvider).IsLogicallySubscribedAndRemovedFromProvider());
        Assert.True((S.LogicallyGot | S.Adding).CanUnsubscribe());
        Assert.True(S.RequestCancel.HasRequestCancel());
        Assert.True(S.UpdateSelected.UpdateIsSelected());
    }

    [Fact]
    public void ResourceHelpersChangeOnlyTheirFlags()
    {
        var app = Resource(S.LogicallyGot | S.DisabledApp);
        // Trace: LogicallyGot|DisabledApp loses UpdateAvailable|DisabledApp, leaving LogicallyGot,
        // and then gains UpdateAvailable, so a flag in both lists ends up set.
        app.AdjustFlags(S.UpdateAvailable, S.UpdateAvailable | S.DisabledApp);
        Assert.Equal(S.LogicallyGot | S.UpdateAvailable, app.State);

        app.MarkRequestedSubscription();
        Assert.Equal(S.Adding, app.State);
        app.MarkRequestedCancel();
        // The failure clears Adding and keeps only the cancel request.
        app.MarkSubscriptionFailed();
        Assert.Equal(S.RequestCancel, app.State);

        app.State = S.Adding | S.Removing | S.NoPlugin;
        app.MarkNotAddingOrRemoving();
        Assert.Equal(S.NoPlugin, app.State);

        app.State = S.Adding;
        app.MarkSubscriptionSucceededWithNoPlugin();
        Assert.Equal(S.LogicallyGot | S.NoPlugin, app.State);
        app.SetFlag(S.Hidden);
        Assert.True(app.State.HasAnyFlag(S.Hidden));
    }

    [Fact]
    public void ServerStateDecidesTheSyncAction()
    {
        Assert.Equal(SyncAction.AddToHost, SyncLogic.ResolveRequiredSync(S.None, Server.Subscribed));
        Assert.Equal(SyncAction.RemoveFromHost, SyncLogic.ResolveRequiredSync(S.LogicallyGot, Server.Pending));
        // Revoked does not cause a removal, and an app already Adding is left alone.
        Assert.Equal(SyncAction.NoChange, SyncLogic.ResolveRequiredSync(S.LogicallyGot, Server.Revoked));
        Assert.Equal(SyncAction.NoChange, SyncLogic.ResolveRequiredSync(S.Adding, Server.Subscribed));
        Assert.Equal(SyncAction.NoChange, SyncLogic.ResolveRequiredSync(S.LogicallyGot, Server.Subscribed));

        // Out of sync when the local state is None but the server says Subscribed; a Removing app
        // facing NotSubscribed is not.
        Assert.True(Resource(S.None, Server.Subscribed).IsStateOutOfSync());
        Assert.False(Resource(S.Removing, Server.NotSubscribed).IsStateOutOfSync());

        Assert.True(SyncAction.AddToServer.IsServerChange());
        Assert.False(SyncAction.AddToHost.IsServerChange());
        Assert.True(SyncAction.RemoveFromHost.IsLocalChange());
        Assert.False(SyncAction.NoChange.IsLocalChange());
    }

    [Fact]
    public void ServerStateGroups()
    {
        Assert.True(Server.Pending.IsSubscribedOrPending());
        Assert.False(Server.Pending.IsLaunchable());
        Assert.True(Server.Approved.IsSubscribable() && Server.Approved.IsUnsubscribable());
        Assert.True(Server.Approved.IsApproved() && Server.Pending.IsApprovedOrPending());
        Assert.False(Server.Subscribed.IsApprovedOrPending());
        Assert.True(Server.Revoked.IsDeniedOrRevoked() && Server.Revoked.IsUnsubscribable());
        Assert.False(Server.Subscribed.IsApprovedPendingDeniedOrRevoked());
        Assert.True(Server.Denied.IsApprovedPendingDeniedOrRevoked());
        Assert.False(Server.Denied.IsSubscribable());
    }

    [Fact]
    public void IntentsAndErrorTypes()
    {
        Assert.True(UserIntent.Foreground.IsForeground());
        foreach (var intent in new[] { UserIntent.Background, UserIntent.Automation, UserIntent.Unknown, UserIntent.Logoff })
            Assert.False(intent.IsForeground());
        Assert.False(ProgressErrorType.None.IsError());
        Assert.True(ProgressErrorType.Failed.IsError());
    }
}

public class ListReconciliationTests
{
    [Fact]
    public void BackupListDecidesWhatTheServerGetsOrLoses()
    {
        var local = new[] { "a", "b", "new" };
        var server = new[] { "a", "c", "gone" };
        var backup = new[] { "a", "b", "gone" };

        // The backup is the last agreed list. "new" is local but not in the backup, so the server
        // gets it. "gone" is in the backup but no longer local, so the server loses it.
        Assert.Equal(new[] { "new" }, SyncLogic.GetItemsToAddToServer(local, server, backup));
        Assert.Equal(new[] { "gone" }, SyncLogic.GetItemsToRemoveFromServer(local, server, backup));
        // These two ignore the backup: server minus local gives c and gone, and local minus server
        // gives b and new.
        Assert.Equal(new[] { "c", "gone" }, SyncLogic.GetItemsToAddLocally(local, server));
        Assert.Equal(new[] { "b", "new" }, SyncLogic.GetItemsToRemoveLocally(local, server));
    }

    [Fact]
    public void PlaylistsKeepSharedThenLocalThenServerItems()
    {
        // Shared items come first (a), then local-only (x), then server-only (c); b and d are
        // dropped because the third list names them.
        Assert.Equal(new[] { "a", "x", "c" },
            SyncLogic.ResolvePlaylists(new[] { "a", "b", "x" }, new[] { "c", "a", "d" }, new[] { "b", "d" }));

        var server = new List<string> { "s1", "s2" };
        // Returns a copy of the server list, so later changes to it do not show; a null server
        // list gives an empty result.
        var copy = SyncLogic.ResolvePlaylists(new[] { "l" }, server);
        server.Add("later");
        Assert.Equal(new[] { "s1", "s2" }, copy);
        Assert.Empty(SyncLogic.ResolvePlaylists(new[] { "l" }, null));
    }
}

public class SubscriptionDataTests
{
    [Fact]
    public void ValuesAndListsByKeyAndCopy()
    {
        var data = new SubscriptionData();
        var list = new List<string> { "x", "y" };
        data.SetValue("one", "1");
        data.SetValue("none", null);
        // The list is copied, so adding "z" afterwards does not reach the stored list.
        data.SetList("many", list);
        list.Add("z");

        Assert.Equal("1", data.GetValue("one"));
        Assert.Null(data.GetValue("none"));
        Assert.Null(data.GetValue("missing"));
        Assert.Equal(new[] { "x", "y" }, data.GetList("many"));
        // Asking for a plain value under a list key returns its first item.
        Assert.Equal("x", data.GetValue("many"));
        Assert.Null(data.GetList("missing"));
        // Setting an existing key throws rather than overwriting.
        Assert.Throws<System.ArgumentException>(() => data.SetValue("one", "2"));

        var copy = new SubscriptionData(data);
        // The copy keeps the original insertion order.
        Assert.Equal(new[] { "one", "none", "many" }, copy.Items.Select(i => i.Key));
        Assert.Equal(new[] { "x", "y" }, copy.GetList("many"));
    }
}
