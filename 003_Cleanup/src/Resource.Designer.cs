namespace Cleanup {
    using System;
    
    
    /// <summary>
    ///   Strongly-typed and parameterized string resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cleanup.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to For best results check the &quot;Allow as administrator&quot; checkbox before clicking OK. Make sure you have administrator rights for your computer. Uncheck the box to run in &apos;Current User&apos; mode.
        /// </summary>
        public static string AdminCheckBox {
            get {
                return ResourceManager.GetString("AdminCheckBox", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thank you for using the Receiver clean-up program.
        ///
        ///If you have administrator rights for your computer you can scrub all receiver settings for all users (this is the best choice).
        ///
        ///If you uncheck the &quot;Allow as administrator&quot; checkbox only your receiver settings will be scrubbed.
        /// </summary>
        public static string AdminWarning {
            get {
                return ResourceManager.GetString("AdminWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancel.
        /// </summary>
        public static string cancel {
            get {
                return ResourceManager.GetString("cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Obrotro Receiver.
        /// </summary>
        public static string ObrotroReceiver {
            get {
                return ResourceManager.GetString("ObrotroReceiver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow as administrator.
        /// </summary>
        public static string Checkbox {
            get {
                return ResourceManager.GetString("Checkbox", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The clean-up process completed successfully.
        /// </summary>
        public static string Complete {
            get {
                return ResourceManager.GetString("Complete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore Receiver to default state.
        /// </summary>
        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Obrotro Receiver is not passing cleanup to avoid conflict with Foundation cleanup experience.
        /// </summary>
        public static string Disabled {
            get {
                return ResourceManager.GetString("Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attempt to restart the clean-up process with elevation failed.
        /// </summary>
        public static string ElevationFailed {
            get {
                return ResourceManager.GetString("ElevationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to OK.
        /// </summary>
        public static string ok {
            get {
                return ResourceManager.GetString("ok", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lucida Console.
        /// </summary>
        public static string TextFontFace {
            get {
                return ResourceManager.GetString("TextFontFace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Obrotro Receiver Clean-up.
        /// </summary>
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Segoe UI.
        /// </summary>
        public static string TitleTextBoldFontFace {
            get {
                return ResourceManager.GetString("TitleTextBoldFontFace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This will restore Obrotro Receiver to default state by removing user settings (including stored passwords), all application icons and file type associations and any cached data.
        ///
        ///All currently opened apps will be closed.
        ///
        ///Receiver must be restarted after this process.
        /// </summary>
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
    }
}
