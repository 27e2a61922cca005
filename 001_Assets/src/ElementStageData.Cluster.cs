using System.Collections.Generic;
using System.Linq;
using QuanoRen.Actions;
using QuanoRen.JigElements;
using UnityEngine;

public partial class ElementStageData
{
    public List<JigActionBase> Actions = new List<JigActionBase>();

    // What the element is now, as a new step records it.
    public ElementStageData(GameObject element)
    {
        Update(element);
    }

    public void Update(GameObject element)
    {
        UpdateTransform(element);
        var jigElement = element != null ? element.GetComponent<JigElement>() : null;
        if (jigElement == null) return;
        Hidden = jigElement.IsHiddenSelf;
        Label = jigElement.CurrentStageDescription;
        LabelOnForThisStage = jigElement.IsDescriptionAlwaysOn;
        Sound = jigElement.Sound;
        ParentModelUID = ParentObject != null ? ParentObject.GetComponent<JigElement>()?.ModelUID : null;
        if (jigElement is RenderedElement rendered) UpdateMaterialData(rendered);
        if (jigElement is TextElement text) TextBoxData = text.GetCurrentData();
    }

    // The data of an element that had none on this step, made again from what the element is now.
    public ElementStageData RecreateDeletedData(GameObject element)
    {
        Update(element);
        return this;
    }

    public void UpdateMaterialData(RenderedElement renderedElement)
    {
        if (renderedElement == null) return;
        Material = renderedElement.GetMaterialData();
    }

    partial void CloneCluster(ElementStageData clone)
    {
        clone.Actions = Actions?.ToList() ?? new List<JigActionBase>();
    }
}
