using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class JigUtilities
{
    // -1, 0 or 1 as version a is older than, equal to or newer than version b ("1.2" equals "1.2.0").
    public static int CompareVersion(string a, string b)
    {
        string[] left = (a ?? "").Split('.');
        string[] right = (b ?? "").Split('.');
        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            int l = i < left.Length && int.TryParse(left[i], out int lv) ? lv : 0;
            int r = i < right.Length && int.TryParse(right[i], out int rv) ? rv : 0;
            if (l != r)
            {
                return l < r ? -1 : 1;
            }
        }

        return 0;
    }

    // The object read from the JSON, or default when it cannot be read (logged unless silent).
    public static T TryFromJson<T>(string json, bool silent = false)
    {
        if (string.IsNullOrEmpty(json))
        {
            if (!silent) Debug.LogError($"Cannot read {typeof(T).Name} from empty JSON.");
            return default;
        }

        try
        {
            return JsonUtility.FromJson<T>(json);
        }
        catch (Exception e)
        {
            if (!silent) Debug.LogError($"Cannot read {typeof(T).Name} from JSON: {e.Message}");
            return default;
        }
    }

    // "a=1&b=two" (with or without the leading '?') as a dictionary of unescaped keys and values; a later key wins.
    public static Dictionary<string, string> ParseQueryString(string query)
    {
        var parameters = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(query)) return parameters;

        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = pair.IndexOf('=');
            string key = Uri.UnescapeDataString(separator < 0 ? pair : pair.Substring(0, separator));
            string value = separator < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(separator + 1));
            parameters[key] = value;
        }

        return parameters;
    }

    // "5465FC" or "#5465FC" (also 3, 4 or 8 digits) as a colour; null when it is not one.
    public static Color? HexToColor(string hex) => hex.HexToColor();

    // Eight hex digits of a new GUID: short enough for stage ids, so callers check for a clash.
    public static string GenerateShortGuid() => Guid.NewGuid().ToString("N").Substring(0, 8);

    public static bool TryParseGuid(string text, out Guid guid) => Guid.TryParse(text, out guid);

    public static IEnumerator CallAfterDelay(float delay, Action action)
    {
        yield return new WaitForSeconds(delay);
        action?.Invoke();
    }

    // Every component in the scene, active or not, that is a T (an interface too).
    public static List<T> FindAllObjectsOfType<T>() =>
        UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour), true).OfType<T>().ToList();

    public static List<T> FindObjectsOfTypeAll<T>(bool includeInactive) where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsOfType<T>(includeInactive).ToList();

    public static void UnloadUnusedAssets() => Resources.UnloadUnusedAssets();

    public static Vector3 UniformVector(float value) => new Vector3(value, value, value);

    // The larger of the horizontal dimensions (x and z) of a size or extents.
    public static float MaxPlaneDimension(Vector3 size) => Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.z));

    // The world bounds of the object's renderers (its children's too when asked); false when it has none.
    public static bool TryGetElementBounds(GameObject element, out Bounds bounds, bool includeChildren)
    {
        bounds = default;
        if (element == null) return false;

        Renderer[] renderers = includeChildren ? element.GetComponentsInChildren<Renderer>() : element.GetComponents<Renderer>();
        bool found = false;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !renderer.enabled) continue;
            if (found)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            else
            {
                bounds = renderer.bounds;
                found = true;
            }
        }

        return found;
    }

    // The bounds of everything shown in the jig (the root parent's renderers); empty at the root when nothing is.
    public static Bounds GetJigTotalBounds()
    {
        GameObject root = JigSingleton<GameManager>.Instance != null ? JigSingleton<GameManager>.Instance.RootParent : null;
        if (root == null) return new Bounds(Vector3.zero, Vector3.zero);
        return TryGetElementBounds(root, out Bounds bounds, true) ? bounds : new Bounds(root.transform.position, Vector3.zero);
    }

    // Moves each object up or down so that the bottom of its bounds rests on the floor, the root parent's height.
    public static void SnapGameObjectsToFloor(List<GameObject> gameObjects)
    {
        if (gameObjects == null) return;
        GameObject root = JigSingleton<GameManager>.Instance != null ? JigSingleton<GameManager>.Instance.RootParent : null;
        float floor = root != null ? root.transform.position.y : 0f;

        foreach (GameObject go in gameObjects)
        {
            if (go == null || !TryGetElementBounds(go, out Bounds bounds, true)) continue;
            go.transform.position += new Vector3(0f, floor - bounds.min.y, 0f);
        }
    }

    public static void ScrollToNormalizedValue(ScrollRect scrollRect, float value)
    {
        if (scrollRect == null) return;
        Canvas.ForceUpdateCanvases();
        scrollRect.verticalNormalizedPosition = Mathf.Clamp01(value);
    }

    // The horizontal normalised position that puts the item's centre in the middle of the viewport.
    public static float GetHorizontalNormalizedPositionToCentre(ScrollRect scrollRect, RectTransform item, RectTransform viewport)
    {
        Vector3[] corners = new Vector3[4];
        item.GetWorldCorners(corners);
        float centre = ContentX(scrollRect, (corners[0] + corners[2]) * 0.5f);
        return NormalizedFor(scrollRect, viewport, centre - viewport.rect.width * 0.5f);
    }

    // The horizontal normalised position that puts the item's pivot the given distance from the viewport's left edge.
    public static float GetHorizontalNormalizedPositionToPlaceAt(ScrollRect scrollRect, RectTransform item, RectTransform viewport, float offsetFromLeft)
    {
        float pivot = ContentX(scrollRect, item.position);
        return NormalizedFor(scrollRect, viewport, pivot - offsetFromLeft);
    }

    // A world point's distance from the content's left edge.
    private static float ContentX(ScrollRect scrollRect, Vector3 worldPoint)
    {
        RectTransform content = scrollRect.content;
        return content.InverseTransformPoint(worldPoint).x - content.rect.xMin;
    }

    // The normalised position at which the viewport's left edge is this far from the content's left edge.
    private static float NormalizedFor(ScrollRect scrollRect, RectTransform viewport, float viewportLeft)
    {
        float scrollable = scrollRect.content.rect.width - viewport.rect.width;
        return scrollable <= 0f ? 0f : Mathf.Clamp01(viewportLeft / scrollable);
    }

    // A texture from an image's Base64 text (a data URL's payload).
    public static Texture2D ToTexture2DFromBase64(string base64)
    {
        var texture = new Texture2D(2, 2);
        texture.LoadImage(Convert.FromBase64String(base64));
        return texture;
    }
}
