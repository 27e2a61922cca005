using System.Collections.Generic;
using System.Linq;

namespace QuanoRen.Core.Data
{
    public partial class JigAsset
    {
        public List<LangURI> LangURIs = new List<LangURI>();

        // The address for the language at that index, or the first one when it has none.
        public LangURI GetLangUriByIndex(int index)
        {
            if (LangURIs == null || LangURIs.Count == 0) return null;
            return index >= 0 && index < LangURIs.Count ? LangURIs[index] : LangURIs[0];
        }

        public LangURI GetLangUriByTag(string languageTag)
        {
            return LangURIs?.FirstOrDefault(l => l.LanguageTag == languageTag);
        }
    }
}
