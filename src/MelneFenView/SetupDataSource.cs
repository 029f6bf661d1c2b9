using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using CTData;

namespace MelneFenView
{
    /// <summary>
    /// The company's setup document (GetScopedData "&lt;company&gt;.init") behind Setup's Smart Groups tab;
    /// saving and the close prompt are DHDataSource's.
    /// </summary>
    public class SetupDataSource : DHDataSource
    {
        public SetupDataSource(XElement xi) : base(xi)
        {
            if (dh != null) Prep();
        }
        public override string kindOfDataSource { get { return "smart groups"; } }
    }

    /// <summary>
    /// The company's folder types (GetScopedData "&lt;company&gt;.foldertypes"): each "u" element names a
    /// folder type by its standardized key (State first, then the focus settings, dot-separated) and
    /// holds "True" when the company offers it.
    /// </summary>
    public class FolderTypeDataSource : DHDataSource
    {
        public FolderTypeDataSource(XElement xi) : base(xi)
        {
            if (dh != null) Prep();
        }
        public override string kindOfDataSource { get { return "folder types"; } }

        XElement Find(string key)
        {
            return dh?.Elements("Scope").Elements("u").FirstOrDefault(u => (string)u.Attribute("q") == key);
        }
        /// <summary>
        /// Every folder type the document names, offered or not.
        /// </summary>
        public List<string> GetProfiles(IMarkDirty m)
        {
            if (dh == null) return null;
            return dh.Elements("Scope").Elements("u").Attributes("q").Select(q => q.Value).Distinct().ToList();
        }
        public bool Selected(string key)
        {
            var u = Find(key);
            return u != null && u.Value == "True";
        }
        /// <summary>
        /// Marks the folder type offered or not, adding it to the scope without conditions when it
        /// is new; the change marks the document altered. False when there is no document.
        /// </summary>
        public bool SetSelected(string key, bool value)
        {
            if (dh == null) return false;
            var u = Find(key);
            if (u == null)
            {
                var scope = dh.Elements("Scope").FirstOrDefault(s => !s.Elements("when").Any());
                if (scope == null) dh.Add(scope = new XElement("Scope"));
                scope.Add(u = new XElement("u", new XAttribute("q", key)));
            }
            u.Value = value ? "True" : "False";
            return true;
        }
    }
}
