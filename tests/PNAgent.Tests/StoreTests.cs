/*
 * Tests the store client against the server that Store runs. The areas covered are the factory's
 * URL checks, creation and loading, reading config.xml into registry properties and a cache, the
 * choice of logon method, and how endpoint URLs are rewritten. They also cover enumeration and its
 * cache, launch files, and the properties and credentials kept between loads. Private helpers are
 * reached through reflection so their inputs can be checked directly. Each class builds a new
 * Store per test, so the registry, cache and server data start fresh every time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Dazzle;
using Dazzle.Model;
using Dazzle.PNAgent;
using Microsoft.Win32;
using Xunit;

public class StoreTests : IDisposable
{
    readonly Store store = new Store();

    public void Dispose() => store.Dispose();

    /// <summary>
    /// Returns null instead of throwing when the key or subkey is missing, through the
    /// null-conditional call.
    /// </summary>
    static object Value(PNAgentClient client, string name, string subKey = "")
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(client.RegistryKeyUnderCU + subKey))
            return key?.GetValue(name);
    }

    [Fact]
    public void FactoryChecksUrlsCreatesStoresAndLoadsThemBack()
    {
        IProviderFactory factory = PNAProviderFactory.Static;
        string config = store.Server.ConfigUrl.ToString();
        // Only the form of the URL is checked here: the config URL passes, while an ftp scheme or
        // a URL with no scheme fails.
        Assert.True(factory.ValidateURLFormat(config));
        Assert.False(factory.ValidateURLFormat("ftp://store/config.xml"));
        Assert.False(factory.ValidateURLFormat("store/config.xml"));
        // With the last argument true, the URL is fetched, so a missing file gives Unreachable.
        // With false, even an unreachable host gives OK.
        Assert.Equal(ValidateURLStatus.OK, factory.ValidateURLEnteredByUser(config, out string actual, true));
        Assert.Equal(config, actual);
        Assert.Equal(ValidateURLStatus.Unreachable, factory.ValidateURLEnteredByUser(store.Server.BaseAddress + "missing.xml", out actual, true));
        Assert.Equal(ValidateURLStatus.OK, factory.ValidateURLEnteredByUser("http://nowhere.invalid/config.xml", out actual, false));
        // Scheme and format problems come back as their own statuses before any fetch.
        Assert.Equal(ValidateURLStatus.UnsupportedScheme, factory.ValidateURLEnteredByUser("ftp://store/config.xml", out actual, true));
        Assert.Equal(ValidateURLStatus.InvalidFormat, factory.ValidateURLEnteredByUser("not a url", out actual, true));

        PNAgentClient created = store.Create();
        Assert.Equal("Test store", Value(created, "name"));
        Assert.Equal("PNA", Value(created, "type"));
        Assert.Equal(config, Value(created, "configUrl"));
        // The store's ID is the last segment of its registry key path.
        Assert.Equal(Path.GetFileName(created.RegistryKeyUnderCU), created.ID);

        PNAgentClient loaded = store.Load(created);
        Assert.Equal(created.ID, loaded.ID);
        Assert.Equal("Test store", loaded.FriendlyName);
        Assert.Equal(config, loaded.ConfigURL);
        Assert.True(loaded.Enabled);
        // A loaded store points at the same static factory instance.
        Assert.Same(factory, loaded.Factory);

        // Saving an unsupported config URL in the registry makes Load return null instead of a
        // store.
        Registry.CurrentUser.CreateSubKey(created.RegistryKeyUnderCU).SetValue("configUrl", "ftp://store/config.xml");
        Assert.Null(store.Load(created));
    }

    [Fact]
    public void ConfigWritesFolderDisplayAndIsCachedForTheNextRead()
    {
        // The config asks for Startup\Store Apps, but only Store Apps is expected in StartMenuDir
        // and StartMenuRootUnderPrograms.
        store.Edit("config.xml", c => c.Element("FolderDisplay").Element("StartMenuDisplay").Element("RootFolder").Value = @"Startup\Store Apps");
        PNAgentClient client = store.Create();
        using (var trace = new TraceCapture())
        {
            Assert.NotEmpty(store.Refresh(client));
            // The refresh traces the change-password method read from the config, here Proxy.
            Assert.Contains("changePasswordMethod=Proxy", trace.Text);
        }
        Assert.Equal("true", Value(client, "PutShortcutsInStartMenu", @"\Properties"));
        Assert.Equal("Store Apps", Value(client, "StartMenuDir", @"\Properties"));
        Assert.Equal("true", Value(client, "PutShortcutsOnDesktop", @"\Properties"));
        Assert.True(client.Settings.PutShortcutsInStartMenu);
        Assert.Equal("Store Apps", client.Settings.StartMenuRootUnderPrograms);
        // The config is cached under the store ID; a store with ID abc gets abc_Config.xml in the
        // cache directory.
        Assert.True(File.Exists(Path.Combine(Config.CacheDirectory, client.ID + "_Config.xml")));

        // A later store reads the cached copy and knows its endpoints, though the server is gone.
        store.Server.Dispose();
        PNAgentClient again = store.Load(client);
        // The refresh still fails without a server, but not with the logon-method error. That
        // shows the endpoints and logon methods came from the cached config.
        Assert.NotEqual("No allowed logon methods", Assert.Throws<CommsError>(() => store.Refresh(again)).Message);
        Assert.Equal("Store Apps", again.Settings.StartMenuRootUnderPrograms);
    }

    [Fact]
    public void LogonMethodsDecideHowRequestsAreCredentialed()
    {
        // A prompt logon method has no credentials to use for a fresh store, so the refresh fails
        // as bad credentials.
        store.Edit("config.xml", c => c.Element("Logon").Element("LogonMethod").Value = "prompt");
        var prompted = Assert.Throws<CommsError>(() => store.Refresh(store.Create()));
        Assert.Equal(CredentialsFailure.BadCredentials, prompted.CredentialsProblem);

        // With passwords disallowed and only single sign-on with Kerberos offered, no logon method
        // is left. That is traced and thrown as "No allowed logon methods".
        Store.Setting("AllowPassword", "false");
        store.Edit("config.xml", c =>
        {
            c.Element("Logon").Element("LogonMethod").Value = "sson";
            c.Element("Logon").Add(new XElement("EnableKerberos", "true"));
        });
        using (var trace = new TraceCapture())
        {
            Assert.Equal("No allowed logon methods", Assert.Throws<CommsError>(() => store.Refresh(store.Create())).Message);
            Assert.Contains("offers no logon method", trace.Text);
        }
        PNAgentClient withoutLogon = store.Create();
        Assert.Null(withoutLogon.GetUserInfo(false).DisplayName);
        // A store that never logged on has no user name, and Reset(false) on it is expected not to
        // throw.
        withoutLogon.Reset(false);

        // Without a Logon element, reading config.xml fails; the failure is traced and surfaces as
        // a CommsError.
        store.Edit("config.xml", c => c.Element("Logon").Remove());
        using (var trace = new TraceCapture())
        {
            Assert.Throws<CommsError>(() => store.Refresh(store.Create()));
            Assert.Contains("Error while reading config.xml", trace.Text);
        }
    }

    [Fact]
    public void EndpointsArePutOnTheConfigUrlsAuthority()
    {
        PNAgentClient client = store.Create("https://store.example:8443/PNAgent/config.xml");
        MethodInfo sanitize = typeof(PNAgentClient).GetMethod("SanitizeURI", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.Equal(new Uri("https://store.example:8443/PNAgent/enum.aspx?x=1"),
            sanitize.Invoke(client, new object[] { new Uri("http://internal-host/PNAgent/enum.aspx?x=1") }));
        // A null URI gives null.
        Assert.Null(sanitize.Invoke(client, new object[] { null }));

        PNAgentClient plain = store.Create("http://store.example/config.xml");
        Assert.Equal(new Uri("ftp://store.example/launch"), sanitize.Invoke(plain, new object[] { new Uri("ftp://other/launch") }));
    }

    [Fact]
    public void DetailsAskedForBecomeRequestFragments()
    {
        // The parameter type is taken from the method itself, so Request can parse names such as
        // "BasicDetails, FileTypes" into it with Enum.Parse.
        MethodInfo fragment = typeof(PNAgentClient).GetMethod("DetailsRequestFragment", BindingFlags.NonPublic | BindingFlags.Static);
        Type details = fragment.GetParameters()[0].ParameterType;
        string Request(string names) => (string)fragment.Invoke(null, new[] { Enum.Parse(details, names) });

        // No details give an empty fragment, and each detail asked for adds one indented
        // DesiredDetails line ending in a newline.
        Assert.Equal("", Request("None"));
        Assert.Equal("    <DesiredDetails>defaults</DesiredDetails>\n    <DesiredDetails>file-type</DesiredDetails>\n", Request("BasicDetails, FileTypes"));
        string icons = Request("Icon32, RawIcon32, RawIcon16");
        Assert.StartsWith("    <DesiredDetails>icon-info</DesiredDetails>\n", icons);
        // Pieces minus one counts the occurrences: Icon32 and RawIcon32 share a single size="32"
        // entry, and RawIcon16 adds its own size="16" entry.
        Assert.Equal(1, icons.Split(new[] { "size=\"32\"" }, StringSplitOptions.None).Length - 1);
        Assert.Contains("size=\"16\"", icons);
    }
}

/// <summary>
/// Checks how RefreshResources turns the server's apps into PNAResource objects, how settings
/// change them, how they are cached and restored, and how launch files are fetched for them.
/// </summary>
public class EnumerationTests : IDisposable
{
    readonly Store store = new Store();

    public void Dispose() => store.Dispose();

    [Fact]
    public void RefreshFillsTheListWithTheServersApps()
    {
        PNAgentClient client = store.Create();
        var resources = store.Refresh(client);

        // Resources keep the server's order, and the tests rely on these indexes: 0 Notepad, 1
        // Calculator, 2 Office Desktop, 3 Reports, 5 Archive.
        Assert.Equal(new[] { "Notepad", "Calculator", "Office Desktop", "Reports", "Payroll", "Archive" }, resources.Select(r => r.FriendlyName));
        PNAResource notepad = resources[0];
        // A RID is the store ID, a dot and the app name, for example abc.Notepad for store abc.
        Assert.Equal(client.ID + ".Notepad", notepad.RID);
        Assert.Same(client, notepad.Provider);
        Assert.Equal(ResourceType.PublishedApp, notepad.ResourceType);
        Assert.Equal("Accessories", notepad.PublishedCategories.Single());
        Assert.True(notepad.ShowOnDesktop && notepad.ShowOnStartmenu);
        Assert.Equal("Tools", notepad.StartmenuFolder);
        Assert.Equal("Edit text files", notepad.Description);
        Assert.Equal("Recommended", notepad.Keywords);
        Assert.Equal(RecommendedMode.Recommended, notepad.Recommended);
        Assert.Equal(ServerSubscriptionState.Subscribed, notepad.ServerState);
        Assert.Equal(new[] { "ica30" }, notepad.clientTypes);
        Assert.Equal(new[] { ".txt", ".log" }, notepad.FileExtensions);
        Assert.True(File.Exists(notepad.ImageFile16) && File.Exists(notepad.ImageFile32));

        PNAResource calculator = resources[1];
        Assert.Equal(RecommendedMode.Recommended, calculator.Recommended);
        Assert.Equal(ObrotroOnlinePromptMode.Corporate, calculator.ObrotroOnlinePromptMode);
        PNAResource desktop = resources[2];
        Assert.Equal(ResourceType.HostedDesktop, desktop.ResourceType);
        Assert.Equal(RecommendedMode.Mandatory, desktop.Recommended);
        Assert.True(File.Exists(desktop.ImageFile32));
        PNAResource reports = resources[3];
        Assert.Equal(new[] { "rade" }, reports.clientTypes);
        Assert.True(reports.SupportsOfflineUse);
        Assert.Equal(RecommendedMode.Optional, reports.Recommended);
        // Archive, the sixth resource, comes back with the Hidden flag.
        Assert.True(resources[5].State.HasAnyFlag(SubscriptionState.Hidden));
        Assert.Equal(new[] { "Accessories", "Finance" }, client.Categories);

        // A second refresh merges into the same objects.
        var list = resources.Cast<IResource>().ToList();
        store.Edit("apps.xml", apps => apps.Elements("AppData").First().Element("FName").Value = "Notepad 2");
        client.RefreshResources(list, RefreshMode.Network, false, null);
        // Assert.Same shows that the second refresh updated the existing object in place instead
        // of putting a new one in the list.
        Assert.Same(notepad, list[0]);
        Assert.Equal("Notepad 2", notepad.FriendlyName);
    }

    [Fact]
    public void SettingsAddThePrelaunchScopeMandatoryAppsAndLaunchCommands()
    {
        // Pre-launch adds a Warm Up resource that is not subscribed and launches with -prelaunch.
        // TreatAsMandatory then makes every resource, that one included, Mandatory.
        Store.Setting("PreLaunchIsEnabled", "true");
        Store.Setting("SupportUnsubscribedICALaunch", "true");
        PNAgentClient client = store.Create();
        using (RegistryKey properties = Registry.CurrentUser.CreateSubKey(client.RegistryKeyUnderCU + @"\Properties"))
            properties.SetValue("TreatAsMandatory", "true");

        var resources = store.Refresh(client);
        PNAResource warmUp = resources.Single(r => r.IsPreLaunchResource);
        Assert.Equal("Warm Up", warmUp.FriendlyName);
        Assert.Equal(ServerSubscriptionState.NotSubscribed, warmUp.ServerState);
        Assert.EndsWith("-ica \"Warm Up\" -prelaunch", warmUp.LaunchCommandLine);
        Assert.All(resources, r => Assert.Equal(RecommendedMode.Mandatory, r.Recommended));
        // Ordinary apps get the installer's ICA launch string, but the rade app Reports gets no
        // launch command line.
        Assert.Equal(Dazzle.Install.XenAppInstaller.GetIcaLaunchString(resources[0].RID, "Notepad", null), resources[0].LaunchCommandLine);
        Assert.Null(resources.Single(r => r.FriendlyName == "Reports").LaunchCommandLine);
    }

    [Fact]
    public void ResourcesAreCachedToXmlAndRestoredFromIt()
    {
        PNAgentClient client = store.Create();
        var fetched = store.Refresh(client);
        // The server is stopped first, so CacheOrNetwork must fill the reloaded store from the
        // cached XML alone. Its RIDs, details, icon paths and thumbprints must all match what was
        // fetched.
        store.Server.Dispose();

        var restored = store.Refresh(store.Load(client), RefreshMode.CacheOrNetwork);
        Assert.Equal(fetched.Select(r => r.RID), restored.Select(r => r.RID));
        PNAResource notepad = restored[0];
        Assert.Equal("Accessories", notepad.PublishedCategories.Single());
        Assert.Equal("Tools", notepad.StartmenuFolder);
        Assert.Equal(RecommendedMode.Recommended, notepad.Recommended);
        Assert.Equal(new[] { "ica30" }, notepad.clientTypes);
        Assert.Equal(new[] { ".txt", ".log" }, notepad.FileExtensions);
        Assert.Equal(fetched[0].ImageFile16, notepad.ImageFile16);
        Assert.Equal(fetched[0].GetThumbprint(), notepad.GetThumbprint());
        Assert.True(restored[3].SupportsOfflineUse);
    }

    [Fact]
    public void DetailsMissingFromTheListAreFetchedForOneResource()
    {
        PNAgentClient client = store.Create();
        PNAResource calculator = store.Refresh(client)[1];
        // A file type added on the server after the refresh shows up when FileExtensions is read,
        // so details are fetched for that one resource. Removing it again still leaves .sum,
        // because the fetched value is kept.
        store.Edit("apps.xml", apps => apps.Elements("AppData").ElementAt(1).Add(new XElement("FileType", new XAttribute("name", "Sum"),
            new XElement("Description", "Sums"), new XElement("Parameters", "%1"), new XElement("FileExtension", ".sum"))));

        Assert.Equal(new[] { ".sum" }, calculator.FileExtensions);
        store.Edit("apps.xml", apps => apps.Elements("AppData").ElementAt(1).Element("FileType").Remove());
        Assert.Equal(new[] { ".sum" }, calculator.FileExtensions);
    }

    [Fact]
    public void LaunchFetchesTheIcaFileAndTheRadFile()
    {
        PNAgentClient client = store.Create();
        var resources = store.Refresh(client);

        // The url output is the server's launch address.
        string ica = ((IICAProvider)client).GetICAFile("Notepad", null, false, out string url, false);
        Assert.Contains("InitialProgram=#Notepad", ica);
        Assert.Equal(new Uri(store.Server.BaseAddress, "launch").ToString(), url);

        string rad = ((IRADProvider)client).GetRadFile(resources[3], false);
        Assert.StartsWith("[RadeSession]", rad);
        Assert.Contains("Application=Reports", rad);
        // A resource made outside this store gets no RAD file, so null is returned.
        Assert.Null(((IRADProvider)client).GetRadFile(new Dazzle.ResourceProvider.LocalResource(null, "x", SubscriptionState.None,
            "x", "x", null, null, null, null, false, false, null), false));

        // After renaming the Location element and switching to a smartcard prompt logon,
        // GetICAFile returns null but still sets the launch url.
        store.Edit("config.xml", c =>
        {
            c.Element("Request").Element("Resource").Element("Location").Name = "Smartcard_Location";
            c.Element("Logon").Element("LogonMethod").Value = "smartcard_prompt";
        });
        Assert.Null(((IICAProvider)store.Create()).GetICAFile("Notepad", null, false, out url, false));
        Assert.Equal(new Uri(store.Server.BaseAddress, "launch").ToString(), url);
    }
}

/// <summary>
/// Checks that values set on a store reach the registry for a later Load, and how credentials are
/// flushed, merged away and reset.
/// </summary>
public class StorePropertiesTests : IDisposable
{
    readonly Store store = new Store();

    public void Dispose() => store.Dispose();

    [Fact]
    public void PropertiesAreKeptInTheRegistry()
    {
        PNAgentClient client = store.Create();
        var changed = new System.Collections.Generic.List<string>();
        // The two enabled settings together raise a single Enabled event, and ServiceRecordId
        // raises none, so the list holds three names.
        client.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        client.FriendlyName = "Renamed";
        client.Description = "Our apps";
        client.ServiceRecordId = "record-1";
        client.EnabledUserOverride = false;
        client.EnabledByAdmin = false;

        PNAgentClient loaded = store.Load(client);
        Assert.Equal("Renamed", loaded.FriendlyName);
        Assert.Equal("Our apps", loaded.Description);
        Assert.Equal("record-1", loaded.ServiceRecordId);
        Assert.Equal(false, loaded.EnabledUserOverride);
        Assert.False(loaded.EnabledByAdmin);
        Assert.False(loaded.Enabled);
        Assert.Equal(new[] { "FriendlyName", "Description", "Enabled" }, changed);

        // A null override is stored as null, not as false.
        client.EnabledUserOverride = null;
        Assert.Null(store.Load(client).EnabledUserOverride);
    }

    [Fact]
    public void CredentialsAreFlushedResetAndDroppedOnAConfigChange()
    {
        PNAgentClient client = store.Create();
        store.Refresh(client);
        Assert.Equal("alice", client.GetUserInfo(false).DisplayName);
        // Flushing with true keeps the signed-on user, and flushing with false drops it.
        client.FlushCredentials(true);
        Assert.Equal("alice", client.GetUserInfo(false).DisplayName);
        client.FlushCredentials(false);
        Assert.Null(client.GetUserInfo(false).DisplayName);

        store.Refresh(client);
        PNAgentClient other = store.Load(client);
        other.FriendlyName = "Another name";
        // MergeChanges returns the same client, takes the other object's new name and drops the
        // credentials.
        Assert.Same(client, client.MergeChanges(other));
        Assert.Equal("Another name", client.FriendlyName);
        Assert.Null(client.GetUserInfo(false).DisplayName);

        store.Refresh(client);
        // Reset(true) also drops the credentials and deletes the cached ID_Resources.xml file.
        client.Reset(true);
        Assert.Null(client.GetUserInfo(false).DisplayName);
        Assert.False(File.Exists(Path.Combine(Config.CacheDirectory, client.ID + "_Resources.xml")));
    }
}
