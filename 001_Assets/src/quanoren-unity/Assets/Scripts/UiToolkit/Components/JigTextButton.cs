/*
 * Builds a button whose content is an overlay child plus a rich-text label, styled through USS
 * classes. Style only toggles the default modifier class, so Primary relies on the base class
 * alone. Text feeds the label wrapped in underline tags.
 */
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    [UxmlElement]
    public partial class JigTextButton : Button
    {
        const string USS_BASE = "jig-text-button";
        const string USS_DEFAULT = "jig-text-button--default";
        const string USS_OVERLAY = "jig-text-button__overlay";
        const string USS_LABEL = "jig-text-button__label";

        readonly JigOverlay m_Overlay;
        readonly Label m_Label;
        TextButtonStyle m_Style;
        string m_Text = string.Empty;

        public JigTextButton()
        {
            AddToClassList(USS_BASE);

            m_Overlay = new JigOverlay(USS_OVERLAY);
            Add(m_Overlay);

            m_Label = new Label { enableRichText = true };
            m_Label.AddToClassList(USS_LABEL);
            // Ignores pointer picking so clicks on the text reach the button itself.
            m_Label.pickingMode = PickingMode.Ignore;
            Add(m_Label);
        }

        public enum TextButtonStyle
        {
            Primary,
            Default
        }

        [UxmlAttribute]
        public TextButtonStyle Style
        {
            get => m_Style;
            set
            {
                m_Style = value;
                EnableInClassList(USS_DEFAULT, value == TextButtonStyle.Default);
            }
        }

        [UxmlAttribute]
        public string Text
        {
            get => m_Text;
            set
            {
                // Null becomes empty and the label then shows "<u></u>"; any rich-text tags inside
                // the value are rendered too.
                m_Text = value ?? string.Empty;
                m_Label.text = $"<u>{m_Text}</u>";
            }
        }
    }
}
