/*
 * Wraps the AuthManager client's Connection and RequestContext objects so that most calls are
 * traced before and after they run. When a wrapped call fails, the exception is logged with its
 * type and message, plus its failure reason for a ConnectionException, and then rethrown
 * unchanged. TracedAuthManagerConnection forwards each interface member to the wrapped connection.
 * Its CreateRequestContext returns a TracedAuthRequestContext around the context the connection
 * creates, so request-level calls get the same tracing. Status-change events from the connection
 * are raised again to this wrapper's subscribers. A shared Null instance stands in when there is
 * no connection: it logs errors and returns false, null or a fixed result code, but
 * CreateRequestContext throws.
 */
using Obrotro.DeliveryServices.Clients.AuthManager;
using Dazzle.DB;
using System;
using System.Linq;

namespace Dazzle.Model.Authentication
{
    /// <summary>
    /// This is a wrapper around the AuthManager connection object that exists solely to provide
    /// debug tracing of the connection. Otherwise it provides the exact same interface, so
    /// replacing instances of AuthManager.Connection with AuthManagerConnection can be done with
    /// a simple search and replace.
    /// </summary>
    public sealed class TracedAuthManagerConnection : IAuthManagerConnection
    {
        public static readonly IAuthManagerConnection Null = new NullAuthManagerConnection();
        /// <summary>
        /// The wrapped client connection. Every interface member forwards to it, and Dispose below
        /// unsubscribes from it and then disposes it.
        /// </summary>
        readonly Connection connection;

        /// <summary>
        /// Raised from the private OnStatusChanged handler, with this wrapper rather than the raw
        /// connection as the sender.
        /// </summary>
        public event UIStatusChangeDelegate StatusChanged;
        public TracedAuthManagerConnection(Connection connection)
        {
            this.connection = connection;
            // Without this subscription StatusChanged would never be raised. It stays in place
            // until Dispose removes it.
            connection.OnStatusChanged += OnStatusChanged;
        }

        #region // IAuthManagerConnection implementation

        /// <summary>
        /// This member and CreateAMHttpRequest forward straight to the connection, with no tracing
        /// and no exception logging, unlike the other members.
        /// </summary>
        public void CancelAllCalls()
        {
            connection.CancelAllCalls();
        }

        public IAMHttpRequest CreateAMHttpRequest()
        {
            return connection.CreateAMHttpRequest();
        }

        public void Dispose()
        {
            try
            {
                Tracer.AuthMan.Trace("Disposing AuthManager connection");
                // The handler is removed before the connection is disposed, so no status change
                // from the connection reaches StatusChanged once disposal has begun.
                connection.OnStatusChanged -= OnStatusChanged;
                connection.Dispose();
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Disposed AuthManager connection");
            }
            catch (ConnectionException ce)
            {
                // ConnectionException is caught first so that its ReasonForFailure can be logged.
                // The bare throw rethrows the original exception with its stack trace intact, so
                // callers see exactly what the connection threw.
                Tracer.AuthMan.Trace("Dispose threw a {0} with reason \"{1}\" and message \"{2}\"",
                                   ce.GetType(), ce.ReasonForFailure, ce.Message);
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged by message only and rethrown in the same way.
                Tracer.AuthMan.Trace("Dispose threw an exception: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// displayName appears only in the trace. The connection receives just the URL and the
        /// flags.
        /// </summary>
        public IAuthRequestContext CreateRequestContext(string url, string displayName,
                                                        AuthenticationFlags authenticationFlags)
        {
            try
            {
                // The entry and failure traces here use TraceKind.Unexpected, while the entry
                // traces of the other members pass no kind.
                Tracer.AuthMan.Trace(TraceKind.Unexpected,
                                    "Creating AuthManager request context to \"{0}\" under name \"{1}\" with flags" +
                                    " \"{2}\"...",
                                    url, displayName, authenticationFlags);
                // The raw context is wrapped at once, so every later call on it (Prepare,
                // GetHeaders, response reporting and Dispose) is traced as well. Disposing the
                // wrapper disposes the raw context.
                var reqContext = new TracedAuthRequestContext(connection.CreateRequestContext(url, authenticationFlags));
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Created AuthManager request context");
                return reqContext;
            }
            catch (ConnectionException ce)
            {
                Tracer.AuthMan.Trace(TraceKind.Unexpected,
                                   "CreateRequestContext threw a {0} with reason \"{1}\" and message \"{2}\"",
                                   ce.GetType(), ce.ReasonForFailure, ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace(TraceKind.Unexpected, "CreateRequestContext threw an exception: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern as Dispose: an entry trace, then the call, then a DebugExit
        /// trace that is written only if the call returned. A failure is logged and rethrown.
        /// </summary>
        public void ClearAllCredentials()
        {
            try
            {
                Tracer.AuthMan.Trace("Clearing AuthManager credentials");
                connection.ClearAllCredentials();
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Cleared AuthManager credentials");
            }
            catch (ConnectionException ce)
            {
                Tracer.AuthMan.Trace("ClearAllCredentials threw a {0} with reason \"{1}\" and message \"{2}\"",
                                   ce.GetType(), ce.ReasonForFailure, ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("ClearAllCredentials threw an exception: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Takes no URL. LogOffAuthService below instead passes one token-service URL to the
        /// connection.
        /// </summary>
        public void LogOff()
        {
            try
            {
                Tracer.AuthMan.Trace("Logging off AuthManager");
                connection.LogOff();
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Logged off AuthManager");
            }
            catch (ConnectionException ce)
            {
                Tracer.AuthMan.Trace("LogOff threw a {0} with reason \"{1}\" and message \"{2}\"", ce.GetType(),
                                   ce.ReasonForFailure, ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("LogOff threw an exception: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Logs off from the AuthManager service only
        /// </summary>
        public void LogOffAuthService(string authTokenServiceUrl)
        {
            try
            {
                Tracer.AuthMan.Trace("Logging off AuthManager for {0}", authTokenServiceUrl);
                // The URL is traced on entry and on exit, so the log shows which token service was
                // logged off.
                connection.LogOffAuthService(authTokenServiceUrl);
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Logged off AuthManager for {0}", authTokenServiceUrl);
            }
            catch (ConnectionException ce)
            {
                Tracer.AuthMan.Trace("LogOff threw a {0} with reason \"{1}\" and message \"{2}\"", ce.GetType(),
                                   ce.ReasonForFailure, ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("LogOff threw an exception: {0}", e.Message);
                throw;
            }
        }

        public bool IsLoggedOnToAuthService(string authTokenServiceUrl)
        {
            try
            {
                Tracer.AuthMan.Error("Checking if we have a vaild token for storefront server.");
                LogonStatus loggedOnStatus = connection.GetLogonStatus(authTokenServiceUrl);
                // Both SsoCredentialsAvailable and SsoCredentialsNotAvailable count as logged on,
                // and any other LogonStatus gives false. For example, a status of
                // SsoCredentialsNotAvailable still returns true.
                return (loggedOnStatus == LogonStatus.SsoCredentialsAvailable ||
                        loggedOnStatus == LogonStatus.SsoCredentialsNotAvailable);
            }
            catch (ConnectionException ce)
            {
                Tracer.AuthMan.Trace("IsLoggedOnToAuthService threw a {0} with reason \"{1}\" and message \"{2}\"",
                                     ce.GetType(),
                                     ce.ReasonForFailure, ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("IsLoggedOnToAuthService threw an exception: {0}", e.Message);
                throw;
            }
        }

        void OnStatusChanged(object sender, UIStatusEventArgs eventargs)
        {
            // The new status and the window handle are traced before the event is forwarded, so
            // they appear in the log even with no subscribers.
            Tracer.AuthMan.Trace("AuthManager UI status changed to {0} with window handle {1}", eventargs.Status,
                               eventargs.WindowHandle);
            // The event is copied to a local before the null check, so a handler removed on
            // another thread between the check and the call cannot cause a call through null.
            UIStatusChangeDelegate sch = StatusChanged;
            if(sch != null)
            {
                sch(this, eventargs);
            }
        }

        /// <summary>
        /// outTrampolineUrl is passed by ref straight through. The connection writes the URL into
        /// the caller's variable, and the return value carries only the result code.
        /// </summary>
        public AuthenticationResult GenerateTrampolineUrl(
            string serviceUrl,
            AuthenticationFlags authenticationFlags,
            string optionalReferenceUrl,
            ref string outTrampolineUrl)
        {
            // The default value is there only for definite assignment. Every catch block rethrows,
            // so this default is never returned in place of a result from the connection.
            AuthenticationResult retVal = default(AuthenticationResult);
            try
            {
                Tracer.AuthMan.Trace("Generate AuthMan Trampoline Url");
                retVal = connection.GenerateTrampolineUrl(serviceUrl, authenticationFlags, optionalReferenceUrl, ref outTrampolineUrl);
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "AuthMan Trampoline Url generated");
            }
            catch (ConnectionException ce)
            {
                Tracer.AuthMan.Trace("GenerateTrampolineUrl threw a {0} with reason \"{1}\" and message \"{2}\"",
                                   ce.GetType(), ce.ReasonForFailure, ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("GenerateTrampolineUrl threw an exception: {0}", e.Message);
                throw;
            }
            return retVal;
        }

        #endregion

        /// <summary>
        /// Implements the interface with no connection behind it. Apart from Dispose, which does
        /// nothing, and CreateRequestContext, which throws, each member logs an error and then
        /// returns nothing, false, null or a fixed code.
        /// </summary>
        sealed class NullAuthManagerConnection : IAuthManagerConnection
        {
            public event UIStatusChangeDelegate StatusChanged
            {
                add { }
                remove { }
            }

            /// <summary>
            /// There is nothing to release, so calling Dispose on the shared instance has no effect
            /// and can be repeated any number of times.
            /// </summary>
            public void Dispose()
            {
            }

            /// <param name="displayName">
            ///     This is the user visible name of the credentials we are entering, or whoever told us
            ///     we need to enter credentials.
            /// </param>
            public IAuthRequestContext CreateRequestContext(string url, string displayName, AuthenticationFlags authenticationFlags)
            {
                Tracer.AuthMan.Trace("Couldn't create AuthManager.RequestContext because the connection is null.");
                // Throws instead of returning null, so code that builds requests gets a
                // ConnectionException (the type the traced wrapper logs) instead of a null
                // context.
                throw new ConnectionException((ConnectionResult)0xfffc);
            }

            public void ClearAllCredentials()
            {
                Tracer.AuthMan.Error("Couldn't clear AuthManager credentials because the connection is null.");
            }

            public void LogOff()
            {
                Tracer.AuthMan.Error("Couldn't log off AuthManager because the connection is null.");
            }
            public void LogOffAuthService(string url)
            {
                Tracer.AuthMan.Error("Couldn't log off AuthManager because the connection is null.");
            }

            public bool IsLoggedOnToAuthService(string authTokenServiceUrl)
            {
                Tracer.AuthMan.Error("Couldn't check if logged onto AuthManager because the connection is null.");
                // With no connection, the answer is always "not logged on".
                return false;
            }

            public AuthenticationResult GenerateTrampolineUrl(string serviceUrl, AuthenticationFlags authenticationFlags, string optionalReferenceUrl, ref string outTrampolineUrl)
            {
                Tracer.AuthMan.Error("Couldn't generate AuthManager TrampolineUrl because the connection is null.");
                // Returns a fixed result code rather than throwing, and leaves the caller's
                // outTrampolineUrl unchanged.
                return (AuthenticationResult)(-1);
            }

            public void CancelAllCalls()
            {
                Tracer.AuthMan.Error("Couldn't cancel AuthManager calls because the connection is null.");
            }

            public IAMHttpRequest CreateAMHttpRequest()
            {
                Tracer.AuthMan.Error("Couldn't create request  because the connection is null.");
                // Unlike CreateRequestContext, this returns null, so callers of the Null instance
                // must check the result.
                return null;
            }
        }
    }

    /// <summary>
    /// This is a wrapper around the AuthManager RequestContext object that exists solely to provide
    /// debug tracing. Otherwise it provides the exact same interface, so replacing
    /// instances of AuthManager.RequestContext with AuthRequestContext can
    /// be done with a simple search and replace.
    /// </summary>
    public sealed class TracedAuthRequestContext : IAuthRequestContext
    {
        /// <summary>
        /// The raw request context. Each member forwards to it, and Dispose disposes it.
        /// </summary>
        readonly RequestContext authRequestContext;

        public TracedAuthRequestContext(RequestContext authRequestContext)
        {
            this.authRequestContext = authRequestContext;
        }

        #region // IAuthRequestContext implementation

        public void Dispose()
        {
            // This class catches only the general Exception, so failures here are logged by
            // message alone, without a ConnectionException reason.
            try
            {
                Tracer.AuthMan.Trace("Disposing AuthManager request context...");
                authRequestContext.Dispose();
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Disposed AuthManager request context.");
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("Dispose threw an exception: {0}", e.Message);
                throw;
            }
        }

        public string[] GetHeaders()
        {
            try
            {
                // The entry trace uses DebugExit. The result trace below depends on whether
                // DebugDetails tracing is enabled.
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Getting headers from AuthManager request context...");
                var loadHeaders = authRequestContext.GetHeaders();
                // When DebugDetails is on, the headers are logged joined with "; ", or as <empty>
                // or <null>. Otherwise only the count is logged, and null counts as 0. For
                // example, headers "A: 1" and "B: 2" log as "A: 1; B: 2" in detail mode and as 2
                // header(s) otherwise. Checking IsEnabled first avoids building the joined string
                // when it would not be written.
                if (Tracer.AuthMan.IsEnabled(TraceKind.DebugDetails))
                {
                    Tracer.AuthMan.Trace(TraceKind.DebugDetails, "Got headers: {0}",
                                         loadHeaders != null
                                             ? (loadHeaders.Any() ? String.Join("; ", loadHeaders) : "<empty>")
                                             : "<null>");
                }
                else
                {
                    Tracer.AuthMan.Trace("Got {0} header(s) from AuthManager.",
                                         loadHeaders != null ? loadHeaders.Count() : 0);
                }

                // The array is returned as received, so a null from the context reaches the
                // caller.
                return loadHeaders;
            }
            catch (Exception ex)
            {
                Tracer.AuthMan.Trace("GetHeaders threw an exception: {0}", ex.Message);
                throw;
            }
        }

        public string GetTranslatedUrl()
        {
            try
            {
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Getting translated url from AuthManager request context...");
                // The entry trace uses DebugExit, but the translated URL itself is logged at
                // Unexpected kind.
                var ret = authRequestContext.GetTranslatedUrl();
                Tracer.AuthMan.Trace(TraceKind.Unexpected, "Got translated url from AuthManager: {0}", ret);
                return ret;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("GetTranslatedUrl threw an exception: {0}", e.Message);
                throw;
            }
        }

        public AuthenticationResult Prepare()
        {
            try
            {
                Tracer.AuthMan.Trace(TraceKind.DebugExit,"Preparing AuthManager request context...");
                // Forwards to Prepare2 on the raw context. The resulting AuthenticationResult is
                // traced and then returned unchanged.
                var result = authRequestContext.Prepare2();
                Tracer.AuthMan.Trace(TraceKind.Unexpected, "Prepared AuthManager request context with result: {0}", result);
                return result;
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("Prepare threw an exception: {0}", e.Message);
                throw;
            }
        }

        public void ReportHttpResponse(uint responseStatus, System.Collections.Generic.IEnumerable<string> headers)
        {
            try
            {
                // headers is enumerated here by Any and the join before it is passed on, so it
                // must be a sequence that can be enumerated more than once. Null and empty
                // sequences show as <null> and <empty>, as in GetHeaders.
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Reporting AuthManager http response with headers... {0} and response status = {1}", (headers != null ? (headers.Any() ? Dazzle.BaseClassLibrary.Collections.Generic.IEnumerableEx.StringJoin(headers, "; ") : "<empty>") : "<null>"), responseStatus);

                authRequestContext.ReportHttpResponse(responseStatus, headers);
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("ReportHttpResponse threw an exception: {0}", e.Message);
                throw;
            }
        }

        public void ReportHttpFailure(HttpFailureReason failReason)
        {
            try
            {
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "Reporting AuthManager failure...");
                // Only the start is traced. There is no exit trace, and the failure reason itself
                // is not written to the log.
                authRequestContext.ReportHttpFailure(failReason);
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("ReportHttpFailure threw an exception: {0}", e.Message);
                throw;
            }
        }

        public void SetReferenceUrl(string referenceurl)
        {
            try
            {
                // The URL is traced inside quotes, so an empty value remains visible in the log.
                Tracer.AuthMan.Trace(TraceKind.DebugExit, "AuthManager begin SetReferenceUrl to url '{0}'", referenceurl);
                authRequestContext.SetReferenceUrl(referenceurl);
                Tracer.AuthMan.Trace(TraceKind.Unexpected, "AuthManager end SetReferenceUrl ");
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Trace("SetReferenceUrl threw an exception: {0} (ignore for keynote)", e.Message);
                throw;
            }
        }

        #endregion
    }
}
