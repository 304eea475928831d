// Stand-in for the licensing library: the provider interface, the licence data that
// ToolkitLicensing reads, and the licence server's client, which always refuses.
using System.Collections.Generic;

namespace Galtarix.Mailroom.Licensing
{
    public interface ILicenseProvider
    {
        bool IsEvaluationMode();
        bool VolumeLicenseExists(int id);
        long GetVolume(int id);
        /// <summary>Books count units on the volume id and returns the volume left.</summary>
        long UseVolumeLicense(int id, long count);
    }

    public class LicenseData50
    {
        public bool ClarityPageCountAvailable;
        public bool DocumentSeparation;
        public bool ArabicOcr;
        public bool LocA2iADocument;
        public bool LocTable;
        public bool BaseUnlimitedFieldsAvailable;
        public bool Base5FieldsAvailable;
        public List<int> LicensedFeatureIds = new List<int>();

        public bool IsFeatureIdLicensed(int featureId)
        {
            return LicensedFeatureIds.Contains(featureId);
        }
    }

    /// <summary>
    /// Client of the licence server. No licence server can be reached here, so it grants nothing.
    /// </summary>
    public class SalLicenseProvider : ILicenseProvider
    {
        public object GetLicenseData(out string error)
        {
            error = "The licence server refused the request: no licence is available.";
            return null;
        }

        public bool IsEvaluationMode()
        {
            return false;
        }

        public bool VolumeLicenseExists(int id)
        {
            return false;
        }

        public long GetVolume(int id)
        {
            return 0;
        }

        public long UseVolumeLicense(int id, long count)
        {
            return 0;
        }
    }
}
