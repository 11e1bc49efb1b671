/*
 * Acts as the client for one PNA store. It reads the store's configuration XML, from a cache file
 * or the network, to learn its enumeration, launch, reconnect and password-change URLs and its
 * allowed logon methods. It then builds protocol XML requests to list resources, fetch ICA or RAD
 * files and find sessions to reconnect. Requests go through DoRequest, which sends once via
 * DoRequestOnce and, when the server reports a credentials problem, prompts through GetCredentials
 * and retries. Smartcard stores call the smartcard sender directly, and replies are parsed into
 * PNAResource objects by ProcessXMLReplyForResource.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows;
using System.Xml;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Dazzle;
using Dazzle.BaseClassLibrary.Collections.Generic;
using Dazzle.Credentials;
using Dazzle.DB;
using Dazzle.Install;
using Dazzle.Install.Env;
using Dazzle.Install.FastConnect;
using Dazzle.LaunchUtils;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Dazzle.PNAgent;
using Dazzle.PNAgent.Parsing;
using Dazzle.ResourceProvider;
using Microsoft.Win32;
using Properties = Dazzle.PNAgent.Parsing.Properties;

#endregion

namespace Dazzle.PNAgent
{
    public class PNAgentClient : ProviderBase, IRADProvider, IICAProvider
    {
        /// <summary>
        /// Response headers that HandleError reads: the server's error id, the retry delay in
        /// seconds, and the key to send back with a retried request.
        /// </summary>
        private const string dpErrorIdHeader = "DPErrorId";
        private const string retryAfterHeader = "Retry-After";
        private const string retryKeyHeader = "RetryKey";
        /// <summary>
        /// Error ids that arrive in the DPErrorId header and map to a credentials failure through
        /// _errorLookupTable. HandleError reports any other unrecognised id as a general failure.
        /// </summary>
        private const string errorIdBadCredentials = "CharlotteErrorBadCredentials";
        private const string errorIdPasswordExpired = "CharlotteErrorCredentialsMustChange";
        private const string errorIdAccountExpired = "CharlotteErrorCredentialsExpired";
        private const string errorIdAccountLockedOut = "CharlotteErrorAccountLockedOut";
        private const string errorIdAccountDisabled = "CharlotteErrorAccountDisabled";
        private const string errorIdOutsideOfLogonHours = "CharlotteErrorInvalidLogonHours";
        /// <summary>
        /// Error ids handled apart from credentials. ResourceUnavailable can become a
        /// RetryException when a positive delay is given, and AppRemoved becomes a CommsError with
        /// WasAppRemoved set.
        /// </summary>
        private const string errorIdResourceUnavailable = "ResourceUnavailable";
        private const string errorIdAppRemoved = "AppRemoved";
        private const string ctxs_NFUSE_HEADER = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!DOCTYPE NFuseProtocol SYSTEM \"NFuse.dtd\">\n<NFuseProtocol version=\"4.1\">\n";

        private const string ctxs_NFUSE_FOOTER = "</NFuseProtocol>";

        /// <summary>
        /// Each request kind (enumeration, launch, reconnect) has three URLs from the configuration
        /// XML. DoRequestOnce uses the default one for typed credentials or single sign-on, and the
        /// integrated one for integrated logon. The smartcard one is used only when bSmartcardLogon
        /// is set. All pass through SanitizeURI and stay null when the configuration lacks them.
        /// </summary>
        private Uri enumURL_default;
        private Uri launchURL_default;
        private Uri reconnectURL_default;
        private Uri enumURL_integrated;
        private Uri launchURL_integrated;
        private Uri reconnectURL_integrated;
        private Uri enumURL_smartcard;
        private Uri launchURL_smartcard;
        private Uri reconnectURL_smartcard;

        /// <summary>
        /// Password-change settings from the configuration. Both are handed to the credential
        /// manager when the cred property creates it, and a change to either makes UpdateConfig
        /// drop that manager.
        /// </summary>
        private Uri changePasswordURL;
        private ChangePasswordMethod changePasswordMethod;

        /// <summary>
        /// configURL is where the configuration XML comes from. configReadMode records whether the
        /// current fields came from nowhere yet, the cache file or the network, and
        /// InitFromConfigURL uses it to decide whether another read is needed.
        /// </summary>
        private Uri configURL;
        private ConfigMode configReadMode;

        /// <summary>
        /// Logon methods the store accepts, built in InitFromConfigXML. A value of NoUser means no
        /// method at all; the cred property then creates no credential manager.
        /// </summary>
        private CredentialType AllowedCredTypes;
        /// <summary>
        /// Display name of the store, returned by FriendlyName. When it is unset, it takes the host
        /// of the configuration URL on the first network read.
        /// </summary>
        private string farmName;
        /// <summary>
        /// Store id taken from the registry key name. It is returned by ID and names the
        /// configuration cache file.
        /// </summary>
        private string id;
        /// <summary>
        /// True only while EnumResources(bool) runs with AutoReinstallModifiedApps on, which is
        /// while 16-pixel raw icons are also requested.
        /// </summary>
        internal bool GettingThumbprint;

        /// <summary>
        /// Translates the credential error ids above into CredentialsFailure values. HandleError
        /// checks membership before indexing, so an unknown id never throws here.
        /// </summary>
        private static readonly Dictionary<string, CredentialsFailure> _errorLookupTable =
     new Dictionary<string, CredentialsFailure>
        {{errorIdBadCredentials, CredentialsFailure.BadCredentials},
         {errorIdPasswordExpired, CredentialsFailure.PasswordExpired},
         {errorIdAccountExpired, CredentialsFailure.AccountExpired},
         {errorIdAccountLockedOut, CredentialsFailure.AccountLockedOut},
         {errorIdAccountDisabled, CredentialsFailure.AccountDisabled},
         {errorIdOutsideOfLogonHours, CredentialsFailure.OutsideLogonHours}};

        /// <summary>
        /// Flags from the configuration's Logon section, passed on to the credential manager. The
        /// first says whether a password may be saved; the second says whether single sign-on was
        /// listed as a logon method.
        /// </summary>
        private bool allowSavePassword;
        private bool allowSSO;
        /// <summary>
        /// Set once smartcard_prompt is listed. From then on, enumeration, launch, details and
        /// reconnect requests go to the smartcard URLs through the smartcard sender instead of
        /// DoRequest. Nothing in this class clears it again.
        /// </summary>
        private bool bSmartcardLogon;
        /// <summary>
        /// Cached credential manager. The cred property creates it lazily, and it is disposed
        /// whenever the store's URLs, logon methods, name or configuration URL change.
        /// </summary>
        private ICredManager _cred;
        /// <summary>
        /// Last configuration text given to RefreshServerSuppliedConfig, kept so that an identical
        /// push is ignored.
        /// </summary>
        private string lastConfigText;
        /// <summary>
        /// Maps each single PNADetails flag to the request XML that asks for it. The static
        /// constructor fills it once, and DetailsRequestFragment reads it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<PNADetails, string> ResourceDetails;
        /// <summary>
        /// Description keywords that mark a resource as recommended, matched without regard to case
        /// in ParseRecommendedModeFromKeywords.
        /// </summary>
        private static readonly IEnumerable<string> recommendedKeywords = new [] {"Recommended", "Featured" };
        /// <summary>
        /// Registry value saying who configured the store. It defaults to the text "False" when the
        /// key lacks it.
        /// </summary>
        private string configuredByAdministrator;

        /// <summary>
        /// One session the server reports as reconnectable: its id, the resource name (InName) it
        /// runs and its host id. GetICAReconnectFile copies all three into the reconnect request.
        /// The setters turn null into an empty string, but the three-argument constructor stores
        /// values as given, so elements missing from a reply stay null.
        /// </summary>
        public class Session
        {
            private string _Id;

            private string _inName;

            private string _hostId;

            public Session()
            {

                this._Id = "";

                this._inName = "";

                this._hostId = "";

            }

            public Session(string SessionId, string inName, string hostId)
            {
                this._Id = SessionId;
                this._inName = inName;
                this._hostId = hostId;
            }

            public string Id {

                get {

                    return _Id;

                }

                set {

                    if ((value == null)) {

                        this._Id = "";
                        return;

                    }
                    this._Id = value;
                }

            }

            public string inName
            {

                get
                {

                    return _inName;

                }

                set
                {

                    if ((value == null))
                    {

                        this._inName = "";
                        return;

                    }
                    this._inName = value;
                }

            }

            public string hostId
            {

                get
                {

                    return _hostId;

                }

                set
                {

                    if ((value == null))
                    {

                        this._hostId = "";
                        return;

                    }
                    this._hostId = value;
                }

            }
        }

        #region Resource Enumeration

        /// <summary>
        /// Builds the full list for GetResources. It runs one normal enumeration and then, when
        /// pre-launch is enabled, a second enumeration of the pre-launch scope whose results are
        /// appended. For example, with AutoReinstallModifiedApps and EnabledDefaultFTAs both on,
        /// the request asks for BasicDetails, RadeOfflineMode, RawIcon16 and FileTypes.
        /// </summary>
        private IList<IResource> EnumResources(bool allowCredUI)
        {
            using (Tracer.PNA.Block("PNA Enum {0}", ID))
            {
                var requestedDetails = PNADetails.BasicDetails | PNADetails.RadeOfflineMode;
                if (Settings.AutoReinstallModifiedApps)
                {
                    //Ask for icon resource if we are getting thumbprint info
                    requestedDetails |= PNADetails.RawIcon16;
                    // Stays true across both enumerations below and is reset only after they
                    // return.
                    GettingThumbprint = true;
                }
                if (Config.EnabledDefaultFTAs)
                    requestedDetails |= PNADetails.FileTypes;
                
                var resources = EnumResources(requestedDetails, allowCredUI, false);

                // A resource the user is not logically subscribed to still gets an ICA launch
                // string when it lists the ica30 client type, so it has a command line without a
                // subscription.
                if (Config.SupportUnsubscribedICALaunch)
                    foreach (PNAResource resource in resources)
                    {
                        bool logicallySubscribed = SubscriptionStateUtils.IsLogicallySubscribed(resource.State);
                        if (!logicallySubscribed)
                        {
                            bool supportIca = (resource.clientTypes).Contains("ica30");
                            if (supportIca)
                                resource.LaunchCommandLine =
                                    XenAppInstaller.GetIcaLaunchString(resource.RID, resource.IdWithinFarm, null);
                        }
                    }

                if (Config.PreLaunchIsEnabled)
                {
                    var prelaunchResources = EnumResources(requestedDetails, allowCredUI, true);
                    foreach (PNAResource prelaunchResource in prelaunchResources)
                    {
                        // Pre-launch entries count as not subscribed unless self-service mode is
                        // on. Their launch string is built with the trailing true argument of
                        // GetIcaLaunchString, unlike the normal entries above.
                        if (!Config.SelfServiceMode)
                            prelaunchResource.ServerState = ServerSubscriptionState.NotSubscribed;
                        prelaunchResource.IsPreLaunchResource = true;
                        prelaunchResource.LaunchCommandLine = XenAppInstaller.GetIcaLaunchString(prelaunchResource.RID,
                                                                                                 prelaunchResource.IdWithinFarm,
                                                                                                 null, true);
                        resources.Add(prelaunchResource);
                    }
                }

                GettingThumbprint = false;

                // TreatAsMandatory overrides whatever mode each resource got from its keywords,
                // including the pre-launch entries just appended.
                if (Settings.TreatAsMandatory)
                {
                    foreach (PNAResource resource in resources)
                    {
                        resource.Recommended = RecommendedMode.Mandatory;
                    }
                }

                return resources;
            }
        }
        
        /// <summary>
        /// Sends one enumeration request and parses the reply. Configuration is read first, from
        /// the cache only when no credential UI is allowed. Smartcard stores send a fixed request
        /// to the smartcard URL; other stores build the request from requiredDetails and go through
        /// DoRequest, which may prompt. Each AppData element becomes a PNAResource, elements that
        /// fail to parse are dropped, and a reply that does not load as XML yields an empty list.
        /// </summary>
        private IList<IResource> EnumResources(PNADetails requiredDetails, bool allowCredUI, bool isRequestForPreLaunch)
        {
            InitFromConfigURL(!allowCredUI);

            // A file-scheme enumeration URL gets no pre-launch request, so an empty array is
            // returned for that call.
            if (isRequestForPreLaunch && (enumURL_default != null && enumURL_default.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase)))
                    return new IResource[0];

            var reply = "";
            using (Tracer.PNA.Block("PNAgent.DoEnum"))
            {
                if (bSmartcardLogon)
                {
                    // The first IPv4 address of this machine goes into ClientAddress. When there
                    // is none, the element is sent empty.
                    string ip = "";
                    var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                    if (hostEntry != null)
                    {
                        for (int i = 0; i < hostEntry.AddressList.Length; i++)
                        {
                            if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                            {
                                ip = hostEntry.AddressList[i].ToString();
                                break;
                            }
                        }
                    }
                    // Used as the Scope text for a pre-launch request; a normal smartcard request
                    // leaves the scope empty.
                    const string scope_PreLaunch = "$PRELAUNCH$";
                    var request =
                         string.Format(
                             "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                             "<!DOCTYPE NFuseProtocol SYSTEM \"NFuse.dtd\">" +
                             "<NFuseProtocol version=\"4.6\">" +
                             "<RequestAppData>" +
                             "<Scope traverse=\"onelevel\" type=\"PNFolder\">{0}</Scope>" +
                             "<DesiredDetails>permissions</DesiredDetails>" +
                             "<DesiredDetails>icon-info</DesiredDetails>" +
                             "<DesiredDetails>all</DesiredDetails>" +
                             "<ServerType>x</ServerType>" +
                             "<ServerType>win32</ServerType>" +
                             "<ClientType>ica30</ClientType>" +
                             "<ClientType>content</ClientType>" +
                             "<Credentials><UserName></UserName><Password encoding=\"ctx1\"></Password><Domain type=\"NT\"></Domain></Credentials>" +
                             "<ClientName>{1}</ClientName>" +
                             "<LogonMethod>smartcard_prompt</LogonMethod>" +
                             "<ClientAddress>{2}</ClientAddress>" +
                             "</RequestAppData></NFuseProtocol>", isRequestForPreLaunch ? scope_PreLaunch : "", Dns.GetHostName(), ip);

                    var reqString = new StringBuilder(request.Length + 1);
                    reqString.Append(request);
                    // A failed smartcard call is only traced. The reply then stays empty, so the
                    // XML load below throws and the method returns an empty list.
                    try
                    {
                        Tracer.PNA.Trace("Do Smartcard Enum Apps");
                        reply =
                            CredManager.SmartcardSendAndReceiver(enumURL_smartcard, reqString);
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Trace(e.Message);
                    }
                }
                else
                {
                    Tracer.PNA.Trace(TraceKind.Detail, "Details: {0}",
                                      Utils.FlagEnumToString(typeof(PNADetails), (uint)requiredDetails));
                    // The request is split where the credentials belong: req1 plus req2 form the
                    // head and req3 the tail. DoRequestOnce puts a <Credentials/> element, and for
                    // pre-launch a scope cookie, between them.
                    var req1 =
                        @"<?xml version=""1.0"" encoding=""utf-8""?>
<!DOCTYPE NFuseProtocol SYSTEM ""NFuse.dtd"">
<NFuseProtocol version=""4.1"">
  <RequestAppData>
" + (isRequestForPreLaunch ? "    <Scope traverse=\"subtree\">$PRELAUNCH$</Scope>\n" : "    <Scope traverse=\"subtree\"/>\n") + DetailsRequestFragment(requiredDetails);
                    
                    var req2 =
                        @"    <ServerType>all</ServerType>
    <ClientType>all</ClientType>
";
                    var req3 =
                        @"  </RequestAppData>
</NFuseProtocol>";

                    using (Tracer.PNA.Block("call DoRequest"))
                    {
                        reply = this.DoRequest(enumURL_integrated, enumURL_default, req1 + req2, req3, allowCredUI, isRequestForPreLaunch);
                    }
                }

                // Runs once a reply has been obtained, including the empty reply left by a failed
                // smartcard call. It does not run when DoRequest throws.
                InvalidateCacheFile();
            }
            // With LogCalls on, the raw reply text is dumped to pnagent_enum.log in the local
            // store directory for inspection.
            if (Config.LogCalls)
                Utils.DumpToFile(Config.AnthemLocalStoreDirectory, "pnagent_enum.log", reply);

            var resources = new List<IResource>();

            using (Tracer.PNA.Block("XML handling"))
            {
                try
                {
                    // With XmlResolver null, the DOCTYPE in the reply does not lead to the DTD
                    // being fetched while loading.
                    var dom = new XmlDocument { XmlResolver = null};

                    //Remove any flashed out XML header & prefix.
                    reply = RemoveNonXMLPrefix(reply);
                    dom.LoadXml(reply);
                    Tracer.PNA.Trace("loaded xml");
                    var appDataSets = dom.GetElementsByTagName("AppDataSet");

                    foreach (XmlElement appdataset in appDataSets)
                    {
                        // RadeLicenseType is read once per AppDataSet and copied to every resource
                        // in that set. A set without it counts as online.
                        var radeOfflineMode = GetValueFromElement(appdataset, "RadeLicenseType");
                        if (radeOfflineMode == null)
                        {
                            radeOfflineMode = "online"; // default
                        }

                        var appDatas = appdataset.GetElementsByTagName("AppData");
                        Tracer.PNA.Trace("got applist");
                        // <AppData type="Server">
                        foreach (XmlElement appData in appDatas)
                        {
                            var resource = new PNAResource(this)
                                               {
                                                   RadeLicenseType = radeOfflineMode
                                               };

                            // Outside self-service mode, every enumerated resource starts as
                            // subscribed on the server; in self-service mode it starts as not
                            // subscribed.
                            if (!Config.SelfServiceMode) resource.ServerState = ServerSubscriptionState.Subscribed;
                            else resource.ServerState = ServerSubscriptionState.NotSubscribed;
                            if (ProcessXMLReplyForResource(appData, resource, requiredDetails))
                                resources.Add(resource);
                        }
                    }
                    Tracer.PNA.Trace("finished processing reply");
                }
                catch (Exception e)
                {
                    Tracer.PNA.Error(e, "PNAgentClient XML handling threw exception");
                }
            }

            return resources;
        }

        /// <summary>
        /// Remove any flashed out XML header & prefix
        /// </summary>
        /// <param name="reply"></param>
        /// <returns></returns>
        private string RemoveNonXMLPrefix(string reply)
        {
            // Scans to the first '<' and cuts everything before it. For example, a reply of
            // "\n\n<?xml ..." loses its first two characters. A reply with no '<' at all becomes
            // an empty string, and null is returned unchanged. Any exception is logged and the
            // input is returned as it was.
            try
            {
                if (reply != null)
                {
                    int i = 0;
                    for (int length = reply.Length; i < length &&
                                                    reply[i] != '<'; i++)
                    ;
                    if (i != 0)
                        reply = reply.Substring(i);
                }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "error removing nonxml prefix (ignored)");
            }

            return reply;
        }

        #endregion

        #region IRADProvider Members

        /// <summary>
        /// Only resources this client enumerated can be fetched. A resource from another provider
        /// gives null, with an assertion trace unless it is a LocalResource. Otherwise the call is
        /// forwarded with the resource's IdWithinFarm.
        /// </summary>
        string IRADProvider.GetRadFile(IResource r, bool allowCredUi)
        {
            var resource = r as PNAResource;
            if (resource == null || resource.Provider != this)
            {
                if (!(r is LocalResource))
                    Tracer.PNA.AssertFailed("GetRadFile - not ours");

                return null;
            }

            return ((IRADProvider)this).GetRadFile(resource.IdWithinFarm, allowCredUi);
        }

        /// <summary>
        /// Requests the RAD file for a resource name from the launch URLs. The name is XML-escaped,
        /// the logon method goes into the tail after the credentials, and the reply is returned as
        /// raw text.
        /// </summary>
        string IRADProvider.GetRadFile(string resourceInName, bool allowCredUI)
        {
            InitFromConfigURL(!allowCredUI);

            string reply;

            string req1 =
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<!DOCTYPE PNAgentResourceRequest SYSTEM ""NFuse.dtd""[]>
  <PNAgentResourceRequest>
  <Resource>" + SecurityElement.Escape(resourceInName) + @"</Resource>
    <ClientType>rade</ClientType>
";
            string req3 =
@"    <LogonMethod>prompt</LogonMethod>
 </PNAgentResourceRequest>
";
            reply = DoRequest(launchURL_integrated, launchURL_default, req1, req3, allowCredUI, false);

            return reply;
        }

        internal void LaunchMe(PNAResource r)
        {

        }
        
        #endregion


        #region IICAProvider Members

        /// <summary>
        /// Fetches an ICA file for a resource. Passing retryKey repeats a request that the server
        /// asked to retry later. The URL returned is the launch URL that was used.
        /// </summary>
        string IICAProvider.GetICAFile(string InName, string retryKey, bool allowCredUI, out string url, bool isRequestForPreLaunch)
        {
            // Reads configuration first, from the cache only when no credential UI is allowed. A
            // retry key, when given, is added after the ICA options so the repeated request
            // carries it. The smartcard path below does not send it.
            InitFromConfigURL(!allowCredUI);
            
            string reply = null;

            string extraxml = (retryKey == null) ? "" : "<retryKey>" + retryKey + "</retryKey>\n";

            string req1 =
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<!DOCTYPE PNAgentResourceRequest SYSTEM ""NFuse.dtd""[]>
  <PNAgentResourceRequest>
  <Resource>" + SecurityElement.Escape(InName) + @"</Resource>
    <ClientType>ica30</ClientType>
";
            string req3 =
@"   <ICA_Options>
    <ICA_TemplateFile>default.ica</ICA_TemplateFile>
  </ICA_Options>
" + extraxml +
" </PNAgentResourceRequest>\n" ;

            // Smartcard stores send a self-contained request, with empty credentials and special
            // folder redirection disabled, to the smartcard launch URL. A failure there is only
            // traced, and null is returned.
            if (bSmartcardLogon)
            {
                string ip = "";
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                if (hostEntry != null)
                {
                    for (int i = 0; i < hostEntry.AddressList.Length; i++)
                    {
                        if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = hostEntry.AddressList[i].ToString();
                            break;
                        }
                    }
                }

                var request =
                    string.Format(
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\">" +
                        "<PNAgentResourceRequest>" +
                        "<Resource>{0}</Resource>" +
                        "<Credentials><UserName></UserName><Password encoding=\"ctx1\"></Password><Domain type=\"NT\"></Domain></Credentials>" +
                        "<ClientName>{1}</ClientName>" +
                        "<ClientAddress>{2}</ClientAddress>" +
                        "<LogonMethod>smartcard_prompt</LogonMethod>" +
                        "<ClientType>ica30</ClientType>" +
                        "<ICA_Options><SpecialFolderRedirection><Enabled>false</Enabled></SpecialFolderRedirection></ICA_Options>" +
                        "</PNAgentResourceRequest>", SecurityElement.Escape(InName), Dns.GetHostName(), ip);

                var reqString = new StringBuilder(request.Length + 1);
                reqString.Append(request);
                try
                {
                    Tracer.PNA.Trace("Do Smartcard App Launch");
                    reply =
                        CredManager.SmartcardSendAndReceiver(launchURL_smartcard, reqString);
                }
                catch (Exception e)
                {
                    Tracer.PNA.Trace(e.Message);
                }
            }
            else
            {
                reply = DoRequest(launchURL_integrated, launchURL_default, req1, req3, allowCredUI, isRequestForPreLaunch);
            }

            // The out URL is the launch URL for the logon kind actually used.
            url = bSmartcardLogon ? launchURL_smartcard.ToString() : launchURL_default.ToString();
            return reply;
        }

        /// <summary>
        /// Sends a request, repeating it for as long as the user keeps supplying credentials. When
        /// DoRequestOnce throws a CommsError asking for updated credentials and UI is allowed,
        /// GetCredentials prompts and validates. Supplied credentials loop back for another
        /// attempt, while cancellation or a lack of logon methods becomes a new CommsError. Every
        /// other error is rethrown unchanged. DisableInteractiveLogon forces the no-UI path.
        /// </summary>
        private string DoRequest(Uri iurl, Uri nurl, string request, string requestB, bool allowCredUI, bool isRequestForPreLaunch)
        {
            if (Config.DisableInteractiveLogon)
                allowCredUI = false; // must never trigger a login dialog

            while (true)
            {
                try
                {
                    var result = this.DoRequestOnce(iurl, nurl, request, requestB, isRequestForPreLaunch);
                    return result;
                }
                catch (CommsError err)
                {
                    if (err.UpdateCredentialsAndRetry)
                    {
                        if (allowCredUI)
                        {
                            // SecondaryDialogOpen brackets the credential prompt, so shared state
                            // shows that a dialog is up while the user answers it.
                            mstate.SecondaryDialogOpen = true;
                            var status = GetCredentials(err.CredentialsProblem, mstate.Dispatcher);
                            mstate.SecondaryDialogOpen = false;

                            switch (status)
                            {
                                case (CredChangeStatus.NoSupportedAuthMethod):
                                    Tracer.PNA.Error("Store '{0}' is not configued with any allowed authentication methods",
                                                      this.FriendlyName);

                                    throw new CommsError(this, "No available login methods");

                                case (CredChangeStatus.CredsSupplied):
                                    continue;

                                case (CredChangeStatus.Cancelled):
                                    throw new CommsError(this, "Cancelled by user", CredentialsFailure.Cancelled);
                            }
                        }
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// String-keyed entry point for callers that build their own body. "launch", "enum" and
        /// "reconnect" pick the URL pair, and any other type returns null. With no tail and
        /// pre-launch off, DoRequestOnce sends the body exactly as given, without adding a
        /// credentials element.
        /// </summary>
        public string DoRequest(string type, string body, bool allowCredUI)
        {
            if (type == "launch")
            {
                return this.DoRequest(launchURL_integrated, launchURL_default, body, null, allowCredUI, false);
            }
            if (type == "enum")
            {
                return this.DoRequest(enumURL_integrated, enumURL_default, body, null, allowCredUI, false);
            }
            if (type == "reconnect")
            {
                return this.DoRequest(reconnectURL_integrated, reconnectURL_default, body, null, allowCredUI, false);
            }
            return null;
        }

        /// <summary>
        /// Makes one attempt. Reading the cred property loads configuration and creates the
        /// credential manager, and its type picks the URL. Integrated logon uses the integrated URL
        /// and typed credentials the default URL; any other type works only in single sign-on mode
        /// and otherwise fails as bad credentials. File URLs are answered by the manager directly.
        /// Others go through an authentication context and are sent only when it reports
        /// Authenticated, otherwise an empty string is returned.
        /// </summary>
        private string DoRequestOnce(Uri iurl, Uri nurl, string request, string requestB, bool isRequestForPreLaunch)
        {
            string res = "";

            Uri url;

            var c = this.cred; // Call is here to trigger reading configuration to determine methods allowed

            if (c == null)
                throw new CommsError(this, "No allowed logon methods");

            switch (c.CredentialType)
            {
                case CredentialType.Integrated:
                    url = iurl;
                    break;

                case CredentialType.Credentials:
                    url = nurl;
                    break;

                default:
                    if (c.SSOMode == SSOMode.SSOn)
                    {
                        url = nurl;
                        Tracer.PNA.Trace("PNA SSOn functionality being used. Suppressing credential request from user.");
                    }
                    else
                    {
                        throw new CommsError(this, "No credentials", CredentialsFailure.BadCredentials);
                    }
                    break;
            }

            if (url == null)
                throw new CommsError(this, "No url");

            try
            {
                if (url.Scheme == Uri.UriSchemeFile)
                {
                    // For a file URL, a split request is joined around an empty credentials
                    // element; the pre-launch flag has no effect on this path.
                    var request2 = new Request(url.ToString());
                    request2.StringContent = (requestB == null) ? request : (request + "<Credentials/>\n" + requestB);

                    var reply = c.ProxyRequest(Dazzle.Credentials.CallType.Enumeration, request2);

                    using (TextReader tr = new StreamReader(new MemoryStream(reply.Content)))
                    {
                        res = tr.ReadToEnd();
                        return res;
                    }
                }
                else
                {
                    using (IAuthRequestContext authRequestContext = PNAProviderFactory.AuthConnection.CreateRequestContext(url.ToString(), "PNA", AuthenticationFlags.None))
                    {
                        AuthenticationResult authResult = authRequestContext.Prepare();
                        if (authResult == AuthenticationResult.Authenticated)
                        {
                            // The request goes to the URL the authentication context translated,
                            // not to the configured one.
                            var request2 = new Request(authRequestContext.GetTranslatedUrl());
                            // With a split request, the text is: head, empty credentials element,
                            // optional pre-launch scope cookie, then tail. For example, when not
                            // pre-launching, it is req1 + "<Credentials/>\n" + " " + req3.
                            if (requestB == null)
                            {
                                if (isRequestForPreLaunch)
                                {
                                    // Insert Prelaunch scope after credentials
                                    int credentialsIndex = Utils.IndexOfEnd(request, "<Credentials/>");
                                    // When the whole request is one string, the pre-launch scope
                                    // cookie is spliced in at the index IndexOfEnd gives for
                                    // <Credentials/>. Without that element, the request goes out
                                    // unchanged.
                                    if (credentialsIndex != -1)
                                        request = request.Substring(0, credentialsIndex) + "\n<ClientCookie name='Scope' target=''>$PRELAUNCH$</ClientCookie>" + request.Substring(credentialsIndex);
                                }
                                request2.StringContent = request;
                            }
                            else
                                request2.StringContent = request + "<Credentials/>\n" + (isRequestForPreLaunch ? " <ClientCookie name='Scope' target=''>$PRELAUNCH$</ClientCookie> " : " ") + requestB;

                            var reply = c.ProxyRequest(Dazzle.Credentials.CallType.Enumeration, request2);

                            using (TextReader tr = new StreamReader(new MemoryStream(reply.Content)))
                            {
                                res = tr.ReadToEnd();
                            }
                        }
                    }
                    return res;
                }
            }


            catch (WebException e) // read error code from reply
            {
                // When the response exists, HandleError decodes its headers and normally throws a
                // more specific error itself. Only a ResourceUnavailable without a usable
                // Retry-After, or a missing response, reaches the generic CommsError below.
                var errorId = "";
                if (e.Response != null)
                {
                    HandleError(e.Response.Headers, c);
                }

                Tracer.PNA.Error(e, "DoRequest threw exception");
                throw new CommsError(this, e.Message, errorId);
            }
            catch (Credentials.PnaSSOnException sso) // read error code from reply
            {
                // Single sign-on failures carry the server headers in the exception.
                // WasNoCredentials tells HandleError that no single sign-on credentials were
                // available at all.
                HandleError(sso.ErrorHeaders, c, sso.WasNoCredentials);
                Tracer.PNA.Error(sso, "DoRequest threw exception");
                throw new CommsError(this, sso.Message);
            }
            catch (Exception e)
            {
                // Exceptions thrown by HandleError in the handlers above are not caught here,
                // because a catch clause never catches what its sibling clauses throw. So
                // RetryException and specific CommsErrors reach DoRequest intact.
                Tracer.PNA.Error(e, "DoRequest threw exception");
                throw new CommsError(this, e.Message);
            }
        }

        /// <summary>
        /// Turns the server's error headers into a specific exception; it returns normally in one
        /// case only. Retry and app-removed ids are checked before the missing-SSO flag and the
        /// credential table. Example: ResourceUnavailable with Retry-After 30 throws a
        /// RetryException with a 30-second span and the RetryKey header. With Retry-After 0,
        /// missing or not a number, it returns, and the caller throws its own CommsError.
        /// </summary>
        private void HandleError(WebHeaderCollection headers, ICredManager creds, bool wasNoCredentialsError = false)
        {
            var errorId = "";

            errorId = headers[dpErrorIdHeader];
            Tracer.PNA.Trace("DoRequest exception: PNA site errorId is {0}", errorId);

            if (errorId == errorIdResourceUnavailable)
            {
                int retrySeconds;
                if (int.TryParse(headers[retryAfterHeader], out retrySeconds) && retrySeconds > 0)
                {
                    var ret = new RetryException
                    {
                        retrySpan = TimeSpan.FromSeconds(retrySeconds),
                        retryKey = headers[retryKeyHeader]
                    };
                    Tracer.PNA.Trace("DoRequest exception: {0}", ret.Message);
                    throw ret;
                }
                return;
            }
            else if (errorId == errorIdAppRemoved)
            {
                throw new CommsError(this, "Application removed", errorId) { WasAppRemoved = true };
            }

            if (wasNoCredentialsError)
            {
                Tracer.PNA.Trace("Got no sso creds error");

                // If single sign-on produced no credentials and fallback is configured, the
                // manager is switched to SSOff before the error is thrown.
                if (creds.SSOMode == SSOMode.SSOn && Config.FallbackToExplictOnSSONFailure)
                {
                    creds.SSOMode = SSOMode.SSOff;
                }
                throw new CommsError(this, "No SSOn credentials", CredentialsFailure.BadCredentials);
            }
            else if (!string.IsNullOrEmpty(errorId) && _errorLookupTable.ContainsKey(errorId))
            {
                Tracer.PNA.Trace("Got known error id");

                // A recognised credentials failure scrubs the stored credentials, except for an
                // expired password, where they are left in place.
                var problem = _errorLookupTable[errorId];
                if (problem != CredentialsFailure.PasswordExpired)
                {
                    FlushCredentials(false);
                }

                var ce = new CommsError(this, "Invalid credentials", problem);

                // The switch away from single sign-on happens only for failures that CommsError
                // marks for credential retry.
                if (ce.UpdateCredentialsAndRetry && creds.SSOMode == SSOMode.SSOn && Config.FallbackToExplictOnSSONFailure)
                {
                    creds.SSOMode = SSOMode.SSOff;
                }
                throw ce;
            }
            else
            {
                Tracer.PNA.Trace("Default error case");
                throw new CommsError(this, "General failure", errorId);
            }
        }

        #endregion

        #region From configURL

        /// <summary>
        /// Per-store cache of the last configuration XML read from the network, named by the store
        /// id, in the cache directory.
        /// </summary>
        private string ConfigCacheFile { get { return Path.Combine(Config.CacheDirectory, ID + "_Config.xml"); } }
        /// <summary>
        /// Where the current configuration values came from. None means they have not been read
        /// yet, so the next InitFromConfigURL always reads.
        /// </summary>
        internal enum ConfigMode { None, Cached, Network }

        /// <summary>
        /// Reads configuration only when needed. With allowCache, it reads once, trying the cache
        /// file before the network; without it, anything not already from the network is downloaded
        /// again. Example: an early no-UI call loads the cache file and sets Cached; a later call
        /// with UI allowed sees Cached, which is not Network, and downloads. A store with no
        /// configuration URL keeps its current fields.
        /// </summary>
        private void InitFromConfigURL(bool allowCache)
        {
            if (configURL == null)
                return;

            if ((allowCache && configReadMode == ConfigMode.None) || (!allowCache && configReadMode != ConfigMode.Network))
            {
                using (Tracer.PNA.Block("InitFromConfigXML for {0}", FriendlyName))
                {
                    try
                    {
                        string config = null;
                        var mode = ConfigMode.None;
                        // A cache file that exists but cannot be read falls through to the network
                        // download below.
                        if (allowCache && File.Exists(ConfigCacheFile))
                        {
                            try
                            {
                                config = File.ReadAllText(ConfigCacheFile);
                                mode = ConfigMode.Cached;
                            }
                            catch (Exception e)
                            {
                                Tracer.PNA.Error(e, "Failed to read PNA Config to file (ignore)");
                            }
                        }

                        if (config == null)
                        {
                            var configURL = this.configURL;
                            // The name defaults to the configuration host only on the network
                            // path, and only if no name is stored yet.
                            if (farmName == null)
                                farmName = configURL.Host;

                            // Uses the short server timeout; a download failure is logged by the
                            // surrounding catch.
                            config = Utils.TimedWebClientDownloadString(this.configURL, Config.ServerTimeoutShort);
                            mode = ConfigMode.Network;
                        }
                        InitFromConfigXML(config, mode);
                    }
                    catch (Exception e)
                    {
                        // Download or parse errors are only logged. configReadMode then keeps its
                        // old mode, so the next call tries again.
                        Tracer.PNA.NetworkError(e, "Error during init");
                    }
                }
            }
        }

        /// <summary>
        /// Process Configuration XML
        /// </summary>
        /// <param name="xmlString">XML to process</param>
        /// <param name="mode"></param>
        /// <returns></returns>
        internal bool InitFromConfigXML(string xmlString, ConfigMode mode)
        {
            // Parses a configuration document and applies it: URLs, logon methods, change-password
            // mode, start menu and desktop display, reconnect mode for the primary store, and the
            // smartcard removal action. Several of these are written to the store's registry key.
            // configReadMode is set, and for network input the cache file is written, only at the
            // end. A failure part way therefore leaves earlier fields updated but the mode
            // unchanged. Null input or any exception returns false.
            try
            {
                if (xmlString != null)
                {
                    // skip any stray text before the XML
                    int i = xmlString.IndexOf('<');
                    if (i != 0)
                        xmlString = xmlString.Substring(i);

                    var dom = new XmlDocument();
                    dom.XmlResolver = null;
                    //Remove any flashed out XML header & prefix.
                    xmlString = RemoveNonXMLPrefix(xmlString);
                    dom.LoadXml(xmlString);

                    // parse top level fields

                    enumURL_default =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Enumeration", "Location")));
                    // Each URL is read from Request, then the request kind, then the location
                    // element, and is rebuilt on the configuration URL's authority. A missing
                    // element leaves the field null, while malformed text throws from new Uri and
                    // ends the whole parse.
                    launchURL_default =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Resource", "Location")));
                    reconnectURL_default =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Reconnect", "Location")));
                    enumURL_integrated =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Enumeration", "Integrated_Location")));
                    launchURL_integrated =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Resource", "Integrated_Location")));

                    reconnectURL_integrated =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Reconnect", "Integrated_Location")));
                    enumURL_smartcard =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Enumeration", "Smartcard_Location")));
                    launchURL_smartcard =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Resource", "Smartcard_Location")));
                    reconnectURL_smartcard =
                        SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Reconnect", "Smartcard_Location")));

                    changePasswordURL = SanitizeURI(newUri(GetValueFromElement(dom.DocumentElement, "Request", "Change_Password", "Location")));

                    // Logon methods are collected from every LogonMethod child of Logon, matched
                    // without regard to case; unknown methods are ignored. A missing Logon element
                    // makes the loop throw, so the parse fails.
                    CredentialType foundValidCredTypes = CredentialType.NoUser;
                    XmlElement logon = GetChildByName(dom.DocumentElement, "Logon");
                    for (XmlNode n = logon.FirstChild; n != null; n = n.NextSibling)
                    {
                        if (n is XmlElement)
                        {
                            var e = n as XmlElement;
                            if (e.Name.ToLower() == "logonmethod")
                            {
                                switch (e.InnerText.ToLower())
                                {
                                    case "prompt":
                                        foundValidCredTypes |= CredentialType.Credentials;
                                        break;
                                    // sson turns single sign-on on. Unless Logon/EnableKerberos is
                                    // "true", typed credentials are allowed as well.
                                    case "sson":
                                        {
                                            allowSSO = true;
                                            string kerberos = GetValueFromElement(dom.DocumentElement,
                                                        "Logon", "EnableKerberos");
                                            if (kerberos == null || kerberos.ToLower() != "true")
                                                foundValidCredTypes |= CredentialType.Credentials;
                                        }
                                        break;
                                    case "smartcard_prompt":
                                        bSmartcardLogon = true;
                                        foundValidCredTypes |= CredentialType.Smartcard;
                                        break;
                                }
                            }
                            else if (e.Name.Equals("enablesavepassword", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // A value that is not a boolean string turns password saving
                                    // off instead of failing the parse.
                                    allowSavePassword = bool.Parse(e.InnerText);
                                }
                                catch (Exception)
                                {
                                    allowSavePassword = false;
                                }
                            }
                            else if (e.Name.Equals("EnableSmartcardPromptAutoLogon", StringComparison.OrdinalIgnoreCase))
                            {
                                if (e.InnerText.ToLower().Equals("true"))
                                {
                                    // Only the first attribute is checked. onremove="disconnect"
                                    // there gives DisconnectSession; any other first attribute, or
                                    // none, gives LogoffSession.
                                    XmlNode attr = e.Attributes.Item(0);
                                    if (attr != null && attr.Name == "onremove" &&
                                        attr.Value == "disconnect")
                                    {
                                        setSmartcardRemovalAction(
                                            SmartcardRemovalAction.DisconnectSession);
                                    }
                                    else
                                    {
                                        setSmartcardRemovalAction(
                                            SmartcardRemovalAction.LogoffSession);
                                    }
                                }
                                else
                                {
                                    setSmartcardRemovalAction(
                                            SmartcardRemovalAction.NoAction);
                                }
                            }
                        }
                    }

                    // Typed credentials need both default URLs, so Credentials is removed when
                    // either is missing. The AllowPassword default below can still add it back.
                    if (enumURL_default == null || launchURL_default == null)
                    {
                        Tracer.PNA.Error("enumURL_default/launchURL_default is not configured");
                        foundValidCredTypes = foundValidCredTypes & ~CredentialType.Credentials;
                    }

                    // Example: with only smartcard_prompt listed and AllowPassword on, the result
                    // is Smartcard | Credentials.
                    var defaultCredType = Config.AllowPassword ? CredentialType.Credentials : CredentialType.NoUser;
                    AllowedCredTypes = foundValidCredTypes | defaultCredType;

                    Tracer.PNA.Trace("AllowedCredTypes={0} for provider '{1}'", AllowedCredTypes, FriendlyName);

                    // With no method at all, a warning goes to the event log, and the cred
                    // property will then create no credential manager.
                    if (AllowedCredTypes == CredentialType.NoUser)
                    {
                        Tracer.PNA.Error("No allowed credential types for provider '{0}'", FriendlyName);
                        Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgNoAuthMethod,
                            FriendlyName, ID, configURL);
                    }

                    string cpMethodValue = GetValueFromElement(dom.DocumentElement, "ChangePassword", "Method");
                    if (cpMethodValue != null)
                        cpMethodValue = cpMethodValue.ToLower();
                    string cpAllowValue = GetValueFromElement(dom.DocumentElement, "ChangePassword", "Allow");
                    if (cpAllowValue != null)
                        cpAllowValue = cpAllowValue.ToLower();

                    // Password change is enabled only when Allow is "always" or "expired-only" and
                    // Method is one of the three known values, both compared in lower case. For
                    // example, Allow "never" or Method "other" leaves None.
                    changePasswordMethod = ChangePasswordMethod.None;
                    if (cpAllowValue == "always" || cpAllowValue == "expired-only")
                    {
                        switch (cpMethodValue)
                        {
                            case "proxy":
                                changePasswordMethod = ChangePasswordMethod.Proxy;
                                break;

                            case "direct-with-fallback":
                                changePasswordMethod = ChangePasswordMethod.DirectWithFallback;
                                break;

                            case "direct-only":
                                changePasswordMethod = ChangePasswordMethod.DirectOnly;
                                break;
                        }
                    }

                    Tracer.PNA.Trace("InitFromConfigXML: changePasswordMethod={0}", changePasswordMethod);

                    // Start menu and desktop

                    bool startMenuDisplayOn =
                        bool.Parse(GetValueFromElement(dom.DocumentElement, "FolderDisplay", "StartMenuDisplay", "Enabled"));
                    // bool.Parse above throws on a missing or non-boolean Enabled value. That ends
                    // the parse with false before configReadMode is set, though the URLs and logon
                    // methods are already applied.
                    string rootFolder = GetValueFromElement(dom.DocumentElement, "FolderDisplay", "StartMenuDisplay", "RootFolder");
                    // When enabled, shortcuts go into the start menu. A non-empty root folder is
                    // stored as StartMenuDir only if EnsureDirectoryIsNotUnderStartup still
                    // returns a non-empty path. A disabled display writes nothing, so an earlier
                    // true value stays in the registry.
                    if (startMenuDisplayOn)
                    {
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (k != null)
                            {
                                // "Properties" here and "properties" below open the same subkey,
                                // because registry key names ignore case.
                                using (RegistryKey properties = k.CreateSubKey("Properties"))
                                if (properties != null)
                                {
                                    properties.SetValue("PutShortcutsInStartMenu", "true");

                                    if (!string.IsNullOrEmpty(rootFolder))
                                    {
                                        rootFolder = ProviderSettings.EnsureDirectoryIsNotUnderStartup(rootFolder);
                                        if (!string.IsNullOrEmpty(rootFolder))
                                        {
                                            properties.SetValue("StartMenuDir", rootFolder);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    bool desktopDisplayOn =
                        bool.Parse(GetValueFromElement(dom.DocumentElement, "FolderDisplay", "DesktopDisplay", "Enabled"));
                    if (desktopDisplayOn)
                    {
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (k != null)
                            {
                                using (RegistryKey properties = k.CreateSubKey("properties"))
                                if (properties != null)
                                {
                                    properties.SetValue("PutShortcutsOnDesktop", "true");
                                }
                            }
                        }
                    }

                    // Reconnect only for the primary store
                    if (GetPrimaryStore().Equals(this.StoreId))
                    {
                        this.ServiceRecordId = this.StoreId;
                        // Each trigger needs both its disconnected and active values true.
                        // Example: ReconnectFromLogon true/true and ReconnectFromButton true/false
                        // give OnLogonDisconnectedAndActive only. All four values must be present,
                        // since bool.Parse throws on a missing one.
                        WhenToReconnectEnum wscReconnectMode = WhenToReconnectEnum.Never;
                        bool onLogonNonActive =
                                bool.Parse(GetValueFromElement(dom.DocumentElement, "ReconnectOptions", "ReconnectFromLogon", "Disconnected"));
                        bool onLogonActive =
                                bool.Parse(GetValueFromElement(dom.DocumentElement, "ReconnectOptions", "ReconnectFromLogon", "Active"));
                        bool onResumeNonActive =
                                bool.Parse(GetValueFromElement(dom.DocumentElement, "ReconnectOptions", "ReconnectFromButton", "Disconnected"));
                        bool onResumeActive =
                                bool.Parse(GetValueFromElement(dom.DocumentElement, "ReconnectOptions", "ReconnectFromButton", "Active"));

                        wscReconnectMode = (onLogonNonActive && onLogonActive) ? WhenToReconnectEnum.OnLogonDisconnectedAndActive : WhenToReconnectEnum.Never;
                        wscReconnectMode |= (onResumeNonActive && onResumeActive) ? WhenToReconnectEnum.OnResumeDisconnectedAndActive : WhenToReconnectEnum.Never;

                        // write to properties as WSCReconnectMode
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (k != null)
                            {
                                using (RegistryKey properties = k.CreateSubKey("properties"))
                                if (properties != null)
                                {
                                    // Stored as the decimal text of the flag value, after which
                                    // Config is told to reread the reconnect mode.
                                    properties.SetValue("WSCReconnectMode", ((int)wscReconnectMode).ToString());
                                    Config.RefreshWorkspaceControlReconnectMode();
                                }
                            }
                        }
                    }
                    //reinitialize settings
                    ReInitSettings();

                    // Recording the mode only after everything above succeeded means a failed
                    // parse is retried by the next InitFromConfigURL. Only network input is
                    // cached, so text read from the cache file is not written back.
                    configReadMode = mode;
                    if (mode == ConfigMode.Network)
                    {
                        try
                        {
                            File.WriteAllText(ConfigCacheFile, xmlString);
                        }
                        catch (Exception e)
                        {
                            Tracer.PNA.Error(e, "Failed to write PNA Config to file (ignore)");
                        }
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "Error while reading config.xml");
            }

            return false;
        }

        /// <summary>
        /// Rebuilds a URL on the authority of the configuration URL, keeping its path and query.
        /// The scheme of the configuration URL is used when it is HTTPS, otherwise the URL's own scheme.
        /// </summary>
        /// <param name="uri">The URL to sanitize</param>
        /// <returns>The sanitized URL</returns>
        private Uri SanitizeURI(Uri uri)
        {
            // Example: a configuration URL with scheme https and authority A, and a Location with
            // scheme http, authority B and path /x/enum?y, gives https, authority A and the same
            // path and query. If the configuration URL is not HTTPS, the Location keeps its own
            // scheme but still takes authority A.
            if (uri == null)
                return null;

            string scheme = configURL.Scheme.ToUpper() == "HTTPS" ? configURL.Scheme : uri.Scheme;

            return new Uri(scheme + "://" + configURL.Authority + uri.PathAndQuery);
        }

        /// <summary>
        /// Applies configuration XML pushed from elsewhere when it differs from the last text seen;
        /// a null on either side always counts as different. If configuration was already read, the
        /// XML is parsed straight into this client. Otherwise a throwaway client parses it, and
        /// UpdateConfig copies selected fields. In that case configReadMode stays None, so the next
        /// InitFromConfigURL still reads the configuration URL.
        /// </summary>
        private void RefreshServerSuppliedConfig(string config)
        {
            using (Tracer.PNA.Block("RefreshServerSuppliedConfig for {0}", ID))
            {
                try
                {
                    if (config == null || lastConfigText == null || config != lastConfigText)
                    {
                        lastConfigText = config;
                        if (this.configReadMode != ConfigMode.None)
                        {
                            this.InitFromConfigXML(config, ConfigMode.Network);
                        }
                        else
                        {
                            var c = new PNAgentClient(null, null);
                            c.configURL = this.configURL;
                            c.InitFromConfigXML(config, ConfigMode.Network);
                            this.UpdateConfig(c);
                        }
                    }
                }
                catch (Exception e)
                {
                    Tracer.PNA.Error(e, "Exception thrown");
                }
            }
        }

        /// <summary>
        /// Copies the logon methods, the default and integrated enumeration and launch URLs, and
        /// the change-password URL and method from a freshly parsed client. Any difference disposes
        /// the credential manager, which was built for the old values; the next cred read creates a
        /// new one. Uri inequality compares values, so an identical URL is not a change.
        /// </summary>
        private void UpdateConfig(PNAgentClient newClient)
        {
            bool needToResetCreds = false;
            if (AllowedCredTypes != newClient.AllowedCredTypes)
            {
                AllowedCredTypes = newClient.AllowedCredTypes;
                needToResetCreds = true;
            }

            if (enumURL_default != newClient.enumURL_default)
            {
                enumURL_default = newClient.enumURL_default;
                needToResetCreds = true;
            }

            if (launchURL_default != newClient.launchURL_default)
            {
                launchURL_default = newClient.launchURL_default;
                needToResetCreds = true;
            }

            if (enumURL_integrated != newClient.enumURL_integrated)
            {
                enumURL_integrated = newClient.enumURL_integrated;
                needToResetCreds = true;
            }

            if (launchURL_integrated != newClient.launchURL_integrated)
            {
                launchURL_integrated = newClient.launchURL_integrated;
                needToResetCreds = true;
            }

            if (changePasswordURL != newClient.changePasswordURL)
            {
                changePasswordURL = newClient.changePasswordURL;
                needToResetCreds = true;
            }

            if (this.changePasswordMethod != newClient.changePasswordMethod)
            {
                this.changePasswordMethod = newClient.changePasswordMethod;
                needToResetCreds = true;
            }

            if (needToResetCreds && _cred != null)
            {
                _cred.Dispose();
                _cred = null;
            }
        }
        #endregion

        /// <summary>
        /// Null stays null. Otherwise the text must be an absolute URI, and malformed text throws
        /// UriFormatException to the caller.
        /// </summary>
        private static Uri newUri(string text)
        {
            if (text == null)
                return null;
            return new Uri(text);
        }

        /// <summary>
        /// Checks credentials by enumerating a dummy app name with basic details. The reply is
        /// discarded, so success simply means nothing was thrown. GetCredentials passes false, so a
        /// failure reaches it as a CommsError and no second dialog opens.
        /// </summary>
        private void ValidateCredentials(bool allowLogin)
        {
            using (Tracer.PNA.Block("ValidateCredentials"))
            {
                InitFromConfigURL(!allowLogin);

                var req1 =
    @"<?xml version=""1.0"" encoding=""utf-8""?>
<!DOCTYPE NFuseProtocol SYSTEM ""NFuse.dtd"">
<NFuseProtocol version=""4.1"">
  <RequestAppData>
    <Scope traverse=""onelevel""/>
     <AppName>DummyAppForCredentialValidationOnly</AppName>
";
                req1 += DetailsRequestFragment(PNADetails.BasicDetails);
                var req2 =
    @"    <ServerType>all</ServerType>
    <ClientType>all</ClientType>
";
                var req3 =
    @"  </RequestAppData>
</NFuseProtocol>";
                Tracer.PNA.Trace("Do http request");
                string reply = DoRequest(enumURL_integrated, enumURL_default, req1 + req2, req3,
                                              allowLogin, false);
            }
        }

        /// <summary>
        /// Returns this store's credential manager, creating it on demand. Configuration is read
        /// first, with the cache allowed, because AllowedCredTypes and the URLs come from it. A
        /// held manager is kept only while it is valid for the current default enumeration URL.
        /// Otherwise it is disposed and a new one is made, or null is returned when no logon method
        /// is allowed.
        /// </summary>
        private ICredManager cred
        {
            get
            {
                // Ensure any data is read in from config URL before we query it for what credential types it supports
                InitFromConfigURL(true);

                // If we already have stored credentials, but we've changed credential types then dump those credentials
                if (_cred != null)
                {
                    if (_cred.IsValidFor(enumURL_default))
                        return _cred;
                    _cred.Dispose();
                    _cred = null;
                }

                if (AllowedCredTypes != CredentialType.NoUser)
                {
                    _cred = Credentials.CredManager.GetForStore(id, farmName, enumURL_default,
                        AllowedCredTypes, CallType.Enumeration, changePasswordMethod, changePasswordURL,
                        allowSavePassword, allowSSO);
                }
                return _cred;
            }
        }

        /// <summary>
        /// Refreshes the details of one resource by asking the enumeration URL for that name only;
        /// AppData elements with another InName are skipped. The result is always true, even when
        /// the request returned nothing or parsing failed. A failed smartcard call leaves the reply
        /// empty, and the resulting parse exception is only logged.
        /// </summary>
        internal bool GetResourceDetails(PNAResource r, PNADetails requiredDetails, bool allowCredUI)
        {
            InitFromConfigURL(!allowCredUI);

            string reply = "";
            using (Tracer.PNA.Block("DoGetDetails r={0} details={1}",  this, requiredDetails))
            {
                var req1 =
    @"<?xml version=""1.0"" encoding=""utf-8""?>
<!DOCTYPE NFuseProtocol SYSTEM ""NFuse.dtd"">
<NFuseProtocol version=""4.1"">
  <RequestAppData>
    <Scope traverse=""onelevel""/>
     <AppName>" + SecurityElement.Escape(r.IdWithinFarm) + @"</AppName>
";
                req1 += DetailsRequestFragment(requiredDetails);
                var req2 = @"    <ServerType>all</ServerType>
    <ClientType>all</ClientType>
";
                req1 += req2;
                var req3 =
    @"  </RequestAppData>
</NFuseProtocol>";

                Tracer.PNA.Trace("Do http request");

                if (bSmartcardLogon)
                {
                    // The smartcard request puts an empty credentials element between head and
                    // tail, the same shape DoRequestOnce builds for a split request.
                    var request = req1 + "<Credentials/>" + req3;
                    var reqString = new StringBuilder(request.Length + 1);
                    reqString.Append(request);
                    try
                    {
                        Tracer.PNA.Trace("Do smartcard enumeration");
                        reply = CredManager.SmartcardSendAndReceiver(enumURL_smartcard, reqString);
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Trace(e.Message);
                    }
                }
                else
                {
                    reply = this.DoRequest(enumURL_integrated, enumURL_default, req1, req3, allowCredUI, false);
                }

                InvalidateCacheFile();
            }
            if (Config.LogCalls)
                Utils.DumpToFile(Config.AnthemLocalStoreDirectory, "pnagent_details.log", reply);

            Tracer.PNA.Trace("Start XML processing");
            try
            {
                var dom = new XmlDocument();
                dom.XmlResolver = null;
                //Remove any flashed out XML header & prefix.
                reply = RemoveNonXMLPrefix(reply);
                dom.LoadXml(reply);

                var appDatas = dom.GetElementsByTagName("AppData");

                using (Tracer.PNA.Block("Process XML for applications"))
                    foreach (XmlElement appData in appDatas)
                    {
                        string inName = GetValueFromElement(appData, "InName");
                        if (inName == r.IdWithinFarm)
                        {
                            ProcessXMLReplyForResource(appData, r, requiredDetails);
                        }
                    }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "XML processing threw exception");
            }

            return true;
        }

        #region Constructors, Factory, ID, IResourceFilter Members

        /// <summary>
        /// Values loaded from the store's registry key and written back there by the property
        /// setters below.
        /// </summary>
        private string description = "";
        private string StoreId = "";
        private bool _enabledByAdmin = true;
        /// <summary>
        /// A user choice that may be unset (null). The EnabledByAdmin and EnabledUserOverride
        /// setters compare Enabled before and after changing it or the admin flag.
        /// </summary>
        private bool? _enabledUserOverride = null;

        /// <summary>
        /// RefreshServerSuppliedConfig builds a throwaway instance with null state and key, used
        /// only to parse configuration.
        /// </summary>
        internal PNAgentClient(IGlobalState state, RegistryKey key)
            : base(state, key, Tracer.PNA)
        {
        }

        /// <summary>
        /// Builds a client from registry values, with the id taken from the key name after its last
        /// backslash. A missing enabledByAdmin counts as true and a missing
        /// ConfiguredByAdministrator as "False". Any exception, for example a missing configUrl
        /// leaving configURL null or a non-boolean enabledByAdmin, gives null. A scheme that
        /// PNAProviderFactory rejects also gives null.
        /// </summary>
        internal static PNAgentClient LoadPNAgentClient(IGlobalState state, RegistryKey key)
        {
            try
            {
                var result = new PNAgentClient(state, key)
                                 {
                                     id = Utils.SubStringAfterLast(key.Name, '\\'),
                                     configURL = newUri(GetStringValueFromRegistry(key, "configUrl", null)),
                                     farmName = GetStringValueFromRegistry(key, "name", null),

                                     _enabledUserOverride =
                                         Utils.ParseTriState(GetStringValueFromRegistry(key, "enabledUserOverride", null)),
                                     _enabledByAdmin =
                                         bool.Parse(GetStringValueFromRegistry(key, "enabledByAdmin", bool.TrueString))
                                           , configuredByAdministrator = GetStringValueFromRegistry(key, "ConfiguredByAdministrator", "False")
                                     , description = GetStringValueFromRegistry(key, "description", "")
                                     , StoreId = GetStringValueFromRegistry(key, "serviceRecordId", null)
                                 };

                if (!PNAProviderFactory.ValidScheme(result.configURL.Scheme))
                {
                    return null;
                }

                return result;
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "While loading provider from key {0}", key);
                return null;
            }
        }

        private static string GetStringValueFromRegistry(RegistryKey parent, string valueName, string defaultResult)
        {
            return parent.GetValue(valueName, defaultResult) as string;
        }

        /// <summary>
        /// Writes a new store's starting values to its key: enabled by admin, no user override,
        /// empty description. It then loads them back through LoadPNAgentClient, so it returns null
        /// in the same cases.
        /// </summary>
        internal static PNAgentClient CreatePNAgentClient(IGlobalState state, RegistryKey key, string farmName, Uri configURL, string configuredByAdministrator)
        {
            key.SetValue("name", farmName);
            key.SetValue("type", "PNA");
            key.SetValue("configUrl", configURL.ToString());
            key.SetValue("ConfiguredByAdministrator", configuredByAdministrator);
            key.SetValue("enabledByAdmin", bool.TrueString);
            key.SetValue("enabledUserOverride", "");
            key.SetValue("description", "");

            return LoadPNAgentClient(state, key);
        }

        public override IProviderFactory Factory
        {
            get { return PNAProviderFactory.Static; }
        }

        public override string ID
        {
            get { return id; }
        }

        /// <summary>
        /// Writes one string value under the store's key in the current-user hive. With no key
        /// path, or a key that cannot be opened, the value is kept only in memory.
        /// </summary>
        private void SaveStringToRegistry(string key, string value)
        {
            if (RegistryKeyUnderCU == null)
            {
                return;
            }
            const bool writable = true;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, writable))
            {
                if (k == null)
                {
                    return;
                }
                k.SetValue(key, value);
            }
        }

        public override string FriendlyName
        {
            get { return farmName; }
            set
            {
                // Each setter in this group persists the value and raises a change notice only
                // when the value actually changes, so assigning the same value does nothing.
                if (farmName != value)
                {
                    farmName = value;
                    SaveStringToRegistry("name", farmName);
                    NotifyPropertyChanged("FriendlyName");
                }
            }
        }

        public override string Description
        {
            get { return description; }
            set
            {
                if (description != value)
                {
                    description = value;
                    SaveStringToRegistry("description", description);
                    NotifyPropertyChanged("Description");
                }
            }
        }

        public override string ConfigURL
        {
            get { return configURL.ToString(); }
            set
            {
                // Compared as text against the current URL. A new value must parse as an absolute
                // URI, or the constructor throws before anything is saved.
                if (this.configURL == null || value != this.configURL.ToString())
                {
                    this.configURL = new Uri(value);
                    this.SaveStringToRegistry("configUrl", this.configURL.ToString());
                    this.NotifyPropertyChanged("ConfigURL");
                }
            }
        }

        public override string ServiceRecordId
        {
            get { return StoreId; }
            set
            {
                if (value != StoreId)
                {
                    StoreId = value;
                    SaveStringToRegistry("serviceRecordId", value);
                    ReInitSettings();
                }
            }
        }

        public override bool EnabledByAdmin
        {
            get { return _enabledByAdmin; }
            set
            {
                if (_enabledByAdmin != value)
                {
                    // Only a change in the combined Enabled value is announced, not every change
                    // of the admin flag.
                    var oldEnabled = Enabled;
                    _enabledByAdmin = value;
                    SaveStringToRegistry("enabledByAdmin", _enabledByAdmin.ToString());
                    if (oldEnabled != Enabled)
                        NotifyPropertyChanged("Enabled");
                }
            }
        }
        public override bool? EnabledUserOverride
        {
            get { return _enabledUserOverride; }
            set
            {
                if (_enabledUserOverride != value)
                {
                    var oldEnabled = Enabled;
                    _enabledUserOverride = value;
                    // A null override is saved as an empty string, matching what
                    // CreatePNAgentClient writes for a new store.
                    SaveStringToRegistry("enabledUserOverride", _enabledUserOverride.ToString());
                    if (oldEnabled != Enabled)
                        NotifyPropertyChanged_NoCheck("Enabled");
                }
            }
        }

        public override string ConfiguredByAdministator
        {
            get
            {
                // Reports "CLI" when the install-time configuration names this store's name and
                // configuration URL; otherwise it returns the stored value.
                if (Config.IsStoreAdminConfiguredAtInstall(this.FriendlyName, this.configURL))
                {
                    return "CLI";
                }
                return configuredByAdministrator;
            }
            set
            {
                if (value != configuredByAdministrator)
                {
                    configuredByAdministrator = value; 
                    SaveStringToRegistry("ConfiguredByAdministrator", value);
                }
            }
        }

        #endregion

        /// <summary>
        /// True when a credential manager exists with a type other than NoUser. Reading it may read
        /// configuration and create the manager.
        /// </summary>
        public bool GotCredentials
        {
            get
            {
                var c = this.cred;
                return c != null && c.CredentialType != CredentialType.NoUser;
            }
        }

        #region Login / Password Reset Support

        /// <summary>
        /// After the base reset, stored credentials are scrubbed through the cred property, which
        /// may create a manager just to scrub it.
        /// </summary>
        public override void Reset(bool clearPersistentCaches)
        {
            base.Reset(clearPersistentCaches);
            this.cred?.ScrubCredentials(true, false);
        }

        /// <summary>
        /// Runs a UI call on the given dispatcher and casts its result back to T. Without a
        /// dispatcher, it runs on the calling thread.
        /// </summary>
        private T ShowUI<T>(IDispatcher dispatcher, Func<T> func)
        {
            if (dispatcher == null)
                return func();

            return (T)dispatcher.Invoke(func);
        }

        private void LoginMessage(IDispatcher dispatcher, string message, MessageBoxImage icon)
        {
            ShowUI(dispatcher, () => CustomMessageBox.MessageBoxProvider.ShowTopMost(message, MessageBoxButton.OK, icon));
        }

        /// <summary>
        /// Prompts until the user supplies working credentials or gives up. The first prompt shows
        /// no message; later rounds first show one for the new problem. Example: BadCredentials
        /// prompts silently; if validation then fails with AccountLockedOut, the resource
        /// LoginFailedAccountLockedOut, or LoginFailure when missing, is shown before the next
        /// prompt. Any error not asking for new credentials ends the loop with Cancelled.
        /// </summary>
        private CredChangeStatus GetCredentials(CredentialsFailure credentialsProblem, IDispatcher dispatcher)
        {
            using (Tracer.PNA.Block("GetCredentials ID={0} credentialsProblem={1}", ID, credentialsProblem))
            {
                if (cred == null)
                    return CredChangeStatus.NoSupportedAuthMethod;

                var problem = credentialsProblem;
                var firstTime = true;
                CredChangeStatus status;
                while (true)
                {
                    switch (problem)
                    {
                        case CredentialsFailure.None:
                            status = ShowUI(dispatcher, () => this.cred.PromptUser());
                            break;
                        case CredentialsFailure.PasswordExpired:
                            // With no change method the user can only re-enter credentials, and
                            // from the second round on is told that changing the password is not
                            // allowed.
                            if (changePasswordMethod == ChangePasswordMethod.None)
                            {
                                if (!firstTime)
                                    LoginMessage(dispatcher, CommonResource.PasswordExpiredChangePasswordNotAllowed, MessageBoxImage.Error);

                                status = ShowUI(dispatcher, () => this.cred.PromptUser());
                            }
                            else
                            {
                                // With a change method, every round shows the information message
                                // and asks for a new password.
                                this.LoginMessage(dispatcher, CommonResource.PasswordExpiredChangePassword, MessageBoxImage.Information);
                                status = ShowUI(dispatcher, () => this.cred.PromptForNewPassword());
                            }
                            break;
                        default:
                            string resourceName = "LoginFailed" + problem.ToString();
                            string message = CommonResource.ResourceManager.GetString(resourceName)
                                             ?? CommonResource.LoginFailure;
                            if (!firstTime)
                                LoginMessage(dispatcher, message, MessageBoxImage.Error);

                            status = ShowUI(dispatcher, () => this.cred.PromptUser());
                            break;
                    }

                    firstTime = false;

                    if (status == CredChangeStatus.Cancelled)
                    {
                        Tracer.PNA.Trace("User cancelled login");
                        return CredChangeStatus.Cancelled;
                    }

                    // Validation uses the no-UI path, so a wrong answer comes back here as a
                    // CommsError and sets the problem for the next round.
                    try
                    {
                        this.ValidateCredentials(false);
                        Tracer.PNA.Trace("User supplied valid credentials");
                        return CredChangeStatus.CredsSupplied;
                    }
                    catch (CommsError e)
                    {
                        if (e.UpdateCredentialsAndRetry)
                        {
                            problem = e.CredentialsProblem;
                        }
                        else
                        {
                            Tracer.PNA.Error(e, "Exception thrown");
                            LoginMessage(dispatcher, CommonResource.LoginFailure, MessageBoxImage.Error);
                            return CredChangeStatus.Cancelled;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Error(e, "Exception thrown");
                        LoginMessage(dispatcher, CommonResource.LoginFailure, MessageBoxImage.Error);
                        return CredChangeStatus.Cancelled;
                    }
                }
            }
        }

        /// <summary>
        /// Scrubs stored credentials through the manager, keeping the user name when asked; with no
        /// manager nothing happens.
        /// </summary>
        public override void FlushCredentials(bool keepUsername)
        {
            var c = this.cred;
            if (c != null)
                c.ScrubCredentials(true, keepUsername);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Resource listing for the base provider is the full enumeration, including pre-launch
        /// entries and the mandatory override.
        /// </summary>
        protected override IList<IResource> GetResources(bool allowCredUi)
        {
            IList<IResource> result = EnumResources(allowCredUi);
            return result;
        }

        /// <summary>
        /// Folds a freshly loaded version of the same store into this instance and returns this, so
        /// existing references stay valid. A changed configuration URL resets configReadMode to
        /// None, so the next request rereads configuration. A changed name or URL disposes the
        /// credential manager. The enabled flags go through their setters, so they are persisted
        /// and announced as usual. Other provider types go to the base class.
        /// </summary>
        public override IProvider MergeChanges(IProvider newVersion)
        {
            if (newVersion is PNAgentClient)
            {
                var newClient = (PNAgentClient)newVersion;

                bool authenticationConfigChange = false;

                if (farmName != newClient.FriendlyName)
                {
                    farmName = newClient.FriendlyName;
                    NotifyPropertyChanged("FriendlyName");
                    authenticationConfigChange = true;
                }

                if (newClient.configURL != configURL)
                {
                    configURL = newClient.configURL;
                    NotifyPropertyChanged("ConfigURL");
                    configReadMode = ConfigMode.None;
                    authenticationConfigChange = true;
                }

                EnabledByAdmin = newClient.EnabledByAdmin;
                EnabledUserOverride = newClient.EnabledUserOverride;

                if (authenticationConfigChange && this._cred != null)
                {
                    this._cred.Dispose();
                    this._cred = null;
                }

                return this;
            }
            return base.MergeChanges(newVersion);
        }

        /// <summary>
        /// Before the base merge, a server resource matched with a local one takes over the local
        /// image file. It loses offline support when the local registry does not mark the app for
        /// offline deployment.
        /// </summary>
        protected override void MergeLocalResource(IResource rr, IResource ll)
        {
            var r = rr as PNAResource;
            if (r != null)
            {
                if (ll is LocalResource)
                {
                    r.RegisterLocalImageFile(((LocalResource)ll).RawImageFile);
                }

                if (r.SupportsOfflineUse && !Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(ll.LocalRegistryKey))
                {
                    Tracer.PNA.Trace("Note offline capable server app is marked as not-offline on client");
                    r.SupportsOfflineUse = false;
                }
            }

            base.MergeLocalResource(rr, ll);
        }

        #endregion

        /// <summary>
        /// Only this client's own PNAResources are cached, each as a resource element holding its
        /// server state; anything else is skipped without error.
        /// </summary>
        protected override void CacheResourceToXml(XmlElement parent, IResource r)
        {
            if (r is PNAResource && r.Provider == this)
            {
                var el = Utils.AppendChild(parent, "resource");
                ((PNAResource)r).SaveServerStateToXml(el);
            }
        }

        /// <summary>
        /// Tags the cache with the type name and the executing assembly's version, joined by a
        /// dash, so the tag changes whenever the assembly version does.
        /// </summary>
        protected override string CachingFileVersion()
        {
            return this.GetType().Name + "-" + Assembly.GetExecutingAssembly().GetName().Version;
        }

        #region Main logic

        /// <summary>
        /// Rebuilds a resource, tied to this client, from an element written by CacheResourceToXml.
        /// </summary>
        protected override IResource RestoreResourceFromXml(XmlElement el)
        {
            return new PNAResource(this, el);
        }

        #endregion

        #region Reconnect stuff
        /// <summary>
        /// Reconnects the user's sessions from this store when workspace control is on. It lists
        /// sessions with GetAvailableSessions, fetches a reconnect ICA file for each allowed one,
        /// writes a launch file and launches it. It also notes whether any session runs
        /// internalAppToLookFor, compared with the internal name read from each ICA file. Errors
        /// from listing (Cancelled, Failed) are returned as they are.
        /// </summary>
        public override ReconnectStatus ReconnectUserSessions(bool allowCredUi, string internalAppToLookFor)
        {
            using (Tracer.PNA.Block("ReconnectUserSessions"))
            {
                bool foundSessionWithInternalApp = false;

                int failedToLaunchCount = 0;

                if (!Config.SupportWorkspaceControl)
                {
                    Tracer.PNA.Trace("ReconnectUserSessions: Workspace control is not enabled");
                    return ReconnectStatus.Failed;
                }

                // Both session kinds are requested when WorkspaceControlReconnectAll is on;
                // otherwise only disconnected ones.
                var sessionType = ProviderBase.SessionState.DisconnectedAndActive;
                if (!Config.WorkspaceControlReconnectAll)
                {
                    sessionType = ProviderBase.SessionState.Disconnected;
                    Tracer.PNA.Trace("Reconnecting only disconnected sessions");
                }

                IList<Session> sessions;
                var getSessionsResult = GetAvailableSessions(allowCredUi, sessionType, out sessions);

                if (getSessionsResult != ReconnectStatus.OK)
                    return getSessionsResult;

                // Finally reconnect
                if (Config.FastConnectAPISupportEnabled)
                {
                    // FastConnect support is told the number of sessions before any of them is
                    // launched.
                    FastConnectAPISupport.FastConnectSupport.InitialiseFcIsReconnectInProgressSessionSupport(sessions.Count);
                }

                Tracer.PNA.Trace("SessionList contains:");
                foreach (var session in sessions)
                {
                    Tracer.PNA.Trace("SessionId = {0}", session.Id);
                    Tracer.PNA.Trace("    inName = {0}", session.inName);
                    Tracer.PNA.Trace("    hostId = {0}", session.hostId);
                    try
                    {
                        // Sessions whose app the passthrough helper does not allow are skipped and
                        // are not counted as failures.
                        if (!mstate.PassthroughHelper.IsAppLaunchAllowed(session.inName))
                        {
                            continue;
                        }

                        var url = "";
                        // The reconnect file and its launch URL are passed on to generate and
                        // launch a local launch file. Any exception here, including the HTML-reply
                        // WebException, counts as one failed launch.
                        var file = GetICAReconnectFile(session, allowCredUi, out url, false);

                        var ourFile = "";
                        ICALaunchUtils.GenerateLaunchFile(file, "", ref ourFile);
                        ICALaunchUtils.LaunchViaFile(ourFile, null, url);

                        var internalName = ICALaunchUtils.GetInternalNameFromICAFileContent(file);
                        if (!foundSessionWithInternalApp && internalAppToLookFor != null && internalName != null && internalAppToLookFor == internalName)
                        {
                            Tracer.PNA.Trace("Found internalApp: {0}", internalAppToLookFor);
                            foundSessionWithInternalApp = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Error(e, "Error launching the ICA file");
                        failedToLaunchCount++;
                    }
                }
                if (foundSessionWithInternalApp)
                {
                    return ReconnectStatus.ReconnectedToDesiredSession;
                }

                // Failed only when every listed session failed and there was at least one.
                // Example: three sessions, one skipped by passthrough and two failing, gives 2
                // failures against 3 sessions, so OK. An empty list is also OK.
                if (failedToLaunchCount == sessions.Count && failedToLaunchCount > 0)
                {
                    return ReconnectStatus.Failed;
                }

                return ReconnectStatus.OK;
            }
        }

        /// <summary>
        /// The display name is the credential manager's user name, null when there is no manager;
        /// the e-mail address is always empty.
        /// </summary>
        public override UserInfo GetUserInfo(bool allowCredUi)
        {
            return new UserInfo { DisplayName = this.cred?.UserName, EmailAddress = string.Empty };
        }

        /// <summary>
        /// Asks the reconnect URLs for this machine's sessions of the requested kinds and parses
        /// each AppData into a Session. Smartcard stores use the smartcard reconnect URL; others go
        /// through DoRequest and may prompt. A CommsError gives null sessions with Cancelled or
        /// Failed.
        /// </summary>
        public ReconnectStatus GetAvailableSessions(bool allowCredUi, SessionState sessionType, out IList<Session> sessions)
        {
            var sessionList = new List<Session>();

            using (Tracer.PNA.Block("GetAvailableSessions"))
            {
                InitFromConfigURL(!allowCredUi);

                var reply = "";
                var request =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<!DOCTYPE NFuseProtocol SYSTEM ""NFuse.dtd"">
<NFuseProtocol version=""4.1"">
  <RequestReconnectSessionData>
";
                request += "    <ClientName>" + Environment.MachineName + @"</ClientName>" + '\n';

                string currentIpAddr = null;
                string currentLocalHostName = Dns.GetHostName();
                IPHostEntry localAddresses = Dns.GetHostEntry(currentLocalHostName);
                // Uses the first local address that is not IPv6; with none, ClientAddress is left
                // out of the request.
                foreach (var addressEntry in localAddresses.AddressList)
                {
                    if (addressEntry.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        currentIpAddr = addressEntry.ToString();
                        break;
                    }
                }
                if (currentIpAddr != null)
                    request += "    <ClientAddress>" + currentIpAddr + @"</ClientAddress>" + '\n';
                // DisconnectedAndActive emits both SessionType elements, Disconnected and Active
                // one each.
                if (sessionType == SessionState.Disconnected || sessionType == SessionState.DisconnectedAndActive)
                    request += "    <SessionType>disconnected</SessionType>\n";
                if (sessionType == SessionState.DisconnectedAndActive || sessionType == SessionState.Active)
                    request += "    <SessionType>active</SessionType>\n";
                request += "    <ServerType>win32</ServerType>\n";

                var requestb =
@"  </RequestReconnectSessionData>
</NFuseProtocol>";


                Tracer.PNA.Trace("Do http request");

                try
                {
                    if (bSmartcardLogon)
                    {
                        var req = request + requestb;
                        var reqString = new StringBuilder(req.Length + 1);
                        reqString.Append(req);
                        try
                        {
                            Tracer.PNA.Trace("Do smartcard reconnect");
                            reply = CredManager.SmartcardSendAndReceiver(reconnectURL_smartcard, reqString);
                        }
                        catch (Exception e)
                        {
                            Tracer.PNA.Trace(e.Message);
                        }
                    }
                    else
                    {
                        reply = this.DoRequest(reconnectURL_integrated, reconnectURL_default, request, requestb, allowCredUi, false);
                    }
                }
                catch (CommsError e)
                {
                    // A cancelled credential prompt is reported separately from every other
                    // communication failure.
                    sessions = null;
                    if (e.CredentialsProblem == CredentialsFailure.Cancelled)
                        return ReconnectStatus.Cancelled;
                    return ReconnectStatus.Failed;
                }


                Tracer.PNA.Trace("Start XML processing");

                using (Tracer.PNA.Block("XML handling"))
                {
                    try
                    {
                        var dom = new XmlDocument();
                        dom.XmlResolver = null;
                        //Remove any flashed out XML header & prefix.
                        reply = RemoveNonXMLPrefix(reply);
                        dom.LoadXml(reply);
                        Tracer.PNA.Trace("loaded xml");

                        var appDataSets = dom.GetElementsByTagName("AppDataSet");

                        foreach (XmlElement appdataset in appDataSets)
                        {
                            var appDatas = appdataset.GetElementsByTagName("AppData");
                            Tracer.PNA.Trace("got AppData");
                            // <AppData type="Server">
                            foreach (XmlElement appData in appDatas)
                            {
                                var sessionId = GetValueFromElement(appData, "SessionId");
                                var inName = GetValueFromElement(appData, "InName");
                                var hostId = GetValueFromElement(appData, "HostId");
                                var session = new Session(sessionId, inName, hostId);
                                sessionList.Add(session);
                            }
                        }

                        Tracer.PNA.Trace("finished processing reply");
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Error(e, "PNAgentClient XML handling threw exception");
                    }
                }
            }

            // Sessions parsed before an XML error are kept, and the result is OK even when the
            // reply could not be parsed; the list may then be empty.
            sessions = sessionList;

            return ReconnectStatus.OK;
        }

        /// <summary>
        /// Builds a launch request that targets an existing session by host id and session id, plus
        /// this machine's name and first non-IPv6 address. It goes to the smartcard launch URL or
        /// through DoRequest, and the out URL matches the path used. The reply is traced in full
        /// and returned as raw ICA text.
        /// </summary>
        private string GetICAReconnectFile(Session sess, bool allowCredUI, out string url, bool isRequestForPreLaunch)
        {
            InitFromConfigURL(!allowCredUI);
            
            string reply = null;

            string req1 =
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<!DOCTYPE PNAgentResourceRequest SYSTEM ""NFuse.dtd""[]>
  <PNAgentResourceRequest>
  <Resource>" + SecurityElement.Escape(sess.inName) + @"</Resource>
    <ClientType>ica30</ClientType>
    <HostId type=""ima-host-id"">" + sess.hostId + @"</HostId>    <SessionId>" + sess.Id + @"</SessionId>    <ClientName>" + Environment.MachineName + @"</ClientName>
";
            var localHostName = Dns.GetHostName();
            
            string currentIpAddr = null;
            IPHostEntry localAddresses = Dns.GetHostEntry(localHostName);
            foreach (var addressEntry in localAddresses.AddressList)
            {
                if (addressEntry.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    currentIpAddr = addressEntry.ToString();
                    break;
                }
            }
            if (currentIpAddr != null)
                req1 += "    <ClientAddress>" + currentIpAddr + @"</ClientAddress>" + '\n';

            string req3 =
@"   <ICA_Options>
    <ICA_TemplateFile>default.ica</ICA_TemplateFile>
   </ICA_Options>
" +
 " </PNAgentResourceRequest>\n"
                ;
            if (bSmartcardLogon)
            {
                var req = req1 + req3;
                var reqString = new StringBuilder(req.Length + 1);
                reqString.Append(req);
                try
                {
                    Tracer.PNA.Trace("Do Smartcard Launch");
                    reply = CredManager.SmartcardSendAndReceiver(launchURL_smartcard, reqString);
                }
                catch (Exception e)
                {
                    Tracer.PNA.Trace(e.Message);
                }
            }
            else
            { 
                reply = this.DoRequest(launchURL_integrated, launchURL_default, req1, req3, allowCredUI, isRequestForPreLaunch);
            }

            // On error the server may return an HTML page instead of a valid reply.
            if (reply.StartsWith("<!DOCTYPE html"))
            {
                // ReconnectUserSessions catches this and counts it as a failed launch.
                throw new WebException("Unexpected invalid respose from the server. Content was HTML.");
            }

            url = bSmartcardLogon ? launchURL_smartcard.ToString() : launchURL_default.ToString();
            using (Tracer.PNA.Block("GetICAReconnectFile"))
            {
                Tracer.PNA.Trace("Reply is:");
                Tracer.PNA.Trace(reply);
            }
            return reply;
        }

        /// <summary>
        /// Reloads provider settings from the Properties subkey, where InitFromConfigXML writes
        /// display and reconnect values.
        /// </summary>
        protected override void ReInitSettings()
        {
            config.ReInit(RegistryKeyUnderCU + "\\Properties");
        }

        /// <summary>
        /// Returns the primary store id from the native helper, or an empty string when not
        /// registered or when the call throws. InitFromConfigXML compares it with StoreId to decide
        /// whether to write the reconnect mode.
        /// </summary>
        internal static string GetPrimaryStore()
        {
            var primaryStoreFlag = "";
            if (Config.RegisteredWithReceiver)
            {
                // Call get primaryStore function in SSP
                try
                {
                    primaryStoreFlag = NativeMethods.GetPrimaryStore();
                }
                catch (Exception e)
                {
                    Tracer.Misc.Error(e, "Error in AppReceiverShim SSP GetPrimaryStore");
                }
            }
            else
            {
                Tracer.Misc.Error("SSP not registered with Receiver");
            }
            return primaryStoreFlag;
        }

        #endregion

        #region smartcard removal action

        /// <summary>
        /// Written as a DWORD named SmartcardRemovalAction under the store's key, with these
        /// numbers as the stored values.
        /// </summary>
        internal enum SmartcardRemovalAction
        {
            NoAction = 0,
            DisconnectSession = 1,
            LogoffSession = 2
        }

        /// <summary>
        /// Stores 1 for DisconnectSession, 0 for NoAction and 2 otherwise. When the store's key
        /// cannot be opened nothing is written.
        /// </summary>
        private void setSmartcardRemovalAction(SmartcardRemovalAction action)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
            {
                if (key != null)
                {
                    key.SetValue("SmartcardRemovalAction",
                                    (action ==
                                     SmartcardRemovalAction.DisconnectSession)
                                        ? 1
                                        : ((action == SmartcardRemovalAction.NoAction) ? 0 : 2),
                                    RegistryValueKind.DWord);
                    Tracer.Misc.Trace("Smartcard removal policy is {0}", action);
                    key.Close();
                }
            }
        } 

        #endregion

        /// <summary>
        /// Fills the detail table once per process; None maps to an empty fragment, so it adds
        /// nothing to a request.
        /// </summary>
        static PNAgentClient()
        {
            ResourceDetails = new System.Collections.Generic.Dictionary<PNADetails, string>();
            ResourceDetails.Add(PNADetails.None, "");

            ResourceDetails.Add(PNADetails.BasicDetails, "    <DesiredDetails>defaults</DesiredDetails>\n");

            ResourceDetails.Add(PNADetails.AllIcons, "    <DesiredIconData size=\"48\"/>\n    <DesiredIconData size=\"32\"/>\n    <DesiredIconData size=\"16\"/>\n    <DesiredDetails>icon</DesiredDetails>\n");
            ResourceDetails.Add(PNADetails.Icon48, "    <DesiredIconData size=\"48\"/>\n");
            ResourceDetails.Add(PNADetails.Icon32, "    <DesiredIconData size=\"32\"/>\n");
            ResourceDetails.Add(PNADetails.Icon16, "    <DesiredIconData size=\"16\"/>\n");

            ResourceDetails.Add(PNADetails.RawIcon48, "    <DesiredIconData size=\"48\"/>\n");
            ResourceDetails.Add(PNADetails.RawIcon32, "    <DesiredIconData size=\"32\"/>\n");
            ResourceDetails.Add(PNADetails.RawIcon16, "    <DesiredIconData size=\"16\"/>\n");


            ResourceDetails.Add(PNADetails.LegacyIcon, "    <DesiredDetails>icon</DesiredDetails>\n");
            ResourceDetails.Add(PNADetails.FileTypes, "    <DesiredDetails>file-type</DesiredDetails>\n");
            ResourceDetails.Add(PNADetails.RadeOfflineMode, "    <DesiredDetails>rade-offline-mode</DesiredDetails>\n");
        }

        /// <summary>
        /// Turns a set of detail flags into request XML. Any icon flag first adds one icon-info
        /// element; then each set bit adds its fragment from the table. A bit without a table entry
        /// makes the lookup throw KeyNotFoundException.
        /// </summary>
        static private string DetailsRequestFragment(PNADetails requiredDetails)
        {
            string req = "";

            // Icon32 and RawIcon32 map to the same DesiredIconData element, so when both are set
            // RawIcon32 is dropped to avoid sending it twice.
            if ((requiredDetails & (PNADetails.Icon32 | PNADetails.RawIcon32)) == (PNADetails.Icon32 | PNADetails.RawIcon32))
                requiredDetails = requiredDetails & ~PNADetails.RawIcon32;

            if ((requiredDetails & (PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48 | 
                PNADetails.Icon16 | PNADetails.Icon32 | PNADetails.Icon48 | PNADetails.Icon256)) != 0)
                req += "    <DesiredDetails>icon-info</DesiredDetails>\n";
            
            // now include bits from a table translating the PNADetails enum into the equivalent PNA request 

            uint allDetails = (uint)requiredDetails;
            // Walks the set bits from lowest to highest. Example: 12 (binary 1100) gives 11, then
            // 12 & 11 = 8, then 8 ^ 12 = 4, so the bit worth 4 is used and cleared, leaving 8. The
            // next pass yields 8 and leaves 0, ending the loop.
            while (allDetails != 0)
            {
                // next 3 lines extract the very last bit set in the enum
                uint LastValue = (allDetails - 1);
                uint FirstPart = (allDetails & LastValue);
                uint SecondPart = FirstPart ^ allDetails;

                PNADetails useValue = (PNADetails)SecondPart;

                req += ResourceDetails[useValue]; // will throw on error

                allDetails &= ~SecondPart;
            }
            return req;
        }

        /// <summary>
        /// Copies one AppData element into a resource and returns false if anything throws, so
        /// EnumResources drops that resource. Settings marks a published app or desktop;
        /// ContentSettings marks content; otherwise the type is Unknownn, which also happens when
        /// Details is missing. Basic fields are read only when BasicDetails was requested, while
        /// icons and file types are read whenever present. The requested details are then recorded
        /// on the resource.
        /// </summary>
        private bool ProcessXMLReplyForResource(XmlElement e, PNAResource r, PNADetails requestedDetails)
        {
            PNADetails processedDetails = PNADetails.None;
            using (Tracer.PNA.Block(TraceKind.Detail, "ProcessXMLReply for {0}", r))
            {
                try
                {
                    XmlElement details = GetChildByName(e, "Details");

                    // Identifier the app resource type
                    XmlElement settings = GetChildByName(details, "Settings");
                    if (settings != null) // published resource
                    {
                        string disabled = settings.GetAttribute("appisdisabled");
                        if (disabled == "true")
                            r.State |= SubscriptionState.Hidden;

                        var isDesktop = settings.GetAttribute("appisdesktop");
                        if (isDesktop == "true")
                            r.ResourceType = ResourceType.HostedDesktop;
                        else
                            r.ResourceType = ResourceType.PublishedApp;
                    }
                    else
                    {
                        settings = GetChildByName(details, "ContentSettings");
                        if (settings == null)
                            r.ResourceType = ResourceType.Unknownn;
                        else
                            r.ResourceType = ResourceType.Content;
                    }

                    if ((requestedDetails & PNADetails.BasicDetails) == PNADetails.BasicDetails)
                    {
                        processedDetails |= PNADetails.BasicDetails;

                        string instance = GetValueFromElement(e, "InName");
                        if (r.IdWithinFarm == null)
                            Tracer.PNA.Trace(TraceKind.Detail, "ID={0}", instance);
                        r.IdWithinFarm = instance;

                        r.FriendlyName = GetValueFromElement(e, "FName");


                        bool gotClientType = false;

                        if (settings != null)
                        {
                            // Keeps at most one published category. An existing single entry is
                            // replaced only when it differs, a missing Folder clears the list, and
                            // any other count is rebuilt to just this folder.
                            string folder = GetValueFromElement(settings, "Folder");
                            if (folder == null)
                                r.PublishedCategories.Clear();
                            else if (r.PublishedCategories.Count == 1)
                            {
                                if (r.PublishedCategories[0] != folder)
                                    r.PublishedCategories[0] = folder;
                            }
                            else
                            {
                                r.PublishedCategories.Clear();
                                r.PublishedCategories.Add(folder);
                            }
                            r.StartmenuFolder = GetValueFromElement(settings, "AppInStartmenu");

                            //Info for desktop and startmenu
                            XmlElement appOnDesktop = GetChildByName(settings, "AppOnDesktop");
                            // Convert.ToBoolean throws on a value attribute that is not a boolean,
                            // failing the whole resource.
                            if (appOnDesktop != null)
                                r.ShowOnDesktop = Convert.ToBoolean(appOnDesktop.GetAttribute("value"));

                            XmlElement appInStartmenu = GetChildByName(settings, "AppInStartmenu");
                            if (appInStartmenu != null)
                                r.ShowOnStartmenu = Convert.ToBoolean(appInStartmenu.GetAttribute("value"));

                            // Description handling

                            string rawDescription = GetValueFromElement(settings, "Description");
                            // The description yields cleaned text, keywords that set the
                            // recommended mode, and properties for the online prompt mode. The
                            // combined keyword and property string becomes the resource's
                            // keywords.
                            ParsedDescription parsedDescription = ParseDescription(rawDescription);
                            r.Description = parsedDescription.CleanedDescription;
                            r.Recommended = this.ParseRecommendedModeFromKeywords(parsedDescription.Keywords);
                            r.ObrotroOnlinePromptMode = ParseObrotroOnlinePromptMode(parsedDescription.Properties);
                            // now set the keywords
                            r.Keywords = parsedDescription.KeywordAndPropertyString;

                            r.contentAddress = GetValueFromElement(settings, "ContentAddress");

                            // guess the client type from the keywords.
                            string impliedClientType =
                                InstallAPI.ImpliedClientTypeFromKeywords(parsedDescription.Keywords);
                            // A client type implied by the keywords replaces the ClientType
                            // elements; only without it are those elements added one by one.
                            if (impliedClientType != null)
                            {
                                r.AddClientType(impliedClientType);
                                gotClientType = true;
                            }
                        }
                        if (!gotClientType)
                        {
                            for (XmlNode n = e.FirstChild; n != null; n = n.NextSibling)
                            {
                                if (n is XmlElement && ((XmlElement) n).Name == "ClientType")
                                {
                                    r.AddClientType(n.InnerText);
                                }
                            }
                        }
                    }

                    string imageURL = GetValueFromElement(details, "ImageURL");
                    if (imageURL != null)
                    {
                        // An image URL the resource accepts counts as all three display icon
                        // sizes.
                        if (r.SetImageFromURL(imageURL))
                            processedDetails |= PNADetails.Icon16 | PNADetails.Icon32 | PNADetails.Icon48;
                    }

                    string icoURL = GetValueFromElement(details, "IcoURL");
                    if (icoURL != null)
                    {
                        if (r.SetIcoFromURL(icoURL))
                            processedDetails |= PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48;
                    }

                    foreach (XmlElement iconEl in e.GetElementsByTagName("IconData"))
                    {
                        string rawImage = iconEl.InnerText;

                        // int.Parse throws when size or bpp is missing or not a number, which
                        // fails the whole resource.
                        int size = int.Parse(iconEl.GetAttribute("size"));
                        int bpp = int.Parse(iconEl.GetAttribute("bpp"));
                        string format = iconEl.GetAttribute("format");

                        if (r.SetIcon(rawImage, size, bpp, format))
                        {
                            // Only sizes 16, 32 and 48 are marked as received; other sizes are
                            // passed to SetIcon but not recorded.
                            if (size == 32)
                                processedDetails |= PNADetails.Icon32 | PNADetails.RawIcon32;
                            else if (size == 48)
                                processedDetails |= PNADetails.Icon48 | PNADetails.RawIcon48;
                            else if (size == 16)
                                processedDetails |= PNADetails.Icon16 | PNADetails.RawIcon16;
                        }
                    }

                    string icon = GetValueFromElement(e, "Details", "Icon");
                    if (icon != null)
                    {
                        // The legacy Details/Icon is applied only when no 32-pixel icon arrived
                        // already, but it is always recorded as received.
                        if ((processedDetails & PNADetails.Icon32) == 0)
                            r.SetIcon(icon);

                        processedDetails |= PNADetails.Icon32 | PNADetails.RawIcon32 | PNADetails.LegacyIcon;
                    }

                    foreach (XmlElement fileTypeElement in e.GetElementsByTagName("FileType"))
                    {
                        processedDetails |= PNADetails.FileTypes;

                        string name = fileTypeElement.GetAttribute("name");
                        string description = GetValueFromElement(fileTypeElement, "Description");
                        string parameters = GetValueFromElement(fileTypeElement, "Parameters");
                        var ft = new FileType(name, description, parameters);
                        foreach (XmlElement extensionElement in fileTypeElement.GetElementsByTagName("FileExtension"))
                        {
                            var ex = new FileExtension(extensionElement.InnerText);
                            ft.Extensions.Add(ex);
                        }
                        r.AddFileType(ft);
                    }

                    // legacy
                    if ((requestedDetails & PNADetails.RadeOfflineMode) != 0)
                    {
                        // A requested offline mode that is missing from the element is stored as
                        // "none".
                        r.RadeOfflineMode = GetValueFromElement(e, "RadeOfflineMode");
                        if (r.RadeOfflineMode == null)
                            r.RadeOfflineMode = "none";
                    }

                    r.NoteCheckedOnNetwork(requestedDetails);

                    return true;
                }
                catch (Exception ex)
                {
                    Tracer.PNA.Error(ex, "Exception parsing resource details {0} ", r);
                    return false;
                }
            }
        }

        private static ParsedDescription ParseDescription(string rawDescription)
        {
            var parser = new DescriptionParser();
            var parsedDescription = parser.ParseDescription(rawDescription);
            return parsedDescription;
        }

        private RecommendedMode ParseRecommendedModeFromKeywords(IEnumerable<string> keywords)
        {
            // Mandatory wins over recommended. "mandatory" must match exactly, while "Recommended"
            // and "Featured" ignore case. Example: keywords {"featured"} give Recommended, and
            // none of these gives Optional. TreatAsMandatory makes every resource mandatory.
            bool isMandatory = Settings.TreatAsMandatory ||
                (keywords != null && keywords.Contains("mandatory"));
            bool isRecommended =
                (keywords != null &&
                 keywords.ContainsAny(recommendedKeywords, StringComparer.OrdinalIgnoreCase));

            if (isMandatory)
                return RecommendedMode.Mandatory;

            if (isRecommended)
                return RecommendedMode.Recommended;

            return RecommendedMode.Optional;
        }

        private static ObrotroOnlinePromptMode? ParseObrotroOnlinePromptMode(Properties descriptionFieldProperties)
        {
             // Without description properties, the parser receives an empty sequence.
             var obrotroOnlinePromptModeValues = descriptionFieldProperties != null
                                                    ? descriptionFieldProperties.GetPropertyValues("ObrotroOnlinePromptMode")
                                                    : Enumerable.Empty<string>();
            return ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(obrotroOnlinePromptModeValues, Tracer.PNA);
        }

        #region XML utilities


        /// <summary>
        /// Follows a path of element names one level at a time, taking the first child with the
        /// exact name at each step. Example: ("Request", "Enumeration", "Location") descends three
        /// levels. Any missing step or a null start gives null, and no names return the start
        /// element.
        /// </summary>
        internal static XmlElement GetChildByName(XmlElement e, params string[] names)
        {
            if (e == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                bool found = false;
                for (XmlNode n = e.FirstChild; n != null; n = n.NextSibling)
                {
                    if (n is XmlElement && ((XmlElement) n).Name == names[i])
                    {
                        e = (XmlElement) n;
                        found = true;
                        break;
                    }
                }
                if (!found)
                    return null;
            }
            return e;
        }

        private static string GetValueFromElement(XmlElement e, params string[] names)
        {
            // Returns the inner text of the element at the path, or null when the path does not
            // exist; an existing but empty element gives an empty string.
            e = GetChildByName(e, names);
            if (e == null) return null;
            return e.InnerText;
        }

        #endregion
    }
}
