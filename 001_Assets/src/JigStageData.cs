using System;
using System.Collections.Generic;
using QuanoRen.Core.Data;
using UnityEngine;

// The jig's steps and what plays between them.
[Serializable]
public class JigStageData
{
    public List<StageData> Stages = new List<StageData>();
    public Dictionary<string, TransitionData> TransitionOverrides = new Dictionary<string, TransitionData>();
    public List<AnimationGroup> AnimationGroups = new List<AnimationGroup>();

    // Moves the element on every step: by the raw amount in its parent's space, or along its own axes at its scale.
    public void TranslateOnAllStage(GameObject element, Vector3 translation, bool inParentSpace)
    {
        foreach (var data in DataOnAllStages(element))
        {
            data.Position += inParentSpace ? translation : data.Rotation * Vector3.Scale(translation, data.Scale);
        }
    }

    public void RotateAroundOnAllStage(GameObject element, Vector3 point, Vector3 axis, float angle)
    {
        var rotation = Quaternion.AngleAxis(angle, axis);
        foreach (var data in DataOnAllStages(element))
        {
            data.Position = point + rotation * (data.Position - point);
            data.Rotation = rotation * data.Rotation;
        }
    }

    public void RotateOnAllStage(GameObject element, Quaternion rotation)
    {
        foreach (var data in DataOnAllStages(element))
        {
            data.Rotation *= rotation;
        }
    }

    private IEnumerable<ElementStageData> DataOnAllStages(GameObject element)
    {
        if (element == null || Stages == null) yield break;
        foreach (var stage in Stages)
        {
            if (stage?.Elements != null && stage.Elements.TryGetValue(element, out var data) && data != null)
                yield return data;
        }
    }
}
