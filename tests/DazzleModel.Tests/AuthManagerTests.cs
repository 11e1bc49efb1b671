/*
 * Exercises the connection layers against an AuthenticationService that the tests start and stop.
 * Three layers are covered: the shared connection, the lazy wrapper that counts its holders, and
 * the auto-reconnecting wrapper with its registry-driven retries and null fallback. The
 * constructor initialises the manager and starts the service. Dispose restarts the service and
 * deletes the retry settings, so a stopped service or retry values do not carry over into the next
 * test.
 */
using System;
using Dazzle.Model.Authentication;
using Microsoft.Win32;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Xunit;
using AuthManager = Dazzle.Model.Authentication.AuthManager;

public class AuthManagerTests : IDisposable
{
    /// <summary>
    /// With the service running, this URL comes back unchanged as both the translated URL and the
    /// trampoline URL.
    /// </summary>
    const string Store = "https://store.example/PNAgent/config.xml";

    public AuthManagerTests()
    {
        AuthManager.Initialise();
        AuthenticationService.Start();
    }

    public void Dispose()
    {
        AuthenticationService.Start();
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro\Dazzle", false);
    }

    /// <summary>
    /// Stores both settings as strings in the local machine hive; Dispose deletes them.
    /// </summary>
    static void SetRetries(string retries, string delaySeconds)
    {
        using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\Dazzle"))
        {
            key.SetValue("AuthManagerCreateConnectionRetries", retries);
            key.SetValue("AuthManagerCreateConnectionRetryDelaySeconds", delaySeconds);
        }
    }

    [Fact]
    public void SharedConnectionAuthenticatesAndReconnectsAfterServiceRestart()
    {
        var first = AuthManager.CreateConnection();
        var second = AuthManager.CreateConnection();
        // CreateConnection hands back the same object each time, which is why logging off through
        // first shows on second.
        Assert.Same(first, second);

        using (var context = first.CreateRequestContext(Store, "PNA", AuthenticationFlags.None))
        {
            Assert.Equal(AuthenticationResult.Authenticated, context.Prepare());
            Assert.Equal(Store, context.GetTranslatedUrl());
        }
        Assert.True(first.IsLoggedOnToAuthService(Store));

        // Restarting breaks the existing link. The next query returns false while the wrapper
        // replaces its connection, and later calls succeed on the replacement.
        AuthenticationService.Stop();
        AuthenticationService.Start();
        using (var trace = new TraceCapture())
        {
            Assert.False(first.IsLoggedOnToAuthService(Store));
            Assert.Contains("Attempting to replace connection and retry", trace.Text);
        }
        using (var context = first.CreateRequestContext(Store, "PNA", AuthenticationFlags.None))
            context.Prepare();
        string trampoline = null;
        Assert.Equal(AuthenticationResult.Authenticated,
            first.GenerateTrampolineUrl(Store, AuthenticationFlags.None, null, ref trampoline));
        Assert.Equal(Store, trampoline);

        first.LogOffAuthService(Store);
        Assert.False(second.IsLoggedOnToAuthService(Store));
        first.Dispose();
        second.Dispose();
    }

    [Fact]
    public void SharedConnectionIsRebuiltOnlyAfterTheLastHolderDisposes()
    {
        int built = 0;
        // Trace: nothing is built until the first call, so ClearAllCredentials builds 1. With
        // Usage at 2, the first Dispose leaves one holder, so LogOff reuses the connection. The
        // second Dispose releases it, and CancelAllCalls builds a second one.
        var shared = new LazyInitAuthManagerConnection(() => { built++; return new AutoReconnectingAuthManagerConnection(); });
        shared.Usage = 2;
        Assert.Equal(0, built);
        shared.ClearAllCredentials();
        shared.Dispose();
        shared.LogOff();
        Assert.Equal(1, built);
        shared.Dispose();
        shared.CancelAllCalls();
        Assert.Equal(2, built);
    }

    [Fact]
    public void RetriesFromTheRegistryThenTheNullConnection()
    {
        // One retry and no delay with the service down. Attempts are traced from 0, so "1" gives
        // attempts 0 and 1 and nothing more.
        SetRetries("1", "0");
        AuthenticationService.Stop();
        using (var trace = new TraceCapture())
        {
            var connection = new AutoReconnectingAuthManagerConnection();
            Assert.Contains("Attempt 0.", trace.Text);
            Assert.Contains("Attempt 1.", trace.Text);
            Assert.DoesNotContain("Attempt 2.", trace.Text);

            // After the retries fail, the connection acts as the null connection: it throws with
            // this reason, reports logged off, returns -1 for a trampoline URL and null for a
            // request.
            var e = Assert.Throws<ConnectionException>(() => connection.CreateRequestContext(Store, "PNA", AuthenticationFlags.None));
            Assert.Equal((ConnectionResult)0xfffc, e.ReasonForFailure);
            Assert.False(connection.IsLoggedOnToAuthService(Store));
            string url = null;
            Assert.Equal((AuthenticationResult)(-1), connection.GenerateTrampolineUrl(Store, AuthenticationFlags.None, null, ref url));
            Assert.Null(connection.CreateAMHttpRequest());
        }
    }

    [Fact]
    public void OnlyABrokenIpcLinkIsRetried()
    {
        int built = 0;
        // A failure from the Null connection is thrown straight through after one build; it is not
        // treated as a broken link.
        var connection = new AutoReconnectingAuthManagerConnection(() => { built++; return TracedAuthManagerConnection.Null; });
        Assert.Throws<ConnectionException>(() => connection.CreateRequestContext(Store, "PNA", AuthenticationFlags.None));
        Assert.Equal(1, built);

        var reconnecting = new AutoReconnectingAuthManagerConnection(() =>
        {
            built++;
            return new TracedAuthManagerConnection(ConnectionManager.CreateConnection("test"));
        });
        // The service stops after the wrapper is built. LogOff fails on the link, one replacement
        // is built and fails too, and the exception escapes; built reaches 3.
        AuthenticationService.Stop();
        Assert.Throws<ConnectionException>(() => reconnecting.LogOff());
        Assert.Equal(3, built);
    }

}
