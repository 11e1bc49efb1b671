/*
 * Models a resource published by a PNAgent server, built on ResourceImageCacheBase. Server fields
 * arrive through the internal setters and SetIcon overloads, and the XmlElement constructor
 * restores what SaveServerStateToXml wrote. Raw 16, 32 and 48 pixel icons are kept as Base64 and
 * cached as PNGs. The hash of the 16-pixel icon becomes IconThumb, which keys the image cache and
 * feeds the thumbprint. Install stores the thumbprint in the registry, RequiresReinstall compares
 * it with a fresh one, and every notified property change clears the cached value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dazzle;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using System.Xml;
using Dazzle.Install;
using Dazzle.DB;
using Dazzle.PNAgent.Icons;
using Dazzle.PNAgent.LegacyImage;
using System.Drawing;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dazzle.PNAgent
{
    public class PNAResource : ResourceImageCacheBase, IDbDump
    {
        // Icons
        string _Thumbprint = null;
        /// <summary>
        /// Base64 raw icon data per size, as the server sent it. These fields are not saved to XML,
        /// so a restored resource starts without them and WriteIconFile falls back to cached
        /// images.
        /// </summary>
        string _Icon16 = null;
        string _Icon32 = null;
        string _Icon48 = null;
        /// <summary>
        /// The hash of the 16-pixel raw icon.
        /// </summary>
        string _IconThumb = null;

        PNAgentClient pnaclient = null;
        IList<FileType> fileTypes = null;
        /// <summary>
        /// The RID-based key prefix, computed once and used only while there is no IconThumb.
        /// </summary>
        string datacachekey = null;
        string inName = null;
        internal string contentAddress = null;
        /// <summary>
        /// Order matters here: AddClientType puts "rade" first.
        /// </summary>
        public readonly ClientTypes clientTypes = new ClientTypes();
        internal string RadeLicenseType = null;
        internal string RadeOfflineMode = null;
        /// <summary>
        /// Set by SetIcoFromURL. When it is present, WriteIconFile tries it before the raw icons.
        /// </summary>
        private string _icoURL;

        internal PNAResource(PNAgentClient c) { pnaclient = c; }

        // Thumbprint: Used (AddedInLocalRegistry) to tell if reinstall is required.
        // Thumbprint is pretty much a local description of how a resource launches - if the launch options
        // don't match (a proxy for the user having to click on it) then we mark it for reinstall
        public override string GetThumbprint()
        {
            // The value stays cached until a notified property change or MergeFromNewerVersion
            // clears it.
            if (_Thumbprint == null)
            {
                if (IconThumb == null)
                    return null; // havent got the basic info yet
                // The hash covers what shapes the installed shortcuts: text, client types, icon
                // hash, launch line, content address, the first category, provider settings, the
                // stub choice and the sorted extensions. Each flag appends a marker word; for
                // example, a desktop shortcut adds "ShowOnDesktop", so toggling any flag changes
                // the hash.
                string textForHashing = FriendlyName + "-" + Description + "-" + ExtensionClientTypes + IconThumb + LaunchCommandLine;
                textForHashing += contentAddress != null ? contentAddress : "";
                // Only the first category counts, so changes to later categories leave the
                // thumbprint alone.
                textForHashing += PublishedCategories.Count == 0 ? "" : PublishedCategories[0];
                if (pnaclient.Settings.UseCategoryAsStartMenuPath)
                    textForHashing += "SMCat";
                if (pnaclient.Settings.UseCategoryAsDesktopPath)
                    textForHashing += "DTCat";
                if (pnaclient.Settings.UseDifferentPathsforStartmenuAndDesktop)
                    textForHashing += "DifferentCat";
                if (ShowOnDesktop || pnaclient.Settings.PutShortcutsOnDesktop)
                    textForHashing += "ShowOnDesktop";
                if (Config.SearchAllFolderOnDesktop)
                    textForHashing += "SearchAllFolderOnDesktop";
                if (ShowOnStartmenu || pnaclient.Settings.PutShortcutsInStartMenu)
                    textForHashing += "ShowOnStartmenu";
                if (!string.IsNullOrEmpty(StartmenuFolder))
                    textForHashing += StartmenuFolder;
                if (!string.IsNullOrEmpty(pnaclient.Settings.StartMenuRootUnderPrograms))
                    textForHashing += pnaclient.Settings.StartMenuRootUnderPrograms;
                if (!string.IsNullOrEmpty(pnaclient.Settings.DesktopRoot))
                    textForHashing += pnaclient.Settings.DesktopRoot;
                bool useFTAs = fileTypes != null && fileTypes.Count > 0;
                // With AlwaysUseStubs the marker is never added. Otherwise it is added when stubs
                // are disabled or there are no file types.
                if (!Config.AlwaysUseStubs)
                {
                    if (Config.DisableStubCreation || !useFTAs)
                        textForHashing += "DontCreateStub";
                }
                if (useFTAs)
                {
                    List<string> exts = new List<string>();
                    foreach (FileType t in FileTypes)
                        foreach (FileExtension ext in t.Extensions)
                            exts.Add(ext.Name);
                    // Sorting makes the hash independent of the order in which extensions arrived.
                    exts.Sort();
                    foreach (string ext in exts)
                        textForHashing = textForHashing + ext;
                }
                // Direct field changes, such as AddFileType, do not go through OnPropertyChanges,
                // so they show up only after something clears _Thumbprint.
                _Thumbprint = Utils.BigHash(textForHashing);
            }
            return _Thumbprint;
        }

        protected override void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
            // Every notified change, including the ImageFile events that CacheImage raises, drops
            // the cached thumbprint before the event goes out.
            _Thumbprint = null;
            base.OnPropertyChanges(ref block, name);
        }

        // IconKey: Iconkey is the identifier we use for caching images
        //          nominaly this is the same as RID but for PNA we can shortcut it because we have the
        //          icon checksum (equivalent).
        protected override string iconKey(Details type)
        {
            // Because the key is the icon hash, resources with the same 16-pixel icon share cached
            // files such as "<hash>-Icon32".
            if (IconThumb != null)
                return IconThumb + "-" + type;
            // The prefix is computed once, so it keeps the RID it was first built from.
            if (datacachekey == null)
                datacachekey = ImageFileCache.GetKey(RID) + "-";
            return datacachekey + type;
        }

        protected override void Provider_GetDetails(Details getFromNetwork, bool allowCredUI)
        {
            // The flags are cast to PNADetails for the client call and the log line, and this
            // resource is passed along to receive the results.
            PNADetails details = (PNADetails)getFromNetwork;
            // object for logging, not to be confused with network detail request we are about to make
            using (Tracer.PNA.Block("GetDetails from Network for {0} {1}", RID, details))
            {
                pnaclient.GetResourceDetails(this, details, allowCredUI);
            }
        }

        #region Marshalling
        // dump info as text into parent xml node - debug
        public override void DbDumpChild(XmlElement parent, string options)
        {
            // The element name is fixed as "PNAResource" instead of the runtime type name that the
            // base would use.
            XmlElement e = Utils.AppendChild(parent, "PNAResource");
            DbDumpSelf(e, options);
        }

        // dump  info as text into xml node - debug
        public override void DbDumpSelf(XmlElement e, string options)
        {
            // The base reads every simple public property, so getters such as LocalThumbprint and
            // HaveSuitableClient run here. An exception becomes an Exception element, and the
            // attributes still to come are lost.
            try
            {
                base.DbDumpSelf(e, options);
                Utils.AppendChild(e, "ClientTypes").InnerText = ""+clientTypes;
            }
            catch (Exception ex) { Utils.AppendChild(e, "Exception").InnerText = ex.Message; }
        }
        #endregion

        public override string ExtensionClientTypes
        {
            get { return clientTypes.ToExtensionClientTypes(SupportsOfflineUse); }
        }

        internal PNAResource(PNAgentClient c, XmlElement e)
            : base(e)
        {
            pnaclient = c;
            // These five elements are read without a null check, so they must be present.
            // ImageThumb and FileTypes are optional.
            inName = Utils.GetChildByTagName(e, "inName").InnerText;
            contentAddress = Utils.GetChildByTagName(e, "ContentAddress").InnerText;
            clientTypes = ClientTypes.Parse(Utils.GetChildByTagName(e, "ClientTypes").InnerText);
            RadeLicenseType = Utils.GetChildByTagName(e, "RadeLicenseType").InnerText;
            RadeOfflineMode = Utils.GetChildByTagName(e, "RadeOfflineMode").InnerText;
            // icon thumb may be null
            XmlElement imageThumb = Utils.GetChildByTagName(e, "ImageThumb");
            // This goes through the IconThumb setter, but _IconThumb is still null, so no icon
            // refresh is queued.
            IconThumb = imageThumb == null ? null : imageThumb.InnerText;
            // Some resources have an empty FileTypes element with no FTAs - this appears to mean they
            // want to prompt the user and are not expecting us to load it with the resource info
            XmlElement fileTypesElement = Utils.GetChildByTagName(e, "FileTypes");
            if (fileTypesElement != null)
            {
                // A FileTypes element, even an empty one, marks file types as got and attempted,
                // so they are not fetched again.
                NoteDetailsGot(PNADetails.FileTypes);
                if (fileTypes == null)
                    fileTypes = new List<FileType>();
                // FTA elements are found anywhere under e, not only under FileTypes.
                foreach (XmlElement ft in e.GetElementsByTagName("FTA"))
                {
                    string name = Utils.GetChildByTagName(ft, "Name").InnerText;
                    string description = Utils.GetChildByTagName(ft, "Description").InnerText;
                    string parameters = Utils.GetChildByTagName(ft, "Parameters").InnerText;
                    FileType t = new FileType(name, description, parameters);
                    foreach (XmlElement xmlExt in ft.GetElementsByTagName("Ext"))
                    {
                        string txtExt = xmlExt.InnerText;
                        t.Extensions.Add(new FileExtension(txtExt));
                    }
                    fileTypes.Add(t);
                }
            }
        }

        // Serialization
        public override void SaveServerStateToXml(XmlElement e)
        {
            // Must stay in step with the XmlElement constructor, which requires the five elements
            // written next.
            base.SaveServerStateToXml(e);
            Utils.AppendChild(e, "inName").InnerText = inName;
            Utils.AppendChild(e, "ContentAddress").InnerText = contentAddress;
            Utils.AppendChild(e, "ClientTypes").InnerText = "" + clientTypes;
            Utils.AppendChild(e, "RadeLicenseType").InnerText = RadeLicenseType;
            Utils.AppendChild(e, "RadeOfflineMode").InnerText = RadeOfflineMode;
            if (IconThumb != null) // Footprint: new detail
                Utils.AppendChild(e, "ImageThumb").InnerText = IconThumb;
            // File types are saved only once they have been attempted, which makes the constructor
            // mark them as got on reload. An attempt that found none is saved as an empty
            // FileTypes element.
            if ((DetailsAttempted & (Details)PNADetails.FileTypes) == (Details)PNADetails.FileTypes)
            {
                XmlElement fta = Utils.AppendChild(e, "FileTypes");
                if (FileTypes != null)
                    foreach (FileType ft in FileTypes)
                    {
                        XmlElement ftaElement = Utils.AppendChild(fta, "FTA");
                        Utils.AppendChild(ftaElement, "Name").InnerText = ft.Name;
                        Utils.AppendChild(ftaElement, "Description").InnerText = ft.Description;
                        Utils.AppendChild(ftaElement, "Parameters").InnerText = ft.Parameters;
                        foreach (FileExtension extension in ft.Extensions)
                            Utils.AppendChild(ftaElement, "Ext").InnerText = extension.Name;
                    }
            }
        }
        #region icons

        private string IconThumb
        {
            get { return _IconThumb; }
            set
            {
                //always schedule an update of raw icons when 
                //the thumbprint is populated via browsing
                //set method is not called if the resource is
                //recreated and the icons are present in the serialization
                string currentIconThumb = _IconThumb;
                _IconThumb = value;

                // Only a change from one known hash to another renews icons; the first assignment
                // from null does not. Example: if Icon16 and Icon32 were got and the hash changes,
                // both bits are reset and a low-priority job asks for them again.
                if (currentIconThumb != null && currentIconThumb != value)
                {
                    // Only the sizes already got are renewed. The raw-icon bits are left as they
                    // are.
                    Details detailsToGet = DetailsGot & (Details)(PNADetails.Icon16 | PNADetails.Icon32 | PNADetails.Icon48 | PNADetails.Icon256);

                    ResetDetailsToGetFromNetwork(detailsToGet);

                    // The job name includes the RID. The job calls the base GetDetails with
                    // allowCredUI false.
                    BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("RenewIcons-" + RID, () => base.GetDetails(detailsToGet,false));
                }
            }
        }
        #endregion icons
        #region Publicly Settable
        /// <summary>
        /// ID of this resource, unique within its farm.
        /// Typically a string, e.g., "eda-demo/20/Acrobat"
        /// </summary>
        public string IdWithinFarm { get { return inName; } internal set { if (inName != value) { inName = value; NotifyPropertyChanged("IdWithinFarm"); NotifyPropertyChanged_NoCheck("RID"); } } }

        // save .ico file to stream
        private bool WriteIconFile(Stream output, bool allowCredUi) // returns success
        {
            // Asks for all raw icons, then tries three sources in order: an explicit .ico URL
            // copied byte for byte, the raw Base64 icons packed by IconWriter, or one cached image
            // made into an icon. It returns false only when the last two give nothing. A failure
            // with the .ico URL is logged and falls through to the others.
            GetDetails(PNADetails.AllRawIcons, allowCredUi);
            if (_icoURL != null)
            {
                try
                {
                    Uri icoUrl = new Uri(_icoURL);
                    // A file URL is read from disk. Any other URL is fetched with a WebRequest and
                    // copied through a 64 KB buffer.
                    if (icoUrl.IsFile)
                    {
                        // copy local file to the output stream
                        string fn = icoUrl.LocalPath;
                        byte[] fileContents = File.ReadAllBytes(fn);
                        output.Write(fileContents, 0, fileContents.Length);
                        return true;
                    }
                    else
                    {
                        // get file remotely
                        WebRequest req = WebRequest.Create(icoUrl);
                        Utils.UpdateUserAgent(req, false);
                        using (WebResponse resp = req.GetResponse())
                        {
                            Stream responseStream = resp.GetResponseStream();
                            byte[] buf = new byte[65536];
                            while (true)
                            {
                                int nread = responseStream.Read(buf, 0, buf.Length);
                                if (nread == 0)
                                    break;
                                output.Write(buf, 0, nread);
                            }
                            responseStream.Close();
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Tracer.PNA.Error(e, "Failed to use explicit .ico file");
                }
            }
            string imagefilename;
            // This branch runs when no raw icon strings are held, for example after a restore or
            // when images came from SetImageFromURL or the one-argument SetIcon.
            if (string.IsNullOrEmpty(_Icon16) && string.IsNullOrEmpty(_Icon32) && string.IsNullOrEmpty(_Icon48))
            {
                // 32 pixels is preferred, then 48, 16 and 256.
                if ((DetailsGot & (Details)PNADetails.Icon32) == (Details)PNADetails.Icon32)
                    imagefilename = ImageFile32;
                else if ((DetailsGot & (Details)PNADetails.Icon48) == (Details)PNADetails.Icon48)
                    imagefilename = ImageFile48;
                else if ((DetailsGot & (Details)PNADetails.Icon16) == (Details)PNADetails.Icon16)
                    imagefilename = ImageFile16;
                else if ((DetailsGot & (Details)PNADetails.Icon256) == (Details)PNADetails.Icon256)
                    imagefilename = ImageFile256;
                else
                    imagefilename = null;
                if (imagefilename != null)
                {
                    try
                    {
                        // GetHicon makes an icon handle from the bitmap, and Icon.Save writes it
                        // as a single-image .ico.
                        using (Bitmap b = new Bitmap(imagefilename))
                            using (Icon ico = Icon.FromHandle(b.GetHicon()))
                                ico.Save(output);
                        return true;
                    }
                    catch (Exception e) { Tracer.PNA.Error(e, "error generating icon from single image "); }
                }
                return false;
            }
            else
            {
                // Only sizes that have data are added. An invalid raw string throws out of
                // WriteIconFile, and Install then marks the subscription failed and rethrows.
                IList<IconWriter.IconInfo> iconInfos = new List<IconWriter.IconInfo>();
                if (!string.IsNullOrEmpty(_Icon16))
                    iconInfos.Add(new IconWriter.IconInfo(_Icon16, 16, 32, "raw"));
                if (!string.IsNullOrEmpty(_Icon32))
                    iconInfos.Add(new IconWriter.IconInfo(_Icon32, 32, 32, "raw"));
                if (!string.IsNullOrEmpty(_Icon48))
                    iconInfos.Add(new IconWriter.IconInfo(_Icon48, 48, 32, "raw"));
                IconWriter.SaveMultipleIcons(output, iconInfos);
                return true;
            }
        }
        #endregion
        #region INTERNAL UPDATE.

        /// <summary>
        /// These wrappers cast PNADetails to the base Details, so the flag sets pass straight
        /// through.
        /// </summary>
        void NoteDetailsGot(PNADetails d) { base.NoteDetailsGot((Details)d); }
        void GetDetails(PNADetails d, bool allowCredUI) { base.GetDetails((Details)d, allowCredUI); }

        internal void AddClientType(string newClientType)
        {
            // "rade" goes to the front, and other client types keep their arrival order.
            if (newClientType == "rade")
                clientTypes.Insert(0, newClientType);
            else
                clientTypes.Add(newClientType);
        }
        /// <summary>
        /// Converts only while Icon32 is not yet got, so an icon already cached is never replaced
        /// by this form. Failures are logged, not thrown.
        /// </summary>
        internal void SetIcon(string value)
        {
            try
            {
                // for consistency with other providers we dont cast options.icon into a RID unless we manage to get and cache the icon image
                if (value != null && ((DetailsGot & (Details)PNADetails.Icon32) != (Details)PNADetails.Icon32))
                    using (Bitmap b = ImgConverter.ConvertImage(value))
                        CacheImage(Details.Icon32, b);
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "SetIcon (old) threw exception");
            }
        }
        /// <summary>
        /// Only 32-bit raw data of size 16, 32 or 48 is taken; other input returns false. Each size
        /// stores its Base64, marks its raw bit and caches a PNG. A decoding error is logged and
        /// returns false, but by then the Base64 and the raw bit are already set.
        /// </summary>
        internal bool SetIcon(string encoding, int size, int bpp, string format)
        {
            try
            {
                if (bpp == 32 && format == "raw" && encoding != null)
                {
                    if (size == 48)
                    {
                        _Icon48 = encoding;
                        NoteDetailsGot(PNADetails.RawIcon48);
                        using (Bitmap b = IconWriter.GenBitmap(encoding, 48, 32))
                            CacheImage(Details.Icon48, b);
                        return true;
                    }
                    else if (size == 32)
                    {
                        _Icon32 = encoding;
                        NoteDetailsGot(PNADetails.RawIcon32);
                        using (Bitmap b = IconWriter.GenBitmap(encoding, 32, 32))
                            CacheImage(Details.Icon32, b);
                        return true;
                    }
                    else if (size == 16)
                    {
                        _Icon16 = encoding;
                        NoteDetailsGot(PNADetails.RawIcon16);
                        // Setting IconThumb can queue an icon refresh, and it changes the key of
                        // every cached image file for this resource.
                        IconThumb = Utils.BigHash(encoding);
                        // While pnaclient.GettingThumbprint is set, the PNG is not written.
                        if (!pnaclient.GettingThumbprint)
                            using (Bitmap b = IconWriter.GenBitmap(encoding, 16, 32))
                                CacheImage(Details.Icon16, b);
                        return true;
                    }
                }
            }
            catch (Exception e) { Dazzle.DB.Tracer.PNA.Error(e, "PNAResource.SetIcon threw exception"); }
            return false;
        }
        internal void AddFileType(FileType t)
        {
            // File types are marked got even when t is null. FileType's equality decides which
            // duplicates Contains drops.
            NoteDetailsGot(PNADetails.FileTypes);
            if (fileTypes == null)
                fileTypes = new List<FileType>();
            if ((t != null) && !fileTypes.Contains(t))
                fileTypes.Add(t);
        }

        IList<FileType> FileTypes { get { return fileTypes; } }
        /// <summary>
        /// Each setter goes through the base Set, so an unchanged value raises nothing and a
        /// changed one drops the thumbprint.
        /// </summary>
        internal void SetFriendlyName(string value) { FriendlyName = value; }
        internal void SetDescription(string description) { Description = description; }
        internal void SetShowOnDesktop(bool showondesktop) { ShowOnDesktop = showondesktop; }
        internal void SetShowOnStartmenu(bool showonstartmenu) { ShowOnStartmenu = showonstartmenu; }
        internal void SetStartmenuFolder(string startmenufolder) { StartmenuFolder = startmenufolder; }


        internal void NoteCheckedOnNetwork(PNADetails requestedDetails)
        {
            NoteCheckedFromNetwork((Details)requestedDetails);
        }

        #endregion

        #region IResourceViewModel Members

        public override bool SupportsServerSideSubscription
        {
            get
            {
                if (Config.SelfServiceMode)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// RID combines the provider ID with IdWithinFarm, so it changes whenever IdWithinFarm
        /// does.
        /// </summary>
        public override string RID { get { return Dazzle.ResourceProvider.ResourceUtils.RIDFromParts(Provider.ID, IdWithinFarm); } }
        
        public override IProvider Provider { get { return pnaclient; } }

        public override bool HaveSuitableClient
        {
            get
            {
                // The client types passed to InstallAPI depend on SupportsOfflineUse.
                if (InstallAPI.HaveSuitableClient(
                    this,
                    clientTypes.ToInstallerClientTypes(SupportsOfflineUse)))
                    return true;
                return false;
            }
        } 
        public override bool SupportsOfflineUse
        {
            get
            {

                // A content address ending in .osd, in any case, counts as offline-capable even
                // when the base flag is false. Otherwise all four must hold: a "rade" client type,
                // license "offline", an offline mode other than "none", and the base flag.
                if (contentAddress != null && contentAddress.EndsWith(".osd", StringComparison.OrdinalIgnoreCase))
                    return true;
                return clientTypes.Contains("rade")
                && RadeLicenseType != null && RadeLicenseType == "offline"
                && RadeOfflineMode != null && RadeOfflineMode != "none"
                && base.SupportsOfflineUse;
            }
            set
            {
                // Setting changes only the base flag, so the getter can still report true for .osd
                // content, or false without rade offline support.
                base.SupportsOfflineUse = value;
            }
        }
        protected override bool ShowAsOfflineInUI
        {
            get
            {
                // base.ShowAsOfflineInUI reads the overridden SupportsOfflineUse, so the result
                // always equals SupportsOfflineUse.
                if (contentAddress != null && contentAddress.EndsWith(".osd", StringComparison.OrdinalIgnoreCase))
                    return true;
                return clientTypes.Contains("rade")
                && RadeLicenseType != null && RadeLicenseType == "offline"
                && RadeOfflineMode != null && RadeOfflineMode != "none"
                && base.ShowAsOfflineInUI;
            }
        }

        /// <summary>
        /// Fallback needs both "rade" and "ica30" and an ICA launch method other than InProc.
        /// </summary>
        public override bool SupportsFallbackFromOffline
        { get { return clientTypes.Contains("rade") && clientTypes.Contains("ica30") && Config.ICALaunchMethod != Dazzle.ICALaunchMethod.InProc; } }

        #endregion

        public override void MergeFromNewerVersion(IResource newVersion)
        {
            // The base copies the shared server fields. Only a PNAResource source adds client
            // types, the content address and the two Rade fields.
            base.MergeFromNewerVersion(newVersion);
            PNAResource newResource = newVersion as PNAResource;
            if (newResource != null)
            {
                if (!clientTypes.Equals(newResource.clientTypes))
                {
                    clientTypes.Clear();
                    clientTypes.AddRange(newResource.clientTypes);
                }
                contentAddress = newResource.contentAddress;
                // The two Rade fields are copied only when the offline result differs, so changes
                // that would not flip it are not taken.
                if (this.SupportsOfflineUse != newResource.SupportsOfflineUse)
                {
                    RadeLicenseType = newResource.RadeLicenseType;
                    RadeOfflineMode = newResource.RadeOfflineMode;
                }
                // Cleared here because contentAddress and clientTypes changed directly, without
                // going through OnPropertyChanges.
                _Thumbprint = null;
            }
        }

        public override InstallerJob.Status Install(bool isAlsoSubscribe, bool allowCredUi)
        {
            // The resource is marked requested first. Every way out ends in succeeded or failed,
            // and an exception is rethrown after marking failed.
            ResourceSubscriptionStateUtils.MarkRequestedSubscription(this);
            try
            {

                InstallerJob job = new InstallerJob();
                job.CtxId = RID;
                job.ProgramName = this.FriendlyName;
                job.StartMenuEntry.PathUnderProgramsMenu = ResourceUtils.RelativePathUnderProgramsMenu(this);
                job.StartMenuEntry.PathUnderDesktop = ResourceUtils.RelativePathUnderDesktop(this);
                // Shortcuts are made where either the provider settings or the resource ask for
                // them. Their names come from the settings' format strings.
                if (Provider.Settings.PutShortcutsInStartMenu || ShowOnStartmenu)
                    job.StartMenuEntry.StartMenuName = ResourceUtils.ShortcutName(this, Provider.Settings.StartMenuNameFormatString);
                if (Provider.Settings.PutShortcutsOnDesktop || ShowOnDesktop)
                    job.StartMenuEntry.DesktopName = ResourceUtils.ShortcutName(this, Provider.Settings.DesktopNameFormatString);
                // No uninstall entry is made when Recommended is OnDesktopPlusAddRemovePrograms or
                // the provider turns entries off.
                if (Recommended == RecommendedMode.OnDesktopPlusAddRemovePrograms || Provider.Settings.DontCreateAddRemoveEntry)
                    job.CreateUninstallEntry = false;
                if (Config.EnableFTA)
                {
                    Tracer.PNA.Trace("FTA is enabled.");
                    // With file type associations on, the icon and file type details are fetched
                    // before the job is built.
                    GetDetails(PNADetails.Icon32 | PNADetails.FileTypes | PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48, allowCredUi);
                }
                else
                    Tracer.PNA.Trace("FTA is disabled.");
                MemoryStream iconStream = new MemoryStream();
                // When WriteIconFile produces nothing, the job's icon holds zero bytes.
                // MemoryStream.ToArray still works after Close.
                WriteIconFile(iconStream,allowCredUi);
                iconStream.Close();
                job.ProgramIcon = new IconFromRawBytes(iconStream.ToArray(), FriendlyName);
                if (FileTypes != null)
                    foreach (FileType ft in FileTypes)
                        job.FileTypes.Add(ft);
                job.IsInitialSubscribe = isAlsoSubscribe;
                job.ProgramDescription = Description;
                job.IDForRadeLaunch = IdWithinFarm;
                job.IDForICALaunch = IdWithinFarm;
                job.ContentAddress = contentAddress;
                job.DisplayOrder = DisplayOrder == null ? "" : DisplayOrder.ToString();
                job.Resource = this;
                job.ClientTypes = clientTypes.ToInstallerClientTypes(this.SupportsOfflineUse);
                // RequiresReinstall later compares this stored thumbprint with a freshly computed
                // one.
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("Thumbprint", this.GetThumbprint()));
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("ShowOnDesktop", ShowOnDesktop.ToString()));
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("ShowOnStartmeu", ShowOnStartmenu.ToString()));
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("StartmenuFolder", StartmenuFolder));
                InstallerJob.Status status = InstallAPI.Install(job);
                if (status == InstallerJob.Status.Installed_NoDownload || status == InstallerJob.Status.Installed_DownloadRequired)
                {
                    // Setting LocalRegistryKey clears the cached LocalThumbprint, so it is reread
                    // from the new install's key. The local cache counts as subscribed only for a
                    // subscribe that needs a download.
                    LocalRegistryKey = job.AddRemoveProgramsRegistryKey;
                    bool localCacheSubscribed = isAlsoSubscribe && status == InstallerJob.Status.Installed_DownloadRequired;
                    ResourceSubscriptionStateUtils.MarkSubscriptionSucceeded(this, localCacheSubscribed);
                }
                else
                    ResourceSubscriptionStateUtils.MarkSubscriptionFailed(this);

                return status;
            }
            catch(Exception)
            {
                ResourceSubscriptionStateUtils.MarkSubscriptionFailed(this);
                throw;
            }
        }

        public override bool RequiresReinstall()
        {
            // Only installed resources whose provider allows AutoReinstallModifiedApps can need a
            // reinstall.
            if (!SubscriptionStateUtils.LocallyInstalled(State))
                return false;

            if (!Provider.Settings.AutoReinstallModifiedApps)
                return false;
            //special thumbprint result used when uninstalling to update state to Available 
            if (string.Compare("reinstall-to-recreate-shortucts", LocalThumbprint, true) == 0)
                return true;
            // The comparison is case-sensitive, and an empty stored value never triggers a
            // reinstall. GetThumbprint returns null before IconThumb is known, which counts as a
            // mismatch.
            if (!string.IsNullOrEmpty(LocalThumbprint))
            {
                string thumbprint = GetThumbprint();
                bool returnValue = (thumbprint != LocalThumbprint);
                if (returnValue)
                    Tracer.Install.Trace("{0} requires reinstall (thumbprint mismatch)", this);
                return returnValue;
            }
            return false;
        }

        public override IEnumerable<string> FileExtensions
        {
            get
            {
                // This is an iterator, so the fetch happens on the first enumeration, not when the
                // property is read, and it runs with allowCredUI false.
                GetDetails(PNADetails.FileTypes, false);
                if (FileTypes == null)
                    yield break;
                else
                {
                    foreach (FileType t in FileTypes)
                        foreach (FileExtension e in t.Extensions)
                            yield return e.Name;
                }
            }
        }
        internal bool SetImageFromURL(string url)
        {
            Image image;
            try
            {
                // A relative or malformed URL makes new Uri throw, which is caught and returns
                // false.
                Uri imgUrl = new Uri(url);
                if (imgUrl.IsFile)
                {
                    // local image
                    string fn = imgUrl.LocalPath;
                    if (!File.Exists(fn))
                        return false;
                    image = Image.FromFile(fn);
                }
                else
                {
                    // use http
                    WebRequest req = WebRequest.Create(imgUrl);
                    Utils.UpdateUserAgent(req, false); 
                    // The image is copied, since one read from a stream needs the stream kept open.
                    using (WebResponse resp = req.GetResponse())
                    using (Image streamed = Image.FromStream(resp.GetResponseStream()))
                        image = new Bitmap(streamed);
                }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "Failed to load image from {0}", url);
                return false;
            }
            // The same image is cached as 16, 32 and 48 pixels, marking all three got and raising
            // three ImageFile changes. These saves are outside the try, so an error here reaches
            // the caller.
            CacheImage(Details.Icon16, image);
            CacheImage(Details.Icon32, image);
            CacheImage(Details.Icon48, image);
            image.Dispose();
            return true;
        }
        internal bool SetIcoFromURL(string icoURL)
        {
            // Only stores the URL and always returns true. WriteIconFile tries the URL later.
            _icoURL = icoURL;
            return true;
        }
    }
    /// <summary>
    /// Binds GetPrimaryStore from a native library. The returned BSTR is marshalled into a string
    /// and freed by the marshaller.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("ReceiverShim.dll", EntryPoint = "GetPrimaryStore", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GetPrimaryStore();
    }
}
