using System.IO;
using System.Linq;
using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// The details a resource holds or fetches; a provider may use more bits of its own.
    /// </summary>
    [System.Flags]
    public enum Details : uint
    {
        None = 0,
        Icon16 = 0x2,
        Icon32 = 0x4,
        Icon48 = 0x8,
        Icon256 = 0x10
    }

    public static class ImageFileCache
    {
        /// <summary>
        /// The name a resource's cached images go under.
        /// </summary>
        public static string GetKey(string rid)
        {
            return Utils.BigHash(rid);
        }
    }

    public static class ResourceUtils
    {
        public static string RIDFromParts(string providerId, string idWithinFarm)
        {
            return providerId + "." + idWithinFarm;
        }

        /// <summary>
        /// The store's Start menu root, then the resource's own Start menu folder where the store
        /// allows it, then its category where the store asks for it.
        /// </summary>
        public static string RelativePathUnderProgramsMenu(IResource resource)
        {
            IProviderSettings settings = resource.Provider.Settings;
            return Join(settings.StartMenuRootUnderPrograms,
                settings.EnableStartMenuFolder ? resource.StartmenuFolder : null,
                settings.UseCategoryAsStartMenuPath ? Category(resource) : null);
        }

        public static string RelativePathUnderDesktop(IResource resource)
        {
            IProviderSettings settings = resource.Provider.Settings;
            return Join(settings.DesktopRoot, settings.UseCategoryAsDesktopPath ? Category(resource) : null);
        }

        /// <summary>
        /// The format string with {0} as the resource's name and {1} as its store's; the plain name
        /// without one.
        /// </summary>
        public static string ShortcutName(IResource resource, string formatString)
        {
            if (string.IsNullOrEmpty(formatString))
                return resource.FriendlyName;
            return string.Format(formatString, resource.FriendlyName, resource.Provider?.FriendlyName);
        }

        static string Category(IResource resource)
        {
            return resource.PublishedCategories.Count == 0 ? null : resource.PublishedCategories[0];
        }

        static string Join(params string[] parts)
        {
            return Path.Combine(parts.Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p.Replace('\\', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar))
                .Where(p => p.Length > 0).ToArray());
        }
    }
}
