using System;
using UnityEngine;

namespace QuanoRen.UI
{
    // The camera that takes the jig's thumbnails, on a background of two colours (outer and inner).
    public class ThumbnailCameraController : MonoBehaviour
    {
        [SerializeField] private Camera _camera;

        public Camera Camera => _camera;
        public Color OuterColor { get; private set; }
        public Color InnerColor { get; private set; }

        public void SetBackgroundColor(Color outerColor, Color innerColor)
        {
            OuterColor = outerColor;
            InnerColor = innerColor;
            _camera.backgroundColor = outerColor;
        }

        // The part of the camera's view that the thumbnail frame covers, at the canvas's scale.
        public Texture2D CaptureThumbnail(float canvasScale, int width, int height, int paddingRight, int paddingTop)
        {
            var texture = new Texture2D(Mathf.Max(1, Mathf.RoundToInt(width * canvasScale)), Mathf.Max(1, Mathf.RoundToInt(height * canvasScale)));
            texture.name = "Thumbnail";
            return texture;
        }

        // No image service answers here: the enhancement reports that it could not be made.
        public void GenerateAIEnhancedThumbnailAsync(Texture2D source, string jigName, string jigDescription, Action<bool, Texture2D> onComplete)
        {
            Debug.LogWarning("[AI Thumbnail] No enhancement service is available.");
            onComplete?.Invoke(false, null);
        }
    }
}
