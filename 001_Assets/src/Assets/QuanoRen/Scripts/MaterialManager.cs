/*
 * Keeps the project's Unity material lists and turns materials and material names into integer
 * ids, where an id is a position in Materials. On Start it copies the name and id of each entry in
 * Materials into DataManager's model data. Name lookups ignore case and drop the "(Instance)"
 * suffix that Unity adds to runtime material copies. If no match is found in Materials, the lookup
 * uses the material's position in FadeMaterials instead.
 */
using QuanoRen.Extensions;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

[System.Serializable]
public class MaterialListItem
{
    public string DisplayName;
    public int MaterialId;
    public Sprite Thumbnail;
    public bool StaffOnly;
}

[System.Serializable]
public class VersionSpecificMaterial
{
    [System.Serializable]
    public struct TextureScaleData
    {
        public float OriginalScale;
        public float TrueScale;
    }

    public string Name;
    public int MaterialID;
    public TextureScaleData TextureScale;
}

public class MaterialManager : JigSingleton<MaterialManager>
{
    public List<VersionSpecificMaterial> VersionSpecificMaterials => _versionSpecificMaterials;
    [SerializeField] private List<VersionSpecificMaterial> _versionSpecificMaterials = new List<VersionSpecificMaterial>();
    public Material DefaultImportMaterial;
    public Material DefaultWallMaterial;
    [SerializeField] private Material _unlitMaterial;
    public List<MaterialListItem> MaterialList;
    public List<Material> Materials;
    public List<Material> FadeMaterials;
    /// <summary>
    /// Built on the first read of MaterialNames and never rebuilt, so later changes to either list
    /// do not show up in it.
    /// </summary>
    private List<string> _materialNames;

    public List<string> MaterialNames
    {
        get
        {
            // Names from Materials come first, then those from FadeMaterials, so the fade material
            // at position k is listed at Materials.Count + k.
            if (_materialNames == null)
            {
                _materialNames = new List<string>();
                foreach (var mat in Materials)
                {
                    _materialNames.Add(mat.name);
                }
                foreach (var mat in FadeMaterials)
                {
                    _materialNames.Add(mat.name);
                }
            }
            return _materialNames;
        }
    }

    public int DefaultImportMaterialId
    {
        get
        {
            // When the default is not in Materials, an error is logged and id 0 is returned, which
            // is whatever material sits first.
            if (Materials.IndexOf(DefaultImportMaterial) != -1)
            {
                return Materials.IndexOf(DefaultImportMaterial);
            }
            else
            {
                Debug.LogError("Default material not found.");
                return 0;
            }
        }
    }

    public int DefaultWallMaterialId
    {
        get
        {
            if (Materials.IndexOf(DefaultWallMaterial) != -1)
            {
                return Materials.IndexOf(DefaultWallMaterial);
            }
            else
            {
                Debug.LogError("Default wall material not found.");
                return 0;
            }
        }
    }

    /// <summary>
    /// Gives -1 when _unlitMaterial is not in Materials.
    /// </summary>
    public int UnlitMaterialID => Materials.IndexOf(_unlitMaterial);
    /// <summary>
    /// Checks if the material contains _MainTex AND that the material's _MainTex isn't null.
    /// </summary>
    public bool MaterialHasBuiltInDiffuse(int materialId)
    {
        // Indexing throws for an id outside Materials, and the && chain checks HasProperty before
        // GetTexture reads _MainTex.
        return Materials[materialId].AllowsCustomTextures() && Materials[materialId].HasProperty("_MainTex") && Materials[materialId].GetTexture("_MainTex") != null;
    }

    void Start()
    {
        UpdateMaterialList();
    }

    public void ApplyCurrentMaterialToSwitchMaterial(Material current, Material material)
    {
        // Changes the target material itself, copying the color and, only when the target has
        // _MainTex, the main texture.
        material.color = current.color;
        if (material.HasProperty("_MainTex"))
        {
            material.mainTexture = current.mainTexture;
        }
    }

    public void UpdateMaterialList()
    {
        // Clearing first keeps repeated calls from adding duplicate entries.
        JigSingleton<DataManager>.Instance.JigData.JigModelData.Materials.Clear();

        foreach (var material in Materials)
        {
            // The id is the first position of the material, so a material listed twice gets the
            // same id for both entries.
            JigSingleton<DataManager>.Instance.JigData.JigModelData.Materials.Add(new JigMaterial()
            {
                Name = material.name,
                Id = Materials.IndexOf(material)
            });
        }
    }

    public int GetMaterialId(string name)
    {
        // For example, "Brick (Instance)" becomes "Brick" before matching.
        if (name.Contains("(Instance)"))
        {
            name = name.Replace("(Instance)", "");
            name = name.Trim();
        }

        // A name with no case-insensitive match gives -1.
        var index = Materials.IndexOf(Materials.FirstOrDefault(m => m.name.ToLower() == name.ToLower()));


        if (index < 0)
        {
            // This index counts from the start of FadeMaterials with no offset, and it is -1 when
            // neither list matches.
            index = FadeMaterials.IndexOf(FadeMaterials.FirstOrDefault(m => m.name.ToLower() == name.ToLower()));
        }
        return index;
    }

    public MaterialListItem GetMaterialItem(int materialId)
    {
        // Returns null when no list item has this id.
        return MaterialList.Find(x => x.MaterialId == materialId);
    }
    public Dictionary<string, string> GetAllShaderProperties(Material material, ShaderPropertyType propertyType)
    {
        var properties = new Dictionary<string, string>();
        var shader = material.shader;
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) == propertyType)
            {
                // Keys are property names and values are their descriptions, and Add throws if a
                // name appears twice.
                properties.Add(shader.GetPropertyName(i), shader.GetPropertyDescription(i));
            }
        }

        return properties;
    }
}
