/*
 * Holds a resource's server-sent description and its local install state as observable properties.
 * Every settable property goes through Set, which assigns and notifies only when the value
 * differs. DetailsGot and DetailsAttempted are bit sets: GetDetails asks Provider_GetDetails only
 * for bits not yet attempted, and CacheImage writes a PNG, marks that size as got and raises the
 * matching ImageFile change. SaveServerStateToXml and the XmlElement constructor form a pair that
 * must agree on element names. MergeFromNewerVersion copies the server fields and leaves State,
 * LocalRegistryKey and DisplayOrder untouched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Dazzle.BaseClassLibrary.Collections.Specialized;
using Dazzle.Install;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// A resource's state and the images cached for it. It keeps which details (icons and the
    /// like) it holds and which it has already asked its provider for, so each is fetched once, and
    /// stores images under Config.ImageCacheDir. Its server state can be written to XML and read
    /// back.
    /// </summary>
    public abstract class ResourceImageCacheBase : ObservableBase, IResource
    {
        internal string rid;
        internal IProvider provider;
        string friendlyName;
        string description;
        string launchCommandLine;
        string startmenuFolder;
        string localRegistryKey;
        string localThumbprint;
        string keywords;
        string localImageFile;
        bool showOnDesktop;
        bool showOnStartmenu;
        bool isPreLaunchResource;
        bool isLaunching;
        bool preLaunchSuccess;
        /// <summary>
        /// Starts true, so a resource counts as usable offline until it is told otherwise.
        /// </summary>
        bool supportsOfflineUse = true;
        SubscriptionState state;
        ServerSubscriptionState serverState;
        ResourceType resourceType;
        RecommendedMode recommended;
        ObrotroOnlinePromptMode? obrotroOnlinePromptMode;
        IComparable displayOrder;
        IComparable serverSideDisplayOrder;
        /// <summary>
        /// Starts as NullProgressInfo.Singleton rather than null.
        /// </summary>
        IProgressInfo progress = NullProgressInfo.Singleton;

        protected ResourceImageCacheBase()
        {
        }

        /// <summary>
        /// Restores what SaveServerStateToXml wrote.
        /// </summary>
        protected ResourceImageCacheBase(XmlElement e)
        {
            // Child returns null for a missing element, so optional strings that were left out
            // come back null. The bool, enum and uint fields use Parse, which throws on null, so
            // their elements must always be present.
            friendlyName = Child(e, "FriendlyName");
            description = Child(e, "Description");
            launchCommandLine = Child(e, "LaunchCommandLine");
            startmenuFolder = Child(e, "StartmenuFolder");
            keywords = Child(e, "Keywords");
            // bool.ToString writes True or False, and bool.Parse reads either back.
            showOnDesktop = bool.Parse(Child(e, "ShowOnDesktop"));
            showOnStartmenu = bool.Parse(Child(e, "ShowOnStartmenu"));
            isPreLaunchResource = bool.Parse(Child(e, "IsPreLaunchResource"));
            resourceType = (ResourceType)Enum.Parse(typeof(ResourceType), Child(e, "ResourceType"));
            recommended = (RecommendedMode)Enum.Parse(typeof(RecommendedMode), Child(e, "Recommended"));
            serverState = (ServerSubscriptionState)Enum.Parse(typeof(ServerSubscriptionState), Child(e, "ServerState"));
            string promptMode = Child(e, "ObrotroOnlinePromptMode");
            if (promptMode != null)
                obrotroOnlinePromptMode = (ObrotroOnlinePromptMode)Enum.Parse(typeof(ObrotroOnlinePromptMode), promptMode);
            // GetElementsByTagName searches all descendants, not only direct children. The fields
            // are set directly, so no change events fire during restore.
            foreach (XmlElement category in e.GetElementsByTagName("Category"))
                PublishedCategories.Add(category.InnerText);
            // The flags are stored as numbers, so a restored resource still knows what it fetched
            // and attempted and does not ask the provider again.
            DetailsGot = (Details)uint.Parse(Child(e, "DetailsGot"));
            DetailsAttempted = (Details)uint.Parse(Child(e, "DetailsAttempted"));
        }

        static string Child(XmlElement e, string name)
        {
            return Utils.GetChildByTagName(e, name)?.InnerText;
        }

        /// <summary>
        /// Null optional strings are left out so they read back as null. FriendlyName, Description
        /// and every field that is read with Parse are always written.
        /// </summary>
        public virtual void SaveServerStateToXml(XmlElement e)
        {
            Utils.AppendChild(e, "FriendlyName").InnerText = friendlyName;
            Utils.AppendChild(e, "Description").InnerText = description;
            if (launchCommandLine != null)
                Utils.AppendChild(e, "LaunchCommandLine").InnerText = launchCommandLine;
            if (startmenuFolder != null)
                Utils.AppendChild(e, "StartmenuFolder").InnerText = startmenuFolder;
            if (keywords != null)
                Utils.AppendChild(e, "Keywords").InnerText = keywords;
            Utils.AppendChild(e, "ShowOnDesktop").InnerText = showOnDesktop.ToString();
            Utils.AppendChild(e, "ShowOnStartmenu").InnerText = showOnStartmenu.ToString();
            Utils.AppendChild(e, "IsPreLaunchResource").InnerText = isPreLaunchResource.ToString();
            Utils.AppendChild(e, "ResourceType").InnerText = resourceType.ToString();
            Utils.AppendChild(e, "Recommended").InnerText = recommended.ToString();
            Utils.AppendChild(e, "ServerState").InnerText = serverState.ToString();
            // ToString on the nullable gives the enum name, which Enum.Parse in the constructor
            // reads back.
            if (obrotroOnlinePromptMode != null)
                Utils.AppendChild(e, "ObrotroOnlinePromptMode").InnerText = obrotroOnlinePromptMode.ToString();
            foreach (string category in PublishedCategories)
                Utils.AppendChild(e, "Category").InnerText = category;
            Utils.AppendChild(e, "DetailsGot").InnerText = ((uint)DetailsGot).ToString();
            Utils.AppendChild(e, "DetailsAttempted").InnerText = ((uint)DetailsAttempted).ToString();
        }

        /// <summary>
        /// Stores value and notifies when it changed.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values, including two nulls, return early, so no event fires and PNAResource's
            // cached thumbprint is kept.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            // CallerMemberName supplies the calling property's name; for example, FriendlyName's
            // setter passes "FriendlyName", which passes the property-name check.
            NotifyPropertyChanged(propertyName);
        }

        #region Identity and text

        public virtual string RID => rid;
        public virtual IProvider Provider => provider;
        public string FriendlyName { get => friendlyName; set => Set(ref friendlyName, value); }
        public string Description { get => description; set => Set(ref description, value); }
        public string Keywords { get => keywords; set => Set(ref keywords, value); }
        /// <summary>
        /// Empty here. PNAResource derives it from its client types, and the value feeds that
        /// class's thumbprint.
        /// </summary>
        public virtual string ExtensionClientTypes => "";
        public string SubscriptionResponseReason { get; protected set; }
        public string StoreToolTip => Description;
        public string MyAppToolTip => FriendlyName;
        public ObrotroOnlinePromptMode? ObrotroOnlinePromptMode { get => obrotroOnlinePromptMode; set => Set(ref obrotroOnlinePromptMode, value); }

        #endregion

        #region Placement and launch

        public string LaunchCommandLine { get => launchCommandLine; set => Set(ref launchCommandLine, value); }
        public string StartmenuFolder { get => startmenuFolder; set => Set(ref startmenuFolder, value); }
        public bool ShowOnDesktop { get => showOnDesktop; set => Set(ref showOnDesktop, value); }
        public bool ShowOnStartmenu { get => showOnStartmenu; set => Set(ref showOnStartmenu, value); }
        public ObservableCollection<string> PublishedCategories { get; } = new ObservableCollection<string>();
        public ResourceType ResourceType { get => resourceType; set => Set(ref resourceType, value); }
        public RecommendedMode Recommended { get => recommended; set => Set(ref recommended, value); }
        public bool IsPreLaunchResource { get => isPreLaunchResource; set => Set(ref isPreLaunchResource, value); }
        public bool IsLaunching { get => isLaunching; set => Set(ref isLaunching, value); }
        public bool PreLaunchSuccess { get => preLaunchSuccess; set => Set(ref preLaunchSuccess, value); }
        public IComparable DisplayOrder { get => displayOrder; set => Set(ref displayOrder, value); }
        public IComparable ServerSideDisplayOrder { get => serverSideDisplayOrder; set => Set(ref serverSideDisplayOrder, value); }
        public IProgressInfo Progress { get => progress; set => Set(ref progress, value); }

        public virtual bool HaveSuitableClient => true;
        public virtual bool SupportsOfflineUse { get => supportsOfflineUse; set => Set(ref supportsOfflineUse, value); }
        protected virtual bool ShowAsOfflineInUI => SupportsOfflineUse;
        public virtual bool SupportsFallbackFromOffline => false;
        public virtual bool SupportsServerSideSubscription => false;
        public virtual IEnumerable<string> FileExtensions => Enumerable.Empty<string>();

        #endregion

        #region Subscription and install

        public SubscriptionState State { get => state; set => Set(ref state, value); }
        public ServerSubscriptionState ServerState { get => serverState; set => Set(ref serverState, value); }
        /// <summary>
        /// Both answers come from the current State through its extension methods, not from
        /// ServerState.
        /// </summary>
        public bool CanSubscribe => state.CanSubscribe();
        public bool CanUnSubscribe => state.CanUnsubscribe();

        /// <summary>
        /// Where the app is installed, under HKCU; setting it drops the thumbprint read from
        /// there.
        /// </summary>
        public string LocalRegistryKey
        {
            get => localRegistryKey;
            set
            {
                // The cached thumbprint is cleared before the key is stored, so the next
                // LocalThumbprint read uses the new key. This happens even when the key is
                // unchanged, in which case Set raises no event.
                localThumbprint = null;
                Set(ref localRegistryKey, value);
            }
        }

        /// <summary>
        /// The thumbprint saved when the app was installed, read from its registry entry unless one
        /// was set.
        /// </summary>
        public string LocalThumbprint
        {
            get
            {
                // The registry is read only when nothing is cached and the key is non-empty. A
                // missing subkey or a non-string Thumbprint value leaves the cache null, so the
                // next get tries again.
                if (localThumbprint == null && !string.IsNullOrEmpty(localRegistryKey))
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(localRegistryKey))
                        localThumbprint = key?.GetValue("Thumbprint") as string;
                return localThumbprint;
            }
            set => Set(ref localThumbprint, value);
        }

        public virtual string GetThumbprint()
        {
            return null;
        }

        public virtual bool RequiresReinstall()
        {
            return false;
        }

        /// <summary>
        /// A resource the provider does not install itself is there already.
        /// </summary>
        public virtual InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI)
        {
            return InstallerJob.Status.NotApplicable;
        }

        /// <summary>
        /// Subscribing is kept here: the server's state follows and the data comes back as sent.
        /// </summary>
        public ISubscriptionData Subscribe(ISubscriptionData subscriptionData, bool allowCredUi)
        {
            ServerState = ServerSubscriptionState.Subscribed;
            return new SubscriptionData(subscriptionData);
        }

        public void Unsubscribe(bool allowCredUi)
        {
            // Uninstall runs first, then the local state is marked not subscribed, then the server
            // state is set. If Uninstall throws, both states stay as they were.
            InstallAPI.Uninstall(this);
            this.MarkNotSubscribed();
            ServerState = ServerSubscriptionState.NotSubscribed;
        }

        public void SetServerDisplayOrder(bool allowCredUi)
        {
            // Only copies the local DisplayOrder into ServerSideDisplayOrder, which raises a
            // change event when the two differ.
            ServerSideDisplayOrder = DisplayOrder;
        }

        /// <summary>
        /// Takes what the server says about the resource from its newer version; the local state
        /// stays.
        /// </summary>
        public virtual void MergeFromNewerVersion(IResource newVersion)
        {
            // Each assignment goes through Set, so only the fields that really changed raise
            // events.
            FriendlyName = newVersion.FriendlyName;
            Description = newVersion.Description;
            Keywords = newVersion.Keywords;
            LaunchCommandLine = newVersion.LaunchCommandLine;
            StartmenuFolder = newVersion.StartmenuFolder;
            ShowOnDesktop = newVersion.ShowOnDesktop;
            ShowOnStartmenu = newVersion.ShowOnStartmenu;
            ResourceType = newVersion.ResourceType;
            Recommended = newVersion.Recommended;
            ObrotroOnlinePromptMode = newVersion.ObrotroOnlinePromptMode;
            IsPreLaunchResource = newVersion.IsPreLaunchResource;
            ServerState = newVersion.ServerState;
            ServerSideDisplayOrder = newVersion.ServerSideDisplayOrder;
            // The categories are replaced only when the sequence differs, so an unchanged list
            // raises no collection events. Clear followed by Add raises a reset and then one add
            // per category.
            if (!PublishedCategories.SequenceEqual(newVersion.PublishedCategories))
            {
                PublishedCategories.Clear();
                foreach (string category in newVersion.PublishedCategories)
                    PublishedCategories.Add(category);
            }
        }

        #endregion

        #region Details and images

        /// <summary>
        /// DetailsGot holds what was received; DetailsAttempted holds what was asked for or
        /// received. NoteDetailsGot sets both, so while only the helpers below change them, every
        /// got bit is also an attempted bit.
        /// </summary>
        protected Details DetailsGot { get; private set; }
        protected Details DetailsAttempted { get; private set; }

        protected void NoteDetailsGot(Details details)
        {
            DetailsGot |= details;
            DetailsAttempted |= details;
        }

        protected void NoteCheckedFromNetwork(Details details)
        {
            DetailsAttempted |= details;
        }

        protected void ResetDetailsToGetFromNetwork(Details details)
        {
            // Clearing the bits from both sets lets GetDetails ask the provider for them again.
            DetailsGot &= ~details;
            DetailsAttempted &= ~details;
        }

        /// <summary>
        /// Asks the provider for the details not yet asked for.
        /// </summary>
        protected void GetDetails(Details details, bool allowCredUI)
        {
            // Example: a request for Icon16|Icon32 after Icon16 was attempted asks only for
            // Icon32. If every bit was already attempted, the provider is not called.
            Details missing = details & ~DetailsAttempted;
            if (missing == Details.None)
                return;
            Provider_GetDetails(missing, allowCredUI);
            // The bits are marked attempted after the call whether or not data came back, so a
            // fruitless fetch is not repeated until a reset. If Provider_GetDetails throws,
            // nothing is marked and the next call retries.
            NoteCheckedFromNetwork(missing);
        }

        /// <summary>
        /// Fetches details from the provider; a resource without a provider's network has none
        /// to fetch.
        /// </summary>
        protected virtual void Provider_GetDetails(Details getFromNetwork, bool allowCredUI)
        {
        }

        protected virtual string iconKey(Details type)
        {
            // The RID's ImageFileCache key plus the detail name, such as "<key>-Icon32". Overrides
            // may key by content instead.
            return ImageFileCache.GetKey(RID) + "-" + type;
        }

        string CachedImageFile(Details size)
        {
            // The key passes through InstallAPI.SafeName before it becomes a file name under
            // Config.ImageCacheDir.
            return Path.Combine(Config.ImageCacheDir, InstallAPI.SafeName(iconKey(size)) + ".png");
        }

        protected void CacheImage(Details size, Image image)
        {
            // CreateDirectory does nothing when the folder already exists, so this call runs on
            // every save.
            Directory.CreateDirectory(Config.ImageCacheDir);
            image.Save(CachedImageFile(size), ImageFormat.Png);
            // The save comes first, so a size is marked got only once its file is written. A
            // failed save throws before the bit is set.
            NoteDetailsGot(size);
            // The event name is the detail name with "Icon" cut off; for example, Icon32 gives
            // "ImageFile32", which matches the properties below. Only details whose names start
            // with Icon can be cached this way.
            NotifyPropertyChanged_NoCheck("ImageFile" + size.ToString().Substring("Icon".Length));
        }

        /// <summary>
        /// An image of the installed app, shown until one is cached.
        /// </summary>
        public void RegisterLocalImageFile(string file)
        {
            localImageFile = file;
        }

        string ImageFile(Details size)
        {
            string cached = CachedImageFile(size);
            // A cached file wins over the registered local image. With neither, the result is
            // null.
            return File.Exists(cached) ? cached : localImageFile;
        }

        public string ImageFile16 => ImageFile(Details.Icon16);
        public string ImageFile32 => ImageFile(Details.Icon32);
        public string ImageFile48 => ImageFile(Details.Icon48);
        public string ImageFile256 => ImageFile(Details.Icon256);

        #endregion
    }
}
