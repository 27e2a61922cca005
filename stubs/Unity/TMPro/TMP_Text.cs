// Stand-in for TextMeshPro's texts (TMP_Text, TextMeshProUGUI, TextMeshPro), font assets and styles: the string
// shown and its settings. Nothing is drawn; the text is measured as a plain font would set it: each character
// advances half the font size, a line is as high as the font's line height for that size (1.2 font sizes), rich-text
// tags take no room, and with wrapping on, words go to the next line past the rect's width less the margins.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Justified = 520, Midline = 4610,
    }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject
    {
        // A plain sans face sampled at 90 points.
        [SerializeField] FaceInfo m_FaceInfo = new FaceInfo { pointSize = 90, scale = 1f, lineHeight = 108f, ascentLine = 86f, capLine = 65f, meanLine = 47f, baseline = 0f, descentLine = -22f };

        public FaceInfo faceInfo { get => m_FaceInfo; set => m_FaceInfo = value; }
    }

    public class TMP_Style
    {
        public TMP_Style(string name, string openingDefinition, string closingDefinition)
        {
            this.name = name;
            styleOpeningDefinition = openingDefinition;
            styleClosingDefinition = closingDefinition;
        }

        public string name { get; }
        public int hashCode => name.GetHashCode();
        public string styleOpeningDefinition { get; }
        public string styleClosingDefinition { get; }
    }

    public class TMP_StyleSheet : ScriptableObject
    {
        [SerializeField] List<TMP_Style> m_StyleList = new List<TMP_Style>();

        public List<TMP_Style> styles => m_StyleList;

        public TMP_Style GetStyle(string name) => m_StyleList.Find(s => s.name == name);
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public int wordCount;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = string.Format(sourceText, arg0);

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TMP_SpriteAsset spriteAsset { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }
        public int maxVisibleCharacters { get; set; } = 99999;

        public Material fontSharedMaterial { get; set; }
        public Vector4 margin { get; set; }
        public TMP_StyleSheet styleSheet { get; set; }
        public TMP_Style textStyle { get; set; }

        public TMP_TextInfo textInfo { get { Measure(out _, out _, out TMP_TextInfo info); return info; } }
        public float preferredWidth { get { Measure(float.PositiveInfinity, out float w, out _, out _); return w + margin.x + margin.z; } }
        public float preferredHeight { get { Measure(out _, out float h, out _); return h + margin.y + margin.w; } }
        public float renderedWidth { get { Measure(out float w, out _, out _); return w; } }
        public float renderedHeight { get { Measure(out _, out float h, out _); return h; } }

        public Vector2 GetRenderedValues() => new Vector2(renderedWidth, renderedHeight);
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetRenderedValues();

        public void ForceMeshUpdate() { }

        float AdvancePerCharacter => fontSize * 0.5f;

        float LineHeight
        {
            get
            {
                if (font != null && font.faceInfo.pointSize > 0) return fontSize * font.faceInfo.lineHeight / font.faceInfo.pointSize;
                return fontSize * 1.2f;
            }
        }

        void Measure(out float width, out float height, out TMP_TextInfo info)
        {
            float limit = float.PositiveInfinity;
            if (textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace)
            {
                RectTransform rt = rectTransform;
                if (rt != null && rt.rect.width - margin.x - margin.z > 0f) limit = rt.rect.width - margin.x - margin.z;
            }
            Measure(limit, out width, out height, out info);
        }

        void Measure(float limit, out float width, out float height, out TMP_TextInfo info)
        {
            string shown = richText ? Regex.Replace(m_text, "<[^<>]*>", "") : m_text;
            if (shown.Length > maxVisibleCharacters) shown = shown.Substring(0, maxVisibleCharacters);
            info = new TMP_TextInfo { characterCount = shown.Length };
            width = 0f;
            if (shown.Length == 0)
            {
                height = 0f;
                return;
            }

            float advance = AdvancePerCharacter;
            int lines = 0;
            foreach (string paragraph in shown.Split('\n'))
            {
                string[] words = paragraph.Split(' ');
                info.wordCount += Array.FindAll(words, w => w.Length > 0).Length;
                float line = 0f;
                lines++;
                for (int i = 0; i < words.Length; i++)
                {
                    float w = words[i].Length * advance;
                    float withWord = i == 0 ? w : line + advance + w;
                    if (i > 0 && withWord > limit)
                    {
                        width = Mathf.Max(width, line);
                        lines++;
                        line = w;
                    }
                    else line = withWord;
                }
                width = Mathf.Max(width, line);
            }
            info.lineCount = lines;
            height = lines * LineHeight;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        // A text of its own under the control (a dropdown's label, an input field's shown text), as TextMeshPro's made controls hold.
        internal static TextMeshProUGUI AddChild(Transform parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            return child.AddComponent<TextMeshProUGUI>();
        }
    }

    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.TextCore
{
    // A font face's metrics at its sampling point size.
    [Serializable]
    public struct FaceInfo
    {
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
    }
}
