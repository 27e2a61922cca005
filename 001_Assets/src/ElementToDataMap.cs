using System;

// An element's step data as it is saved: the element is named (guid_name and model) instead of referenced.
[Serializable]
public class ElementToDataMap
{
    public string ElementUniqueName;
    public string ModelUID;
    public ElementStageData ElementData;
}
