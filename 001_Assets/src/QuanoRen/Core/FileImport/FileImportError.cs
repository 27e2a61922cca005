namespace QuanoRen.Core.FileImport
{
    public enum FileImportErrorType
    {
        DEFAULT,
        UNSUPPORTED_TYPE,
        MODEL_MAX_SIZE,
        COMMERCIAL,
        TENANT_CONTENT,
        TENANT_STORAGE
    }

    // Why a picked file was refused, with the popup's title, message and the warning line under it.
    public class FileImportError
    {
        public FileImportError(string message)
        {
            Message = message;
        }

        public FileImportErrorType ErrorType { get; set; } = FileImportErrorType.DEFAULT;
        public string Title { get; set; } = "Import failed";
        public string Message { get; set; }
        public string WarningNotification { get; set; }
    }

    // The team's storage is too full for the file.
    public class FileImportErrorTenantStorage : FileImportError
    {
        public FileImportErrorTenantStorage(int usedStorageMB, int totalStorageMB, int selectedFileMB)
            : base($"This file needs {selectedFileMB} MB, but only {totalStorageMB - usedStorageMB} MB of your team's {totalStorageMB} MB are left.")
        {
            ErrorType = FileImportErrorType.TENANT_STORAGE;
            Title = "Storage full";
            UsedStorageMB = usedStorageMB;
            TotalStorageMB = totalStorageMB;
            SelectedFileMB = selectedFileMB;
        }

        public int UsedStorageMB { get; }
        public int TotalStorageMB { get; }
        public int SelectedFileMB { get; }
    }
}
