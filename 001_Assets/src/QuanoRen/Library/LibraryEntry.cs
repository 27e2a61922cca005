using System;
using System.Collections.Generic;

namespace QuanoRen.Library
{
    // An entry of a model library (the public one or a team's): its name, who may see it, and its item.
    [Serializable]
    public class LibraryEntry<T> where T : LibraryItem
    {
        public const string TENANT_SOURCE = "tenant";

        public int Id;
        public int TenantId;
        public string DisplayName;
        public string Visibility = "private";
        public string Author;
        public string DateUpdated;
        public string Version = LibraryItem.CURRENT_ENTRY_VERSION;
        public string ThumbnailUrl;
        public List<int> Categories = new List<int>();
        public T Item;

        [NonSerialized] public byte[] ThumbnailData;
        [NonSerialized] public bool IsFromTenantLibrary;
        [NonSerialized] public bool RequireAppUpdate;

        public LibraryEntry()
        {
        }

        // A new entry for the item; given an existing entry, the upload replaces that one.
        public LibraryEntry(T item, EntryInfo info, string source)
        {
            Item = item;
            IsFromTenantLibrary = source == TENANT_SOURCE;
            if (info == null) return;
            DisplayName = info.DisplayName;
            ThumbnailData = info.ThumbnailBytes;
            if (info.Categories != null) Categories = new List<int>(info.Categories);
            if (info.ExistingEntry != null)
            {
                Id = info.ExistingEntry.Id;
                TenantId = info.ExistingEntry.TenantId;
            }
        }
    }
}
