/*
 * Singleton declaring texture kinds: diffuse, normal, rma, emission.
 */
using QuanoRen.Patterns;

namespace QuanoRen{
	public class TextureManager : JigSingleton<TextureManagerWorkshop>{
		public enum TextureType { diffuse, normal, rma, emission }
	}
}
