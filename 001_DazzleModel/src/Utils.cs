using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dazzle
{
    public static class Utils
    {
        /// <summary>
        /// Appends a new element named name under parent and returns it.
        /// </summary>
        public static XmlElement AppendChild(XmlElement parent, string name)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }

        /// <summary>
        /// The first child element of e named tagName, or null.
        /// </summary>
        public static XmlElement GetChildByTagName(XmlElement e, string tagName)
        {
            for (XmlNode n = e.FirstChild; n != null; n = n.NextSibling)
            {
                if (n is XmlElement && n.Name == tagName)
                    return (XmlElement)n;
            }
            return null;
        }

        /// <summary>
        /// Expands %NAME% from the environment. Where the environment lacks one of the Windows
        /// folder variables, as under Linux, the system's folder stands in for it; any other
        /// unknown name is left as it is.
        /// </summary>
        public static string ExpandEnvironmentVariables(string s)
        {
            return Regex.Replace(s, "%([^%]+)%", match =>
                Environment.GetEnvironmentVariable(match.Groups[1].Value) ?? FolderFor(match.Groups[1].Value) ?? match.Value);
        }

        static string FolderFor(string variable)
        {
            switch (variable.ToUpperInvariant())
            {
                case "LOCALAPPDATA":
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                case "APPDATA":
                    return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                case "USERPROFILE":
                    return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                case "PROGRAMDATA":
                case "ALLUSERSPROFILE":
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                case "PROGRAMFILES":
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                case "TEMP":
                case "TMP":
                    return Path.GetTempPath();
                default:
                    return null;
            }
        }

        /// <summary>
        /// The system's folder, or where Windows keeps it under root when the system has none.
        /// </summary>
        static string Folder(Environment.SpecialFolder folder, Environment.SpecialFolder root, params string[] underRoot)
        {
            string path = Environment.GetFolderPath(folder);
            return !string.IsNullOrEmpty(path) ? path : Path.Combine(Environment.GetFolderPath(root), Path.Combine(underRoot));
        }

        public static string GetCurrentUserStartMenuDir()
        {
            return Folder(Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.ApplicationData, "Microsoft", "Windows", "Start Menu");
        }

        public static string GetCurrentUserProgramsDir()
        {
            return Folder(Environment.SpecialFolder.Programs, Environment.SpecialFolder.ApplicationData, "Microsoft", "Windows", "Start Menu", "Programs");
        }

        public static string GetAllUsersStartMenuDir()
        {
            return Folder(Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.CommonApplicationData, "Microsoft", "Windows", "Start Menu");
        }

        public static string GetAllUsersProgramsDir()
        {
            return Folder(Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.CommonApplicationData, "Microsoft", "Windows", "Start Menu", "Programs");
        }

        /// <summary>
        /// The SHA-256 of the text's UTF-8 bytes, as upper-case hex.
        /// </summary>
        public static string BigHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>
        /// Names the client in the request's user agent, with the machine name when asked.
        /// </summary>
        public static void UpdateUserAgent(WebRequest request, bool withClientName)
        {
            var http = request as HttpWebRequest;
            if (http != null)
                http.UserAgent = "Dazzle/" + Assembly.GetExecutingAssembly().GetName().Version
                    + (withClientName ? " (" + Environment.MachineName + ")" : "");
        }

        public static string FlagEnumToString(Type enumType, uint value)
        {
            return Enum.ToObject(enumType, value).ToString();
        }

        public static void DumpToFile(string directory, string fileName, string contents)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, fileName), contents ?? "");
        }

        /// <summary>
        /// Downloads the text at url (http, https or file), giving up after timeout milliseconds.
        /// </summary>
        public static string TimedWebClientDownloadString(Uri url, int timeout)
        {
            WebRequest request = WebRequest.Create(url);
            request.Timeout = timeout;
            UpdateUserAgent(request, false);
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// The index just after the first find in s, or -1.
        /// </summary>
        public static int IndexOfEnd(string s, string find)
        {
            int i = s.IndexOf(find, StringComparison.Ordinal);
            return i == -1 ? -1 : i + find.Length;
        }

        public static string SubStringAfterLast(string s, char c)
        {
            return s.Substring(s.LastIndexOf(c) + 1);
        }

        /// <summary>
        /// "true" or "false" in any case, and null for anything else.
        /// </summary>
        public static bool? ParseTriState(string s)
        {
            bool value;
            return bool.TryParse(s, out value) ? value : (bool?)null;
        }
    }
}
