using System;

namespace QuanoRen.Library
{
    // What a library entry holds: a file on the server, of a kind, saved by a version of the library's format.
    [Serializable]
    public class LibraryItem
    {
        public const string CURRENT_ENTRY_VERSION = "13.0";

        public int Id;
        public string FileName;
        public string ItemUrl;
        public string ItemType;
        public string md5;
        public long OriginalFileSizeInBytes;
        public string EntryVersion = CURRENT_ENTRY_VERSION;
    }
}
