/*
 * Builds one button row of an arrow menu from an overlay, an icon inside an accessory container
 * and a label. Clicks are routed through Choose, which raises Chosen only while the row is enabled
 * in the hierarchy. Dimmed only toggles a style class.
 */
using System;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>One row of a <see cref="JigArrowMenu"/>: an icon and a label.</summary>
    [UxmlElement]
    public partial class JigArrowMenuItem : Button
    {
        const string USS_BASE = "jig-arrow-menu__item";
        const string USS_DIMMED = "jig-arrow-menu__item--dimmed";
        const string USS_OVERLAY = "jig-arrow-menu__item-overlay";
        const string USS_ACCESSORY = "jig-arrow-menu__item-accessory";
        const string USS_ICON = "jig-arrow-menu__item-icon";
        const string USS_LABEL = "jig-arrow-menu__item-label";

        readonly JigIcon m_Icon;
        readonly Label m_Label;
        bool m_Dimmed;

        public event Action Chosen;

        public JigArrowMenuItem()
        {
            AddToClassList(USS_BASE);

            // Because clicks go through Choose, the enabled check covers both clicks and direct
            // calls.
            clicked += Choose;

            Add(new JigOverlay(USS_OVERLAY));

            // Accessory and label ignore picking, so pointer events reach the button itself.
            var accessory = new VisualElement { pickingMode = PickingMode.Ignore };
            accessory.AddToClassList(USS_ACCESSORY);
            Add(accessory);

            m_Icon = new JigIcon(USS_ICON);
            accessory.Add(m_Icon);

            m_Label = new Label { pickingMode = PickingMode.Ignore };
            m_Label.AddToClassList(USS_LABEL);
            Add(m_Label);
        }

        [UxmlAttribute]
        public string Label
        {
            get => m_Label.text;
            set => m_Label.text = value;
        }

        /// <summary>Whether the row is shown greyed out.</summary>
        [UxmlAttribute]
        public bool Dimmed
        {
            get => m_Dimmed;
            set
            {
                // Dimming changes styling only; a dimmed row that is enabled still raises Chosen.
                m_Dimmed = value;
                EnableInClassList(USS_DIMMED, value);
            }
        }

        /// <summary>The icon element.</summary>
        public VisualElement IconElement => m_Icon;

        /// <summary>Fires the item's action when the row is enabled in the hierarchy.</summary>
        public void Choose()
        {
            if (enabledInHierarchy) Chosen?.Invoke();
        }
    }
}
