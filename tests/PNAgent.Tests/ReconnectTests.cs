/*
 * Checks how a store reconnects the user's sessions through the ICA client. The constructor points
 * ICAClientPath at a client executable in the test output folder and sets ICA_CLIENT_LOG to a
 * fresh temp file. The tests then poll that file to see what the client was asked to open. Each
 * test varies registry settings, credentials or the passthrough mock to reach a different
 * ReconnectStatus.
 */
using System;
using System.IO;
using System.Threading;
using Dazzle.Model;
using Dazzle.PNAgent;
using Xunit;

public class ReconnectTests : IDisposable
{
    readonly Store store = new Store();
    readonly string log = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public ReconnectTests()
    {
        // Set in the constructor so every test starts with a client that exists; the failure test
        // then overrides it.
        Store.Setting("ICAClientPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wfica"));
        Environment.SetEnvironmentVariable("ICA_CLIENT_LOG", log);
    }

    public void Dispose()
    {
        store.Dispose();
        File.Delete(log);
    }

    /// <summary>
    /// What the ICA client was asked to open, once it has opened count files.
    /// </summary>
    string Opened(int count)
    {
        // Splitting on the "\nend\n" separator gives one more piece than there are separators.
        // Length > count therefore waits for count complete records: count 1 needs two pieces,
        // which means one separator. SpinUntil gives up after 10000 ms, and the assertion then
        // fails.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Split(new[] { "\nend\n" }, StringSplitOptions.None).Length > count, 10000));
        return File.ReadAllText(log);
    }

    [Fact]
    public void DisconnectedSessionsAreReconnectedThroughTheIcaClient()
    {
        Store.Setting("FastConnectAPISupportEnabled", "true");
        PNAgentClient client = store.Create();
        Assert.Equal(ReconnectStatus.OK, client.ReconnectUserSessions(false, null));
        // With FastConnect support on, the reconnect is expected to leave
        // ReconnectInProgressSessions at 1 in the registry.
        using (var fastConnect = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle\FastConnect"))
            Assert.Equal(1, fastConnect.GetValue("ReconnectInProgressSessions"));
        string opened = Opened(1);
        Assert.Contains("InitialProgram=#Notepad", opened);
        Assert.Contains("Address=host-a", opened);
        Assert.Contains("SessionId=11", opened);
        Assert.Contains(".ica -launchurl " + new Uri(store.Server.BaseAddress, "launch"), opened);
        // Without a desired app, only the Notepad session on host-a with session id 11 is opened;
        // Calculator is not.
        Assert.DoesNotContain("Calculator", opened);
    }

    [Fact]
    public void ReconnectAllFindsTheDesiredAppAndSkipsRefusedOnes()
    {
        Store.Setting("WorkspaceControlReconnectAll", "true");
        PNAgentClient client = store.Create();
        // With WorkspaceControlReconnectAll on, asking for Calculator reconnects it and reports
        // ReconnectedToDesiredSession. Opened(2) waits for two records, so another session is
        // opened as well.
        Assert.Equal(ReconnectStatus.ReconnectedToDesiredSession, client.ReconnectUserSessions(false, "Calculator"));
        Assert.Contains("InitialProgram=#Calculator", Opened(2));

        // Deleting the log restarts the record count for the refused case.
        File.Delete(log);
        store.Passthrough.Setup(p => p.IsAppLaunchAllowed("Calculator")).Returns(false);
        // Once the passthrough mock refuses Calculator, the call still returns OK, but
        // Calculator's session is not opened.
        Assert.Equal(ReconnectStatus.OK, client.ReconnectUserSessions(false, "Calculator"));
        Assert.DoesNotContain("Calculator", Opened(1));
    }

    [Fact]
    public void FailedLaunchesAndNoWorkspaceControlGiveFailed()
    {
        // A client path that does not exist makes the launch fail, and changing the single sign-on
        // user does not change the Failed result.
        Store.Setting("ICAClientPath", Path.Combine(store.Data, "no-such-client"));
        PNAgentClient client = store.Create();
        Assert.Equal(ReconnectStatus.Failed, client.ReconnectUserSessions(false, null));

        Store.SingleSignOn("bob", "bob-pw");
        Assert.Equal(ReconnectStatus.Failed, client.ReconnectUserSessions(false, null));

        // With workspace control off, the call is expected to stop before asking for sessions: the
        // trace has the message but never GetAvailableSessions.
        Store.Setting("SupportWorkspaceControl", "false");
        using (var trace = new TraceCapture())
        {
            Assert.Equal(ReconnectStatus.Failed, client.ReconnectUserSessions(false, null));
            Assert.Contains("Workspace control is not enabled", trace.Text);
            Assert.DoesNotContain("GetAvailableSessions", trace.Text);
        }
    }
}
