/*
 * Declares retrieval of an ICA file by private id, also returning a URL through an out parameter.
 */
namespace Dazzle.Model
{
    public interface IICAProvider
    {
        string GetICAFile(string privateid, string retryKey, bool allowCredUi, out string url, bool isRequestForPreLaunch);
    }
}
