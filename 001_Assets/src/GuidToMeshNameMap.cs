using System;

// A sub-mesh of a model: its element's guid and the mesh's name in the model file.
[Serializable]
public class GuidToMeshNameMap
{
    public string UID;
    public string Name;

    public GuidToMeshNameMap Clone(string newUID)
    {
        return new GuidToMeshNameMap { UID = newUID, Name = Name };
    }
}
