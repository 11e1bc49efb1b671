using System.Collections.Generic;

namespace Dazzle.BaseClassLibrary.Collections.Specialized
{
    /// <summary>
    /// Subscription data as keys, each with a list of values.
    /// </summary>
    public interface ISubscriptionData
    {
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> Items { get; }
    }
}
