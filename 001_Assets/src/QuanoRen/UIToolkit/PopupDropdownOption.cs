using System;

namespace QuanoRen.UIToolkit
{
    /// <summary>One choice of a popup's dropdown and what choosing it does.</summary>
    public class PopupDropdownOption
    {
        public string Text { get; }
        public Action Callback { get; }

        public PopupDropdownOption(string text, Action callback)
        {
            Text = text;
            Callback = callback;
        }
    }
}
