/*
 * Stores subscription data as a map from string keys to string sequences. A single value is kept
 * as a one-element array, so GetValue and GetList read the same entries.
 */
using System.Collections.Generic;
using System.Linq;
using Dazzle.BaseClassLibrary.Collections.Specialized;

namespace Dazzle.Model
{
    public class SubscriptionData : ISubscriptionData
    {
        public SubscriptionData()
        {
            dictionary = new Dictionary<string, IEnumerable<string>>();
        }

        public SubscriptionData(ISubscriptionData otherData)
        {
            // The new dictionary holds references to the other object's sequences, not copies.
            // ToDictionary throws ArgumentException if Items repeats a key.
            dictionary = otherData.Items.ToDictionary(x => x.Key, x => x.Value);
        }

        readonly Dictionary<string, IEnumerable<string>> dictionary;

        public string GetValue(string key)
        {
            // A key stored with null and a key stored with an empty list both yield null.
            if (dictionary.ContainsKey(key) && dictionary[key] != null)
            {
                return dictionary[key].FirstOrDefault();
            }

            return null;
        }

        public void SetValue(string key, string value)
        {
            if (value != null)
            {
                // Add throws ArgumentException if the key already exists, so each key can be set
                // once, by either SetValue or SetList.
                dictionary.Add(key, new[] { value });
            }
            else
            {
                dictionary.Add(key, null);
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored as null.
        /// </summary>
        public IEnumerable<string> GetList(string key)
        {
            if (dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }

            return null;
        }

        public void SetList(string key, IEnumerable<string> value)
        {
            if (value != null)
            {
                // ToArray takes a snapshot, so later changes to the caller's source do not show
                // here.
                dictionary.Add(key, value.ToArray());
            }
            else
            {
                dictionary.Add(key, null);
            }
        }

        /// <summary>
        /// Exposes the backing dictionary itself, typed only as an enumerable of pairs.
        /// </summary>
        public IEnumerable<KeyValuePair<string, IEnumerable<string>>> Items => dictionary;
    }
}
