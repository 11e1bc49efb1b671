using System.Xml;

namespace Dazzle.Model
{
    /// <summary>
    /// Writes an object's state into a debug XML dump: DbDumpChild adds the object's own element
    /// under parent, DbDumpSelf fills the element it is given.
    /// </summary>
    public interface IDbDump
    {
        void DbDumpChild(XmlElement parent, string options);
        void DbDumpSelf(XmlElement self, string options);
    }

    public interface IResourceViewModel
    {
    }
}
