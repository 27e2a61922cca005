/*
 * Holds the body and border graphics of one animation group bracket in public fields, typically
 * set in the Inspector; it has no behavior of its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AnimationGroupBracketVisual : MonoBehaviour
    {
        [Tooltip("The body Graphic that shows the group's fill color. Accepts Image or SVGImage.")]
        public Graphic Body;
        [Tooltip("The border Graphic shown only when the group is selected. Accepts Image or SVGImage. Leave unassigned to disable border rendering.")]
        public Graphic Border;
    }
}
