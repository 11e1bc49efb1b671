/*
 * Declares fetching a RAD file either by private id or from a resource.
 */
namespace Dazzle.Model
{
    public interface IRADProvider
    {
        string GetRadFile(string privateid, bool allowCredUi); // for preload
        string GetRadFile(IResource r, bool allowCredUi); // for launch
    }
}
