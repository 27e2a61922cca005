// Replacement for the Vectrosity asset's namespace, which the project's UI imports: a line of points in screen or
// world space. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public class VectorLine
    {
        public VectorLine(string name, List<Vector3> points, float width)
        {
            this.name = name;
            this.points3 = points;
            lineWidth = width;
        }

        public string name { get; set; }
        public List<Vector3> points3 { get; }
        public float lineWidth { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
