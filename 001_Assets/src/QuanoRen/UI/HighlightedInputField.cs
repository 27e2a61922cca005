using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // A text field that can flash a highlight over its background, to show a value just changed.
    public class HighlightedInputField : TMP_InputField
    {
        [SerializeField] private Graphic _highlight;
        [SerializeField] private Color _highlightColor = new Color(0.19f, 0.3f, 0.89f, 0.4f);

        // Shows the highlight at once, then fades it out over the duration.
        public void Highlight(float duration)
        {
            if (_highlight == null) return;
            _highlight.color = _highlightColor;
            _highlight.canvasRenderer.SetAlpha(1f);
            _highlight.CrossFadeAlpha(0f, duration, true);
        }
    }
}
