using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Storage.AzureFileShare;
using Talrenia.Common.Helpers;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class AzureFileShareAttachmentsTests : IClassFixture<StandInFixture>, ILogger
    {
        private readonly StandInFixture StandIn;
        private readonly InMemoryAttachmentsDbContext db = new();
        private readonly AzureFileShareAttachments<int> Attachments;
        private readonly List<Exception> Errors = new();
        /// <summary>
        /// Contains 0 and 255 so the byte-for-byte comparisons cover both ends of the byte range.
        /// </summary>
        private readonly byte[] Bytes = { 1, 2, 3, 0, 255 };

        public AzureFileShareAttachmentsTests(StandInFixture standIn)
        {
            StandIn = standIn;
            Attachments = new(db, this, standIn.ConnectionString, StandInFixture.ShareName, new AbstractAttachmentsOptions());
        }

        void ILogger.LogError(Exception ex) => Errors.Add(ex);

        private string ShareFile(params string[] path) => Path.Combine(StandIn.Folder, StandInFixture.ShareName, Path.Combine(path));

        private async Task<int> UploadAsync(string FileName, string Subdirectory)
        {
            return (await Attachments.UploadAsync(new MemoryStream(Bytes), FileName, Subdirectory)).IDAttachment;
        }

        private static byte[] Read(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public async Task UploadStoresFileAndRow()
        {
            int id = await UploadAsync("upload.bin", "up");

            Assert.Equal(Bytes, File.ReadAllBytes(ShareFile("up", "upload.bin")));
            var row = db.Attachment.Find(id);
            Assert.Equal(("upload.bin", "up", "AzureFileShare"), (row.FileName, row.Directory, row.AttachmentLocation));
        }

        [Fact]
        public async Task DownloadGivesUploadedBytes()
        {
            int id = await UploadAsync("download.bin", "down");

            Assert.Equal(Bytes, Read(await Attachments.DownloadStreamingAsync(id, false)));
        }

        [Fact]
        public async Task CopyMakesFileAndRowUnderNewNameAndFolder()
        {
            int id = await UploadAsync("source.bin", "copy");
            var source = db.Attachment.Find(id);
            (source.Description, source.AttachmentTypeCode, source.FileType, source.SHA256) = ("description", "type", "bin", "hash");

            // The copy should keep the four fields set above but take the new name and directory,
            // with "copy/into" becoming nested folders on disk.
            int copyID = (await Attachments.CopyAsync(id, "copied.bin", "copy/into")).IDAttachment;

            Assert.Equal(Bytes, File.ReadAllBytes(ShareFile("copy", "into", "copied.bin")));
            var copy = db.Attachment.Find(copyID);
            Assert.Equal(("copied.bin", "copy/into", "description", "type", "bin", "hash"), (copy.FileName, copy.Directory, copy.Description, copy.AttachmentTypeCode, copy.FileType, copy.SHA256));
        }

        [Fact]
        public async Task DeleteRemovesRowAndFile()
        {
            int id = await UploadAsync("delete.bin", "delete");

            await Attachments.DeleteAsync(id);

            Assert.Null(db.Attachment.Find(id));
            Assert.False(File.Exists(ShareFile("delete", "delete.bin")));
            Assert.Empty(Errors);
        }

        [Fact]
        public async Task GetDirectoryClientCreatesEachLevelOfMixedSeparators()
        {
            // Both separators split levels: with create true each of the three levels is made, and
            // the path comes back using / only.
            var directory = await Attachments.GetDirectoryClientAsync("level1/level2\\level3", true);

            Assert.Equal("level1/level2/level3", directory.Path);
            Assert.True(Directory.Exists(ShareFile("level1", "level2", "level3")));
        }

        [Fact]
        public async Task UploadDropsInvalidFileNameCharacters()
        {
            // The slash and the NUL character are dropped, not replaced, so the stored name and
            // the file on disk are both report.bin.
            int id = await UploadAsync("re/po\0rt.bin", "clean");

            Assert.Equal("report.bin", db.Attachment.Find(id).FileName);
            Assert.True(File.Exists(ShareFile("clean", "report.bin")));
        }

        [Fact]
        public async Task DownloadErrorGivesPlaceholderOnlyWhenAsked()
        {
            int id = await UploadAsync("gone.bin", "gone");
            // Deleting only the file leaves a row with nothing behind it; ID 999 has no row at
            // all, so the loop covers both failures.
            File.Delete(ShareFile("gone", "gone.bin"));
            // The first four bytes of the PNG signature; only this prefix of the placeholder is
            // compared.
            byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G' };

            foreach (int missing in new[] { id, 999 })
            {
                Assert.Equal(png, Read(await Attachments.DownloadStreamingAsync(missing, true))[..4]);
            }
            // Without the placeholder the two failures differ: a missing file throws
            // FileNotFoundException, a missing row KeyNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => Attachments.DownloadStreamingAsync(id, false));
            await Assert.ThrowsAsync<KeyNotFoundException>(() => Attachments.DownloadStreamingAsync(999, false));
        }

        [Fact]
        public async Task DeleteOfUnknownIDLogsAndThrows()
        {
            // The failure is logged once through ILogger and still thrown to the caller.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => Attachments.DeleteAsync(999));

            Assert.Single(Errors);
        }

        [Fact]
        public async Task CopyOfGoneFileThrowsAndAddsNoRow()
        {
            int id = await UploadAsync("lost.bin", "lost");
            File.Delete(ShareFile("lost", "lost.bin"));

            // Any exception type passes; what matters is that the failed copy adds no row, leaving
            // only the source row.
            await Assert.ThrowsAnyAsync<Exception>(() => Attachments.CopyAsync(id, "lost-copy.bin", "lost"));
            Assert.Single(db.Attachment.Rows);
        }

        [Fact]
        public async Task GetDirectoryClientGivesNullForMissingLevelOrShare()
        {
            await UploadAsync("present.bin", "present");
            var noShare = new AzureFileShareAttachments<int>(db, this, StandIn.ConnectionString, "noshare", new AbstractAttachmentsOptions());

            // With create false a missing level gives null; with the share missing even create
            // true gives null, and neither case logs an error.
            Assert.Null(await Attachments.GetDirectoryClientAsync("present/missing", false));
            Assert.Null(await noShare.GetDirectoryClientAsync("present", true));
            Assert.Empty(Errors);
        }
    }
}
