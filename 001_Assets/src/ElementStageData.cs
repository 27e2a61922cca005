using System;
using QuanoRen.Core.Data;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Actions;
using QuanoRen.JigElements;

// What an element is on one step: where it sits, whether it shows, its label, sound, text, material and spin.
[Serializable]
public class ElementStageData
{
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;
    public Vector3 Scale = Vector3.one;
    public bool Hidden;
    public string Label;
    public bool LabelOnForThisStage;
    public bool AutoSpinOnThisStage;
    public Vector3 AutoSpinAxis;
    public float AutoSpinSpeed;
    public JigSoundAsset Sound;
    public TextBoxData TextBoxData;
    public StageMaterialData Material;
    public string ObjectName;
    public string ParentName;
    public string ParentModelUID;

    [NonSerialized] public GameObject ParentObject;

    public bool HasEffect => AutoSpinOnThisStage;

    // The video the material plays on this step, if any.
    public JigVideoAsset Video => Material != null && Material.TryGetVideo(out var video) ? video : null;

    public ElementStageData()
    {
    }

    // Takes where the object is now.
    public void UpdateTransform(GameObject obj)
    {
        if (obj == null) return;
        var t = obj.transform;
        Position = t.localPosition;
        Rotation = t.localRotation;
        Scale = t.localScale;
        ObjectName = obj.name;
        ParentObject = t.parent != null ? t.parent.gameObject : null;
        ParentName = ParentObject != null ? ParentObject.name : null;
    }

    public ElementStageData Clone()
    {
        var clone = (ElementStageData)MemberwiseClone();
        clone.Material = Material?.Clone();
        clone.Sound = Sound == null ? null : new JigSoundAsset(Sound.SoundUUID);
        CloneCluster(clone);
        return clone;
    }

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

    void CloneCluster(ElementStageData clone)
    {
        clone.Actions = Actions?.ToList() ?? new List<JigActionBase>();
    }
}
