/*
 * Checks how CommsError's constructor overloads set its site and flags, and how RetryException and
 * DSAuthException build their messages.
 */
using System;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Xunit;

public class ErrorTests
{
    [Fact]
    public void CommsErrorCarriesWhatWentWrong()
    {
        var site = new Moq.Mock<IProvider>().Object;
        var badCreds = new CommsError(site, "denied", CredentialsFailure.BadCredentials);
        Assert.Same(site, badCreds.Site);
        Assert.True(badCreds.UpdateCredentialsAndRetry);
        Assert.False(badCreds.WasCancelled);

        // Site is set only when the first argument is an IProvider; a string leaves it null.
        var cancelled = new CommsError("not a provider", "cancelled", CredentialsFailure.Cancelled);
        Assert.Null(cancelled.Site);
        Assert.True(cancelled.WasCancelled);
        Assert.False(cancelled.UpdateCredentialsAndRetry);

        var inner = new InvalidOperationException();
        var certificate = new CommsError(site, "cert", true);
        Assert.True(certificate.WasCertificateError);
        Assert.False(certificate.UpdateCredentialsAndRetry);
        Assert.True(new CommsError(site, "limit", true, CredentialsFailure.None).IsSessionLimitExceeded);
        Assert.Equal("E1", new CommsError(site, "id", "E1").ErrorId);
        Assert.Same(inner, new CommsError(site, "inner", inner).InnerException);
        // The trailing bool sets ShowAsCouldNotContactStore; the two-argument form leaves it
        // false.
        var contact = new CommsError(site, "m", CredentialsFailure.None, inner, true);
        Assert.True(contact.ShowAsCouldNotContactStore);
        Assert.False(new CommsError(site, "m").ShowAsCouldNotContactStore);
    }

    [Fact]
    public void RetryAndAuthenticationMessages()
    {
        var retry = new RetryException { retrySpan = TimeSpan.FromSeconds(30), retryKey = "K7" };
        Assert.Equal("RetryException retrySpan=00:00:30, retryKey=K7", retry.Message);

        var plain = new DSAuthException(AuthenticationResult.NotAuthenticated);
        Assert.Equal("Authentication result is NotAuthenticated", plain.Message);
        // With an inner exception, the message shows the inner message, not the result.
        var wrapped = new DSAuthException(AuthenticationResult.Authenticated, new Exception("boom"));
        Assert.Equal("Exception during authentication: boom", wrapped.Message);
        Assert.Equal(AuthenticationResult.Authenticated, wrapped.AuthenticationResult);
    }
}
