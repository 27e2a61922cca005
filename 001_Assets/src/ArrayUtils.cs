/*
 * Returns a new array holding the first array's items followed by the second's.
 */
using System.Linq;

public static class ArrayUtils
{
    public static T[] Add<T>(this T[] array1, T[] array2)
    {
        return array1.Concat(array2).ToArray();
    }
}
