using System;

namespace QuanoRen.Core.Data
{
    // One language's file of a video or sound asset: where it is, the server's id for it and its language.
    [Serializable]
    public class LangURI
    {
        public string Uri = "";
        public string AssetFileID = "";
        public string LanguageTag = "";
    }
}
