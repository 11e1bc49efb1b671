// Does the host's part for the PNAgent store provider, and no more: it creates a store for the
// config URL it is given under the key the stores live under, refreshes its resources into a
// list, prints them, prints the ICA file of the first one, reconnects the user's sessions through
// the ICA client it is given, and installs the first app.
using System;
using System.Collections.Generic;
using System.Linq;
using Dazzle.Model;
using Dazzle.PNAgent;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: PNAgentHost.exe CONFIG-URL ICA-CLIENT");
            return 2;
        }
        using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle"))
            settings.SetValue("ICAClientPath", args[1]);
        var state = new HostState();
        using (RegistryKey sites = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\Sites"))
        {
            IProvider store = PNAProviderFactory.Static.Create(state, sites, "Example store", args[0], "False");
            state.Providers.Add(store);

            var resources = new List<IResource>();
            store.RefreshResources(resources, RefreshMode.Network, false, null);
            foreach (var resource in resources.Cast<PNAResource>())
            {
                Console.WriteLine($"{resource.FriendlyName} | folder {resource.PublishedCategories.FirstOrDefault() ?? "-"}"
                    + $" | client types {resource.clientTypes} | {resource.Recommended}");
            }

            var first = (PNAResource)resources.First();
            string ica = ((IICAProvider)store).GetICAFile(first.IdWithinFarm, null, false, out string url, false);
            Console.WriteLine($"ICA file for {first.FriendlyName} from {url}:");
            Console.WriteLine(ica);

            Console.WriteLine("Reconnecting the user's sessions: " + store.ReconnectUserSessions(false, null));

            Console.WriteLine($"Installing {first.FriendlyName}: {first.Install(true, false)}");
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(first.LocalRegistryKey))
            {
                Console.WriteLine($"  uninstall entry {first.LocalRegistryKey}");
                foreach (string file in (string[])entry.GetValue("FilesToUninstall"))
                    Console.WriteLine("  " + file);
            }
            Dazzle.Install.InstallAPI.Uninstall(first);
            store.Delete();
        }
        return 0;
    }
}
