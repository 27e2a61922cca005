using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Draco;
using UnityEngine;

namespace QuanoRen.Draco
{
    // Decodes a jig model's Draco-compressed .meme bytes into meshes, their material names and the face count.
    // The decoding runs off the main thread; the meshes are made on it. A model that cannot be decoded gives no
    // mesh and no face, and the reason is logged.
    public class DracoMeshLoader
    {
        public IEnumerator DecodeMeshCoroutine(JigModel jigModel, Action<List<Mesh>, List<string>, int> onDecoded)
        {
            var meshes = new List<Mesh>();
            var materials = new List<string>();
            byte[] bytes = jigModel?.Bytes;

            string error = null;
            Task<DracoMeshData> decode = Task.Run(() => DracoDecoder.Decode(bytes, 0, out error));
            while (!decode.IsCompleted)
                yield return null;

            DracoMeshData data = decode.IsFaulted ? null : decode.Result;
            if (data == null)
            {
                Debug.LogError($"[DracoMeshLoader] {jigModel?.FullFileName}: {decode.Exception?.GetBaseException().Message ?? error}");
                onDecoded?.Invoke(meshes, materials, 0);
                yield break;
            }

            meshes.Add(BuildMesh(data, string.IsNullOrEmpty(jigModel.FullFileName) ? "__untitled__jig__meme" : jigModel.FullFileName));
            materials.Add("Default");
            onDecoded?.Invoke(meshes, materials, data.Indices.Length / 3);
        }

        static Mesh BuildMesh(DracoMeshData data, string name)
        {
            int count = data.Positions.Length / 3;
            var vertices = new Vector3[count];
            for (int i = 0; i < count; i++)
                vertices[i] = new Vector3(data.Positions[i * 3], data.Positions[i * 3 + 1], data.Positions[i * 3 + 2]);
            var mesh = new Mesh { name = name, vertices = vertices };
            if (count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            if (data.Uvs != null && data.Uvs.Length == count * 2)
            {
                var uvs = new Vector2[count];
                for (int i = 0; i < count; i++) uvs[i] = new Vector2(data.Uvs[i * 2], data.Uvs[i * 2 + 1]);
                mesh.uv = uvs;
            }
            mesh.triangles = data.Indices;
            if (data.Normals != null && data.Normals.Length == count * 3)
            {
                var normals = new Vector3[count];
                for (int i = 0; i < count; i++) normals[i] = new Vector3(data.Normals[i * 3], data.Normals[i * 3 + 1], data.Normals[i * 3 + 2]);
                mesh.normals = normals;
            }
            else
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
