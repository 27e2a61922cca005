using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core.Data;
using UnityEngine;

// A step of the jig: each element's data on it, where the whole scene sits, its text, sound and camera viewpoint.
[Serializable]
public class StageData
{
    public string UID = Guid.NewGuid().ToString();
    public string StageInstructions = string.Empty;
    public JigSoundAsset StageSound;
    public Vector3 StagePosition;
    public Quaternion StageRotation = Quaternion.identity;
    public Vector3 StageScale = Vector3.one;
    public List<StageViewpoint> Viewpoints = new List<StageViewpoint>();
    public List<ElementToDataMap> SerializedElements = new List<ElementToDataMap>();

    [NonSerialized]
    public Dictionary<GameObject, ElementStageData> Elements = new Dictionary<GameObject, ElementStageData>();

    public bool HasSound => JigSoundAsset.Exists(StageSound);

    public StageData()
    {
    }

    // A copy of the step, its elements' data copied too; a new step gets its own UID.
    public StageData Clone(bool newUID = true)
    {
        var clone = (StageData)MemberwiseClone();
        if (newUID) clone.UID = Guid.NewGuid().ToString();
        clone.StageSound = StageSound == null ? null : new JigSoundAsset(StageSound.SoundUUID);
        clone.Viewpoints = Viewpoints.Select(v => v.Clone()).ToList();
        clone.SerializedElements = new List<ElementToDataMap>(SerializedElements);
        clone.Elements = new Dictionary<GameObject, ElementStageData>();
        foreach (var pair in Elements)
        {
            clone.Elements[pair.Key] = pair.Value?.Clone();
        }
        return clone;
    }

    public bool IsViewpointActive()
    {
        return Viewpoints != null && Viewpoints.Count > 0;
    }

    public StageViewpoint GetFirstViewpoint()
    {
        return IsViewpointActive() ? Viewpoints[0] : null;
    }

    public void CopyViewpoint(StageData source)
    {
        Viewpoints = source?.Viewpoints?.Select(v => v.Clone()).ToList() ?? new List<StageViewpoint>();
    }

    // The camera as it looks now at its target becomes the step's viewpoint.
    public void SaveViewpoint(Transform camera, float distance, Vector3 targetPosition)
    {
        Viewpoints = new List<StageViewpoint>
        {
            new StageViewpoint
            {
                Position = camera.position,
                Rotation = camera.rotation,
                Distance = distance,
                TargetPosition = targetPosition
            }
        };
    }

    public void RemoveViewpoint()
    {
        Viewpoints.Clear();
    }

    [Serializable]
    public class StageViewpoint
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public float Distance;
        public Vector3 TargetPosition;

        public StageViewpoint Clone()
        {
            return (StageViewpoint)MemberwiseClone();
        }
    }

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
