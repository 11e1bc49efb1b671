/*
 * Creates and reloads PNAgent providers and validates store URLs. Create gives each new store a
 * fresh subkey under the parent key, Load reloads a store from an existing key, and both hand the
 * key to PNAgentClient. URL checks accept only absolute http, https and file URLs. The user-entry
 * check can also fetch the URL and require a Request/Enumeration/Location element in the returned
 * XML.
 */
using System;
using System.Xml;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Microsoft.Win32;

namespace Dazzle.PNAgent
{
    /// <summary>
    /// Makes and loads PNAgent stores for the host, each under a registry key of its own.
    /// </summary>
    public class PNAProviderFactory : IProviderFactory
    {
        public static IProviderFactory Static { get; } = new PNAProviderFactory();

        static IAuthManagerConnection authConnection;

        /// <summary>
        /// The connection to AuthManager that the stores' requests authenticate through, made on
        /// first use.
        /// </summary>
        public static IAuthManagerConnection AuthConnection
        {
            get
            {
                // Locking on the type makes the setup run only once even when several threads ask
                // at the same time. Initialise always runs before CreateConnection.
                lock (typeof(PNAProviderFactory))
                {
                    if (authConnection == null)
                    {
                        AuthManager.Initialise();
                        authConnection = AuthManager.CreateConnection();
                    }
                    return authConnection;
                }
            }
        }

        public static bool ValidScheme(string scheme)
        {
            return scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps || scheme == Uri.UriSchemeFile;
        }

        public IProvider Load(IGlobalState state, RegistryKey key)
        {
            return PNAgentClient.LoadPNAgentClient(state, key);
        }

        public IProvider Create(IGlobalState state, RegistryKey parentKey, string name, string configURL, string fromAdmin)
        {
            // The "N" format gives 32 hex digits without dashes. The using block disposes the key
            // once CreatePNAgentClient returns.
            using (RegistryKey key = parentKey.CreateSubKey(Guid.NewGuid().ToString("N")))
                return PNAgentClient.CreatePNAgentClient(state, key, name, new Uri(configURL), fromAdmin);
        }

        public bool ValidateURLFormat(string configURL)
        {
            Uri url;
            return Uri.TryCreate(configURL, UriKind.Absolute, out url) && ValidScheme(url.Scheme);
        }

        /// <summary>
        /// Checks the format and scheme, and with the network that the URL serves a config.xml
        /// naming an enumeration location.
        /// </summary>
        public ValidateURLStatus ValidateURLEnteredByUser(string configURL, out string actualURLValidated, bool useNetwork)
        {
            // Early failures hand back the input unchanged. Once parsing succeeds, the normalised
            // Uri.ToString form is handed back, even if the network check then fails.
            actualURLValidated = configURL;
            Uri url;
            if (!Uri.TryCreate(configURL, UriKind.Absolute, out url))
                return ValidateURLStatus.InvalidFormat;
            if (!ValidScheme(url.Scheme))
                return ValidateURLStatus.UnsupportedScheme;
            actualURLValidated = url.ToString();
            if (!useNetwork)
                return ValidateURLStatus.OK;
            try
            {
                // A null XmlResolver keeps the parser from fetching external DTDs or entities.
                var config = new XmlDocument { XmlResolver = null };
                config.LoadXml(Utils.TimedWebClientDownloadString(url, Config.ServerTimeoutShort));
                return PNAgentClient.GetChildByName(config.DocumentElement, "Request", "Enumeration", "Location") != null
                    ? ValidateURLStatus.OK
                    : ValidateURLStatus.Unreachable;
            }
            catch (Exception e) when (e is System.Net.WebException || e is XmlException || e is System.IO.IOException)
            {
                // Only network, XML and I/O failures count as unreachable; any other exception
                // reaches the caller.
                return ValidateURLStatus.Unreachable;
            }
        }
    }
}
