using System.Collections.Generic;

public static class CollectionExtensions
{
    public static bool TryGetFirst<T>(this IList<T> list, out T first)
    {
        first = list != null && list.Count > 0 ? list[0] : default;
        return list != null && list.Count > 0;
    }
}
