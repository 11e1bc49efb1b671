/*
 * A test fixture built anew for each test. The constructor clears the registry subtree the stores
 * use, copies the data files beside the tests into a fresh temp folder, starts a server on a free
 * loopback port over that copy, sets single sign-on and configures the mocks; Dispose undoes all
 * of this. Create, Load and Refresh wrap PNAProviderFactory and RefreshResources, so tests work
 * with PNAgentClient and PNAResource directly. Edit changes the server's XML files between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Dazzle;
using Dazzle.Model;
using Dazzle.PNAgent;
using Microsoft.Win32;
using Moq;
using Xunit;

// The tests share this user's registry, the environment and the trace listeners.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A stand-in PNAgent server on its own copy of the stand-in's data, single sign-on as alice,
/// and a clean registry for the stores.
/// </summary>
sealed class Store : IDisposable
{
    public const string Sites = @"Software\Obrotro\Dazzle\Sites";
    public readonly string Data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly PNAgentServer.Server Server;
    public readonly Mock<IPassthroughClientHelper> Passthrough = new Mock<IPassthroughClientHelper>();
    public readonly Mock<IGlobalState> State = new Mock<IGlobalState>();

    public Store()
    {
        // Deleting first, with no error if the key is absent, means no stores or settings from an
        // earlier test are found.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro", false);
        Directory.CreateDirectory(Data);
        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
            File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));
        // Binding to port 0 lets the system choose an unused port; its number is read and the
        // listener released so the server can bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Server = new PNAgentServer.Server(port, Data);
        SingleSignOn("alice", "alice-pw");
        Passthrough.Setup(p => p.IsAppLaunchAllowed(It.IsAny<string>())).Returns(true);
        // SetupProperty makes SecondaryDialogOpen keep the last value set, like a plain property.
        State.SetupProperty(s => s.SecondaryDialogOpen);
        State.Setup(s => s.PassthroughHelper).Returns(Passthrough.Object);
    }

    /// <summary>
    /// Passing null clears a variable, which the tests use for missing single sign-on credentials;
    /// the domain is set every time.
    /// </summary>
    public static void SingleSignOn(string user, string password)
    {
        Environment.SetEnvironmentVariable("DAZZLE_SSO_USERNAME", user);
        Environment.SetEnvironmentVariable("DAZZLE_SSO_PASSWORD", password);
        Environment.SetEnvironmentVariable("DAZZLE_SSO_DOMAIN", "CORP");
    }

    /// <summary>
    /// Settings go under the subtree that the constructor and Dispose delete, so each one lasts for
    /// a single test.
    /// </summary>
    public static void Setting(string name, object value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle"))
            key.SetValue(name, value);
    }

    /// <summary>
    /// Changes one of the server's data files.
    /// </summary>
    public void Edit(string file, Action<XElement> change)
    {
        string path = Path.Combine(Data, file);
        XElement data = XElement.Load(path);
        change(data);
        data.Save(path);
    }

    public PNAgentClient Create(string configUrl = null)
    {
        using (RegistryKey sites = Registry.CurrentUser.CreateSubKey(Sites))
            return (PNAgentClient)PNAProviderFactory.Static.Create(State.Object, sites, "Test store", configUrl ?? Server.ConfigUrl.ToString(), "False");
    }

    /// <summary>
    /// Reads the store back from its own registry key as a new object, so tests can see what was
    /// persisted; if the factory returns null, the cast passes it through.
    /// </summary>
    public PNAgentClient Load(PNAgentClient store)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(store.RegistryKeyUnderCU))
            return (PNAgentClient)PNAProviderFactory.Static.Load(State.Object, key);
    }

    /// <summary>
    /// Refreshes into an empty list and casts each entry, so any resource that is not a PNAResource
    /// ends in an InvalidCastException.
    /// </summary>
    public List<PNAResource> Refresh(PNAgentClient store, RefreshMode mode = RefreshMode.Network)
    {
        var resources = new List<IResource>();
        store.RefreshResources(resources, mode, false, null);
        return resources.ConvertAll(r => (PNAResource)r);
    }

    public void Dispose()
    {
        // The server is stopped before its data folder is deleted, and the store directory is
        // removed only if a test created it.
        Server.Dispose();
        Directory.Delete(Data, true);
        if (Directory.Exists(Config.AnthemStoreDirectory))
            Directory.Delete(Config.AnthemStoreDirectory, true);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro", false);
    }
}
