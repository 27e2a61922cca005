using UnityEngine;

// Sizes and insets of rect transforms.
public static class RectTransformExtensions
{
    // Insets the rect by the same distance from its anchors on the left and on the right.
    public static void SetOffsetLeftRight(this RectTransform rectTransform, float offset)
    {
        rectTransform.offsetMin = new Vector2(offset, rectTransform.offsetMin.y);
        rectTransform.offsetMax = new Vector2(-offset, rectTransform.offsetMax.y);
    }

    // The rect's size as laid out (sizeDelta is only the difference to its anchors).
    public static Vector2 GetProperSize(this RectTransform rectTransform) => rectTransform.rect.size;
}
