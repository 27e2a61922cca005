// Stand-in for UI Toolkit's vector drawing: generateVisualContent gets a MeshGenerationContext whose Painter2D
// records the paths, fills and strokes asked of it. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum AddressMode { Wrap, Clamp, Mirror }
    public enum GradientType { Linear, Radial }

    public struct FillGradient
    {
        public GradientType gradientType;
        public Color startColor;
        public Color endColor;
        public Vector2 start;
        public Vector2 end;
        public AddressMode addressMode;

        public static FillGradient MakeLinearGradient(Color startColor, Color endColor, Vector2 start, Vector2 end, AddressMode addressMode = AddressMode.Clamp) =>
            new FillGradient { gradientType = GradientType.Linear, startColor = startColor, endColor = endColor, start = start, end = end, addressMode = addressMode };
    }

    public class Painter2D
    {
        internal readonly List<string> m_Commands = new List<string>();

        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public FillGradient fillGradient { get; set; }

        public void BeginPath() => m_Commands.Add("BeginPath");
        public void ClosePath() => m_Commands.Add("ClosePath");
        public void MoveTo(Vector2 pos) => m_Commands.Add($"MoveTo {pos}");
        public void LineTo(Vector2 pos) => m_Commands.Add($"LineTo {pos}");
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) => m_Commands.Add($"ArcTo {p1} {p2} {radius}");
        public void Fill() => m_Commands.Add("Fill");
        public void Stroke() => m_Commands.Add("Stroke");
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
