using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.Workshop.TextBox
{
    // Builds a text box's panel: a rectangle with rounded corners, extruded to a thickness and centred on the
    // origin. The front face looks down -z (at the camera), the back face down +z, and the rim has its own
    // vertices so each face shades flat. UVs map the rectangle to 0..1 on both faces.
    public static class TextBoxMeshGenerator
    {
        public static Mesh Create(float width, float height, float thickness, float cornerRadius, int cornerSegments)
        {
            var mesh = new Mesh { name = "TextBoxPanel" };
            Populate(mesh, width, height, thickness, cornerRadius, cornerSegments);
            return mesh;
        }

        public static void Populate(Mesh mesh, float width, float height, float thickness, float cornerRadius, int cornerSegments)
        {
            List<Vector2> outline = Outline(width, height, cornerRadius, cornerSegments);
            int count = outline.Count;
            float front = -thickness * 0.5f, back = thickness * 0.5f;

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            Vector2 Uv(Vector2 p) => new Vector2(width > 0f ? p.x / width + 0.5f : 0.5f, height > 0f ? p.y / height + 0.5f : 0.5f);

            // Faces: a fan from the centre (the outline is convex), wound clockwise as seen from outside.
            foreach (var (z, normal, clockwiseFromFront) in new[] { (front, Vector3.back, true), (back, Vector3.forward, false) })
            {
                int centre = vertices.Count;
                vertices.Add(new Vector3(0f, 0f, z)); normals.Add(normal); uvs.Add(new Vector2(0.5f, 0.5f));
                foreach (Vector2 p in outline)
                {
                    vertices.Add(new Vector3(p.x, p.y, z)); normals.Add(normal); uvs.Add(Uv(p));
                }
                for (int i = 0; i < count; i++)
                {
                    int a = centre + 1 + i, b = centre + 1 + (i + 1) % count;
                    if (clockwiseFromFront) triangles.AddRange(new[] { centre, b, a });
                    else triangles.AddRange(new[] { centre, a, b });
                }
            }

            // Rim: one quad an outline edge, facing outwards.
            for (int i = 0; i < count; i++)
            {
                Vector2 p0 = outline[i], p1 = outline[(i + 1) % count];
                Vector2 edge = p1 - p0;
                Vector3 normal = new Vector3(edge.y, -edge.x, 0f).normalized;
                int start = vertices.Count;
                vertices.Add(new Vector3(p0.x, p0.y, front)); vertices.Add(new Vector3(p1.x, p1.y, front));
                vertices.Add(new Vector3(p1.x, p1.y, back)); vertices.Add(new Vector3(p0.x, p0.y, back));
                for (int k = 0; k < 4; k++) normals.Add(normal);
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f)); uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(0f, 1f));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        // The rectangle's outline, counter-clockwise from the bottom-right corner's arc; corners of zero radius are
        // single points.
        static List<Vector2> Outline(float width, float height, float cornerRadius, int cornerSegments)
        {
            float halfW = width * 0.5f, halfH = height * 0.5f;
            float radius = Mathf.Clamp(cornerRadius, 0f, Mathf.Min(halfW, halfH));
            int segments = radius > 0f ? Mathf.Max(1, cornerSegments) : 0;
            var corners = new[]
            {
                (centre: new Vector2(halfW - radius, -halfH + radius), start: -90f),
                (centre: new Vector2(halfW - radius, halfH - radius), start: 0f),
                (centre: new Vector2(-halfW + radius, halfH - radius), start: 90f),
                (centre: new Vector2(-halfW + radius, -halfH + radius), start: 180f),
            };
            var points = new List<Vector2>();
            foreach (var corner in corners)
            {
                for (int s = 0; s <= segments; s++)
                {
                    float angle = (corner.start + 90f * (segments == 0 ? 0f : (float)s / segments)) * Mathf.Deg2Rad;
                    points.Add(corner.centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                    if (segments == 0) break;
                }
            }
            return points;
        }
    }
}
