using UnityEngine;

public static class RectTransformExtensions
{
    // The size the rect really has on its parent, whatever its anchors (sizeDelta is only that with unstretched anchors).
    public static Vector2 GetProperSize(this RectTransform rectTransform) => rectTransform.rect.size;

    // Insets the rect by the same distance from its anchors on the left and on the right.
    public static void SetOffsetLeftRight(this RectTransform rectTransform, float offset)
    {
        rectTransform.offsetMin = new Vector2(offset, rectTransform.offsetMin.y);
        rectTransform.offsetMax = new Vector2(-offset, rectTransform.offsetMax.y);
    }
}
