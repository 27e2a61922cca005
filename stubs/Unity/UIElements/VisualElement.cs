// Stand-in for UI Toolkit's VisualElement: the element tree (hierarchy and logical content container), names and
// classes, the inline style, enabled state, focus, the scheduler, repaint requests and the layout the panel
// records each frame (see Layout.cs). Elements outside a panel are not laid out, scheduled or repainted.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements.Experimental;

namespace UnityEngine.UIElements
{
    public class VisualElement : Focusable
    {
        internal static readonly Rect NaNRect = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        VisualElement m_HierarchyParent;
        VisualElement m_LogicalParent;
        internal Panel m_Panel;
        bool m_EnabledSelf = true;
        internal Rect m_Layout = NaNRect;
        internal bool m_LaidOut;
        internal Vector2 m_ContentShift;
        internal bool m_RepaintDirty = true;
        internal readonly List<ScheduledItem> m_Scheduled = new List<ScheduledItem>();
        IStyle m_Style;
        IResolvedStyle m_ResolvedStyle;
        internal List<KeyValuePair<string, DisplayStyle>> m_SheetDisplay;   // a <Style> sheet's display rules
        Scheduler m_Scheduler;

        public VisualElement()
        {
            focusable = false;
        }

        public string name { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public string viewDataKey { get; set; }

        public IStyle style => m_Style ??= new InlineStyle(this);
        public IResolvedStyle resolvedStyle => m_ResolvedStyle ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => NoCustomStyle.Instance;

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        // Classes
        public IEnumerable<string> GetClasses() => m_Classes;
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public void AddToClassList(string cls)
        {
            if (!string.IsNullOrEmpty(cls) && !m_Classes.Contains(cls)) m_Classes.Add(cls);
        }
        public void RemoveFromClassList(string cls) => m_Classes.Remove(cls);
        public void ClearClassList() => m_Classes.Clear();
        public void ToggleInClassList(string cls) => EnableInClassList(cls, !ClassListContains(cls));
        public void EnableInClassList(string className, bool value)
        {
            if (value) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // Hierarchy
        public struct Hierarchy
        {
            readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }
            public VisualElement parent => m_Owner.m_HierarchyParent;
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int index] => m_Owner.m_Children[index];
            public void Add(VisualElement child) => Insert(childCount, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == m_Owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child.m_HierarchyParent == m_Owner && m_Owner.m_Children.IndexOf(child) < index) index--;
                child.RemoveFromHierarchy();
                m_Owner.m_Children.Insert(Math.Min(index, m_Owner.m_Children.Count), child);
                child.m_HierarchyParent = m_Owner;
                child.m_LogicalParent = m_Owner;
                child.SetPanel(m_Owner.panelInternal);
            }
            public void Remove(VisualElement child)
            {
                if (child == null || child.m_HierarchyParent != m_Owner) throw new ArgumentException("This VisualElement is not my child");
                child.SetPanel(null);
                m_Owner.m_Children.Remove(child);
                child.m_HierarchyParent = null;
                child.m_LogicalParent = null;
            }
            public void RemoveAt(int index) => Remove(m_Owner.m_Children[index]);
            public void Clear()
            {
                foreach (VisualElement child in m_Owner.m_Children.ToArray()) Remove(child);
            }
            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => m_Owner.m_Children;
        }

        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => m_LogicalParent;

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (VisualElement e = parent; e != null; e = e.parent)
                if (e is T found) return found;
            return null;
        }
        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? m_Children[index] : contentContainer[index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child)
        {
            VisualElement container = contentContainer;
            if (container == this) hierarchy.Insert(index, child);
            else container.Insert(index, child);
            child.m_LogicalParent = this;
        }

        public void Remove(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Remove(child);
            else contentContainer.Remove(child);
        }

        public void RemoveAt(int index) => Remove(this[index]);

        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear();
            else contentContainer.Clear();
        }

        public void RemoveFromHierarchy() => m_HierarchyParent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            VisualElement p = m_HierarchyParent;
            if (p == null) return;
            p.m_Children.Remove(this);
            p.m_Children.Add(this);
        }

        public void SendToBack()
        {
            VisualElement p = m_HierarchyParent;
            if (p == null) return;
            p.m_Children.Remove(this);
            p.m_Children.Insert(0, this);
        }

        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e.m_HierarchyParent)
                if (e == this) return true;
            return false;
        }

        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (VisualElement child in m_Children.ToArray())
                foreach (VisualElement e in child.SelfAndDescendants())
                    yield return e;
        }

        // Panel
        internal Panel panelInternal => m_Panel;
        public IPanel panel => m_Panel;
        public override FocusController focusController => m_Panel?.focusController;

        internal void SetPanel(Panel newPanel)
        {
            if (m_Panel == newPanel) return;
            VisualElement[] all = SelfAndDescendants().ToArray();
            if (m_Panel != null)
            {
                m_Panel.focusController.OnDetach(this);
                foreach (VisualElement e in all)
                {
                    using (var evt = DetachFromPanelEvent.GetPooled(m_Panel, newPanel)) e.SendEvent(evt);
                    e.m_Panel = null;
                    e.m_LaidOut = false;
                    e.m_Layout = NaNRect;
                }
            }
            if (newPanel != null)
            {
                foreach (VisualElement e in all)
                {
                    e.m_Panel = newPanel;
                    e.m_RepaintDirty = true;
                    using (var evt = AttachToPanelEvent.GetPooled(null, newPanel)) e.SendEvent(evt);
                }
            }
        }

        // Enabled state
        public bool enabledSelf => m_EnabledSelf;

        public bool enabledInHierarchy
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.m_HierarchyParent)
                    if (!e.m_EnabledSelf) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            EnableInClassList("unity-disabled", !value);
            if (!value && m_Panel?.focusController.focusedElement is VisualElement f && Contains(f)) f.Blur();
        }

        // Displayed: neither it nor an ancestor has display None or is hidden.
        internal bool IsDisplayed()
        {
            if (resolvedStyle.visibility == Visibility.Hidden) return false;
            for (VisualElement e = this; e != null; e = e.m_HierarchyParent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        internal override bool canGrabFocusInternal => m_Panel != null && focusable && enabledInHierarchy && IsDisplayed();

        // Geometry, as the last layout pass left it (NaN before the first).
        public Rect layout => m_Layout;
        public Rect contentRect => m_LaidOut ? new Rect(0f, 0f, m_Layout.width, m_Layout.height) : NaNRect;
        public Rect localBound => m_Layout;

        public Rect worldBound
        {
            get
            {
                if (!m_LaidOut) return NaNRect;
                Vector2 origin = WorldOrigin();
                return new Rect(origin.x, origin.y, m_Layout.width, m_Layout.height);
            }
        }

        Vector2 WorldOrigin()
        {
            Vector2 p = m_Layout.position + TranslateOffset() + m_ContentShift;
            return m_HierarchyParent != null && m_HierarchyParent.m_LaidOut ? m_HierarchyParent.WorldOrigin() + p : p;
        }

        Vector2 TranslateOffset()
        {
            StyleTranslate t = style.translate;
            if (t.keyword != StyleKeyword.Undefined) return Vector2.zero;
            float x = t.value.x.unit == LengthUnit.Percent ? t.value.x.value * m_Layout.width / 100f : t.value.x.value;
            float y = t.value.y.unit == LengthUnit.Percent ? t.value.y.value * m_Layout.height / 100f : t.value.y.value;
            return new Vector2(x, y);
        }

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 p) => p + worldBound.position;
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);
        public Rect LocalToWorld(Rect r) => new Rect(LocalToWorld(r.position), r.size);

        public bool ContainsPoint(Vector2 localPoint) => contentRect.Contains(localPoint);

        // Scheduling, animation and repaint
        public IVisualElementScheduler schedule => m_Scheduler ??= new Scheduler(this);
        public IExperimentalFeatures experimental => new ExperimentalFeatures(this);

        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public void MarkDirtyRepaint() => m_RepaintDirty = true;

        public override string ToString() => $"{GetType().Name} {name}";
    }

    public static class VisualElementExtensions
    {
        public static void StretchToParentSize(this VisualElement element)
        {
            IStyle s = element.style;
            s.position = Position.Absolute;
            s.left = 0f;
            s.top = 0f;
            s.right = 0f;
            s.bottom = 0f;
        }

        public static Vector2 ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Vector2 point) => dest.WorldToLocal(src.LocalToWorld(point));
    }

    // Q and Query match the element itself and its descendants, depth first, by type, name and classes.
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            Matches<T>(e, name, className == null ? Array.Empty<string>() : new[] { className }).FirstOrDefault();

        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            Matches<T>(e, name, classes ?? Array.Empty<string>()).FirstOrDefault();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(Matches<T>(e, name, className == null ? Array.Empty<string>() : new[] { className }).ToList());

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);

        static IEnumerable<T> Matches<T>(VisualElement e, string name, string[] classes) where T : VisualElement =>
            e.SelfAndDescendants().OfType<T>().Where(x => (name == null || x.name == name) && classes.All(x.ClassListContains));
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> m_Found;
        internal UQueryBuilder(List<T> found) { m_Found = found; }
        public List<T> ToList() => new List<T>(m_Found);
        public T First() => m_Found.FirstOrDefault();
        public T Last() => m_Found.LastOrDefault();
        public void ForEach(Action<T> action) => m_Found.ForEach(action);
    }
}
