using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Server.Scheduler
{
  /// <summary>
  /// Provides the activation codes of the Scheduler.
  /// </summary>
  public interface IActivationCodesProvider
  {
    /// <summary>
    /// Gets the ActivationCodes of the Scheduler
    /// </summary>
    InitSchedulerObject ActivationCodes { get; }
  }
}
