using System;
using System.Net.Security;



namespace Dazzle.Model
{
    /// <summary>
    /// Exception thrown when there is a problem communicating with a HostingSite
    /// </summary>
    public class CommsError : Exception
    {
        /// <summary>
        /// Kept as object; Site exposes it only when it implements IProvider, otherwise null.
        /// </summary>
        readonly object site;

        public bool ShowAsCouldNotContactStore { get; private set; }

        /// <summary>
        /// Gets the HostingSite, if any, used to initiate the communication
        /// </summary>
        public IProvider Site
        {
            get { return site as IProvider; }
        }

        /// <summary>
        /// Only this constructor sets ShowAsCouldNotContactStore; all others leave it false.
        /// </summary>
        public CommsError(object site, string msg, CredentialsFailure credsProblem, Exception innerException, bool showAsCouldNotContactStore)
            : base(msg, innerException)
        {
            this.site = site;
            CredentialsProblem = credsProblem;
            ShowAsCouldNotContactStore = showAsCouldNotContactStore;
        }

        public CommsError(object site, string msg, bool isSessionLimitExceeded, CredentialsFailure credentialsFailure)
            : this(site, msg, credentialsFailure, null)
        {
            IsSessionLimitExceeded = isSessionLimitExceeded;
        }
        public CommsError(object site, string msg, CredentialsFailure credsProblem, Exception innerException)
            : base(msg, innerException)
        {
            this.site = site;
            CredentialsProblem = credsProblem;
        }

        public CommsError(object site, string msg)
            : this(site, msg, CredentialsFailure.None, null)
        {                        
        }

        /// <summary>
        /// ErrorId is set only here; every other constructor leaves it null.
        /// </summary>
        public CommsError(object site, string msg, String errorId)
            : this(site, msg, CredentialsFailure.None, null)
        {
            ErrorId = errorId;
        }

        public CommsError(object site, string msg, CredentialsFailure credentialsFailure)
            : this(site, msg, credentialsFailure, null)
        {            
        }

        public CommsError(object site, string msg, Exception innerException)
            : this(site, msg, CredentialsFailure.None, innerException)
        {            
        }


        /// <summary>
        /// Certificate errors carry CredentialsFailure.None, so UpdateCredentialsAndRetry stays
        /// false for them.
        /// </summary>
        public CommsError(object site, string msg, bool wasCertificateError)
            : this(site, msg)
        {
            WasCertificateError = wasCertificateError;
        }

        /// <summary>
        /// Returns FallbackCredentialsFailed if we cancelled from having a bad fallback credential - otherwise None
        /// </summary>
        public CredentialsFailure CredentialsProblem { get; private set; }


        /// <summary>
        /// True if the exception resulted from a credential failure.  Someone API calling should prompt user for valid credentials.        
        /// </summary>
        public bool UpdateCredentialsAndRetry
        {
            get
            {
                // Cancellation is a credentials problem that must not prompt a retry, so it is
                // excluded along with None.
                return CredentialsProblem != CredentialsFailure.None && CredentialsProblem != CredentialsFailure.Cancelled;
            }
        }

        /// <summary>
        /// True if the exception was thrown as a result of user cancelling, and bubbled up rather then being handled.
        /// </summary>
        public bool WasCancelled
        {
            get { return CredentialsProblem == CredentialsFailure.Cancelled; }
        }

        /// <summary>
        /// True if the communications failure was due to a certificate problem
        /// </summary>
        public bool WasCertificateError { get; private set; }

        /// <summary>
        /// True if the failure was due to the app being removed from Store
        /// </summary>
        public bool WasAppRemoved { get; set; }

        /// <summary>
        /// True if the faliure was due because the only info is in the exception we received
        /// says that no additional sessions are available for user, the user needs to log-off from different machine
        /// </summary>
        public bool IsSessionLimitExceeded { get; private set; }

        public string ErrorId { get; private set; }
        
    }
}
