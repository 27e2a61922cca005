using UnityEngine;

// Copies and conversions of textures.
public static class TextureExtensions
{
    // A sprite of the whole texture, pivot in the centre.
    public static Sprite ToSprite(this Texture2D texture)
    {
        if (texture == null) return null;
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    // A readable copy of any texture's texels (a render texture's are read back through ReadPixels).
    public static Texture2D GetCopy(this Texture texture)
    {
        if (texture == null) return null;
        var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false) { name = texture.name, wrapMode = texture.wrapMode, filterMode = texture.filterMode };
        if (texture is Texture2D texture2D)
        {
            copy.SetPixels(texture2D.GetPixels());
        }
        else if (texture is RenderTexture renderTexture)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = renderTexture;
            copy.ReadPixels(new Rect(0f, 0f, renderTexture.width, renderTexture.height), 0, 0);
            RenderTexture.active = previous;
        }
        copy.Apply();
        return copy;
    }

    // Clears a render texture to transparent black, as a stopped video leaves it.
    public static void Clear(this RenderTexture renderTexture)
    {
        if (renderTexture == null) return;
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = renderTexture;
        GL.Clear(true, true, Color.clear);
        RenderTexture.active = previous;
    }
}
