/*
 * Serializable mesh record with an id, names, type, material id and optional pivot and origin
 * transforms. Clone and Rename rebuild Name as the UID, an underscore and Name.NamePart(), keeping
 * the UID prefix in step, and origin data can come from a MemeMetaFile entry keyed by that same
 * name part.
 */
using System;
using System.Linq;
using QuanoRen.Core.ServerResponse.MemeMetaResponse;
using UnityEngine;

[Serializable]
public class JigMesh
{
    public string UID;
    public string Name;
    public string DisplayName;
    public JigElementType Type;
    public int    MaterialId;

    public Pivot  Pivot;
    public Origin Origin;

    /// <summary>
    /// Scans every model's submeshes on each access; null when no model holds this UID.
    /// </summary>
    public JigModel Model => DataManager.JigModelData.Models.FirstOrDefault(m => m.SubMeshes.Any(subMesh => subMesh.UID == UID));

    public void SetMaterial(int id)
    {
        JigMaterial material = DataManager.JigModelData.Material(id);

        if (material != null)
        {
            MaterialId = material.Id;
        }
        else
        {
            Debug.LogError($"Couldn't find material with ID {id}, using default instead.");
            // An unknown id still leaves MaterialId set, to the default import material.
            MaterialId = JigSingleton<MaterialManager>.Instance.DefaultImportMaterialId;
        }
    }

    public JigMesh Clone(string newGUID = "")
    {
        // An empty newGUID yields a fresh GUID.
        string UID = newGUID.IsNullOrEmpty() ? Guid.NewGuid().ToString() : newGUID;

        return new JigMesh
        {
            UID = UID, 
            Name = UID + "_" + Name.NamePart(),
            DisplayName = DisplayName, 
            Type = Type, 
            MaterialId = MaterialId, 
            Pivot = (Pivot)Pivot?.Clone(), 
            Origin = (Origin)Origin?.Clone()
        };
    }

    public void Rename(string UID)
    {
        this.UID = UID;
        Name = UID + "_" + Name.NamePart();
    }

    public void SetOriginData(Vector3 position, Quaternion rotation)
    {
        if (Origin == null)
        {
            Origin = new Origin();
        }
        
        Origin.Position = position;
        Origin.Rotation = rotation;
    }
    
    public void SetOriginData(MemeMetaFile memeMeta)
    {
        if (memeMeta == null)
        {
            return;
        }
        
        AbsoluteWorldTransform meshOrigin = memeMeta.GetMeshData(Name.NamePart())?.AbsoluteWorldTransform;
        
        // No matching mesh entry gives zero position and identity rotation.
        SetOriginData(meshOrigin != null ? meshOrigin.Position : Vector3.zero, meshOrigin != null ? meshOrigin.RotationQuat : Quaternion.identity);
    }
}
