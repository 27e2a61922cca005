using System;
using UnityEngine;

namespace QuanoRen.UIToolkit
{
    /// <summary>The content of a hint popover, and the object it points at.</summary>
    [Serializable]
    public class Hint
    {
        public string Name;
        public string Title;
        public string Text;
        public string LearnMoreUrl;
        public HintOrientation Orientation;
        public GameObject Target;
    }
}
