namespace QuanoRen.Core.FileImport
{
    public enum FileType
    {
        MODEL,
        IMAGE,
        VIDEO,
        SOUND,
        TEXT
    }

    // The kinds of file a pick accepts and the largest size of each, in MB.
    public class FileImportOptions
    {
        public FileType[] FileTypes { get; set; } = new FileType[0];
        public int ModelMaxSize { get; set; } = FileImportSettings.ModelSmallMaxSize;
        public int ImageMaxSize { get; set; } = FileImportSettings.ImageMaxSize;
        public int VideoMaxSize { get; set; } = FileImportSettings.VideoMaxSize;
        public int SoundMaxSize { get; set; } = FileImportSettings.SoundMaxSize;
    }
}
