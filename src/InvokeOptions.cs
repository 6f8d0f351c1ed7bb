using System;

namespace AI.Enterprise.Contracts
{
  /// <summary>
  /// Options of a call. Default holds no flag.
  /// </summary>
  [Flags]
  public enum InvokeOptions
  {
    Default = 0,
    /// <summary>
    /// The caller has already reported the failure once, so the error handler is not run again.
    /// </summary>
    OnActionHaveBeenPerformOnceErrorHandler = 1
  }
}
