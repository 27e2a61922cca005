using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class GameObjectExtensions
{
    // The T components of the object's children (not its own): direct children only unless recursive.
    public static List<T> GetComponentsInChildrenOnly<T>(this GameObject gameObject, bool includeInactive = false, bool recursive = false)
    {
        var found = new List<T>();
        foreach (Transform child in gameObject.transform)
        {
            if (!includeInactive && !child.gameObject.activeInHierarchy) continue;
            if (recursive)
            {
                found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            }
            else
            {
                found.AddRange(child.GetComponents<T>());
            }
        }

        return found;
    }

    // The first T component below the object, depth first, not counting the object's own.
    public static T GetComponentInChildrenOnly<T>(this GameObject gameObject, bool includeInactive = false)
    {
        foreach (Transform child in gameObject.transform)
        {
            T found = child.GetComponentInChildren<T>(includeInactive);
            if (found != null) return found;
        }

        return default;
    }

    // The object's parents, nearest first, up to (not including) the root; all of them when the root is not above it.
    public static List<GameObject> GetAncestors(this GameObject gameObject, GameObject root)
    {
        var ancestors = new List<GameObject>();
        for (Transform parent = gameObject.transform.parent; parent != null; parent = parent.parent)
        {
            if (root != null && parent.gameObject == root) break;
            ancestors.Add(parent.gameObject);
        }

        return ancestors;
    }

    public static void SetLayerRecursively(this GameObject gameObject, int layer)
    {
        gameObject.layer = layer;
        foreach (Transform child in gameObject.transform)
        {
            child.gameObject.SetLayerRecursively(layer);
        }
    }

    // The world bounds of the renderers of the object and its children; an empty box at its position when there are none.
    public static Bounds GetTotalBounds(this GameObject gameObject)
    {
        return JigUtilities.TryGetElementBounds(gameObject, out Bounds bounds, true)
            ? bounds
            : new Bounds(gameObject.transform.position, Vector3.zero);
    }

    // Scrolls the scroll view holding this content back to its start (left, or top).
    public static void ScrollToStart(this GameObject content)
    {
        ScrollRect scrollRect = content.GetComponentInParent<ScrollRect>(true);
        if (scrollRect == null) return;

        scrollRect.StopMovement();
        if (scrollRect.horizontal) scrollRect.horizontalNormalizedPosition = 0f;
        if (scrollRect.vertical) scrollRect.verticalNormalizedPosition = 1f;
    }
}
