using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuanoRen.Core.FileImport
{
    // Picks a file for import and checks its kind and size. There is no file dialog on this host: the paths to
    // pick are queued in PendingPicks (by the Player's `pick PATH` line or a test); with none queued the pick is cancelled.
    public static class FileImporter
    {
        public static readonly Queue<string> PendingPicks = UnityEngine.Runner.PickedFiles;

        private static readonly Dictionary<FileType, string[]> Extensions = new Dictionary<FileType, string[]>
        {
            { FileType.MODEL, FileImportSettings.AllowedModelExtensionsPro.Select(e => "." + e).ToArray() },
            { FileType.IMAGE, new[] { ".png", ".jpg", ".jpeg" } },
            { FileType.VIDEO, new[] { ".mp4", ".mov" } },
            { FileType.SOUND, new[] { ".mp3", ".wav", ".ogg" } },
            { FileType.TEXT, new[] { ".txt", ".json", ".csv" } },
        };

        public static void PickSingleFile(Action<FileImportResult> callback, FileImportOptions options)
        {
            callback?.Invoke(PendingPicks.Count > 0 ? Check(PendingPicks.Dequeue(), options) : new FileImportResult());
        }

        public static void PickMediaFromGallery(Action<FileImportResult> callback, FileImportOptions options) => PickSingleFile(callback, options);

        private static FileImportResult Check(string path, FileImportOptions options)
        {
            var result = new FileImportResult { FilePath = path };
            string extension = Path.GetExtension(path).ToLowerInvariant();
            FileType[] types = options?.FileTypes ?? new FileType[0];
            FileType? type = types.Cast<FileType?>().FirstOrDefault(t => (t == FileType.MODEL ? JigSingleton<AccountManager>.Instance.GetAllowedModelFormats().Select(e => "." + e) : Extensions[t.Value]).Contains(extension));
            if (type == null)
            {
                result.Error = new FileImportError($"Files of type {extension} cannot be imported here.") { ErrorType = FileImportErrorType.UNSUPPORTED_TYPE, Title = "Unsupported file" };
                return result;
            }
            result.FileType = type.Value;
            if (!File.Exists(path))
            {
                result.Error = new FileImportError($"{Path.GetFileName(path)} could not be read.");
                return result;
            }
            long bytes = new FileInfo(path).Length;
            int maxMB = type switch
            {
                FileType.MODEL => options.ModelMaxSize,
                FileType.IMAGE => options.ImageMaxSize,
                FileType.VIDEO => options.VideoMaxSize,
                FileType.SOUND => options.SoundMaxSize,
                _ => int.MaxValue
            };
            if (bytes > (long)maxMB * 1024 * 1024)
            {
                result.Error = new FileImportError($"{Path.GetFileName(path)} is larger than the {maxMB} MB allowed.")
                    { ErrorType = type == FileType.MODEL ? FileImportErrorType.MODEL_MAX_SIZE : FileImportErrorType.DEFAULT, Title = "File too large" };
                return result;
            }
            result.RawData = File.ReadAllBytes(path);
            return result;
        }
    }
}
