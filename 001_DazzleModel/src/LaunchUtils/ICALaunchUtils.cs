using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Dazzle.LaunchUtils
{
    /// <summary>
    /// Launches through an ICA file, which the ICA client (Config.ICAClientPath) opens.
    /// </summary>
    public static class ICALaunchUtils
    {
        /// <summary>
        /// Writes the ICA file's content to a new file under Config.TempDirectory, its name
        /// starting with namePrefix.
        /// </summary>
        public static void GenerateLaunchFile(string icaFileContent, string namePrefix, ref string generatedFile)
        {
            Directory.CreateDirectory(Config.TempDirectory);
            generatedFile = Path.Combine(Config.TempDirectory, namePrefix + Guid.NewGuid().ToString("N") + ".ica");
            File.WriteAllText(generatedFile, icaFileContent);
        }

        /// <summary>
        /// Has the ICA client open the file, with any extra arguments, and the launch URL it came
        /// from.
        /// </summary>
        public static void LaunchViaFile(string file, string extraArguments, string url)
        {
            string client = Utils.ExpandEnvironmentVariables(Config.ICAClientPath);
            string arguments = "\"" + file + "\"" + (string.IsNullOrEmpty(extraArguments) ? "" : " " + extraArguments)
                + (string.IsNullOrEmpty(url) ? "" : " -launchurl \"" + url + "\"");
            using (Process.Start(new ProcessStartInfo(client, arguments) { UseShellExecute = false }))
            {
            }
        }

        /// <summary>
        /// The InitialProgram the ICA file starts, without its leading '#'; null when it names
        /// none.
        /// </summary>
        public static string GetInternalNameFromICAFileContent(string icaFileContent)
        {
            Match match = Regex.Match(icaFileContent ?? "", @"^\s*InitialProgram\s*=\s*#?(.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
