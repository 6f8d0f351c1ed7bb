using System;

namespace Utilities.Common.Extensions
{
  public static class EnumExtensions
  {
    /// <summary>
    /// Whether the value holds every bit of the flag.
    /// </summary>
    public static bool Contains<T>(this T value, T flag) where T : struct, Enum
    {
      return value.HasFlag(flag);
    }
  }
}
