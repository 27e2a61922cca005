using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace QuanoRen.UIToolkit
{
    /// <summary>A card with a scrollable list of items and a pointer aimed at an anchor element.</summary>
    [UxmlElement]
    public partial class JigArrowMenu : VisualElement
    {
        const string USS_BASE = "jig-arrow-menu";
        const string USS_SHADOW_OUTER = "jig-arrow-menu__shadow-outer";
        const string USS_SHADOW_INNER = "jig-arrow-menu__shadow-inner";
        const string USS_LIST = "jig-arrow-menu__list";
        const string USS_POINTER = "jig-arrow-menu__pointer";

        // Minimum distance of the pointer from the card's corners.
        const float POINTER_CORNER_CLEARANCE = 16f;
        const float EDGE_MARGIN = 8f;

        // Shadow elevations of the card.
        const float OUTER_SHADOW_OFFSET_Y = 20f;
        const float OUTER_SHADOW_RADIUS = 24f;
        const float INNER_SHADOW_OFFSET_Y = 5f;
        const float INNER_SHADOW_RADIUS = 7f;

        readonly ScrollView m_List;
        readonly HintPointer m_Pointer;

        VisualElement m_Anchor;
        ValueAnimation<float> m_Fade;

        public override VisualElement contentContainer => m_List.contentContainer;
        
        public bool IsShown { get; private set; }

        /// <summary>Fired once the fade-out has finished and the card is removed.</summary>
        public event Action Hidden;

        /// <summary>Fired when the list is scrolled.</summary>
        public event Action Scrolled;

        public JigArrowMenu()
        {
            AddToClassList(USS_BASE);
            pickingMode = PickingMode.Ignore;
            style.display = DisplayStyle.None;
            style.opacity = 0f;

            // Two nested JigShadow wrappers, outermost first.
            var outerShadow = new JigShadow
            {
                ShadowOffsetY = OUTER_SHADOW_OFFSET_Y,
                ShadowCornerRadius = OUTER_SHADOW_RADIUS
            };
            outerShadow.AddToClassList(USS_SHADOW_OUTER);

            hierarchy.Add(outerShadow);

            var innerShadow = new JigShadow
            {
                ShadowOffsetY = INNER_SHADOW_OFFSET_Y,
                ShadowCornerRadius = INNER_SHADOW_RADIUS
            };
            innerShadow.AddToClassList(USS_SHADOW_INNER);

            outerShadow.Add(innerShadow);

            m_List = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "List",
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped,
            };
            m_List.AddToClassList(USS_LIST);

            innerShadow.Add(m_List);

            var scrollbar = new JigScrollbar(m_List);
            scrollbar.Scrolled += () => Scrolled?.Invoke();
            m_List.hierarchy.Add(scrollbar);

            m_Pointer = new HintPointer { name = "Pointer" };
            m_Pointer.SetOrientation(HintOrientation.TopRight);
            m_Pointer.AddToClassList(USS_POINTER);

            // Added last so it draws on top of the card.
            hierarchy.Add(m_Pointer);

            RegisterCallback<GeometryChangedEvent>(_ => Place());
        }

        /// <summary>Shows the card with its left edge at `left`, centred vertically on the anchor.</summary>
        public void ShowBeside(VisualElement anchor, float left)
        {
            m_Anchor = anchor;

            IsShown = true;
            style.left = left;
            style.display = DisplayStyle.Flex;

            parent?.RegisterCallback<GeometryChangedEvent>(OnParentGeometryChanged);

            Place();

            Fade(1f);
        }

        /// <summary>Moves an already visible card horizontally.</summary>
        public void MoveTo(float left)
        {
            style.left = left;
        }

        public void Hide(bool immediate = false)
        {
            if (!IsShown && style.display == DisplayStyle.None) return;

            IsShown = false;

            if (immediate)
            {
                CancelFade();
                FinishHide();

                return;
            }

            Fade(0f, FinishHide);
        }

        /// <summary>Whether a panel-space point lies on the visible card, for tap-outside dismissal.</summary>
        public bool ContainsPanelPoint(Vector2 panelPoint)
        {
            return IsShown && worldBound.Contains(panelPoint);
        }

        void FinishHide()
        {
            style.display = DisplayStyle.None;
            style.opacity = 0f;

            parent?.UnregisterCallback<GeometryChangedEvent>(OnParentGeometryChanged);

            Hidden?.Invoke();
        }

        void OnParentGeometryChanged(GeometryChangedEvent _)
        {
            Place();
        }

        /// <summary>Centres the card vertically on the anchor and moves the pointer to face it.</summary>
        void Place()
        {
            if (m_Anchor == null || parent == null || m_Anchor.panel == null) return;

            var container = parent.layout.height;

            if (float.IsNaN(container)) return;

            m_List.style.maxHeight = Mathf.Max(0f, container - POINTER_CORNER_CLEARANCE);

            var height = layout.height;

            if (float.IsNaN(height) || height <= 0f) return;

            var anchorCenter = parent.WorldToLocal(m_Anchor.worldBound).center;

            // The card is centred on the anchor and kept within the edge margins of the container.
            var top = Mathf.Clamp(anchorCenter.y - height / 2f, EDGE_MARGIN, Mathf.Max(EDGE_MARGIN, container - EDGE_MARGIN - height));

            const float safeCornerRadius = POINTER_CORNER_CLEARANCE + OUTER_SHADOW_RADIUS;
            const float pointerTipOffset = 12f;

            // The pointer faces the anchor's centre, kept clear of the card's corners.
            var pointer = Mathf.Clamp(anchorCenter.y - top - pointerTipOffset,
                POINTER_CORNER_CLEARANCE,
                Mathf.Max(POINTER_CORNER_CLEARANCE, height - safeCornerRadius));

            style.translate = new Translate(0f, top);
            m_Pointer.style.translate = new Translate(0, pointer);
        }

        void Fade(float to, Action onComplete = null)
        {
            CancelFade();

            var from = style.opacity.value;

            ValueAnimation<float> animation = experimental.animation.Start(from, to, 200,
                (element, value) => element.style.opacity = value);

            m_Fade = animation;
            m_Fade.onAnimationCompleted = () =>
            {
                m_Fade = null;
                onComplete?.Invoke();
            };
        }

        void CancelFade()
        {
            if (m_Fade == null) return;

            // Detach the completion handler before stopping, so it does not fire.
            ValueAnimation<float> animation = m_Fade;
            m_Fade = null;
            animation.onAnimationCompleted = null;
            animation.Stop();
        }
    }
}
