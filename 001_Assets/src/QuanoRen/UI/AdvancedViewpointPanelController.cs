using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>The steps section of the advanced tools: the step's camera viewpoint and its preview.</summary>
    public class AdvancedViewpointPanelController : MonoBehaviour
    {
        [SerializeField] private RawImage _preview;
        [SerializeField] private TextMeshProUGUI _viewpointLabel;

        public void RefreshUI(StageData stage)
        {
            bool active = stage != null && stage.IsViewpointActive();
            _viewpointLabel.text = active ? "Custom viewpoint" : "No viewpoint";
            _preview.gameObject.SetActive(active);
        }

        public void SetPreview(Texture2D texture)
        {
            _preview.texture = texture;
        }

        public bool TryGetPreviewSize(out int width, out int height)
        {
            var rect = ((RectTransform)_preview.transform).rect;
            width = Mathf.RoundToInt(rect.width);
            height = Mathf.RoundToInt(rect.height);
            return width > 0 && height > 0;
        }
    }
}
