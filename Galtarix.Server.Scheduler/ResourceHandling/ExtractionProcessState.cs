namespace Galtarix.Server.Scheduler.ResourceHandling
{
  /// <summary>Provides the states of an extraction process.</summary>
  public enum ExtractionProcessState
  {

    /// <summary>No task is in progress.</summary>
    WaitingForTask = 0,

    /// <summary>Executes a scheduling task.</summary>
    ProcessingTask = 1,

    /// <summary>Executes the initialization of the process.</summary>
    ProcessInitialization = 2,

    /// <summary>Executes an internal management task.</summary>
    /// <remarks>For example: Remove extraction process references from terminated tasks.</remarks>
    InternalManagement = 3
  }
}
