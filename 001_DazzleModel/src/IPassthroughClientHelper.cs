/*
 * Declares the passthrough client checks: the mode flag, the published app name, and whether
 * resource connections and app launches are allowed.
 */
namespace Dazzle.Model
{
    public interface IPassthroughClientHelper
    {
        bool IsPassthroughClient { get; }

        string PublishedAppName { get; }

        bool IsConnectionToResourceAllowed(IResource resource);

        bool IsAppLaunchAllowed(string appName);
    }
}
