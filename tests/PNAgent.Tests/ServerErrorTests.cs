/*
 * Checks how server-side errors reach callers as CommsError or RetryException. Logon failures for
 * each configured user map to a CredentialsFailure. Launch errors set flags for a removed app or a
 * retry, or carry only an ErrorId. Missing single sign-on credentials either fail as bad
 * credentials or, with fallback on, lead to a request for explicit credentials.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Dazzle.Model;
using Dazzle.PNAgent;
using Xunit;

public class ServerErrorTests : IDisposable
{
    readonly Store store = new Store();

    public void Dispose() => store.Dispose();

    [Fact]
    public void EachMappedErrorIdAndOnlyAnExpiredPasswordKeepsTheCredentials()
    {
        var cases = new[]
        {
            ("alice", "wrong", CredentialsFailure.BadCredentials),
            ("bob", "bob-pw", CredentialsFailure.AccountLockedOut),
            ("carol", "carol-pw", CredentialsFailure.PasswordExpired),
            ("dave", "dave-pw", CredentialsFailure.AccountExpired),
            ("erin", "erin-pw", CredentialsFailure.AccountDisabled),
            ("frank", "frank-pw", CredentialsFailure.OutsideLogonHours),
        };
        // Each case signs on as its user, makes a fresh store and expects the refresh to fail with
        // that CredentialsFailure. Afterwards only PasswordExpired keeps the user, so DisplayName
        // is the user name in that case and null in every other.
        foreach (var (user, password, failure) in cases)
        {
            Store.SingleSignOn(user, password);
            PNAgentClient client = store.Create();
            Assert.Equal(failure, Assert.Throws<CommsError>(() => store.Refresh(client)).CredentialsProblem);
            Assert.Equal(failure == CredentialsFailure.PasswordExpired ? user : null, client.GetUserInfo(false).DisplayName);
        }
    }

    [Fact]
    public void LaunchErrorsReportRemovalRetryAndGeneralFailure()
    {
        IICAProvider client = store.Create();
        string url;
        // The server reports Gone as removed, so the error carries WasAppRemoved.
        Assert.True(Assert.Throws<CommsError>(() => client.GetICAFile("Gone", null, false, out url, false)).WasAppRemoved);

        // Payroll first asks for a retry after 30 seconds; passing retryKey back on the next call
        // returns its ICA file.
        var retry = Assert.Throws<RetryException>(() => client.GetICAFile("Payroll", null, false, out url, false));
        Assert.Equal(TimeSpan.FromSeconds(30), retry.retrySpan);
        Assert.Contains("InitialProgram=#Payroll", client.GetICAFile("Payroll", retry.retryKey, false, out url, false));

        var general = Assert.Throws<CommsError>(() => client.GetICAFile("Archive", null, false, out url, false));
        Assert.Equal("ServerBusy", general.ErrorId);
        Assert.False(general.WasAppRemoved || general.UpdateCredentialsAndRetry);

        // With the unavailable attribute set to 0, Payroll still fails, but with an empty ErrorId.
        store.Edit("apps.xml", apps => apps.Elements("AppData").Single(a => (string)a.Element("InName") == "Payroll").SetAttributeValue("unavailable", "0"));
        Assert.Equal("", Assert.Throws<CommsError>(() => client.GetICAFile("Payroll", null, false, out url, false)).ErrorId);
    }

    [Fact]
    public void WithoutSingleSignOnCredentialsTheStoreFallsBackToAPromptWhereAllowed()
    {
        PNAgentClient client = store.Create();
        // Without fallback, clearing the credentials reads as bad credentials, and restoring them
        // lets the same store refresh again.
        Store.SingleSignOn(null, null);
        Assert.Equal(CredentialsFailure.BadCredentials, Assert.Throws<CommsError>(() => store.Refresh(client)).CredentialsProblem);
        Store.SingleSignOn("alice", "alice-pw");
        Assert.NotEmpty(store.Refresh(client));

        // With fallback on, a new store fails with "No SSOn credentials". Even after the
        // credentials come back it asks for a prompt, with UpdateCredentialsAndRetry set.
        Store.Setting("FallbackToExplictOnSSONFailure", "true");
        PNAgentClient fallingBack = store.Create();
        Store.SingleSignOn(null, null);
        Assert.Equal("No SSOn credentials", Assert.Throws<CommsError>(() => store.Refresh(fallingBack)).Message);
        Store.SingleSignOn("alice", "alice-pw");
        var prompt = Assert.Throws<CommsError>(() => store.Refresh(fallingBack));
        Assert.Equal("No credentials", prompt.Message);
        Assert.True(prompt.UpdateCredentialsAndRetry);
    }

}
