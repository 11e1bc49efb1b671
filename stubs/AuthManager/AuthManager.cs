// Stand-in for the AuthManager client SDK and the authentication service behind it, which are
// outside this project. It keeps only the members the client calls. The "service" lives in this
// process: it logs request contexts on as authenticated, remembers the logon per service URL, and
// can be stopped and started again; a connection made before a stop then fails with the
// IPC-broken code, as a connection to the real service does once that process has exited.
using System;
using System.Collections.Generic;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    public enum ConnectionResult
    {
        NotInitialized = 1,
        ServiceNotRunning = 2,
        AMPlatformError_IpcBroken = 0x8002,
    }

    public static class ConnectionStatusCodes
    {
        public const ConnectionResult AMPlatformError_IpcBroken = ConnectionResult.AMPlatformError_IpcBroken;
    }

    public class ConnectionException : Exception
    {
        public ConnectionException(ConnectionResult reason)
            : base($"AuthManager connection failed: {reason}")
        {
            ReasonForFailure = reason;
        }

        public ConnectionResult ReasonForFailure { get; private set; }
    }

    public enum AuthenticationFlags
    {
        None = 0,
    }

    public enum AuthenticationResult
    {
        NotAuthenticated = 0,
        Authenticated = 1,
    }

    public enum LogonStatus
    {
        NotLoggedOn,
        SsoCredentialsAvailable,
        SsoCredentialsNotAvailable,
    }

    public enum HttpFailureReason
    {
    }

    public class UIStatusEventArgs : EventArgs
    {
        public UIStatusEventArgs(string status, IntPtr windowHandle)
        {
            Status = status;
            WindowHandle = windowHandle;
        }

        public string Status { get; private set; }
        public IntPtr WindowHandle { get; private set; }
    }

    public delegate void UIStatusChangeDelegate(object sender, UIStatusEventArgs e);

    public interface IAMHttpRequest
    {
    }

    /// <summary>
    /// The authentication service: running or stopped, and the service URLs logged on to.
    /// </summary>
    public static class AuthenticationService
    {
        static readonly object sync = new object();
        static readonly HashSet<string> loggedOn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static bool running = true;
        static int generation;

        /// <summary>
        /// The service process exits: its logons are lost and every open connection is broken.
        /// </summary>
        public static void Stop()
        {
            lock (sync)
            {
                running = false;
                generation++;
                loggedOn.Clear();
            }
        }

        public static void Start()
        {
            lock (sync)
                running = true;
        }

        internal static int Connect()
        {
            lock (sync)
            {
                if (!running)
                    throw new ConnectionException(ConnectionResult.ServiceNotRunning);
                return generation;
            }
        }

        internal static void Call(int connectedGeneration, Action<HashSet<string>> action)
        {
            lock (sync)
            {
                if (!running || connectedGeneration != generation)
                    throw new ConnectionException(ConnectionResult.AMPlatformError_IpcBroken);
                action(loggedOn);
            }
        }
    }

    public static class ConnectionManager
    {
        static bool initialized;

        public static void Initialize()
        {
            initialized = true;
        }

        public static void Uninitialize()
        {
            initialized = false;
        }

        public static Connection CreateConnection(string id)
        {
            if (!initialized)
                throw new ConnectionException(ConnectionResult.NotInitialized);
            return new Connection(AuthenticationService.Connect());
        }
    }

    public class Connection : IDisposable
    {
        readonly int generation;

        internal Connection(int generation)
        {
            this.generation = generation;
        }

        public event UIStatusChangeDelegate OnStatusChanged;

        public void CancelAllCalls()
        {
            AuthenticationService.Call(generation, _ => { });
        }

        public IAMHttpRequest CreateAMHttpRequest()
        {
            AuthenticationService.Call(generation, _ => { });
            return new AMHttpRequest();
        }

        public RequestContext CreateRequestContext(string url, AuthenticationFlags flags)
        {
            AuthenticationService.Call(generation, _ => { });
            return new RequestContext(generation, url);
        }

        public void ClearAllCredentials()
        {
            AuthenticationService.Call(generation, logons => logons.Clear());
        }

        public void LogOff()
        {
            AuthenticationService.Call(generation, logons => logons.Clear());
        }

        public void LogOffAuthService(string authTokenServiceUrl)
        {
            AuthenticationService.Call(generation, logons => logons.Remove(authTokenServiceUrl));
        }

        public LogonStatus GetLogonStatus(string authTokenServiceUrl)
        {
            var status = LogonStatus.NotLoggedOn;
            AuthenticationService.Call(generation, logons =>
            {
                if (logons.Contains(authTokenServiceUrl))
                    status = LogonStatus.SsoCredentialsNotAvailable;
            });
            return status;
        }

        public AuthenticationResult GenerateTrampolineUrl(string serviceUrl, AuthenticationFlags flags,
            string optionalReferenceUrl, ref string outTrampolineUrl)
        {
            bool loggedOn = false;
            AuthenticationService.Call(generation, logons => loggedOn = logons.Contains(serviceUrl));
            if (!loggedOn)
                return AuthenticationResult.NotAuthenticated;
            outTrampolineUrl = optionalReferenceUrl ?? serviceUrl;
            return AuthenticationResult.Authenticated;
        }

        public void Dispose()
        {
        }

        sealed class AMHttpRequest : IAMHttpRequest
        {
        }
    }

    public class RequestContext : IDisposable
    {
        readonly int generation;
        readonly string url;

        internal RequestContext(int generation, string url)
        {
            this.generation = generation;
            this.url = url;
        }

        /// <summary>
        /// Logs the context's service URL on; the stand-in accepts every logon.
        /// </summary>
        public AuthenticationResult Prepare2()
        {
            AuthenticationService.Call(generation, logons => logons.Add(url));
            return AuthenticationResult.Authenticated;
        }

        /// <summary>
        /// The stand-in's service needs no headers of its own on the request.
        /// </summary>
        public string[] GetHeaders()
        {
            AuthenticationService.Call(generation, _ => { });
            return new string[0];
        }

        public string GetTranslatedUrl()
        {
            AuthenticationService.Call(generation, _ => { });
            return url;
        }

        /// <summary>
        /// A 401 from the server means the logon is no longer accepted there.
        /// </summary>
        public void ReportHttpResponse(uint responseStatus, IEnumerable<string> headers)
        {
            AuthenticationService.Call(generation, logons =>
            {
                if (responseStatus == 401)
                    logons.Remove(url);
            });
        }

        public void ReportHttpFailure(HttpFailureReason failReason)
        {
            AuthenticationService.Call(generation, _ => { });
        }

        public void SetReferenceUrl(string referenceurl)
        {
            AuthenticationService.Call(generation, _ => { });
        }

        public void Dispose()
        {
        }
    }
}
