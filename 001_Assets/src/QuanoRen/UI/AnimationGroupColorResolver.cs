using System.Text;
using QuanoRen.Core.Data;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // Picks the colour of an animation group's bracket, pill and preview button from its state, and the label of its type.
    public static class AnimationGroupColorResolver
    {
        private const float FadeDuration = 0.1f;

        public static void Apply(Graphic graphic, bool editMode, bool selected, bool hovered, bool pressed,
            AnimationGroupColorConfig config, bool instant)
        {
            SetColor(graphic, Resolve(editMode, selected, hovered, pressed, config), instant);
        }

        public static void ApplyBracketBody(Graphic graphic, bool editMode, bool selected, bool hovered, bool pressed,
            AnimationGroupColorConfig config, bool instant)
        {
            SetColor(graphic, Resolve(editMode, selected, hovered, pressed, config), instant);
        }

        // The border shows only round the selected group in edit mode.
        public static void ApplyBracketBorder(Graphic graphic, bool editMode, bool selected, AnimationGroupColorConfig config, bool instant)
        {
            if (graphic == null)
            {
                return;
            }

            SetColor(graphic, graphic.color.DuplicateWithAlpha(editMode && selected ? 1f : 0f), instant);
        }

        // On a selected group the button takes the overlay of its state; a playing preview counts as pressed.
        public static void ApplyPreviewButtonBackground(Graphic graphic, bool editMode, bool groupSelected, bool playing,
            bool hovered, bool pressed, AnimationGroupColorConfig config, Color selectedIdleOverlay, Color selectedHoverOverlay,
            Color selectedPressedOverlay, bool instant)
        {
            Color color;
            if (editMode && groupSelected)
            {
                color = pressed || playing ? selectedPressedOverlay : hovered ? selectedHoverOverlay : selectedIdleOverlay;
            }
            else
            {
                color = Resolve(editMode, false, hovered, pressed || playing, config);
            }

            SetColor(graphic, color, instant);
        }

        // The sprite name shown for a group's display type, from the names given for each type.
        public static string DisplayTypeToSpriteName(string displayType, string playthrough, string loop, string boomerang)
        {
            switch (displayType)
            {
                case AnimationGroup.Playthrough: return playthrough;
                case AnimationGroup.Loop: return loop;
                case AnimationGroup.Boomerang: return boomerang;
                default: return string.Empty;
            }
        }

        // "SlideIn" -> "Slide In", "fade_out" -> "Fade Out".
        public static string DisplayTypeToLabel(string displayType)
        {
            if (string.IsNullOrEmpty(displayType))
            {
                return string.Empty;
            }

            var label = new StringBuilder();
            bool newWord = true;
            foreach (char c in displayType)
            {
                if (c == '_' || c == '-' || c == ' ')
                {
                    newWord = true;
                    continue;
                }

                if (label.Length > 0 && (newWord || char.IsUpper(c)))
                {
                    label.Append(' ');
                }

                label.Append(newWord ? char.ToUpperInvariant(c) : c);
                newWord = false;
            }

            return label.ToString();
        }

        private static Color Resolve(bool editMode, bool selected, bool hovered, bool pressed, AnimationGroupColorConfig config)
        {
            if (config == null)
            {
                return Color.white;
            }

            if (!editMode)
            {
                return hovered || pressed ? config.DisabledHighlightedColor : config.DisabledColor;
            }

            float alpha = selected || pressed ? config.EditSelectedAlpha : hovered ? config.EditHighlightedAlpha : config.EditNormalAlpha;
            return Color.white.DuplicateWithAlpha(alpha);
        }

        private static void SetColor(Graphic graphic, Color color, bool instant)
        {
            if (graphic == null)
            {
                return;
            }

            graphic.DOKill();
            if (instant)
            {
                graphic.color = color;
            }
            else
            {
                graphic.DOColor(color, FadeDuration);
            }
        }
    }
}
