using System;

namespace QuanoRen.UIToolkit
{
    /// <summary>One entry of a context menu: its label and what it does.</summary>
    public class ContextOption
    {
        public readonly string Label;
        public readonly Action Action;

        public ContextOption(string label, Action action)
        {
            Label = label;
            Action = action;
        }
    }
}
