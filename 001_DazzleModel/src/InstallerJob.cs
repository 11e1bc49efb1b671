/*
 * Holds the data for one install job: the program's identity and icon, launch settings, file-type
 * associations with their extensions, registry values to add, files to uninstall, a start-menu
 * entry and a completion callback. FileExtension and FileType both compare by Name only. As a
 * result, lists or sets of them treat two entries with the same name as equal, whatever their
 * other fields hold.
 */
using System;
using System.Collections.Generic;

namespace Dazzle.Model
{
    public class FileExtension
    {
        public FileExtension(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Hash and equality both use Name with the default case-sensitive string comparison, so
        /// "txt" and "TXT" are different extensions. A null Name makes this call throw.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as FileExtension);
        }

        public bool Equals(FileExtension e)
        {
            return e != null && this.Name.Equals(e.Name);
        }
    }

    public class FileType
    {
        public IIcon Icon;

        public FileType(string name, string description, string parameters)
        {
            Name = name;
            Description = description;
            Parameters = parameters;
            Extensions = new List<FileExtension>();
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public IList<FileExtension> Extensions { get; private set; }
        public string Parameters { get; private set; }
      
        public override bool Equals(object obj)
        {
            return this.Equals(obj as FileType);
        }

        public bool Equals(FileType other)
        {
            if (other == null)
            {
                return false;
            }

            // Description, Parameters, Icon and Extensions are ignored, so two types with the same
            // name but different extension lists compare equal.
            return this.Name.Equals(other.Name);
        }

        /// <summary>
        /// Unlike FileExtension, a null Name gives a hash of 0 here instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            if (Name == null)
            {
                return 0;
            }

            return this.Name.GetHashCode();
        }
    }

    public class InstallerJob
    {
        public bool IsInitialSubscribe;
        public string ProgramName;
        public string ProgramDescription;
        public IIcon ProgramIcon;
        public string CtxId;
        /// <summary>
        /// Starts true, and stays true unless a caller clears it.
        /// </summary>
        public bool CreateUninstallEntry = true;
        public string DisplayOrder;
        public string Publisher;
        public IList<string> ClientTypes;
        public String IDForICALaunch;
        public String IDForRadeLaunch;
        public String ContentAddress;
        public String ContentSSOAddress;
        /// <summary>
        /// These collections start empty rather than null, so callers can add to them directly.
        /// ClientTypes has no initializer and starts null.
        /// </summary>
        public IList<FileType> FileTypes = new List<FileType>();
        public IResource Resource;
        public string AddRemoveProgramsRegistryKey;
        public StartMenuEntry StartMenuEntry = new StartMenuEntry();        
        public bool StartVPN;    
        public string StorefrontAddress;
        public string regLauncherKey;
        public string regLauncherValue;
        public string LauncherProgram;
        public IList<String> LauncherProgramArgs = new List<String>();
        public IList<string> FilesToUninstall = new List<string>();
        public IList<KeyValuePair<string, object>> RegPropertiesToAdd = new List<KeyValuePair<string,object>> ();
        public Action OnComplete;

        /// <summary>
        /// The explicit values keep each member's number fixed even if the members are reordered.
        /// </summary>
        public enum Status                      //CtxReceiverStatus Return Values
        {
            Cancel = 0,
            Error = 1,
            Installed_NoDownload = 2,
            Installed_DownloadRequired = 3,
            LaunchNotInstall = 4,
            NotApplicable = 5
        };

        /// <summary>
        /// Returns CtxId, which is null until it is set.
        /// </summary>
        public override string ToString()
        {
            return CtxId;
        }
    }
}
