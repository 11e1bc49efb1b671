using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using Dazzle.DB;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// What every store shares: its registry key and settings, the refresh that merges its
    /// resources into the host's list, and the XML cache of its resources, which a refresh can
    /// serve from instead of the network.
    /// </summary>
    public abstract class ProviderBase : ObservableBase, IProvider
    {
        public enum SessionState
        {
            Disconnected,
            Active,
            DisconnectedAndActive
        }

        protected readonly IGlobalState mstate;
        protected readonly ProviderSettings config;
        readonly TraceCategory tracer;

        protected ProviderBase(IGlobalState state, RegistryKey key, TraceCategory tracer)
        {
            mstate = state;
            this.tracer = tracer;
            string userRoot = Registry.CurrentUser.Name + "\\";
            if (key != null && key.Name.StartsWith(userRoot, StringComparison.OrdinalIgnoreCase))
                RegistryKeyUnderCU = key.Name.Substring(userRoot.Length);
            config = new ProviderSettings(RegistryKeyUnderCU == null ? null : RegistryKeyUnderCU + "\\Properties");
            Directory.CreateDirectory(Config.CacheDirectory);
        }

        /// <summary>
        /// The store's key under HKCU; null for a store without one.
        /// </summary>
        public string RegistryKeyUnderCU { get; private set; }

        public abstract IProviderFactory Factory { get; }
        public abstract string ID { get; }
        public abstract string FriendlyName { get; set; }
        public abstract string Description { get; set; }
        public abstract string ConfigURL { get; set; }
        public abstract string ServiceRecordId { get; set; }
        public abstract bool EnabledByAdmin { get; set; }
        public abstract bool? EnabledUserOverride { get; set; }
        public abstract string ConfiguredByAdministator { get; set; }

        public IProviderSettings Settings => config;
        public bool Enabled => EnabledUserOverride ?? EnabledByAdmin;
        public StoreType StoreType => StoreType.Legacy;
        public bool SupportsSubscription => true;
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string>();
        public LastRefreshStatus LastRefreshStatus { get; set; }
        public DateTime LastRefreshTime { get; set; }
        public bool HaveReadFromCacheOrNetwork { get; private set; }
        public bool LastEnemerationWasPartial => false;
        public string IsSubProviderOf { get; set; }
        public bool OfflineWebStoreReady { get; set; }

        public bool MayChangeNameOrConfig
        {
            get
            {
                using (RegistryKey key = RegistryKeyUnderCU == null ? null : Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU))
                    return !string.Equals(key?.GetValue("CannotChangeNameOrConfig") as string, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public Uri GetStoreURL()
        {
            return new Uri(ConfigURL);
        }

        protected abstract IList<IResource> GetResources(bool allowCredUi);
        protected abstract void CacheResourceToXml(XmlElement parent, IResource r);
        protected abstract IResource RestoreResourceFromXml(XmlElement el);
        protected abstract string CachingFileVersion();
        protected abstract void ReInitSettings();
        public abstract void FlushCredentials(bool keepUsername);
        public abstract ReconnectStatus ReconnectUserSessions(bool allowCredUi, string internalAppToLookFor);
        public abstract UserInfo GetUserInfo(bool allowCredUi);

        #region Refresh and the resource cache

        string CacheFile => Path.Combine(Config.CacheDirectory, ID + "_Resources.xml");

        /// <summary>
        /// Gets the store's resources, from the cache when the mode allows and it holds them, else
        /// from the network, and merges them into localResources: a resource already there takes
        /// the newer version's server state, an app installed locally passes on what it knows, a
        /// new one is added, and one the store no longer has is marked as removed from it.
        /// </summary>
        public bool RefreshResources(IList<IResource> localResources, RefreshMode refreshMode, bool allowCredUi, Action actionOnNetwork)
        {
            IList<IResource> remote = refreshMode == RefreshMode.CacheOrNetwork ? RestoreCachedResources() : null;
            if (remote == null)
            {
                actionOnNetwork?.Invoke();
                try
                {
                    remote = GetResources(allowCredUi);
                }
                catch (Exception)
                {
                    LastRefreshStatus = LastRefreshStatus.Failed;
                    throw;
                }
                LastRefreshStatus = LastRefreshStatus.Succeeded;
                LastRefreshTime = DateTime.Now;
                CacheResourceList(true, remote);
            }
            HaveReadFromCacheOrNetwork = true;

            foreach (IResource r in remote)
            {
                IResource local = localResources.FirstOrDefault(l => l.RID == r.RID);
                if (local == null)
                {
                    localResources.Add(r);
                }
                else if (local.Provider == this)
                {
                    local.MergeFromNewerVersion(r);
                }
                else
                {
                    MergeLocalResource(r, local);
                    localResources[localResources.IndexOf(local)] = r;
                }
            }
            foreach (IResource gone in localResources.Where(l => l.Provider == this && remote.All(r => r.RID != l.RID)))
                gone.SetFlag(SubscriptionState.RemovedFromProvider);

            foreach (string category in remote.SelectMany(r => r.PublishedCategories).Distinct().Where(c => !Categories.Contains(c)).ToList())
                Categories.Add(category);
            return true;
        }

        /// <summary>
        /// The resource from the store takes over the local install's registry entry and state.
        /// </summary>
        protected virtual void MergeLocalResource(IResource remote, IResource local)
        {
            remote.LocalRegistryKey = local.LocalRegistryKey;
            remote.State = local.State;
        }

        public void CacheResourceList(bool overrideIfAlredyExists, IEnumerable<IResource> rlist)
        {
            if (!overrideIfAlredyExists && File.Exists(CacheFile))
                return;
            try
            {
                var doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Resources");
                root.SetAttribute("version", CachingFileVersion());
                doc.AppendChild(root);
                foreach (IResource r in rlist)
                    CacheResourceToXml(root, r);
                doc.Save(CacheFile);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                tracer.Error(e, "Could not cache the resources of {0}", ID);
            }
        }

        /// <summary>
        /// The cached resources, or null when there is no cache of this version.
        /// </summary>
        IList<IResource> RestoreCachedResources()
        {
            if (!File.Exists(CacheFile))
                return null;
            try
            {
                var doc = new XmlDocument();
                doc.Load(CacheFile);
                if (doc.DocumentElement.GetAttribute("version") != CachingFileVersion())
                    return null;
                return doc.DocumentElement.ChildNodes.OfType<XmlElement>().Select(RestoreResourceFromXml).ToList();
            }
            catch (Exception e)
            {
                tracer.Error(e, "Could not read the cached resources of {0}", ID);
                return null;
            }
        }

        protected void InvalidateCacheFile()
        {
            if (File.Exists(CacheFile))
                File.Delete(CacheFile);
        }

        #endregion

        /// <summary>
        /// Forgets what was read; with clearPersistentCaches the cached resources go too.
        /// </summary>
        public virtual void Reset(bool clearPersistentCaches)
        {
            if (clearPersistentCaches)
                InvalidateCacheFile();
            HaveReadFromCacheOrNetwork = false;
            Categories.Clear();
        }

        /// <summary>
        /// Takes the store's details from a newer version of it.
        /// </summary>
        public virtual IProvider MergeChanges(IProvider newVersion)
        {
            FriendlyName = newVersion.FriendlyName;
            Description = newVersion.Description;
            ConfigURL = newVersion.ConfigURL;
            EnabledByAdmin = newVersion.EnabledByAdmin;
            EnabledUserOverride = newVersion.EnabledUserOverride;
            return this;
        }

        /// <summary>
        /// Deletes the store's registry key and its cached resources.
        /// </summary>
        public void Delete()
        {
            InvalidateCacheFile();
            if (RegistryKeyUnderCU != null)
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKeyUnderCU, false);
        }

        /// <summary>
        /// This kind of store cannot disconnect or log off sessions, nor hand over a discovery
        /// document or web cookies.
        /// </summary>
        public bool DisconnectAllUserSessions() => false;
        public bool DisconnectUserSessions(string username, string domain = "") => false;
        public bool LogoffUserSessions() => false;
        public bool CheckForUpdatedDiscoveryDocument(ref string discoveryDoc, bool allowCredUi) => false;
        public bool GetWebCookies(bool allowCredUi) => false;

        public void Dispose()
        {
            Categories.Clear();
        }
    }
}
