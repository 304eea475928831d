/*
 * Checks a project's features and base-field limits against the installed license data, then
 * meters license volume per document. Validate must run first: it loads and caches the license
 * data, builds the ordered list of volume ids the project consumes, and sets the flag that
 * StartDocumentProcessing requires. StartDocumentProcessing records, for each id, how many pages
 * of the document are already marked as paid and snapshots the remaining volumes, failing if a
 * needed volume is exhausted and has no allowed fallback. EndDocumentProcessing then counts paid
 * pages again, treats the difference as newly used, and books it through the license provider,
 * redirecting some ids to fallback volumes.
 */
using Galtarix.Cascade.Project;
using Galtarix.Cascade.XDoc;
using Galtarix.Mailroom.Licensing;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Galtarix.Server.Extraction
{
    public class ToolkitLicensing
    {
        #region Fields

        /// <summary>
        /// Negative id used only as an entry in the not-licensed report for document separation; it
        /// never enters the volume list, so no volume is looked up or booked for it.
        /// </summary>
        private const int LICID_DOCUMENT_SEPARATION = -1000;

        private readonly Mailroom.Licensing.ILicenseProvider _licenseProvider;
        /// <summary>
        /// True only when a non-null provider is injected; then Initialize loads no license data
        /// and ValidateFeatures returns a fixed volume list of 208 and 209.
        /// </summary>
        private readonly bool _unitTestMode;
        /// <summary>
        /// Cached after the first successful Initialize, so outside unit test mode Validate reads
        /// the license data only once per instance.
        /// </summary>
        private Mailroom.Licensing.LicenseData50 _licenseData;
        /// <summary>
        /// Result of the last Validate; StartDocumentProcessing refuses every document while it is
        /// false.
        /// </summary>
        private bool _valid;
        /// <summary>
        /// Ordered, duplicate-free volume ids the project consumes, built by ValidateFeatures; its
        /// order sets the order of error messages and bookings.
        /// </summary>
        private readonly List<int> _volumeIdList = new List<int>();
        /// <summary>
        /// Per document, the number of pages already marked as paid for each id when processing
        /// starts; the baseline that DetermineUsedLicenses subtracts.
        /// </summary>
        private readonly Dictionary<int, int> _joiningVolumeCounter = new Dictionary<int, int>();
        /// <summary>
        /// Pages newly paid per volume id for the current document, cleared by
        /// StartDocumentProcessing and reduced by BookUsedLicenses.
        /// </summary>
        private readonly Dictionary<int, long> _usedVolumeCount = new Dictionary<int, long>();
        /// <summary>
        /// Remaining volume per id, snapshotted at document start and replaced by the provider's
        /// answer after each booking; BookUsedLicenses reads it to choose fallbacks.
        /// </summary>
        private readonly Dictionary<int, long> _volumeLeft = new Dictionary<int, long>();

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ToolkitLicensing()
        {
            // The default instance uses the real provider with unit test mode off, so Initialize
            // loads real license data.
            _licenseProvider = new Mailroom.Licensing.SalLicenseProvider();
            _unitTestMode = false;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ToolkitLicensing(Mailroom.Licensing.ILicenseProvider licenseProvider)
        {
            _licenseProvider = licenseProvider;
            // An injected provider switches unit test mode on; passing null leaves it off.
            _unitTestMode = _licenseProvider != null;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Description of the error occurred.
        /// </summary>
        public string ErrorMessage { get; private set; }

        #endregion

        #region Public Functions

        /// <summary>
        /// Validates the license settings for a project.
        /// </summary>
        /// <param name="project">Project to validate.</param>
        /// <returns>Validation result (true or false).</returns>
        public bool Validate(CscProject project)
        {
            // Reset first so that a failure below blocks StartDocumentProcessing even if an
            // earlier call passed.
            _valid = false;
            // Initialize runs only while no license data is cached; in unit test mode it returns
            // true without caching anything, so it runs on every call.
            if (_licenseData == null && !Initialize())
            {
                return false;
            }
            _valid = ValidateFeatures(project);
            return _valid;
        }

        /// <summary>
        /// Determines and verifies if for a specific document license volumes are available.
        /// </summary>
        /// <param name="xDocument">Current document.</param>
        /// <returns>Process status (true or false).</returns>
        public bool StartDocumentProcessing(CscXDocument xDocument)
        {
            if (!_valid)
            {
                return false;
            }
            // Counters from the previous document are dropped so the baselines below describe only
            // this document.
            _usedVolumeCount.Clear();
            _joiningVolumeCounter.Clear();
            // In evaluation mode only id 215 gets a baseline, and only if the project uses it.
            if (_licenseProvider.IsEvaluationMode())
            {
                if (_volumeIdList.Contains(215))
                {
                    _joiningVolumeCounter.Add(215, GetLicenseCounter(xDocument, 215));
                }
            }
            else
            {
                // Ids 208, 209 and 210 get baselines even when not in the volume list;
                // DetermineUsedLicenses reads the 208 entry as a second baseline for 209 and 210.
                // The loop below skips these three because Dictionary.Add throws on a duplicate
                // key.
                _joiningVolumeCounter.Add(208, GetLicenseCounter(xDocument, 208));
                _joiningVolumeCounter.Add(209, GetLicenseCounter(xDocument, 209));
                _joiningVolumeCounter.Add(210, GetLicenseCounter(xDocument, 210));
                foreach (int volumeId in _volumeIdList)
                {
                    if (volumeId != 208 && volumeId != 209 && volumeId != 210)
                    {
                        _joiningVolumeCounter.Add(volumeId, GetLicenseCounter(xDocument, volumeId));
                    }
                }
            }
            var noVolumes = new List<int>();
            _volumeLeft.Clear();
            // Snapshots every listed volume. An exhausted one fails the document only when its
            // fallback is exhausted too: 525 may fall back to 202 and 209 to 210, matching the
            // redirects in BookUsedLicenses.
            foreach (int volumeId in _volumeIdList)
            {
                long volume = GetVolume(volumeId);
                _volumeLeft[volumeId] = volume;
                if (volume <= 0)
                {
                    if (volumeId == 525)
                    {
                        if (GetVolume(202) <= 0)
                        {
                            noVolumes.Add(volumeId);
                        }
                    }
                    else
                    {
                        if (volumeId == 209)
                        {
                            if (GetVolume(210) <= 0)
                            {
                                noVolumes.Add(volumeId);
                            }
                        }
                        else
                        {
                            noVolumes.Add(volumeId);
                        }
                    }
                }
            }
            // Lists the exhausted ids in volume-list order, e.g. 199, 202 and 203 give
            // "Insufficient licenses available for: 199, 202 and 203.", while exactly two ids are
            // joined by " and " alone.
            if (noVolumes.Count > 0)
            {
                ErrorMessage = "Insufficient licenses available for: ";
                if (noVolumes.Count == 1)
                {
                    ErrorMessage += noVolumes[0].ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    int i = 0;
                    foreach (int volume in noVolumes)
                    {
                        if (i > 0)
                        {
                            // The last id is preceded by " and ", every other later id by a comma.
                            if (i >= noVolumes.Count - 1)
                            {
                                ErrorMessage += " and ";
                            }
                            else
                            {
                                ErrorMessage += ", ";
                            }
                        }
                        ErrorMessage += volume.ToString(CultureInfo.InvariantCulture);
                        i++;
                    }
                }
                ErrorMessage += ".";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines the used license volumes for a document and reserves them.
        /// </summary>
        /// <param name="xDocument">Current document.</param>
        public void EndDocumentProcessing(CscXDocument xDocument)
        {
            // Counting must come before booking, since booking reads the used counts this step
            // fills.
            DetermineUsedLicenses(xDocument);
            BookUsedLicenses();
        }

        #endregion

        #region Private Functions

        private bool Initialize()
        {
            // No license data is loaded in unit test mode, so _licenseData stays null and
            // ValidateFeatures does not read it in that mode.
            if (_unitTestMode)
            {
                return true;
            }
            // License data is read through a new SalLicenseProvider here, not through the injected
            // provider; a result that is null or not LicenseData50 fails, with the provider's
            // error text left in ErrorMessage.
            var sal = new Mailroom.Licensing.SalLicenseProvider();
            string err;
            _licenseData = sal.GetLicenseData(out err) as Mailroom.Licensing.LicenseData50;
            ErrorMessage = err;
            return _licenseData != null;
        }

        private bool ValidateFeatures(CscProject project)
        {
            // Unit test mode skips all checks; the list is not cleared here, and AddVolumeId keeps
            // repeated calls from adding duplicates.
            if (_unitTestMode)
            {
                AddVolumeId(208);
                AddVolumeId(209);
                return true;
            }
            _volumeIdList.Clear();
            var notLicensed = new List<int>();
            // A profile with feature 567 adds volume 215 even when it is unlicensed; the missing
            // license is only recorded, and the whole check fails at the end. The checks below
            // follow the same pattern.
            if (FeatureUsed(567, project.RecogProfiles))
            {
                if (!_licenseData.ClarityPageCountAvailable)
                {
                    notLicensed.Add(215);
                }
                AddVolumeId(215);
            }

            // Evaluation mode skips every remaining check, so the volume list holds at most 215
            // and may be empty.
            if (!_licenseProvider.IsEvaluationMode())
            {
                if (!_licenseProvider.VolumeLicenseExists(208))
                {
                    notLicensed.Add(208);
                }
                AddVolumeId(208);
                // protected licenses
                for (int i = 0; i <= project.GetProtectedLicensesCount() - 1; i++)
                {
                    int protectedLicense = project.GetProtectedLicense(i);
                    if (!_licenseProvider.VolumeLicenseExists(protectedLicense))
                    {
                        notLicensed.Add(protectedLicense);
                    }
                }
                // ADS
                if (project.ADSEnabled)
                {
                    // The report names LICID_DOCUMENT_SEPARATION, while 186 is the id that gets
                    // metered.
                    if (!_licenseData.DocumentSeparation)
                    {
                        notLicensed.Add(LICID_DOCUMENT_SEPARATION);
                    }
                    AddVolumeId(186);
                }
                // recognition profiles
                if (FeatureUsed(106, project.RecogProfiles))
                {
                    if (!_licenseData.ArabicOcr)
                    {
                        notLicensed.Add(201);
                    }
                    AddVolumeId(201);
                }
                if (FeatureUsed(105, project.RecogProfiles))
                {
                    if (!_licenseData.LocA2iADocument)
                    {
                        notLicensed.Add(200);
                    }
                    AddVolumeId(200);
                }
                // locators
                CheckLocator(project, ref notLicensed, _licenseData, 104, 199);
                // Features 33 and 34 both map to 202; AddVolumeId keeps it listed once.
                CheckLocator(project, ref notLicensed, _licenseData, 103, 197);
                CheckLocator(project, ref notLicensed, _licenseData, 33, 202);
                CheckLocator(project, ref notLicensed, _licenseData, 34, 202);
                CheckLocator(project, ref notLicensed, _licenseData, 35, 203);
                CheckTableLocator(project, ref notLicensed, _licenseData);
                // base licenses
                int maxFieldCount = GetMaxFieldCount(project);
                bool baseUnlimLicnese = false;
                bool base5Licnese = false;
                // At most one flag ends up true, with unlimited taking precedence; base5Licnese is
                // set only when the unlimited license is unavailable.
                if (_licenseData.BaseUnlimitedFieldsAvailable)
                {
                    baseUnlimLicnese = true;
                }
                else if (_licenseData.Base5FieldsAvailable)
                {
                    base5Licnese = true;
                }

                // More than five fields needs the unlimited license and lists both 209 and 210. A
                // failure here returns at once, so not-licensed ids gathered so far are not
                // reported; e.g. 7 fields with only the 5-field license fails here.
                if (maxFieldCount > 5)
                {
                    if (!baseUnlimLicnese)
                    {
                        ErrorMessage = "The project has at least one class with more than 5 fields. To process this batch, an unlimited base volume license is required.";
                        return false;
                    }
                    AddVolumeId(209);
                    AddVolumeId(210);
                }
                else
                {
                    // Either base license suffices for five fields or fewer; 210 is listed only
                    // with the unlimited license, which lets 209 fall back to it when booked.
                    if (!base5Licnese && !baseUnlimLicnese)
                    {
                        ErrorMessage = "To process a batch, at least one of base volume license is required.";
                        return false;
                    }
                    AddVolumeId(209);
                    if (_licenseData.BaseUnlimitedFieldsAvailable)
                    {
                        AddVolumeId(210);
                    }
                }
            }
            // Same joining as for volumes, e.g. [201, 200] gives "Following feature id's are not
            // licensed: 201 and 200."
            if (notLicensed.Count > 0)
            {
                ErrorMessage = notLicensed.Count == 1 ? "Following feature id is not licensed: " : "Following feature id's are not licensed: ";
                if (notLicensed.Count == 1)
                {
                    ErrorMessage += notLicensed[0].ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    int i = 0;
                    foreach (var license in notLicensed)
                    {
                        if (i > 0)
                        {
                            if (i >= notLicensed.Count - 1)
                            {
                                ErrorMessage += " and ";
                            }
                            else
                            {
                                ErrorMessage += ", ";
                            }
                        }
                        ErrorMessage += license.ToString(CultureInfo.InvariantCulture);
                        i++;
                    }
                }
                ErrorMessage += ".";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Duplicates are ignored because several checks can request the same id and
        /// StartDocumentProcessing inserts each listed id with Dictionary.Add, which throws on a
        /// repeated key.
        /// </summary>
        private void AddVolumeId(int id)
        {
            if (!_volumeIdList.Contains(id))
            {
                _volumeIdList.Add(id);
            }
        }

        /// <summary>
        /// Linear scan over zero-based profile indexes; true at the first profile whose
        /// FeatureLicenseId equals id, false for an empty collection.
        /// </summary>
        private bool FeatureUsed(int id, IMpsRecogProfiles profiles)
        {
            for (int i = 0; i <= profiles.Count - 1; i++)
            {
                if (profiles.get_Item(i).FeatureLicenseId == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Base classes are searched only when the root class tree has no locator with the feature;
        /// BaseClasses is indexed from 1 to Count. When the feature is used, the license id is
        /// listed for metering whether or not it is licensed; an unlicensed one is also appended to
        /// notLicensed.
        /// </summary>
        private void CheckLocator(Cascade.Project.CscProject project, ref List<int> notLicensed, Mailroom.Licensing.LicenseData50 licenseData, int featureId, int licenseId)
        {
            bool bUsed = false;
            CheckLocatorsRecursiveFeatureId(project.RootClass, featureId, ref bUsed);
            if (!bUsed)
            {
                // Not used on root class level; check each base class.
                for (int i = 1; i <= project.BaseClasses.Count; i++)
                {
                    var baseClass = project.BaseClasses[i] as CscClass;
                    CheckLocatorsRecursiveFeatureId(baseClass, featureId, ref bUsed);
                }
            }
            if (bUsed)
            {
                if (!licenseData.IsFeatureIdLicensed(featureId))
                {
                    notLicensed.Add(licenseId);
                }
                AddVolumeId(licenseId);
            }
        }

        /// <summary>
        /// Depth-first over the class and its subclasses; bUsed is only ever set to true, never
        /// reset, so a caller can accumulate one result over several trees. Locators are indexed
        /// from 0, SubClasses from 1.
        /// </summary>
        private void CheckLocatorsRecursiveFeatureId(Cascade.Project.CscClass oClass, int featureId, ref bool bUsed)
        {
            // Locators.
            for (int i = 0; i <= oClass.Locators.Count - 1; i++)
            {
                Cascade.Project.CscLocatorDef oLocatorDef = oClass.Locators[i];
                if (oLocatorDef.FeatureLicenseId == featureId)
                {
                    bUsed = true;
                }
            }
            // Subclasses.
            for (int i = 1; i <= oClass.SubClasses.Count; i++)
            {
                var subClass = oClass.SubClasses[i] as CscClass;
                CheckLocatorsRecursiveFeatureId(subClass, featureId, ref bUsed);
            }
        }

        /// <summary>
        /// Same search as CheckLocator for feature 12, but licensed through LocTable and metered as
        /// 525. 202 is listed too when it has volume at validation time, giving 525 the fallback
        /// that StartDocumentProcessing and BookUsedLicenses allow.
        /// </summary>
        private void CheckTableLocator(Cascade.Project.CscProject project, ref List<int> notLicensed, Mailroom.Licensing.LicenseData50 licenseData)
        {
            bool bUsed = false;
            CheckLocatorsRecursiveFeatureId(project.RootClass, 12, ref bUsed);
            if (!bUsed)
            {
                // Not used on root class level; check each base class.
                for (int i = 1; i <= project.BaseClasses.Count; i++)
                {
                    var baseClass = project.BaseClasses[i] as CscClass;
                    CheckLocatorsRecursiveFeatureId(baseClass, 12, ref bUsed);
                }
            }
            if (bUsed)
            {
                if (!licenseData.LocTable)
                {
                    notLicensed.Add(525);
                }
                AddVolumeId(525);
                if (GetVolume(202) > 0)
                {
                    AddVolumeId(202);
                }
            }
        }

        /// <summary>
        /// Each base class tree gets its own maximum and the largest is returned; with no base
        /// classes the result is 0.
        /// </summary>
        private int GetMaxFieldCount(CscProject project)
        {
            int fieldCount = 0;
            for (int i = 1; i <= project.BaseClasses.Count; i++)
            {
                int max = 0;
                var baseClass = project.BaseClasses[i] as CscClass;
                GetMaxFieldCountRecursive(baseClass, ref max);
                fieldCount = Math.Max(fieldCount, max);
            }
            return fieldCount;
        }

        /// <summary>
        /// Post-order walk in which max only grows, e.g. a class with 3 fields and a subclass with
        /// 7 leaves max at 7.
        /// </summary>
        private void GetMaxFieldCountRecursive(Cascade.Project.CscClass Class, ref int max)
        {
            for (int i = 1; i <= Class.SubClasses.Count; i++)
            {
                var subClass = Class.SubClasses[i] as CscClass;
                GetMaxFieldCountRecursive(subClass, ref max);
            }
            max = Math.Max(max, Class.Fields.Count);
        }

        /// <summary>
        /// Counts the document's pages for which IsLicensePayed reports id, e.g. 2 of 4 pages gives
        /// 2; a document without pages gives 0.
        /// </summary>
        private int GetLicenseCounter(CscXDocument xDocument, int id)
        {
            int count = 0;
            for (int i = 0; i <= xDocument.CDoc.Pages.Count - 1; i++)
            {
                CscCDocPage page = xDocument.CDoc.Pages.get_ItemByIndex(i);
                if (page.IsLicensePayed(id))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// A volume license that doesn't exist counts as 0 remaining, and the provider's GetVolume
        /// is not called for it.
        /// </summary>
        private long GetVolume(int id)
        {
            if (!_licenseProvider.VolumeLicenseExists(id))
            {
                return 0;
            }
            return _licenseProvider.GetVolume(id);
        }

        /// <summary>
        /// Needs the baselines from StartDocumentProcessing for this document: each listed id, and
        /// 208 when 209 is listed, must have a joining count, or the dictionary lookups throw.
        /// </summary>
        private void DetermineUsedLicenses(CscXDocument xDocument)
        {
            if (_volumeIdList.Contains(209))
            {
                int joiningBase = _joiningVolumeCounter[208];
                int joining6Fields = _joiningVolumeCounter[209];
                int confirmedBase = GetLicenseCounter(xDocument, 208);
                int confirmed6Fields = GetLicenseCounter(xDocument, 209);
                int usedBase = confirmedBase - joiningBase;
                // New 209 pages are measured against the larger of its own baseline and the 208
                // baseline.
                int used6Fields = confirmed6Fields - Math.Max(joining6Fields, joiningBase);
                if (_volumeIdList.Contains(210))
                {
                    int joiningUnlimBase = _joiningVolumeCounter[210];
                    int confirmedUnlimBase = GetLicenseCounter(xDocument, 210);
                    int usedUnlimBase = confirmedUnlimBase - Math.Max(joiningUnlimBase, joiningBase);
                    // When neither 209 nor 210 shows new pages, the newly paid 208 pages are
                    // charged to 209. Example: baselines 208=2, 209=1, 210=0 and counts now 208=5,
                    // 209=1, 210=0 give usedBase 3, used6Fields -1 and usedUnlimBase -2, so 209 is
                    // charged 3 and 210 is charged 0 after clamping.
                    if (used6Fields <= 0 && usedUnlimBase <= 0)
                    {
                        used6Fields = usedBase;
                    }
                    used6Fields = Math.Max(0, used6Fields);
                    usedUnlimBase = Math.Max(0, usedUnlimBase);
                    // Adds to any count left since StartDocumentProcessing cleared the dictionary,
                    // so a second call for the same document accumulates.
                    if (_usedVolumeCount.ContainsKey(209))
                    {
                        _usedVolumeCount[209] += used6Fields;
                    }
                    else
                    {
                        _usedVolumeCount[209] = used6Fields;
                    }
                    if (_usedVolumeCount.ContainsKey(210))
                    {
                        _usedVolumeCount[210] += usedUnlimBase;
                    }
                    else
                    {
                        _usedVolumeCount[210] = usedUnlimBase;
                    }

                }
                else
                {
                    // Without 210 listed, the same 208 fallback applies whenever 209 shows no new
                    // pages.
                    if (used6Fields <= 0)
                    {
                        used6Fields = usedBase;
                    }
                    used6Fields = Math.Max(0, used6Fields);
                    if (_usedVolumeCount.ContainsKey(209))
                    {
                        _usedVolumeCount[209] += used6Fields;
                    }
                    else
                    {
                        _usedVolumeCount[209] = used6Fields;
                    }
                }
            }
            // Every other listed id, 208 included, is charged the plain difference between pages
            // paid now and at document start.
            foreach (int volume in _volumeIdList)
            {
                if (!(volume == 209 || volume == 210))
                {
                    int confirmed = GetLicenseCounter(xDocument, volume);
                    int joining = _joiningVolumeCounter[volume];
                    int used = confirmed - joining;
                    if (_usedVolumeCount.ContainsKey(volume))
                    {
                        _usedVolumeCount[volume] += used;
                    }
                    else
                    {
                        _usedVolumeCount[volume] = used;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the volume list in order, skipping ids whose used count is missing or zero, and
        /// uses the _volumeLeft snapshot from StartDocumentProcessing to choose the id to book.
        /// </summary>
        private void BookUsedLicenses()
        {
            foreach (int volume in _volumeIdList)
            {
                int id = volume;
                if (_usedVolumeCount.ContainsKey(volume) && _usedVolumeCount[volume] != 0)
                {
                    // A 525 with nothing left at document start is booked against 202, the
                    // fallback StartDocumentProcessing accepted.
                    if (volume == 525 && _volumeLeft[volume] <= 0)
                    {
                        id = 202;
                    }
                    if (volume == 209)
                    {
                        id = volume;
                        // A 209 with nothing left is booked against 210 if 210 had volume;
                        // otherwise id becomes -1 and nothing is booked for it.
                        if (_volumeLeft[209] <= 0)
                        {
                            if (_volumeLeft.ContainsKey(210) && _volumeLeft[210] > 0)
                            {
                                id = 210;
                            }
                            else
                            {
                                id = -1;
                            }
                        }
                    }
                    if (id > -1)
                    {
                        // The provider's return value replaces the remaining volume of the booked
                        // id, and the same value is subtracted from the used count of the listed
                        // volume.
                        _volumeLeft[id] = _licenseProvider.UseVolumeLicense(id, _usedVolumeCount[volume]);
                        _usedVolumeCount[volume] = _usedVolumeCount[volume] - _volumeLeft[id];
                    }
                }
            }
        }

        #endregion
    }
}
