using System;
using QuanoRen.Core.Data;
using UnityEngine;

// What an element is on one step: where it sits, whether it shows, its label, sound, text, material and spin.
[Serializable]
public partial class ElementStageData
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

    partial void CloneCluster(ElementStageData clone);
}
