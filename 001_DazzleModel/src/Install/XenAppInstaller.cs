namespace Dazzle.Install
{
    public static class XenAppInstaller
    {
        /// <summary>
        /// The command line that launches a published app over ICA through the client's launcher.
        /// </summary>
        public static string GetIcaLaunchString(string rid, string idWithinFarm, string extraArguments, bool preLaunch = false)
        {
            return "\"" + InstallAPI.LauncherPath + "\" -launch \"" + rid + "\" -ica \"" + idWithinFarm + "\""
                + (preLaunch ? " -prelaunch" : "") + (extraArguments == null ? "" : " " + extraArguments);
        }
    }
}
