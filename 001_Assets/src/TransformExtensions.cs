using System.Collections.Generic;
using UnityEngine;

public static class TransformExtensions
{
    public static Quaternion Inverse(this Quaternion rotation) => Quaternion.Inverse(rotation);

    // Sets the local scale, moving the transform so that the world pivot stays where it is, as if scaled about it;
    // with overridePositionToPivot (a scale from zero, which has no ratio) the transform is put on the pivot.
    public static void ScaleAround(this Transform transform, Vector3 pivot, Vector3 newScale, bool overridePositionToPivot = false)
    {
        Vector3 oldScale = transform.localScale;
        if (overridePositionToPivot)
        {
            transform.position = pivot;
        }
        else
        {
            Vector3 ratio = new Vector3(
                Mathf.Approximately(oldScale.x, 0f) ? 1f : newScale.x / oldScale.x,
                Mathf.Approximately(oldScale.y, 0f) ? 1f : newScale.y / oldScale.y,
                Mathf.Approximately(oldScale.z, 0f) ? 1f : newScale.z / oldScale.z);
            Vector3 offset = transform.position - pivot;
            Quaternion rotation = transform.rotation;
            Vector3 localOffset = Quaternion.Inverse(rotation) * offset;
            transform.position = pivot + rotation * Vector3.Scale(localOffset, ratio);
        }

        transform.localScale = newScale;
    }

    // The transform's children; with recursive, all its descendants (depth first).
    public static IEnumerable<Transform> Children(this Transform transform, bool recursive = false)
    {
        foreach (Transform child in transform)
        {
            yield return child;
            if (!recursive) continue;
            foreach (Transform descendant in child.Children(true))
                yield return descendant;
        }
    }
}
