// The manager of the jig's textures; its work on elements is in TextureManagerWorkshop.Cluster.cs.
public partial class TextureManagerWorkshop : JigSingleton<TextureManagerWorkshop>
{
}
