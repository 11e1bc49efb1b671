using System;
using System.Collections.Generic;
using System.Linq;

namespace Dazzle.PNAgent.Parsing
{
    /// <summary>
    /// A description's text, and the keywords and name=value properties that follow KEYWORDS:.
    /// </summary>
    public class ParsedDescription
    {
        public string CleanedDescription { get; internal set; }
        public IEnumerable<string> Keywords { get; internal set; }
        public Properties Properties { get; internal set; }
        public string KeywordAndPropertyString { get; internal set; }
    }

    public class Properties
    {
        readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        internal void Add(string name, string value)
        {
            values.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// The values given to the property, in order; its name matches in any case.
        /// </summary>
        public IEnumerable<string> GetPropertyValues(string propertyName)
        {
            return values.Where(v => v.Key.Equals(propertyName, StringComparison.OrdinalIgnoreCase)).Select(v => v.Value);
        }
    }

    /// <summary>
    /// Parses "text KEYWORDS:Mandatory Featured name=value": the keywords and properties are
    /// separated by spaces or commas.
    /// </summary>
    public class DescriptionParser : IDescriptionParser
    {
        const string Marker = "KEYWORDS:";

        public ParsedDescription ParseDescription(string rawDescription)
        {
            string text = rawDescription ?? "";
            int at = text.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            string tail = at < 0 ? "" : text.Substring(at + Marker.Length).Trim();
            var keywords = new List<string>();
            var properties = new Properties();
            foreach (string token in tail.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = token.IndexOf('=');
                if (equals > 0)
                    properties.Add(token.Substring(0, equals), token.Substring(equals + 1));
                else
                    keywords.Add(token);
            }
            return new ParsedDescription
            {
                CleanedDescription = (at < 0 ? text : text.Substring(0, at)).Trim(),
                Keywords = keywords,
                Properties = properties,
                KeywordAndPropertyString = tail
            };
        }
    }
}
