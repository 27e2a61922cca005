using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using QuanoRen;
using QuanoRen.Core;
using UnityEngine;

// The open jig's data, the app's list of jigs, and what was last saved.
public class DataManager : JigSingleton<DataManager>
{
    public JigData JigData { get; set; } = new JigData();
    public AppData AppData { get; set; } = new AppData();
    public JigPerformance JigPerformance { get; } = new JigPerformance();

    // The md5 of the jig's data when it was last saved or loaded.
    public string LastSaveMd5 { get; set; }

    public static JigMetaData JigMetaData => Instance.JigData.JigMetaData;
    public static JigModelData JigModelData => Instance.JigData.JigModelData;
    public static List<JigModel> Models => JigModelData.Models;
    public static List<JigTexture> Textures => JigModelData.Textures;

    public bool JigIdMatches(string jigId)
    {
        return !string.IsNullOrEmpty(jigId) && JigData?.JigMetaData?.Id == jigId;
    }

    public bool JigHasBeenSavedOnce()
    {
        return !string.IsNullOrEmpty(JigData?.JigMetaData?.Id);
    }

    public JigModel GetLastAddedJigModel()
    {
        return JigData.JigModelData.Models.LastOrDefault();
    }

    // The md5 of the jig's data as it would be saved now, to tell whether there is anything to save.
    public string GetCurrentDataMd5()
    {
        PrepareForSerialize();
        var json = JsonUtility.ToJson(JigData);
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(json)).Select(b => b.ToString("x2")));
    }

    // The steps' element data goes by name, as it is saved, from the live objects.
    public void PrepareForSerialize()
    {
        SerializeElements();
    }

    // The saved names find their live objects again.
    public void PrepareForDeserialize()
    {
        DeserializeElements();
        LastSaveMd5 = GetCurrentDataMd5();
    }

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

    void SerializeElements()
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

    void DeserializeElements()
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
