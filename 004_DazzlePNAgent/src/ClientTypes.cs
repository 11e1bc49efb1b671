using System.Collections.Generic;
using System.Linq;

namespace Dazzle.PNAgent
{
    /// <summary>
    /// The client types a resource can be launched with, most preferred first: ica30 (a remote
    /// session), rade (streamed to run here) and content.
    /// </summary>
    public class ClientTypes : List<string>
    {
        /// <summary>
        /// Reads what ToString wrote: the types separated by commas.
        /// </summary>
        public static ClientTypes Parse(string text)
        {
            var types = new ClientTypes();
            if (!string.IsNullOrEmpty(text))
                types.AddRange(text.Split(','));
            return types;
        }

        public override string ToString()
        {
            return string.Join(",", this);
        }

        public bool Equals(ClientTypes other)
        {
            return other != null && this.SequenceEqual(other);
        }

        /// <summary>
        /// Streaming counts only for a resource that can be used offline.
        /// </summary>
        public IList<string> ToInstallerClientTypes(bool supportsOfflineUse)
        {
            return this.Where(type => supportsOfflineUse || type != "rade").ToList();
        }

        public string ToExtensionClientTypes(bool supportsOfflineUse)
        {
            return string.Join(",", ToInstallerClientTypes(supportsOfflineUse));
        }
    }
}
