using System;

namespace Utilities.Common.Extensions
{
  public static class ExceptionExtensions
  {
    /// <summary>
    /// True for a cancellation: OperationCanceledException and the types that derive from it.
    /// </summary>
    public static bool IsCanceledException(this Exception exception)
    {
      return exception is OperationCanceledException;
    }
  }
}
