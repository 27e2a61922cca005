using UnityEngine;

namespace QuanoRen.Extensions
{
    public static class TextureExtensions
    {
        // A new texture of the same size and sampling, which stays as it is when the source (a video frame) changes.
        public static Texture2D GetCopy(this Texture texture)
        {
            if (texture == null) return null;

            return new Texture2D(texture.width, texture.height)
            {
                name = texture.name,
                filterMode = texture.filterMode,
                wrapMode = texture.wrapMode,
            };
        }
    }
}
