/*
 * Holds inspector references for one pill: its background, the play preview section with its
 * background and icon, and the type label. It has no logic of its own, and its fields are plain
 * public references for other components to read.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AnimationGroupPillVisual : MonoBehaviour
    {
        [Tooltip("The background Graphic whose color is tinted like the bracket. Accepts Image or SVGImage.")]
        public Graphic Background;

        [Tooltip("The PlayPreviewSection RectTransform on the left side of the pill. Its preferred width is read at runtime to offset the pill body's hit area, so the two zones don't overlap.")]
        public RectTransform PlayPreviewSection;

        [Tooltip("The background Graphic on the PlayPreviewSection — tinted by the preview button's color state.")]
        public Graphic PlayStopButtonBackground;

        [Tooltip("The icon Image inside the PlayPreviewSection — swapped between play and stop sprites.")]
        public Image PlayStopButtonIcon;

        [Tooltip("The label that shows the playback type name (Playthrough / Loop / Boomerang).")]
        public TextMeshProUGUI Label;
    }
}
