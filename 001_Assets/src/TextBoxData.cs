using System;
using UnityEngine;

// A text box's text and look on one step.
[Serializable]
public struct TextBoxData
{
    public static readonly Color DEFAULT_FONT_COLOR = Color.black;
    public static readonly Color DEFAULT_PANEL_COLOR = Color.white;

    // False for a value that was never set (default(TextBoxData)): the default text box is used instead.
    public bool IsConfigured;
    public string Text;
    public int FontSize;
    public Color FontColor;
    public float Padding;
    public float CornerRadius;
    public float MaxWidth;

    public static TextBoxData Default => new TextBoxData
    {
        IsConfigured = true,
        Text = "Text",
        FontSize = 36,
        FontColor = DEFAULT_FONT_COLOR,
        Padding = 20f,
        CornerRadius = 0.2f,
        MaxWidth = 600f
    };
}
