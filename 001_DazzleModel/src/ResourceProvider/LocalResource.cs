using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// An app installed on this machine, known from its registry entry rather than from a store.
    /// </summary>
    public class LocalResource : ResourceImageCacheBase
    {
        public LocalResource(IProvider provider, string rid, SubscriptionState state, string friendlyName, string description,
            string rawImageFile, string launchCommandLine, string localRegistryKey, string localThumbprint,
            bool showOnDesktop, bool showOnStartmenu, string startmenuFolder)
        {
            this.provider = provider;
            this.rid = rid;
            State = state;
            FriendlyName = friendlyName;
            Description = description;
            RawImageFile = rawImageFile;
            RegisterLocalImageFile(rawImageFile);
            LaunchCommandLine = launchCommandLine;
            LocalRegistryKey = localRegistryKey;
            if (localThumbprint != null)
                LocalThumbprint = localThumbprint;
            ShowOnDesktop = showOnDesktop;
            ShowOnStartmenu = showOnStartmenu;
            StartmenuFolder = startmenuFolder;
        }

        /// <summary>
        /// The app's image file on this machine.
        /// </summary>
        public string RawImageFile { get; private set; }
    }
}
