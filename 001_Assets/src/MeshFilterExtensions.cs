using UnityEngine;

// Moving a mesh's vertices under its transform, for pivot and origin changes.
public static class MeshFilterExtensions
{
    // Moves every vertex by the translation, then turns it (and its normal) by the rotation, on the filter's own
    // mesh; the bounds follow, and a mesh collider on the object takes the new shape when asked.
    public static void ModifyMeshVertices(this MeshFilter meshFilter, Vector3 translation, Quaternion rotation, bool rebakeCollider)
    {
        Mesh mesh = meshFilter.mesh;
        if (mesh == null) return;

        Vector3[] vertices = mesh.vertices;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = rotation * (vertices[i] + translation);
        Vector3[] normals = mesh.normals;
        for (int i = 0; i < normals.Length; i++)
            normals[i] = rotation * normals[i];

        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.RecalculateBounds();

        if (rebakeCollider && meshFilter.TryGetComponent(out MeshCollider meshCollider))
        {
            meshCollider.sharedMesh = null;
            meshCollider.sharedMesh = mesh;
        }
    }

    // Makes the origin (a position and rotation in the mesh's space) the mesh's new zero: vertices are expressed
    // relative to it.
    public static void SetMeshOrigin(this MeshFilter meshFilter, Origin origin, bool rebakeCollider)
    {
        meshFilter.ModifyMeshVertices(-origin.Position, Quaternion.Inverse(origin.Rotation), rebakeCollider);
    }
}
