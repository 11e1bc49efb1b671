using Microsoft.Win32;

namespace Cleanup
{
    /// <summary>
    /// AuthMan Actions
    /// </summary>
    public static class AuthManActions
    {
        /// <summary>
        /// Clean Auth Man Folders
        /// </summary>
        public static void CleanFolders()
        {
            // The AuthManager "Program Files" directory is marked to be left, so it survives even
            // if a broader Obrotro directory is scrubbed.
            FileUtils.SafeDeleteDirectory(@"%LOCALAPPDATA%\Obrotro\AuthManager\Data");
            FileUtils.SafeDeleteDirectory(@"%LOCALAPPDATA%\Obrotro\AuthManager\Logs");
            FileUtils.SafeDeleteDirectory(@"%LOCALAPPDATA%\Obrotro\AuthManager\Tracing");
        }
    }
}
