// The manager of the jig's textures; its work on elements is in TextureManagerWorkshop.Cluster.cs.
public partial class TextureManagerWorkshop : JigSingleton<TextureManagerWorkshop>
{
    // The outcome of a texture import: the error, or the jig texture made.
    public class TextureImportResult
    {
        public string Error;
        public QuanoRen.Core.JigTexture Texture;
    }
}
