using System.Collections.Generic;
using UnityEngine;

public partial class DataManager
{
    private void OnEnable()
    {
        EventManager.StartListening(Events.JigSaved, OnJigSaved);
    }

    private void OnDisable()
    {
        EventManager.StopListening(Events.JigSaved, OnJigSaved);
    }

    // What was just saved is what there is to compare with.
    private void OnJigSaved(object sender, object data)
    {
        LastSaveMd5 = GetCurrentDataMd5();
    }

    partial void SerializeElements()
    {
        foreach (var stage in JigData.JigStageData?.Stages ?? new List<StageData>())
        {
            if (stage?.Elements == null) continue;
            stage.SerializedElements = new List<ElementToDataMap>();
            foreach (var pair in stage.Elements)
            {
                if (pair.Key == null || pair.Value == null) continue;
                var element = pair.Key.GetComponent<JigElement>();
                if (element == null) continue;
                stage.SerializedElements.Add(new ElementToDataMap
                {
                    ElementUniqueName = pair.Key.name,
                    ModelUID = element.ModelUID,
                    ElementData = pair.Value
                });
            }
        }
    }

    partial void DeserializeElements()
    {
        foreach (var stage in JigData.JigStageData?.Stages ?? new List<StageData>())
        {
            if (stage == null) continue;
            stage.Elements = new Dictionary<GameObject, ElementStageData>();
            foreach (var map in stage.SerializedElements ?? new List<ElementToDataMap>())
            {
                var element = JigSingleton<ElementManager>.Instance.GetJigElementForElementDataMap(map);
                if (element != null && map.ElementData != null) stage.Elements[element.gameObject] = map.ElementData;
            }
        }
        ResolveParentObjects();
    }

    // Each step's parent names find their objects.
    public void ResolveParentObjects()
    {
        foreach (var stage in JigData.JigStageData?.Stages ?? new List<StageData>())
        {
            if (stage?.Elements == null) continue;
            foreach (var data in stage.Elements.Values)
            {
                if (data == null || string.IsNullOrEmpty(data.ParentName)) continue;
                data.ParentObject = JigSingleton<ElementManager>.Instance.GetElementForSimpleName(data.ParentName.NamePart(), data.ParentModelUID)
                                    ?? GameObject.Find(data.ParentName);
            }
        }
    }
}
