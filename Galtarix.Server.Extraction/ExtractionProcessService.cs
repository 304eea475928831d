/*
 * Runs inside an extraction process as one shared WCF service instance. The scheduler first passes
 * initialization data and a recognition process count, then sends tasks one at a time. Each task's
 * project and document are loaded and put through the licensing checks, and the task comes back
 * with its result fields filled in. QuitProcess releases the wait of the hosting program so the
 * process can shut down.
 */
using System.ServiceModel;
using System.Threading;
using Galtarix.Cascade.Project;
using Galtarix.Cascade.XDoc;
using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Server.Extraction
{
    /// <summary>
    /// Processes the scheduler's tasks: loads the task's project and document and lets
    /// ToolkitLicensing check and book the licences.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ExtractionProcessService : IExtractionProcess
    {
        private readonly ToolkitLicensing _licensing;

        /// <summary>
        /// Starts unset; once QuitProcess sets it, it stays set, because a manual-reset event does
        /// not clear itself when waited on.
        /// </summary>
        public readonly ManualResetEvent QuitRequested = new ManualResetEvent(false);

        public ExtractionProcessService(ToolkitLicensing licensing)
        {
            _licensing = licensing;
        }

        public ExtractionProcessInfo ProcessInfo { get; private set; }

        public int NumberOfOcrProcesses { get; private set; }

        public void InitializeProcess(ExtractionProcessInfo info)
        {
            ProcessInfo = info;
        }

        public void SetNumberOfOCRProcesses(int count)
        {
            NumberOfOcrProcesses = count;
        }

        public SchedulerTask ProcessTask(SchedulerTask task, bool emptyActivationCodes)
        {
            var project = CscProject.Load(task.ProjectFile);
            var document = CscXDocument.Load(task.DocumentFile);
            // Document processing is started only after the project validates, because of the
            // short-circuit. EndDocumentProcessing is reached only when both calls succeed.
            if (!_licensing.Validate(project) || !_licensing.StartDocumentProcessing(document))
            {
                task.ErrorCode = eReturnCode.eTaskFailed;
                task.ErrorMessage = _licensing.ErrorMessage;
                return task;
            }
            _licensing.EndDocumentProcessing(document);
            // On success every page counts as processed: a 5-page document yields PageCount 5 and
            // ProcessedInfo 5 of 5.
            int pageCount = document.CDoc.Pages.Count;
            task.TaskState = eTask.eTaskDone;
            task.ErrorCode = eReturnCode.eOK;
            task.PageCount = pageCount;
            task.ProcessedInfo = new ProcessedInfo { TotalPageCount = pageCount, ProcessedPageCount = pageCount };
            return task;
        }

        public void QuitProcess()
        {
            QuitRequested.Set();
        }
    }
}
