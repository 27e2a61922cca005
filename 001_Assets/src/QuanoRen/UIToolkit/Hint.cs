using System;
using UnityEngine;
using UnityEngine.Video;

namespace QuanoRen.UIToolkit
{
    /// <summary>The content of a hint popover, and the object it points at.</summary>
    [Serializable]
    public class Hint
    {
        public string Name;
        public string Title;
        public string Text;
        public Texture2D MediaImage;
        public VideoClip MediaVideo;
        public string LearnMoreUrl;
        public float OffsetX;
        public float OffsetY;
        public HintOrientation Orientation;
        public GameObject Target;
    }
}
