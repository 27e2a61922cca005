// The outcome of a texture import: the error, or the jig texture made.
public class TextureImportResult
{
    public string Error;
    public QuanoRen.Core.JigTexture Texture;
}

// Called when the back end has processed an imported texture.
public delegate void TextureImportCallback(TextureImportResult result);
