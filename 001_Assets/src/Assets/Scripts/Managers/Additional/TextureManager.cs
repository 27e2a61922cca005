using QuanoRen.Patterns;

namespace QuanoRen{
	public class TextureManager : JigSingleton<TextureManagerWorkshop>{
	}
}
