using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// One button of a UI Toolkit popup: its text, style, optional icon, what a click does and
    /// whether the click also hides the popup.
    /// </summary>
    public class PopupButton
    {
        public string Text { get; set; }
        public Action OnClick { get; set; }
        public ButtonStyle Style { get; set; }
        public VectorImage Icon { get; set; }
        public bool HideOnClick { get; set; } = true;

        /// <summary>Label and enabled state per popup state; a state not listed keeps the defaults.</summary>
        public Dictionary<PopupState, ButtonStateConfig> StateLabels { get; set; }

        public bool IsPrimary => Style == ButtonStyle.Primary;

        public PopupButton(string text, Action onClick = null, ButtonStyle style = ButtonStyle.Secondary,
            bool hideOnClick = true, VectorImage icon = null)
        {
            Text = text;
            OnClick = onClick;
            Style = style;
            HideOnClick = hideOnClick;
            Icon = icon;
        }

        public static PopupButton Primary(string text, Action onClick = null, bool hideOnClick = true,
            VectorImage icon = null)
        {
            return new PopupButton(text, onClick, ButtonStyle.Primary, hideOnClick, icon);
        }

        public static PopupButton Secondary(string text, Action onClick = null, bool hideOnClick = true,
            VectorImage icon = null)
        {
            return new PopupButton(text, onClick, ButtonStyle.Secondary, hideOnClick, icon);
        }

        public static PopupButton Cancel(string text = "Cancel", Action onClick = null, bool hideOnClick = true)
        {
            return new PopupButton(text, onClick, ButtonStyle.Secondary, hideOnClick);
        }
    }
}
