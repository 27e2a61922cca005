using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit {
    [UxmlElement]
    public partial class JigToggleButton : Button {
        private const string USS_BASE              = "jig-toggle-button";
        private const string USS_REGULAR           = "jig-toggle-button--regular";
        private const string USS_SELECTED          = "jig-toggle-button--selected";
        private const string USS_OVERLAY           = "jig-toggle-button__overlay";
        private const string USS_ICON              = "jig-toggle-button__icon";
        private const string USS_LABEL             = "jig-toggle-button__label";
        private const string USS_LABEL_HIDDEN      = "jig-toggle-button__label--hidden";

        private readonly JigOverlay     m_Overlay;
        private readonly JigIcon        m_Icon;
        private readonly Label          m_Label;

        private ToggleButtonSize m_Size;
        private bool             m_Selected;
        private bool             m_ShowLabel;

        public JigToggleButton() {
            AddToClassList(USS_BASE);

            m_Overlay              = new JigOverlay(USS_OVERLAY);
            Add(m_Overlay);

            m_Icon                 = new JigIcon(USS_ICON);
            Add(m_Icon);

            m_Label                = new Label();
            m_Label.AddToClassList(USS_LABEL);
            m_Label.AddToClassList(USS_LABEL_HIDDEN);
            m_Label.pickingMode    = PickingMode.Ignore;
            Add(m_Label);

            clicked += () => Selected = !m_Selected;
        }


        // ---- Size ---------------------------------------------------------

        /// <summary>
        /// Button dimensions.
        /// </summary>
        public enum ToggleButtonSize {
            Small,
            Regular,
        }

        [UxmlAttribute] public ToggleButtonSize Size {
            get => m_Size;
            set {
                m_Size = value;
                EnableInClassList(USS_REGULAR, value == ToggleButtonSize.Regular);
            }
        }

        // ---- Selection ----------------------------------------------------

        /// <summary>
        /// Set the selected state without firing the <see cref="SelectedChanged"/> event.
        /// </summary>
        public void SetSelectedWithoutNotify(bool value) {
            m_Selected = value;
            EnableInClassList(USS_SELECTED, value);
        }

        /// <summary>
        /// Fires when the toggle is switched by a user click or the <see cref="Selected"/> setter.
        /// Does not fire for programmatic calls to <see cref="SetSelectedWithoutNotify"/>.
        /// </summary>
        public event Action<bool> SelectedChanged;

        /// <inheritdoc cref="SelectedChanged"/>
        [UxmlAttribute] public bool Selected {
            get => m_Selected;
            set {
                if (m_Selected == value) return;
                SetSelectedWithoutNotify(value);
                SelectedChanged?.Invoke(value);
            }
        }

        // ---- Icon ---------------------------------------------------------

        /// <summary>
        /// The vector icon displayed on the button, tinted via <see cref="JigIcon"/>.
        /// </summary>
        [UxmlAttribute] public VectorImage Icon {
            get => m_Icon.Image;
            set => m_Icon.Image = value;
        }

        // ---- Label --------------------------------------------------------

        /// <summary>
        /// Optional text displayed below the button.
        /// </summary>
        [UxmlAttribute] public string Label {
            get => m_Label.text;
            set => m_Label.text = value;
        }

        /// <summary>
        /// When <c>true</c>, the <see cref="Label"/> is visible below the button.
        /// </summary>
        [UxmlAttribute] public bool ShowLabel {
            get => m_ShowLabel;
            set {
                m_ShowLabel = value;
                m_Label.EnableInClassList(USS_LABEL_HIDDEN, !value);
            }
        }
    }
}
