using System;
using System.Collections.Generic;
using System.Linq;

namespace QuanoRen.Core.ServerResponse.MemeMetaResponse
{
    // What the asset pipeline says of an imported model's meshes.
    [Serializable]
    public class MemeMetaFile
    {
        public Asset3DData Asset3DData = new Asset3DData();

        public Asset3DData.MeshData GetMeshData(string unityName)
        {
            return Asset3DData.Meshes.FirstOrDefault(m => m.GetUnityName() == unityName.Replace(" ", "_"));
        }
    }

    [Serializable]
    public class Asset3DData
    {
        public List<MeshData> Meshes = new List<MeshData>();

        [Serializable]
        public class MeshData
        {
            public string Name;
            public string MeshID;
            public string ParentID;
            public AbsoluteWorldTransform AbsoluteWorldTransform;

            public string GetUnityName()
            {
                return Name.Replace(" ", "_");
            }
        }
    }
}
