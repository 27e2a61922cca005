using System.Collections.Generic;

// Elements grouped to be selected and moved together.
public class ElementsGroup
{
    public List<JigElement> Elements = new List<JigElement>();

    public bool Contains(JigElement element)
    {
        return element != null && Elements.Contains(element);
    }
}
