using UnityEngine;

namespace QuanoRen.Extensions
{
    public static class TextureExtensions
    {
        // A new texture of the same size and sampling, which stays as it is when the source (a video frame) changes.
        public static Texture2D GetCopy(this Texture texture)
        {
            if (texture == null) return null;

            var copy = new Texture2D(texture.width, texture.height)
            {
                name = texture.name,
                filterMode = texture.filterMode,
                wrapMode = texture.wrapMode,
            };

            var previous = RenderTexture.active;
            var temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0);
            Graphics.Blit(texture, temporary);
            RenderTexture.active = temporary;
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            copy.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);

            return copy;
        }
    }
}
