using System.Collections.Generic;

namespace QuanoRen.Library
{
    // What the user gives a model being saved to the library.
    public class EntryInfo
    {
        public string DisplayName;
        public byte[] ThumbnailBytes;
        public List<int> Categories = new List<int>();
        public LibraryEntry<LibraryModel> ExistingEntry;
    }
}
