using System.IO;
using QuanoRen.Core.FileImport;
using Xunit;

namespace QuanoRen.Tests
{
    public class EditingImportTests
    {
        [Fact]
        public void PickedFileIsCheckedForItsKindAndSize()
        {
            string path = Path.Combine(Path.GetTempPath(), "edit-import-test.png");
            File.WriteAllBytes(path, new byte[2 * 1024 * 1024]);
            var options = new FileImportOptions { FileTypes = new[] { FileType.IMAGE }, ImageMaxSize = 1 };
            FileImportResult tooLarge = null, wrongKind = null;

            FileImporter.PendingPicks.Enqueue(path);
            FileImporter.PickSingleFile(r => tooLarge = r, options);
            FileImporter.PendingPicks.Enqueue("model.glb");
            FileImporter.PickSingleFile(r => wrongKind = r, options);

            Assert.False(tooLarge.IsSuccess);
            Assert.Equal(FileType.IMAGE, tooLarge.FileType);
            Assert.Equal(FileImportErrorType.UNSUPPORTED_TYPE, wrongKind.Error.ErrorType);
        }
    }
}
