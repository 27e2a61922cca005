using System;

namespace QuanoRen.Library
{
    // Saves a jig's model to the team's model library: a library entry made from the model and what the user gave
    // (name, thumbnail, categories), posted as a new entry or put over the existing one it replaces.
    public static class ModelUploader
    {
        public static void UploadModel(JigModel jigModel, string visibility, EntryInfo entryInfo, bool replace,
            Action<bool, bool> onModelUploaded, Action<bool> onThumbnailUploaded)
        {
            var entry = new LibraryEntry<LibraryModel>(new LibraryModel(jigModel), entryInfo, LibraryEntry<LibraryModel>.TENANT_SOURCE)
            {
                Visibility = visibility,
            };
            // The entry's item carries the model file's md5, by which a later save finds it already in the library.
            entry.Item.md5 = jigModel.Md5;
            if (entry.TenantId == 0)
                entry.TenantId = AccountManager.Instance.CurrentTenantId;

            JigSingleton<ServerManager>.Instance.UploadModelToLibrary(entry, replace && entry.Id > 0, onModelUploaded, onThumbnailUploaded);
        }
    }
}
