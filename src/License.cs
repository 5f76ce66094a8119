/*
 * IsExpired compares the local clock with a built-in cutoff. RunIfValid throws instead of running
 * the delegate once that cutoff has passed.
 */
using System;

namespace gardeto.addin
{
  public static class License
  {
    private static readonly DateTime ExpiryDate = new DateTime(2026, 8, 30);

    public static bool IsExpired => DateTime.Now > ExpiryDate;

    public static T RunIfValid<T>(Func<T> func)
    {
      if (IsExpired)
      {
        throw new InvalidOperationException("Please contact SOLNORIA Support as this add-in is expired");
      }

      return func();
    }
  }
}
