namespace QuanoRen.Core.FileImport
{
    // A file the user picked: its path, kind and bytes, or the error that refused it.
    public class FileImportResult
    {
        public string FilePath { get; set; }
        public FileType FileType { get; set; }
        public byte[] RawData { get; set; }
        public FileImportError Error { get; set; }
        // A cancelled pick has no error and no path.
        public bool IsSuccess => Error == null;
    }
}
