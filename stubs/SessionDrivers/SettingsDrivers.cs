// Stand-ins for the session's Flash and local IME drivers (see SessionDriver.cs).
using System.Xml.Linq;

namespace SessionDrivers
{
    public class FlashDriver : SessionDriver
    {
        public FlashDriver() : base("FlashDriverStatus")
        {
        }

        /// <summary>On, Off or Prompt.</summary>
        public string FeatureState = "Prompt";
        public bool FeatureStateReadOnly;
        public string DownloadURL = "";
        public string LearnMoreURL = "";

        protected override void Answer(XElement message)
        {
            switch (message.Name.LocalName)
            {
                case "FlashRetrieveSettings":
                    Send(new XElement("FlashRetrieveSettings",
                        new XElement("FeatureState", new XAttribute("ReadOnly", FeatureStateReadOnly ? "true" : "false"), FeatureState),
                        new XElement("DownloadURL", DownloadURL),
                        new XElement("LearnMoreURL", LearnMoreURL)).ToString());
                    break;
                case "FlashStoreSettings":
                    FeatureState = (string)message.Element("FeatureState") ?? FeatureState;
                    break;
            }
        }
    }

    public class LocalImeDriver : SessionDriver
    {
        public LocalImeDriver() : base("LocalIMEDriverStatus")
        {
        }

        /// <summary>Off, Buffered or Seamless.</summary>
        public string Mode = "Off";
        public string LearnMoreURL = "";
        /// <summary>Yes or No.</summary>
        public string PageShown = "Yes";

        protected override void Answer(XElement message)
        {
            switch (message.Name.LocalName)
            {
                case "LocalIMERetrieveSettings":
                    Send(new XElement("LocalIMERetrieveSettings",
                        new XElement("FeatureState", Mode),
                        new XElement("LearnMoreURL", LearnMoreURL),
                        new XElement("IsIMEPageShown", PageShown)).ToString());
                    break;
                case "LocalIMEStoreSettings":
                    Mode = (string)message.Element("LocalIMEMode") ?? Mode;
                    break;
            }
        }
    }
}
