// Stand-in for the recognition engine's document model: pages and the licence ids each page was
// marked paid for, as plain data that a caller fills or loads from an XML file.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Galtarix.Cascade.XDoc
{
    public class CscXDocument
    {
        public CscCDoc CDoc = new CscCDoc();

        public static CscXDocument Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return (CscXDocument)new XmlSerializer(typeof(CscXDocument)).Deserialize(stream);
            }
        }
    }

    public class CscCDoc
    {
        public CscCDocPages Pages = new CscCDocPages();
    }

    public class CscCDocPages
    {
        public List<CscCDocPage> Items = new List<CscCDocPage>();

        public int Count
        {
            get { return Items.Count; }
        }

        public CscCDocPage get_ItemByIndex(int index)
        {
            return Items[index];
        }
    }

    public class CscCDocPage
    {
        public List<int> PayedLicenses = new List<int>();

        public bool IsLicensePayed(int id)
        {
            return PayedLicenses.Contains(id);
        }
    }
}
