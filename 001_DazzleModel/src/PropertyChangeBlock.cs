using System.Collections.Generic;
using System.Linq;

namespace Dazzle.Model
{
    /// <summary>
    /// The property names that one change notifies: the changed property, and any that depend on
    /// it which an OnPropertyChanges override adds.
    /// </summary>
    public struct PropertyChangeBlock
    {
        List<string> names;

        public void Add(string name)
        {
            if (names == null)
                names = new List<string>();
            if (!names.Contains(name))
                names.Add(name);
        }

        public IEnumerable<string> Names => names ?? Enumerable.Empty<string>();
    }
}
