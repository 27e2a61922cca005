/*
 * Small list helpers: copying a list by cloning every element, null-or-empty checks, adding
 * without duplicates, and averaging a list of points.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ListExtensions
{
    public static List<T> Clone<T>(this List<T> listToClone) where T : System.ICloneable
    {
        // A null element throws, since Clone is called on each item.
        return listToClone.Select(item => (T)item.Clone()).ToList();
    }

    public static bool IsNullOrEmpty<T>(this List<T> list)
    {
        return list == null || list.Count == 0;
    }

    public static void AddWithDuplicateCheck<T>(this List<T> list, T obj)
    {
        // Contains uses the type's default equality and scans the whole list, so each add costs a
        // full pass.
        if(!list.Contains(obj)){
            list.Add(obj);
        }
    }

    public static Vector3 GetCenter(this List<Vector3> list)
    {
        Vector3 averageCenter = new Vector3(0, 0, 0);
        
        if (list.Count > 0)
        {
            foreach (Vector3 position in list)
            {
                averageCenter += position;
            }
            
            // The sum is divided by the count; for example, (0,0,0) and (2,4,0) give (1,2,0), and
            // an empty list returns the origin.
            averageCenter /= list.Count;
        }
        
        return averageCenter;
    }
}
