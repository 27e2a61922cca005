// Stand-in for uGUI's layout groups, fitters and LayoutRebuilder: a group places its active children in a row, a
// column or a grid with its padding and spacing and reports the size they take as its preferred size; a content size
// fitter sizes its rect to that preferred size; LayoutRebuilder runs them at once. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        [SerializeField] int m_Left, m_Right, m_Top, m_Bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { m_Left = left; m_Right = right; m_Top = top; m_Bottom = bottom; }

        public int left { get => m_Left; set => m_Left = value; }
        public int right { get => m_Right; set => m_Right = value; }
        public int top { get => m_Top; set => m_Top = value; }
        public int bottom { get => m_Bottom; set => m_Bottom = value; }
        public int horizontal => m_Left + m_Right;
        public int vertical => m_Top + m_Bottom;
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        protected RectTransform rectTransform => transform as RectTransform;

        // The active children that take part in the layout.
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform child in transform)
                {
                    if (!(child is RectTransform rt) || !child.gameObject.activeInHierarchy) continue;
                    if (child.GetComponent<ILayoutIgnorer>() is ILayoutIgnorer ignorer && ignorer.ignoreLayout) continue;
                    list.Add(rt);
                }
                return list;
            }
        }

        public abstract float preferredWidth { get; }
        public abstract float preferredHeight { get; }
        public virtual float minWidth => preferredWidth;
        public virtual float minHeight => preferredHeight;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public abstract void SetLayoutHorizontal();
        public virtual void SetLayoutVertical() { }

        protected static Vector2 ChildSize(RectTransform child)
        {
            float w = LayoutUtility.GetPreferredWidth(child), h = LayoutUtility.GetPreferredHeight(child);
            return new Vector2(w > 0f ? w : child.rect.width, h > 0f ? h : child.rect.height);
        }

        // Puts a child's top-left corner at (x, y) below and right of the group's top-left corner.
        protected void PlaceChild(RectTransform child, float x, float y, Vector2 size)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = size;
            child.anchoredPosition = new Vector2(x + size.x * child.pivot.x, -y - size.y * (1f - child.pivot.y));
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] bool m_ChildControlWidth = true, m_ChildControlHeight = true;
        [SerializeField] bool m_ReverseArrangement;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
        public bool reverseArrangement { get => m_ReverseArrangement; set => m_ReverseArrangement = value; }

        protected float Along(bool vertical)
        {
            var children = rectChildren;
            float total = 0f;
            foreach (var child in children) total += vertical ? ChildSize(child).y : ChildSize(child).x;
            return total + Mathf.Max(0, children.Count - 1) * m_Spacing + (vertical ? padding.vertical : padding.horizontal);
        }

        protected float Across(bool vertical)
        {
            float max = 0f;
            foreach (var child in rectChildren) max = Mathf.Max(max, vertical ? ChildSize(child).x : ChildSize(child).y);
            return max + (vertical ? padding.horizontal : padding.vertical);
        }

        protected void Arrange(bool vertical)
        {
            var children = rectChildren;
            if (m_ReverseArrangement) children.Reverse();
            float pos = vertical ? padding.top : padding.left;
            foreach (var child in children)
            {
                Vector2 size = ChildSize(child);
                if (vertical) PlaceChild(child, padding.left, pos, size);
                else PlaceChild(child, pos, padding.top, size);
                pos += (vertical ? size.y : size.x) + m_Spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override float preferredWidth => Along(false);
        public override float preferredHeight => Across(false);
        public override void SetLayoutHorizontal() => Arrange(false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override float preferredWidth => Across(true);
        public override float preferredHeight => Along(true);
        public override void SetLayoutHorizontal() => Arrange(true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }

        [SerializeField] Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Spacing;
        [SerializeField] Constraint m_Constraint;
        [SerializeField] int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }

        int Columns
        {
            get
            {
                int count = Mathf.Max(1, rectChildren.Count);
                switch (m_Constraint)
                {
                    case Constraint.FixedColumnCount: return m_ConstraintCount;
                    case Constraint.FixedRowCount: return Mathf.CeilToInt(count / (float)m_ConstraintCount);
                    default:
                        float width = rectTransform.rect.width - padding.horizontal + m_Spacing.x;
                        return Mathf.Max(1, Mathf.FloorToInt(width / (m_CellSize.x + m_Spacing.x)));
                }
            }
        }

        int Rows => Mathf.CeilToInt(rectChildren.Count / (float)Columns);

        public override float preferredWidth => padding.horizontal + Columns * m_CellSize.x + Mathf.Max(0, Columns - 1) * m_Spacing.x;
        public override float preferredHeight => padding.vertical + Rows * m_CellSize.y + Mathf.Max(0, Rows - 1) * m_Spacing.y;

        public override void SetLayoutHorizontal()
        {
            var children = rectChildren;
            int columns = Columns;
            for (int i = 0; i < children.Count; i++)
            {
                int column = i % columns, row = i / columns;
                PlaceChild(children[i], padding.left + column * (m_CellSize.x + m_Spacing.x), padding.top + row * (m_CellSize.y + m_Spacing.y), m_CellSize);
            }
        }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] FitMode m_HorizontalFit;
        [SerializeField] FitMode m_VerticalFit;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        public void SetLayoutHorizontal()
        {
            var rt = (RectTransform)transform;
            if (m_HorizontalFit != FitMode.Unconstrained) rt.sizeDelta = new Vector2(LayoutUtility.GetPreferredWidth(rt), rt.sizeDelta.y);
        }

        public void SetLayoutVertical()
        {
            var rt = (RectTransform)transform;
            if (m_VerticalFit != FitMode.Unconstrained) rt.sizeDelta = new Vector2(rt.sizeDelta.x, LayoutUtility.GetPreferredHeight(rt));
        }
    }

    public class AspectRatioFitter : UIBehaviour, ILayoutController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] AspectMode m_AspectMode;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; SetLayoutHorizontal(); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; SetLayoutHorizontal(); } }

        public void SetLayoutHorizontal()
        {
            var rt = transform as RectTransform;
            if (rt == null || m_AspectRatio <= 0f) return;
            Vector2 size = rt.sizeDelta;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight: rt.sizeDelta = new Vector2(size.x, size.x / m_AspectRatio); break;
                case AspectMode.HeightControlsWidth: rt.sizeDelta = new Vector2(size.y * m_AspectRatio, size.y); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (rt.parent is RectTransform parent)
                    {
                        Vector2 p = parent.rect.size;
                        bool fitWidth = (p.x / p.y > m_AspectRatio) == (m_AspectMode == AspectMode.EnvelopeParent);
                        rt.sizeDelta = fitWidth ? new Vector2(p.x, p.x / m_AspectRatio) : new Vector2(p.y * m_AspectRatio, p.y);
                    }
                    break;
            }
        }

        public void SetLayoutVertical() { }
    }

    public static class LayoutRebuilder
    {
        // Lays out the rect and everything below it now: children first, so each group sees its children's sizes.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (Transform child in layoutRoot)
            {
                if (child is RectTransform rt && child.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(rt);
            }
            foreach (ILayoutController controller in layoutRoot.GetComponents<ILayoutController>())
            {
                if (controller is Behaviour b && !b.isActiveAndEnabled) continue;
                controller.SetLayoutHorizontal();
                controller.SetLayoutVertical();
            }
        }

        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);
    }
}
