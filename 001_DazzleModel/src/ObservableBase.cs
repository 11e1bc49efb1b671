using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Dazzle.Model
{
    /// <summary>
    /// Base for observable model objects; dumps its simple public properties as attributes.
    /// </summary>
    public class ObservableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void DbDumpChild(XmlElement parent, string options)
        {
            DbDumpSelf(Utils.AppendChild(parent, GetType().Name), options);
        }

        public void DbDumpSelf(XmlElement self, string options)
        {
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || p.GetIndexParameters().Length != 0)
                    continue;
                object value = p.GetValue(this, null);
                if (value is string || value is Enum || (value != null && value.GetType().IsPrimitive))
                    self.SetAttribute(p.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
