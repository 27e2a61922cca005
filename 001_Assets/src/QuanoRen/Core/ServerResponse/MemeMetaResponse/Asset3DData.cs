using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.Core.ServerResponse.MemeMetaResponse
{
    // A model as the pipeline read it: its meshes (with their parents and places), materials and texture files.
    [Serializable]
    public class Asset3DData
    {
        public List<MeshData> Meshes = new List<MeshData>();
        public List<MaterialData> Materials = new List<MaterialData>();
        public List<TextureResourceData> Textures = new List<TextureResourceData>();

        [Serializable]
        public class MeshData
        {
            public enum MeshType
            {
                MESH,
                EMPTY
            }

            public string Name;
            public string MeshID;
            public string ParentID;
            public string MaterialID;
            public string Type = MeshType.MESH.ToString();
            public AbsoluteWorldTransform AbsoluteWorldTransform;

            public string GetUnityName()
            {
                return Name.Replace(" ", "_");
            }
        }

        [Serializable]
        public class MaterialData
        {
            public enum MaterialPresetType
            {
                UserDefined,
                Standard,
                RPT,
                XRay,
                Unlit,
                Flow
            }

            public string MaterialID;
            public string MaterialName;
            public MaterialPresetType MaterialPreset;
            public int MaterialPresetId = -1;
            public Color Color = Color.white;
            public Color Emission = Color.black;
            public float Roughness = 0.5f;
            public float Metallic;
            public float NormalIntensity = 1f;
            public List<TextureReference> TextureReferenceData = new List<TextureReference>();

            // A texture file the material uses, and for which of its properties (BaseColor, Normal, ORM...).
            [Serializable]
            public class TextureReference
            {
                public string TextureID;
                public string Property;
            }
        }

        // A texture file of the model on the server.
        [Serializable]
        public class TextureResourceData
        {
            public string TextureID;
            public string FileName;
            public string Url;
            public string Md5;
            public long SizeInBytes;
        }
    }
}
