using System;
using UnityEngine;

namespace QuanoRen.UI
{
    // The camera that takes the jig's thumbnails.
    public class ThumbnailCameraController : MonoBehaviour
    {
        [SerializeField] private Camera _camera;

        public Camera Camera => _camera;

        public Texture2D TakeScreenshot()
        {
            var texture = new Texture2D(512, 512);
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
