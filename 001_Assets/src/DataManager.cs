using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using QuanoRen;
using QuanoRen.Core;
using UnityEngine;

// The open jig's data, the app's list of jigs, and what was last saved.
public partial class DataManager : JigSingleton<DataManager>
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

    partial void SerializeElements();

    partial void DeserializeElements();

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
}
