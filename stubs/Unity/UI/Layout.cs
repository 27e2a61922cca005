// Stand-in for uGUI's layout pieces the project calls: LayoutElement's sizes and LayoutUtility's preferred size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f;
        [SerializeField] float m_MinHeight = -1f;
        [SerializeField] float m_PreferredWidth = -1f;
        [SerializeField] float m_PreferredHeight = -1f;
        [SerializeField] float m_FlexibleWidth = -1f;
        [SerializeField] float m_FlexibleHeight = -1f;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get; set; } = 1;
    }

    public static class LayoutUtility
    {
        // The largest of the min and preferred widths its layout elements of the highest priority give (0 without any).
        public static float GetPreferredWidth(RectTransform rect) => GetPreferred(rect, e => e.minWidth, e => e.preferredWidth);
        public static float GetPreferredHeight(RectTransform rect) => GetPreferred(rect, e => e.minHeight, e => e.preferredHeight);

        static float GetPreferred(RectTransform rect, System.Func<ILayoutElement, float> min, System.Func<ILayoutElement, float> preferred)
        {
            if (rect == null) return 0f;
            float result = 0f;
            int priority = int.MinValue;
            foreach (ILayoutElement e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                if (e is ILayoutIgnorer ignorer && ignorer.ignoreLayout) continue;
                float v = Mathf.Max(min(e), preferred(e));
                if (v < 0f) continue;
                if (e.layoutPriority > priority)
                {
                    priority = e.layoutPriority;
                    result = v;
                }
                else if (e.layoutPriority == priority) result = Mathf.Max(result, v);
            }
            return result;
        }
    }
}
