using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using UnityEngine;
using UnityEngine.Rendering;

// An element's material on one step: which material, and the values of its shader properties.
[Serializable]
public class StageMaterialData : ISerializationCallbackReceiver
{
    public int ID;

    [NonSerialized]
    public Dictionary<(string, ShaderPropertyType), MaterialProperty> Properties = new Dictionary<(string, ShaderPropertyType), MaterialProperty>();

    [SerializeField] private List<MaterialProperty> _serializedProperties = new List<MaterialProperty>();

    public StageMaterialData()
    {
    }

    public StageMaterialData(int id, List<MaterialProperty> properties)
    {
        ID = id;
        foreach (var property in properties ?? new List<MaterialProperty>())
        {
            if (property != null) Properties[property.GetKey()] = property;
        }
    }

    public Color GetColor()
    {
        return TryGetValue("_Color", ShaderPropertyType.Color, out Color color) ? color : Color.white;
    }

    public List<MaterialProperty> GetAllProperties()
    {
        return Properties.Values.ToList();
    }

    public bool HasProperty(string name, ShaderPropertyType type)
    {
        return Properties.ContainsKey((name, type));
    }

    public bool TryGetProperty(string name, ShaderPropertyType type, out MaterialProperty property)
    {
        return Properties.TryGetValue((name, type), out property) && property != null;
    }

    public MaterialProperty GetProperty(string name, ShaderPropertyType type)
    {
        return TryGetProperty(name, type, out var property) ? property : null;
    }

    public bool TryGetValue<T>(string name, ShaderPropertyType type, out T value)
    {
        if (TryGetProperty(name, type, out var property) && property.TryGetValue(out value)) return true;
        value = default;
        return false;
    }

    public T GetValue<T>(string name, ShaderPropertyType type)
    {
        return TryGetValue(name, type, out T value) ? value : default;
    }

    public void SetProperty(string name, ShaderPropertyType type, object value)
    {
        if (TryGetProperty(name, type, out var property))
            property.Value = value;
        else
            Properties[(name, type)] = new MaterialProperty(name, type, value);
    }

    public void SetProperty(MaterialProperty property)
    {
        if (property != null) Properties[property.GetKey()] = property;
    }

    // The video played as the main texture; null takes it away.
    public void SetVideo(JigVideoAsset video)
    {
        if (video == null)
        {
            foreach (var key in Properties.Where(p => p.Value != null && p.Value.IsVideoTexture()).Select(p => p.Key).ToList())
                Properties.Remove(key);
            return;
        }
        SetProperty(new MaterialProperty(video));
    }

    public bool TryGetVideo(out JigVideoAsset video)
    {
        foreach (var property in Properties.Values)
        {
            if (property != null && property.TryGetJigVideo(out video)) return true;
        }
        video = null;
        return false;
    }

    public StageMaterialData Clone()
    {
        return new StageMaterialData(ID, Properties.Values.Where(p => p != null).Select(p => p.Clone()).ToList());
    }

    public void OnBeforeSerialize()
    {
        _serializedProperties = Properties.Values.Where(p => p != null).ToList();
    }

    public void OnAfterDeserialize()
    {
        Properties = new Dictionary<(string, ShaderPropertyType), MaterialProperty>();
        foreach (var property in _serializedProperties ?? new List<MaterialProperty>())
        {
            if (property != null) Properties[property.GetKey()] = property;
        }
    }
}
