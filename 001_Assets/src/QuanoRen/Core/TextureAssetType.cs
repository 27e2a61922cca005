namespace QuanoRen.Core
{
    public enum TextureAssetType
    {
        Texture2D,
        JigTexture,
        Video
    }
}
