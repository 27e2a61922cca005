/*
 * Assigns a value only when it differs from the current one, and reports whether it did. Callers
 * can use the return value to skip redundant updates.
 */
using UnityEngine;

internal static class SetPropertyUtility
{
   public static bool SetColor(ref Color currentValue, Color newValue)
   {
      // Each channel is compared exactly as a float, so any difference at all counts as a change.
      bool _unchanged = currentValue.r == newValue.r
                        && currentValue.g == newValue.g
                        && currentValue.b == newValue.b
                        && currentValue.a == newValue.a;
      if (_unchanged)
         return false;

      currentValue = newValue;
      return true;
   }

   public static bool SetStruct<T>(ref T currentValue, T newValue) where T : struct
   {
      if (currentValue.Equals(newValue))
         return false;

      currentValue = newValue;
      return true;
   }

   public static bool SetClass<T>(ref T currentValue, T newValue) where T : class
   {
      // Two nulls count as unchanged. A null current value with a non-null new value is always
      // assigned. Otherwise the current object's Equals decides.
      bool _bothNull = currentValue == null && newValue == null;
      bool _equal = currentValue != null && currentValue.Equals(newValue);
      if (_bothNull || _equal)
         return false;

      currentValue = newValue;
      return true;
   }
}
