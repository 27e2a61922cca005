// The manager of the jig's textures.
public class TextureManagerWorkshop : JigSingleton<TextureManagerWorkshop>
{
}
