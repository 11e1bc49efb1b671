using Microsoft.Win32;

namespace Dazzle.Model {
    public interface IProviderFactory {
        // Must be able to load from the Registry Hive key profided
        IProvider Load(IGlobalState state, RegistryKey key);

        // Should create and fill out all the information it needs
        IProvider Create(IGlobalState state, RegistryKey parentKey, string name,
            string configURL, string fromAdmin);
        bool ValidateURLFormat(string configURL);
        /// <summary>
        /// actualURLValidated can differ from the entered URL. useNetwork false limits the check to
        /// the format.
        /// </summary>
        ValidateURLStatus ValidateURLEnteredByUser(string configURL,
            out string actualURLValidated, bool useNetwork);
    }
} // end namespace
