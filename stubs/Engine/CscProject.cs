// Stand-in for the recognition engine's project model: only the members that ToolkitLicensing
// calls, as plain data that a caller fills or loads from an XML file.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Galtarix.Cascade.Project
{
    public class CscProject
    {
        public bool ADSEnabled;
        public List<int> ProtectedLicenses = new List<int>();
        public CscRecogProfiles RecogProfiles = new CscRecogProfiles();
        public CscClass RootClass = new CscClass();
        /// <summary>1-based, like the engine's collections.</summary>
        public CscClasses BaseClasses = new CscClasses();

        public int GetProtectedLicensesCount()
        {
            return ProtectedLicenses.Count;
        }

        public int GetProtectedLicense(int index)
        {
            return ProtectedLicenses[index];
        }

        public static CscProject Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return (CscProject)new XmlSerializer(typeof(CscProject)).Deserialize(stream);
            }
        }
    }

    public class CscClass
    {
        public List<CscLocatorDef> Locators = new List<CscLocatorDef>();
        public CscClasses SubClasses = new CscClasses();
        public List<string> Fields = new List<string>();
    }

    public class CscClasses
    {
        public List<CscClass> Items = new List<CscClass>();

        public int Count
        {
            get { return Items.Count; }
        }

        public CscClass this[int index]
        {
            get { return Items[index - 1]; }
        }
    }

    public class CscLocatorDef
    {
        public int FeatureLicenseId;
    }

    public class CscRecogProfile
    {
        public int FeatureLicenseId;
    }

    public interface IMpsRecogProfiles
    {
        int Count { get; }
        CscRecogProfile get_Item(int index);
    }

    public class CscRecogProfiles : IMpsRecogProfiles
    {
        public List<CscRecogProfile> Items = new List<CscRecogProfile>();

        public int Count
        {
            get { return Items.Count; }
        }

        public CscRecogProfile get_Item(int index)
        {
            return Items[index];
        }
    }
}
