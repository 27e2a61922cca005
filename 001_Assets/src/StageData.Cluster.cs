using System.Collections.Generic;
using UnityEngine;

public partial class StageData
{
    // A step that records what these elements are now.
    public StageData(List<JigElement> elements)
    {
        foreach (var element in elements)
        {
            if (element == null) continue;
            Elements[element.gameObject] = new ElementStageData(element.gameObject);
        }
    }
}
