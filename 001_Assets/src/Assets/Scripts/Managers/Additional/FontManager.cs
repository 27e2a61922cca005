/*
 * Singleton holding regular and semibold TextMeshPro font assets.
 */
using QuanoRen.Patterns;
using TMPro;

namespace QuanoRen{
	public class FontManager : JigSingleton<FontManager>{
		public TMP_FontAsset BaseFontRegular;
		public TMP_FontAsset BaseFontSemiBold;
	}
}
