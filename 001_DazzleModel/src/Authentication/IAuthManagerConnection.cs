/*
 * Declares two disposable contracts that hold no logic of their own. The first is a connection to
 * the AuthManager service: it makes a request context for a URL, display name and flags, and it
 * also cancels calls, clears credentials, logs off and builds trampoline URLs. The second is a
 * context for one request: it prepares the request, gives its headers and translated URL, and is
 * told of the HTTP response or failure.
 */
using System;
using System.Collections.Generic;
using Obrotro.DeliveryServices.Clients.AuthManager;

namespace Dazzle.Model.Authentication
{
    /// <summary>
    /// A connection to the AuthManager service, as the client uses it.
    /// </summary>
    public interface IAuthManagerConnection : IDisposable
    {
        event UIStatusChangeDelegate StatusChanged;
        void CancelAllCalls();
        IAMHttpRequest CreateAMHttpRequest();
        IAuthRequestContext CreateRequestContext(string url, string displayName, AuthenticationFlags authenticationFlags);
        void ClearAllCredentials();
        void LogOff();
        void LogOffAuthService(string authTokenServiceUrl);
        bool IsLoggedOnToAuthService(string authTokenServiceUrl);
        /// <summary>
        /// The trampoline URL comes back through the ref parameter, separately from the returned
        /// result.
        /// </summary>
        AuthenticationResult GenerateTrampolineUrl(string serviceUrl, AuthenticationFlags authenticationFlags,
            string optionalReferenceUrl, ref string outTrampolineUrl);
    }

    /// <summary>
    /// One authenticated request to a service URL.
    /// </summary>
    public interface IAuthRequestContext : IDisposable
    {
        string[] GetHeaders();
        string GetTranslatedUrl();
        AuthenticationResult Prepare();
        void ReportHttpResponse(uint responseStatus, IEnumerable<string> headers);
        void ReportHttpFailure(HttpFailureReason failReason);
        void SetReferenceUrl(string referenceurl);
    }
}
