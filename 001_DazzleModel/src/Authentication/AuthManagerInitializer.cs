/*
 * Wraps the authentication connection SDK for the process. AuthManager.Initialise and Uninitialise
 * bracket the SDK's ConnectionManager, and CreateConnection hands every caller one shared,
 * reference-counted LazyInitAuthManagerConnection. That wrapper builds its real connection on
 * first use as an AutoReconnectingAuthManagerConnection, which obtains a
 * TracedAuthManagerConnection from ConnectionManager with retries that the registry can configure.
 * When a call fails because the IPC link to the authentication service broke, the reconnecting
 * layer disposes the dead connection, creates a new one and repeats the call once. Each layer
 * re-raises StatusChanged with itself as sender, so subscribers stay attached when the connection
 * underneath is replaced.
 */
using System;
using System.Windows;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Dazzle.DB;

namespace Dazzle.Model.Authentication
{
    /// <summary>
    /// Carries the AuthenticationResult that caused the failure, so handlers can read the result
    /// code directly instead of only the message text.
    /// </summary>
    public class DSAuthException : Exception
    {
        public DSAuthException(AuthenticationResult authenticationResult)
            : base($"Authentication result is {authenticationResult}")
        {
            this.AuthenticationResult = authenticationResult;
        }

        /// <summary>
        /// innerException must not be null, because its Message is read while building the base
        /// message.
        /// </summary>
        public DSAuthException(AuthenticationResult authenticationResult, Exception innerException)
            : base($"Exception during authentication: {innerException.Message}", innerException)
        {
            this.AuthenticationResult = authenticationResult;
        }

        public AuthenticationResult AuthenticationResult { get; private set; }
    }

    /// <summary>
    /// sharedConnection is the single connection object handed out to all callers in this
    /// AppDomain, since static fields are per AppDomain.
    /// </summary>
    public static class AuthManager
    {
        private static LazyInitAuthManagerConnection sharedConnection;

        /// <summary>
        /// Must be called by any process that instantiates the AuthMan SDK
        /// *and* might create new IAuthManagerConnection objects
        /// Call several times if the processes must initialise secondary AppDomains as well
        /// </summary>
        public static void Initialise()
        {
            try
            {
                Tracer.AuthMan.AOLogImportantInfo("Initialising AuthManager");

                // Failures are only logged, not rethrown, so the caller carries on; later
                // connection attempts then fail their retries and fall back to the null
                // connection.
                ConnectionManager.Initialize();
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Error(e, $"The Auth Manager SDK {typeof(ConnectionManager)} class failed to initialise. Possibly Auth Manager is not installed.");
            }
        }

        public static void Uninitialise()
        {
            try
            {
                // As in Initialise, errors are logged and swallowed so shutdown continues.
                ConnectionManager.Uninitialize();
            }
            catch (Exception e)
            {
                Tracer.AuthMan.Error(e, $"Failed to uninitialise {typeof(ConnectionManager)}");
            }
        }

        /// <summary>
        /// Every client should use it's own connection if possible
        /// You should own and dispose the returned object (you can use using(...) or
        /// explicitly call Dispose)
        /// Leaving a connection undisposed until garbage collection might result in a
        /// dead-lock in rare circumstances due to how AuthMan protects access to it's
        /// connections
        /// </summary>
        public static IAuthManagerConnection CreateConnection()
        {
            // The unlocked test avoids taking the lock on every call. The second test inside the
            // lock stops two threads that both saw null from each creating a shared instance.
            // Construction is cheap because the lambda defers the real connection until first use.
            if (sharedConnection == null)
            {
                lock (typeof(AuthManager))
                {
                    if (sharedConnection == null)
                        sharedConnection = new LazyInitAuthManagerConnection(() => new AutoReconnectingAuthManagerConnection());
                }
            }

            // Each caller gets the same shared instance and must Dispose it once.
            System.Threading.Interlocked.Increment(ref sharedConnection.Usage);
            // The shared object itself is returned, not a per-caller wrapper, so an extra Dispose
            // from one caller lowers the count for everyone.
            return sharedConnection;
        }
    }

    /// <summary>
    /// Does lazy initialisation of the real connection when consumers first try to use it
    /// This one should be shared between all consumers in the Desktop Dashboard App Domain
    /// Implements reference counting to allow sanely handling Dispose() in shared
    /// connection scenarios
    /// </summary>
    public class LazyInitAuthManagerConnection : IAuthManagerConnection
    {
        /// <summary>
        /// Factory for the real connection, called only from EnsureConnection; it runs again if
        /// Dispose has cleared _internal.
        /// </summary>
        private readonly Func<IAuthManagerConnection> _internalCtor;
        private IAuthManagerConnection _internal;
        private static int _id;
        /// <summary>
        /// Each instance takes the next value of the static counter as its sequence number.
        /// </summary>
        private readonly int id = _id++;


        public LazyInitAuthManagerConnection(Func<IAuthManagerConnection> internalCtor)
        {
            _internalCtor = internalCtor;
        }

        private void EnsureConnection()
        {
            // Uses the same double-checked pattern as AuthManager.CreateConnection. The handler is
            // attached inside the lock, so it is subscribed once per created connection.
            if (_internal == null)
            {
                lock (this)
                {
                    if (_internal == null)
                    {
                        _internal = _internalCtor();
                        _internal.StatusChanged += OnInternalStatusChanged;
                    }
                }
            }
        }

        public event UIStatusChangeDelegate StatusChanged;

        private void OnInternalStatusChanged(object sender, UIStatusEventArgs eventargs)
        {
            // Copying the delegate to a local first means a handler removed concurrently cannot
            // leave a null to be invoked; the event is re-raised with this wrapper as sender.
            UIStatusChangeDelegate statusChangedHandler = StatusChanged;
            if (statusChangedHandler != null)
                statusChangedHandler(this, eventargs);
        }

        public void ClearAllCredentials()
        {
            // Every forwarding member first makes sure the real connection exists, then passes the
            // call through unchanged.
            EnsureConnection();
            _internal.ClearAllCredentials();
        }

        public IAuthRequestContext CreateRequestContext(string url, string displayName, AuthenticationFlags authenticationFlags)
        {
            EnsureConnection();
            return _internal.CreateRequestContext(url, displayName, authenticationFlags);
        }

        public void LogOff()
        {
            EnsureConnection();
            _internal.LogOff();
        }

        public void LogOffAuthService(string authTokenServiceUrl)
        {
            EnsureConnection();
            _internal.LogOffAuthService(authTokenServiceUrl);
        }

        public bool IsLoggedOnToAuthService(string authTokenServiceUrl)
        {
            EnsureConnection();
            return _internal.IsLoggedOnToAuthService(authTokenServiceUrl);
        }

        public AuthenticationResult GenerateTrampolineUrl(string serviceUrl, AuthenticationFlags authenticationFlags, string optionalReferenceUrl, ref string outTrampolineUrl)
        {
            EnsureConnection();
            // The ref argument is forwarded, so the inner connection writes the URL straight into
            // the caller's variable.
            return _internal.GenerateTrampolineUrl(serviceUrl, authenticationFlags, optionalReferenceUrl, ref outTrampolineUrl);
        }

        /// <summary>
        /// Reference count of outstanding holders. AuthManager.CreateConnection raises it and
        /// Dispose lowers it. It is a public field so Interlocked can update it by ref from the
        /// other class.
        /// </summary>
        public int Usage;

        public void Dispose()
        {
            // Only the last holder's Dispose tears down the inner connection. Example: two
            // CreateConnection calls set Usage to 2; the first Dispose leaves 1 and does nothing,
            // and the second reaches 0, unsubscribes and disposes. Clearing _internal lets a later
            // call rebuild a connection on this same instance.
            if (System.Threading.Interlocked.Decrement(ref Usage) == 0)
            {
                if (_internal != null)
                {
                    _internal.StatusChanged -= OnInternalStatusChanged;
                    _internal.Dispose();
                    _internal = null;
                }
            }
        }

        public void CancelAllCalls()
        {
            EnsureConnection();
            _internal.CancelAllCalls();
        }

        public IAMHttpRequest CreateAMHttpRequest()
        {
            EnsureConnection();
            return _internal.CreateAMHttpRequest();
        }
    }

    /// <summary>
    /// Provides some measure of defensive programming against the AM 1.0 feature:
    /// "When the Authentication Service process exits, the Connection object will
    /// permanently fail. Subsequent calls on that object(such as RequestAccess) will
    /// fail with an IPC connection exception. The object will have to be destroyed and
    /// recreated for the application to continue."
    /// This class is a decorator on IAuthManagerConnection.
    /// It creates (and can re-create) and underlying AuthManager connection to talk to
    /// (It never  leaves it's internal StatusChanged event broken when the underlying connection is replaced)
    /// </summary>
    public sealed class AutoReconnectingAuthManagerConnection : IAuthManagerConnection
    {
        public AutoReconnectingAuthManagerConnection()
            : this(CreateTracedAuthManagerConnection)
        {
        }

        /// <summary>
        /// Connects eagerly, so construction can block for the whole retry period; under
        /// LazyInitAuthManagerConnection that wait falls on the first forwarded call.
        /// </summary>
        public AutoReconnectingAuthManagerConnection(Func<IAuthManagerConnection> createConnection)
        {
            this.createConnection = createConnection;
            CreateNewConnection();
        }

        private IAuthManagerConnection currentConnection;

        private readonly Func<IAuthManagerConnection> createConnection;

        // bounces the StatusChanged event from the _really_ auth manager connection (that might
        // get discarded)
        private void CreateNewConnection()
        {
            lock (this)
            {
                // The old connection's handler is removed before replacement, so a discarded
                // connection can no longer raise events through this object, while subscribers to
                // this.StatusChanged stay attached.
                if (currentConnection != null)
                    currentConnection.StatusChanged -= OnStatusChanged;

                currentConnection = createConnection();
                currentConnection.StatusChanged += OnStatusChanged;
            }
        }

        private void OnStatusChanged(object sender, UIStatusEventArgs eventargs)
        {
            UIStatusChangeDelegate statusChangedHandler = StatusChanged;
            if (statusChangedHandler != null)
                statusChangedHandler(this, eventargs);
        }

        /// <summary>
        /// Retry count and delay between retries can be overridden in the registry
        /// If every attempt fails a TracedNullConnection is returned
        /// </summary>
        private static IAuthManagerConnection CreateTracedAuthManagerConnection()
        {
            string     createConnectionRetries      = null;
            string     createConnectionRetryDelay   = null;
            // Defaults used when the registry key or values are absent: 24 retries and 15 seconds
            // between them.
            uint       createConnectionRetry        = 24;
            uint       createConnectionRetryDelaySeconds = 15;

            try
            {
                // A missing key leaves the defaults. A non-numeric value makes uint.Parse throw,
                // and the catch below logs it while keeping whatever was parsed earlier. Example:
                // a retries value of "3" with no delay value gives 3 retries at 15 s.
                using (var dazzleRegistryHKLM = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\Dazzle"))
                {
                    if (dazzleRegistryHKLM != null)
                    {
                        createConnectionRetries = (string)dazzleRegistryHKLM.GetValue("AuthManagerCreateConnectionRetries", null);

                        if (createConnectionRetries != null)
                        {
                            createConnectionRetry = uint.Parse(createConnectionRetries);
                        }

                        // With zero retries the delay is never used, so it is not read.
                        if (createConnectionRetry != 0)
                        {
                            createConnectionRetryDelay = (string)dazzleRegistryHKLM.GetValue("AuthManagerCreateConnectionRetryDelaySeconds", null);

                            if (createConnectionRetryDelay != null)
                            {
                                createConnectionRetryDelaySeconds = uint.Parse(createConnectionRetryDelay);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.AuthMan.Error(ex, "ERROR.  Accessing AuthManagerCreateConnectionRetries registry key.");
            }

            Tracer.AuthMan.Trace($"AuthManager retries: {createConnectionRetry.ToString()}. Seconds delay between retries: {createConnectionRetryDelaySeconds.ToString()}.");

            // Makes one initial attempt plus createConnectionRetry retries. Example: a registry
            // value of 3 gives attempts 0 to 3, four in all, with a sleep after each of the first
            // three failures.
            for (uint i = 0; i < 1 + createConnectionRetry; i++)
            {
                try
                {
                    string id = MakeIDBasedOnProcess();
                    Tracer.AuthMan.Trace($"Creating AuthManager connection.  Attempt {i.ToString()}.");
                    Connection createdConnection = ConnectionManager.CreateConnection(id);
                    Tracer.AuthMan.Trace(TraceKind.Info, "Successfully Created AuthManager connection");

                    return new TracedAuthManagerConnection(createdConnection);
                }
                catch (Exception e)
                {
                    Tracer.AuthMan.Error(e, $"The Auth Manager SDK {typeof(ConnectionManager)} class threw an exception and did not provide a connection.");
                }

                // No sleep follows the final attempt, so the failure is reported as soon as the
                // last try fails.
                if (i < createConnectionRetry)
                {
                    // With the default 15 that is 15 s between attempts, up to 24 × 15 = 360 s of
                    // blocking before giving up.
                    System.Threading.Thread.Sleep((int)createConnectionRetryDelaySeconds * 1000);
                }
            }

            Tracer.AuthMan.Error($"The Auth Manager SDK {typeof(ConnectionManager)} class failed to return a connection. Possibly Auth Manager is not installed.");

            // The null connection is returned instead of throwing, so the reconnecting wrapper can
            // still be constructed when no connection could be made.
            return TracedAuthManagerConnection.Null;
        }

        // NOTE: Process.Id on it's own is not unique/sufficient since Windows
        // reuses process IDs
        private static string MakeIDBasedOnProcess()
        {
            var proc = System.Diagnostics.Process.GetCurrentProcess();
            // A process named Foo with ID 1234 yields "Foo-1234".
            return proc.ProcessName + "-" + proc.Id.ToString();
        }

        public event UIStatusChangeDelegate StatusChanged;

        public void Dispose()
        {
            // Disposing under the same lock used for replacement keeps it from interleaving with a
            // reconnect; any exception is logged and dropped.
            lock (this)
            {
                try
                {
                    if (currentConnection != null) currentConnection.Dispose();
                }
                catch (Exception e)
                {
                    Tracer.AuthMan.UninterestingError(e, "Dispose failed (ignore)");
                }
            }
        }

        public void ClearAllCredentials()
        {
            WithNewConnectionAndRetryOnIpcException(connection => connection.ClearAllCredentials());
        }

        public IAuthRequestContext CreateRequestContext(string url, string displayName, AuthenticationFlags authenticationFlags)
        {
            IAuthRequestContext newContext = null;
            // The lambda assigns the captured local, so after a retry the context from the
            // replacement connection is the one returned.
            WithNewConnectionAndRetryOnIpcException(connection => newContext = connection.CreateRequestContext(url, displayName, authenticationFlags));

            return newContext;
        }

        public void LogOff()
        {
            WithNewConnectionAndRetryOnIpcException(connection => connection.LogOff());
        }

        public void LogOffAuthService(string authTokenServiceUrl)
        {
            WithNewConnectionAndRetryOnIpcException(connection => connection.LogOffAuthService(authTokenServiceUrl));
        }

        public bool IsLoggedOnToAuthService(string authTokenServiceUrl)
        {
            // Uses the same catch, replace and retry steps as
            // WithNewConnectionAndRetryOnIpcException, written out inline.
            bool result = false;

            try
            {
                // The first attempt runs without the lock; only replacement and retry are
                // serialized.
                result = currentConnection.IsLoggedOnToAuthService(authTokenServiceUrl);
            }
            catch (ConnectionException ex)
            {
                if (ex.ReasonForFailure == ConnectionStatusCodes.AMPlatformError_IpcBroken)
                {
                    using (Tracer.AuthMan.Block("Attempting to replace connection and retry"))
                    lock (this)
                    {
                        DestroyConnection();
                        CreateNewConnection();
                        // The retry is not caught, so a second failure reaches the caller.
                        result = currentConnection.IsLoggedOnToAuthService(authTokenServiceUrl);
                    }
                }
                else
                {
                    throw;
                }
            }

            return result;
        }

        public AuthenticationResult GenerateTrampolineUrl(string serviceUrl, AuthenticationFlags authenticationFlags, string optionalReferenceUrl, ref string outTrampolineUrl)
        {
            // Written inline because a ref parameter cannot be captured by a lambda, which rules
            // out the helper.
            AuthenticationResult result = default(AuthenticationResult);

            try
            {
                result = currentConnection.GenerateTrampolineUrl(serviceUrl, authenticationFlags, optionalReferenceUrl, ref outTrampolineUrl);
            }
            catch (ConnectionException ex)
            {
                if (ex.ReasonForFailure == ConnectionStatusCodes.AMPlatformError_IpcBroken)
                {
                    using (Tracer.AuthMan.Block("Attempting to replace connection and retry"))
                    lock (this)
                    {
                        DestroyConnection();
                        CreateNewConnection();
                        result = currentConnection.GenerateTrampolineUrl(serviceUrl, authenticationFlags, optionalReferenceUrl, ref outTrampolineUrl);
                    }
                }
                else
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the action against the current connection. Only a ConnectionException whose reason
        /// is AMPlatformError_IpcBroken triggers a single replace-and-retry; every other exception
        /// propagates unchanged.
        /// </summary>
        private void WithNewConnectionAndRetryOnIpcException(Action<IAuthManagerConnection> action)
        {
            try
            {
                action(currentConnection);
            }
            catch (ConnectionException ace)
            {
                if (ace.ReasonForFailure == ConnectionStatusCodes.AMPlatformError_IpcBroken)
                    ReplaceConnectionAndRetry(action);
                else
                    throw;
            }
        }

        private void ReplaceConnectionAndRetry(Action<IAuthManagerConnection> action)
        {
            using (Tracer.AuthMan.Block("Attempting to replace connection and retry"))
            {
                // Destroy, create and retry happen as one step for any other thread locking on
                // this. The nested locks in DestroyConnection and CreateNewConnection are allowed
                // because Monitor locks are re-entrant on the same thread.
                lock (this)
                {
                    DestroyConnection();

                    CreateNewConnection();
                    action(currentConnection);
                }
            }
        }

        private void DestroyConnection()
        {
            // Only a ConnectionException from Dispose is caught. The handler is then detached and
            // the field cleared, so CreateNewConnection starts from null.
            lock (this)
            {
                try
                {
                    currentConnection.Dispose();
                }
                catch (ConnectionException dispEx)
                {
                    Tracer.AuthMan.Error(dispEx, "AuthManager connection dispose failed");
                }

                if (currentConnection != null)
                {
                    currentConnection.StatusChanged -= OnStatusChanged;
                    currentConnection = null;
                }
            }
        }

        public void CancelAllCalls()
        {
            WithNewConnectionAndRetryOnIpcException(connection => connection.CancelAllCalls());
        }

        public IAMHttpRequest CreateAMHttpRequest()
        {
            try
            {
                return currentConnection.CreateAMHttpRequest();
            }
            catch (ConnectionException e)
            {
                if (e.ReasonForFailure == ConnectionStatusCodes.AMPlatformError_IpcBroken)
                {
                    // The no-op action only forces the replacement. The request is then created on
                    // the new connection outside the lock, and any exception from it propagates.
                    ReplaceConnectionAndRetry(_ => { });
                    return currentConnection.CreateAMHttpRequest();
                }

                throw;
            }
        }
    }
}
