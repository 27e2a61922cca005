using UnityEngine;

public static class JigElementExtensions
{
    public static JigElement JigElement(this GameObject gameObject)
    {
        return gameObject != null ? gameObject.GetComponent<JigElement>() : null;
    }

    // A model's inner parent is the element its parts hang under: the one element of the model without an inner parent.
    public static bool IsInnerParent(this GameObject gameObject)
    {
        JigElement element = gameObject.JigElement();
        return element != null && element.InnerParent == null;
    }
}
