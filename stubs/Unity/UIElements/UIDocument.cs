// Stand-in for UIDocument, PanelSettings and the runtime panel. A document that is active and enabled has its
// root (a clone of its visualTreeAsset) in the panel of its PanelSettings, ordered by sortingOrder; disabling
// it takes the tree out, and enabling it again clones the asset anew, as Unity does. Each frame, after Update,
// every panel runs its scheduled items and animations, lays out its tree at the screen's size, sends
// GeometryChangedEvent, and repaints what asked for it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    internal sealed class Panel : IPanel
    {
        static readonly Dictionary<PanelSettings, Panel> s_Panels = new Dictionary<PanelSettings, Panel>();
        static readonly PanelSettings s_DefaultSettings = ScriptableObject.CreateInstance<PanelSettings>();

        internal VisualElement m_Capture;
        internal PanelEventHandler m_EventHandler;

        Panel()
        {
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree.m_Panel = this;
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        // The topmost displayed element under the point (panel space) that picks pointer events.
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement element, Vector2 point)
        {
            if (!element.IsDisplayed() || element.resolvedStyle.visibility == Visibility.Hidden) return null;
            for (int i = element.hierarchy.childCount - 1; i >= 0; i--)
            {
                VisualElement picked = Pick(element.hierarchy[i], point);
                if (picked != null) return picked;
            }
            return element.pickingMode == PickingMode.Position && element.worldBound.Contains(point) ? element : null;
        }

        internal static Panel For(PanelSettings settings)
        {
            settings = settings != null ? settings : s_DefaultSettings;
            if (!s_Panels.TryGetValue(settings, out Panel panel)) s_Panels[settings] = panel = new Panel();
            return panel;
        }

        internal static void UpdateAll()
        {
            UIDocument.Sweep();
            foreach (Panel panel in s_Panels.Values.ToArray()) panel.Update();
        }

        void Update()
        {
            long now = Scheduler.Now;
            foreach (VisualElement e in visualTree.SelfAndDescendants().ToArray())
                foreach (ScheduledItem item in e.m_Scheduled.ToArray())
                    if (e.m_Panel == this) item.Tick(now);

            for (int pass = 0; pass < 4; pass++)
            {
                var changed = new List<(VisualElement, Rect)>();
                Layout.Run(visualTree, Screen.width, Screen.height, changed);
                if (changed.Count == 0) break;
                foreach (var (element, old) in changed)
                    using (var evt = GeometryChangedEvent.GetPooled(old, element.layout)) element.SendEvent(evt);
            }

            foreach (VisualElement e in visualTree.SelfAndDescendants().ToArray())
            {
                if (!e.m_RepaintDirty) continue;
                e.m_RepaintDirty = false;
                if (e.generateVisualContent == null || !e.IsDisplayed()) continue;
                try
                {
                    e.generateVisualContent(new MeshGenerationContext(e));
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }

    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public class PanelSettings : ScriptableObject
    {
        public float sortingOrder { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
    }

    // The object of the uGUI event system that stands for a panel.
    public class PanelEventHandler : EventSystems.UIBehaviour
    {
        public IPanel panel { get; internal set; }
    }

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
    }

    public class UIDocument : MonoBehaviour
    {
        static readonly List<UIDocument> s_Documents = new List<UIDocument>();

        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] VisualTreeAsset m_Asset;
        [SerializeField] float m_SortingOrder;
        TemplateContainer m_Root;
        Panel m_Panel;

        public UIDocument() { s_Documents.Add(this); }

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set => m_PanelSettings = value;
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => m_Asset;
            set
            {
                m_Asset = value;
                if (m_Root == null) return;
                m_Root.Clear();
                m_Asset?.CloneTree(m_Root);
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null && isActiveAndEnabled) Attach();
                return m_Root;
            }
        }

        public UIDocument parentUI => null;

        internal static IEnumerable<UIDocument> Active() => s_Documents.Where(d => d.m_Panel != null && d.isActiveAndEnabled);

        internal static void Sweep()
        {
            foreach (UIDocument doc in s_Documents.ToArray())
            {
                if (!doc.IsAlive)
                {
                    doc.Detach();
                    s_Documents.Remove(doc);
                }
                else if (doc.isActiveAndEnabled)
                {
                    if (doc.m_Panel == null || doc.m_Panel != Panel.For(doc.panelSettings)) doc.Attach();
                }
                else if (doc.m_Root != null) doc.Detach();
            }
        }

        void Attach()
        {
            if (m_Root == null)
            {
                m_Root = new TemplateContainer(m_Asset?.name) { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                m_Root.StretchToParentSize();
                m_Asset?.CloneTree(m_Root);
            }
            Panel panel = Panel.For(panelSettings);
            if (panel.m_EventHandler == null)
            {
                // As the event system does: an object that takes the panel's pointer events for uGUI.
                panel.m_EventHandler = new GameObject("PanelEventHandler").AddComponent<PanelEventHandler>();
                panel.m_EventHandler.panel = panel;
            }
            VisualElement tree = panel.visualTree;
            if (m_Panel == panel && m_Root.hierarchy.parent == tree) return;
            m_Panel = panel;
            float order = OrderOf(m_Root);
            tree.hierarchy.Insert(tree.hierarchy.Children().Count(c => OrderOf(c) <= order), m_Root);
        }

        static float OrderOf(VisualElement root)
        {
            UIDocument doc = s_Documents.FirstOrDefault(d => d.m_Root == root);
            return doc == null ? 0f : doc.m_SortingOrder + (doc.panelSettings != null ? doc.panelSettings.sortingOrder : 0f);
        }

        void Detach()
        {
            if (m_Root != null) m_Root.RemoveFromHierarchy();
            m_Root = null;
            m_Panel = null;
        }

        static UIDocument() { PlayerLoop.AfterUpdate += Panel.UpdateAll; }
    }

    public static class RuntimePanelUtils
    {
        // Screen position (top-left origin) to panel space; panels are laid out at the screen's size, scale 1.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }
}
