/*
 * Tests how ToolkitLicensing checks and books volume licences 208, 209 and 210 against a
 * TestLicenseProvider, whose Volumes and Bookings the tests set and read. Also tests
 * ExtractionProcessService running a saved three-page task through that check. Without a provider,
 * ToolkitLicensing is expected to fail with the licence server's refusal.
 */
using System.Collections.Generic;
using Galtarix.Cascade.Project;
using Galtarix.Server.Extraction;
using Galtarix.Server.Scheduler.Interface;
using Xunit;
using static Galtarix.Tests.TestSupport;

namespace Galtarix.Tests
{
    public class ToolkitLicensingTests
    {
        [Fact]
        public void TheLicenceServerRefusesValidation()
        {
            var licensing = new ToolkitLicensing();
            Assert.False(licensing.Validate(new CscProject()));
            Assert.Contains("refused", licensing.ErrorMessage);
            // Once validation has failed, a later start is refused as well.
            Assert.False(licensing.StartDocumentProcessing(Document(new int[0])));
        }

        [Fact]
        public void StartRefusesEmptyVolumesAndNamesThem()
        {
            var licensing = new ToolkitLicensing(new TestLicenseProvider());
            Assert.True(licensing.Validate(new CscProject()));
            // The provider starts with no volumes, so both needed volumes are named, 208 before
            // 209.
            Assert.False(licensing.StartDocumentProcessing(Document(new int[0])));
            Assert.Equal("Insufficient licenses available for: 208 and 209.", licensing.ErrorMessage);
        }

        [Fact]
        public void StartAccepts209WhileTheUnlimitedVolumeLasts()
        {
            var provider = new TestLicenseProvider { Volumes = { { 208, 10 }, { 209, 0 }, { 210, 5 } } };
            var licensing = new ToolkitLicensing(provider);
            licensing.Validate(new CscProject());
            // Volume 209 is empty, yet the start passes while volume 210 has units. Once 210 is
            // set to 0, only 209 is named, since 208 still holds 10.
            Assert.True(licensing.StartDocumentProcessing(Document(new int[0])));
            provider.Volumes[210] = 0;
            Assert.False(licensing.StartDocumentProcessing(Document(new int[0])));
            Assert.Equal("Insufficient licenses available for: 209.", licensing.ErrorMessage);
        }

        [Fact]
        public void EndBooksOnlyThePagesNewlyPaid()
        {
            var provider = new TestLicenseProvider { Volumes = { { 208, 10 }, { 209, 10 } } };
            var licensing = new ToolkitLicensing(provider);
            // Three pages, the first already paid for 208. The test marks the other two as paid,
            // so End books 2 units: 10 - 2 leaves 8 on 208, and 209 is booked 2 as well, though no
            // page lists it.
            var document = Document(new[] { 208 }, new int[0], new int[0]);
            licensing.Validate(new CscProject());
            Assert.True(licensing.StartDocumentProcessing(document));
            document.CDoc.Pages.Items[1].PayedLicenses.Add(208);
            document.CDoc.Pages.Items[2].PayedLicenses.Add(208);
            licensing.EndDocumentProcessing(document);
            Assert.Equal(new[] { new KeyValuePair<int, long>(208, 2), new KeyValuePair<int, long>(209, 2) }, provider.Bookings);
            Assert.Equal(8, provider.Volumes[208]);
        }
    }

    public class ExtractionProcessServiceTests
    {
        private static SchedulerTask Task()
        {
            return new SchedulerTask
            {
                TaskState = eTask.eTaskProcess,
                ProjectFile = Save(Project()),
                DocumentFile = Save(Document(new int[0], new int[0], new int[0]))
            };
        }

        [Fact]
        public void TheDefaultLicensingFailsTheTask()
        {
            SchedulerTask result = new ExtractionProcessService(new ToolkitLicensing()).ProcessTask(Task(), false);
            Assert.Equal(eReturnCode.eTaskFailed, result.ErrorCode);
            Assert.Contains("licence server", result.ErrorMessage);
        }

        [Fact]
        public void ATaskBehindTheCheckIsDone()
        {
            var provider = new TestLicenseProvider { Volumes = { { 208, 10 }, { 209, 10 } } };
            // With 10 units on both 208 and 209, the three-page task passes and every page counts
            // as processed.
            SchedulerTask result = new ExtractionProcessService(new ToolkitLicensing(provider)).ProcessTask(Task(), false);
            Assert.Equal(eReturnCode.eOK, result.ErrorCode);
            Assert.Equal(eTask.eTaskDone, result.TaskState);
            Assert.Equal(3, result.PageCount);
            Assert.Equal(3, result.ProcessedInfo.TotalPageCount);
            Assert.Equal(3, result.ProcessedInfo.ProcessedPageCount);
        }
    }
}
