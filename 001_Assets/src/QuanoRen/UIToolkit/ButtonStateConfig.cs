namespace QuanoRen.UIToolkit
{
    /// <summary>A popup button's label and whether it can be clicked in one popup state.</summary>
    public struct ButtonStateConfig
    {
        public string Label;
        public bool Enabled;

        public ButtonStateConfig(string label, bool enabled)
        {
            Label = label;
            Enabled = enabled;
        }
    }
}
