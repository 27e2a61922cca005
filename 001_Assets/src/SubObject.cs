using System;
using UnityEngine;

// A sub-object as Movo gets it: where it sits, its material key, and whether it is kept, merged or deleted.
[Serializable]
public class SubObject
{
    public string Name;
    public string UniqueName;
    public string Parent;
    public string ParentUniqueName;
    public bool HasExternalParent;
    public string MaterialKey;
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;
    public Vector3 Scale = Vector3.one;
    public Vector3 OriginPosition;
    public Quaternion OriginRotation = Quaternion.identity;
    public string Status;
    public string StatusKey;
}
