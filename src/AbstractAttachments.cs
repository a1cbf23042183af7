using Talrenia.Common.Models;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Attachments.Common.Helpers
{
    /// <summary>
    /// An attachment store: files in some storage plus one database row each.
    /// </summary>
    public abstract class AbstractAttachments<TKey> where TKey : struct, IEquatable<TKey>
    {
        protected AbstractAttachments(AbstractAttachmentsOptions options)
        {
        }
        public abstract string AttachmentLocation { get; }
        public abstract Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string DestinationSubdirectory);
        public abstract Task DeleteAsync(TKey IDAttachment);
        public abstract Task<Stream> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder);
        public abstract Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory, CancellationToken cancellationToken = default);

        /// <summary>
        /// Retourne une nouvelle lecture de l'image de remplacement
        /// </summary>
        protected Stream UnavailableImageStreaming()
        {
            return typeof(AbstractAttachments<TKey>).Assembly.GetManifestResourceStream("unavailable.png");
        }
    }
}
