/*
 * Gives model objects change notification and a reflective XML dump. A change goes first through
 * NotifyPropertyChanged, which checks the name, then through NotifyPropertyChanged_NoCheck. That
 * method lets the virtual OnPropertyChanges fill a PropertyChangeBlock and then raises
 * PropertyChanged once for each name in the block. DbDumpChild wraps DbDumpSelf in an element
 * named after the runtime type.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Dazzle.DB;

namespace Dazzle.Model
{
    /// <summary>
    /// Base for observable model objects; dumps its simple public properties as attributes.
    /// </summary>
    public class ObservableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged after checking that the name is a property of this object.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            // The name must match a public property exactly, including case. Names that are built
            // at run time go through NotifyPropertyChanged_NoCheck instead.
            if (!GetType().GetProperties().Any(p => p.Name == propertyName))
                Tracer.Misc.AssertFailed(GetType().Name + " has no property " + propertyName);
            NotifyPropertyChanged_NoCheck(propertyName);
        }

        protected void NotifyPropertyChanged_NoCheck(string propertyName)
        {
            var block = new PropertyChangeBlock();
            OnPropertyChanges(ref block, propertyName);
            foreach (string name in block.Names)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Overrides can add dependent names or clear derived caches. Calling base keeps the
        /// original name in the block.
        /// </summary>
        protected virtual void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
            block.Add(name);
        }

        public virtual void DbDumpChild(XmlElement parent, string options)
        {
            DbDumpSelf(Utils.AppendChild(parent, GetType().Name), options);
        }

        public virtual void DbDumpSelf(XmlElement self, string options)
        {
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                Type type = p.PropertyType;
                // Only strings, enums and primitives are written, so collections, nullables and
                // object values are skipped. Indexers are skipped because GetValue would need
                // index arguments for them.
                if (!p.CanRead || p.GetIndexParameters().Length != 0 || !(type == typeof(string) || type.IsEnum || type.IsPrimitive))
                    continue;
                object value = p.GetValue(this, null);
                // A null value writes no attribute. The invariant culture keeps a value such as
                // 1.5 written with a dot whatever the user's locale.
                if (value != null)
                    self.SetAttribute(p.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
