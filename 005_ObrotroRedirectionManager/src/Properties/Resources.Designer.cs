namespace Obrotro.RedirectionManager.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly-typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("Obrotro.RedirectionManager.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>The page that tells more about Flash redirection.</summary>
        internal static string FlashLearnMoreURL => ResourceManager.GetString("FlashLearnMoreURL", Culture);

        /// <summary>Asks whether to retry a failed attach of device {0} by force.</summary>
        internal static string UsbAttachFailure => ResourceManager.GetString("UsbAttachFailure", Culture);

        /// <summary>Says that device {0} could not be released, with error {1}.</summary>
        internal static string UsbReleaseFailure => ResourceManager.GetString("UsbReleaseFailure", Culture);

        /// <summary>The caption of the USB error boxes.</summary>
        internal static string UsbErrorCaption => ResourceManager.GetString("UsbErrorCaption", Culture);
    }
}
