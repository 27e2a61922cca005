using System;
using System.Collections.Generic;
using System.Linq;

namespace QuanoRen.Core.ServerResponse.MemeMetaResponse
{
    // What the asset pipeline says of an imported model's meshes, materials and textures.
    [Serializable]
    public class MemeMetaFile
    {
        public Asset3DData Asset3DData = new Asset3DData();

        public Asset3DData.MeshData GetMeshData(string unityName)
        {
            return Asset3DData.Meshes.FirstOrDefault(m => m.GetUnityName() == unityName.Replace(" ", "_"));
        }

        // Each mesh with the material it names (meshes naming none, or an unknown one, are left out).
        public Dictionary<Asset3DData.MeshData, Asset3DData.MaterialData> CreateMeshToMaterialDataMap()
        {
            var materials = new Dictionary<string, Asset3DData.MaterialData>();
            foreach (var material in Asset3DData.Materials.Where(m => !string.IsNullOrEmpty(m?.MaterialID)))
            {
                materials[material.MaterialID] = material;
            }
            var map = new Dictionary<Asset3DData.MeshData, Asset3DData.MaterialData>();
            foreach (var mesh in Asset3DData.Meshes)
            {
                if (mesh != null && !string.IsNullOrEmpty(mesh.MaterialID) && materials.TryGetValue(mesh.MaterialID, out var material))
                    map[mesh] = material;
            }
            return map;
        }

        public Dictionary<string, Asset3DData.TextureResourceData> CreateTextureIdToDataMap()
        {
            var map = new Dictionary<string, Asset3DData.TextureResourceData>();
            foreach (var texture in Asset3DData.Textures.Where(t => !string.IsNullOrEmpty(t?.TextureID)))
            {
                map[texture.TextureID] = texture;
            }
            return map;
        }

        public Dictionary<string, Asset3DData.MeshData> CreateMeshIdToDataMap()
        {
            var map = new Dictionary<string, Asset3DData.MeshData>();
            foreach (var mesh in Asset3DData.Meshes.Where(m => !string.IsNullOrEmpty(m?.MeshID)))
            {
                map[mesh.MeshID] = mesh;
            }
            return map;
        }
    }
}
