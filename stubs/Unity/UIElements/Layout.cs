// The stand-in's layout, a plain column: an element takes its inline width and height (pixels or percent of its
// parent), or its parent's width and the summed height of its children (a line of text is 16 px high);
// relative children stack downward, offset by left/top; absolute children sit at left/top/right/bottom of their
// parent; a ScrollView's viewport is the ScrollView's box and its content keeps its own height. Display None
// takes no room. The panel records the result each frame and sends GeometryChangedEvent where it changed.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal static class Layout
    {
        const float LineHeight = 16f;

        internal static void Run(VisualElement root, float width, float height, List<(VisualElement, Rect)> changed)
        {
            Place(root, new Rect(0f, 0f, width, height), changed);
        }

        static float? Resolve(StyleLength s, float reference)
        {
            if (s.keyword != StyleKeyword.Undefined) return null;
            return s.value.unit == LengthUnit.Percent ? s.value.value * reference / 100f : s.value.value;
        }

        static bool IsAbsolute(VisualElement e) => e.style.position.keyword == StyleKeyword.Undefined && e.style.position.value == Position.Absolute;
        static bool IsNone(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None;

        // The element's height when nothing sets it: its in-flow children, stacked.
        static float Measure(VisualElement e, float width)
        {
            if (e is ScrollView sv) return Measure(sv.contentContainer, width);
            float total = 0f;
            foreach (VisualElement child in e.hierarchy.Children())
            {
                if (IsNone(child) || IsAbsolute(child)) continue;
                total += Resolve(child.style.top, 0f) ?? 0f;
                total += Resolve(child.style.height, 0f) ?? Measure(child, width);
            }
            if (total == 0f && e is TextElement t && !string.IsNullOrEmpty(t.text)) total = LineHeight * t.text.Split('\n').Length;
            return total;
        }

        static float Clamp(VisualElement e, float h, float parentHeight)
        {
            float? max = Resolve(e.style.maxHeight, parentHeight);
            return max.HasValue ? Mathf.Min(h, max.Value) : h;
        }

        static void Place(VisualElement e, Rect rect, List<(VisualElement, Rect)> changed)
        {
            Record(e, rect, changed);
            if (e is ScrollView sv)
            {
                var box = new Rect(0f, 0f, rect.width, rect.height);
                Record(sv.contentViewport, box, changed);
                VisualElement content = sv.contentContainer;
                float contentHeight = Mathf.Max(rect.height, Measure(content, rect.width));
                Place(content, new Rect(0f, 0f, rect.width, contentHeight), changed);
                PlaceChildren(e, rect, changed, skip: sv.contentViewport);
                sv.UpdateScrollers();
                return;
            }
            PlaceChildren(e, rect, changed, skip: null);
        }

        static void PlaceChildren(VisualElement e, Rect rect, List<(VisualElement, Rect)> changed, VisualElement skip)
        {
            float y = 0f;
            foreach (VisualElement child in e.hierarchy.Children())
            {
                if (child == skip) continue;
                if (IsNone(child))
                {
                    Collapse(child, changed);
                    continue;
                }
                IStyle s = child.style;
                float? left = Resolve(s.left, rect.width), top = Resolve(s.top, rect.height);
                float? right = Resolve(s.right, rect.width), bottom = Resolve(s.bottom, rect.height);
                if (IsAbsolute(child))
                {
                    float w = Resolve(s.width, rect.width) ?? rect.width - (left ?? 0f) - (right ?? 0f);
                    float h = Resolve(s.height, rect.height) ??
                              (top.HasValue && bottom.HasValue ? rect.height - top.Value - bottom.Value : Measure(child, w));
                    h = Clamp(child, h, rect.height);
                    float x = left ?? (right.HasValue ? rect.width - right.Value - w : 0f);
                    float yy = top ?? (bottom.HasValue ? rect.height - bottom.Value - h : 0f);
                    Place(child, new Rect(x, yy, w, h), changed);
                }
                else
                {
                    float w = Resolve(s.width, rect.width) ?? rect.width;
                    float h = Clamp(child, Resolve(s.height, rect.height) ?? Measure(child, w), rect.height);
                    Place(child, new Rect(left ?? 0f, y + (top ?? 0f), w, h), changed);
                    y += (top ?? 0f) + h;
                }
            }
        }

        static void Collapse(VisualElement e, List<(VisualElement, Rect)> changed)
        {
            Record(e, Rect.zero, changed);
            foreach (VisualElement child in e.hierarchy.Children()) Collapse(child, changed);
        }

        static void Record(VisualElement e, Rect rect, List<(VisualElement, Rect)> changed)
        {
            if (e.m_LaidOut && e.m_Layout == rect) return;
            Rect old = e.m_Layout;
            e.m_Layout = rect;
            e.m_LaidOut = true;
            e.m_RepaintDirty = true;
            changed.Add((e, old));
        }
    }
}
