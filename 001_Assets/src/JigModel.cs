using System;
using System.Collections.Generic;

// A model of a jig and the meshes it brought in.
[Serializable]
public class JigModel
{
    public string UID;
    public string ModelName;
    public List<JigMesh> SubMeshes = new List<JigMesh>();
}
