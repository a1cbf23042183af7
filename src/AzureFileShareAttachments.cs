using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Data;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;
using Azure;
using Azure.Storage;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Azure.Storage.Sas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Talrenia.Attachments.Storage.AzureFileShare
{
    public class AzureFileShareAttachments<TKey> : AbstractAttachments<TKey> where TKey : struct, IEquatable<TKey>
    {
        private string AzureFileShareConnectionString { get; set; }
        private string ShareName { get; set; }
        private readonly ILogger Logger;
        public override string AttachmentLocation { get; } = "AzureFileShare";
        private readonly IAttachmentsDbContext<TKey> db;

        public AzureFileShareAttachments(IAttachmentsDbContext<TKey> db, ILogger logger, string AzureFileShareConnectionString, string ShareName, AbstractAttachmentsOptions options) : base(options)
        {
            this.db = db;
            this.AzureFileShareConnectionString = AzureFileShareConnectionString;
            this.ShareName = ShareName;
            Logger = logger;
        }
        public override async Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string DestinationSubdirectory)
        {
            var originAttachment = db.Attachment.Find(IDAttachmentSource) ?? throw new KeyNotFoundException();
            ShareDirectoryClient orgDir = await GetDirectoryClientAsync(originAttachment.Directory, false) ?? throw new FileNotFoundException();
            ShareDirectoryClient destinationDir = await GetDirectoryClientAsync(DestinationSubdirectory, true);
            ShareFileClient origFile = orgDir.GetFileClient(originAttachment.FileName);
            ShareFileClient fileDestination = destinationDir.GetFileClient(DestinationFileName);

            await fileDestination.StartCopyAsync(origFile.Uri);

            ShareFileProperties destinationProperties;
            // The destination properties are polled once a second until the copy reports Success.
            // There is no timeout, so a copy that stays pending keeps this loop running.
            do
            {
                await Task.Delay(1000);
                destinationProperties = (await fileDestination.GetPropertiesAsync()).Value;
                // A failed or aborted copy throws before any database record is written, so no
                // attachment row points to a partial file.
                if (destinationProperties.CopyStatus == CopyStatus.Failed || destinationProperties.CopyStatus == CopyStatus.Aborted)
                {
                    throw new Exception(destinationProperties.CopyStatusDescription);
                }
            } while (destinationProperties.CopyStatus != CopyStatus.Success);
            // The new row reuses the source's description, type and SHA256 hash, since the bytes
            // are the same. Only the name and directory differ.
            IAttachment<TKey> destAttachment = db.Attachment.New();
            destAttachment.FileName = DestinationFileName;
            destAttachment.Description = originAttachment.Description;
            destAttachment.AttachmentTypeCode = originAttachment.AttachmentTypeCode;
            destAttachment.Directory = DestinationSubdirectory;
            destAttachment.FileType = originAttachment.FileType;
            destAttachment.SHA256 = originAttachment.SHA256;
            destAttachment.AttachmentLocation = AttachmentLocation;
            db.Attachment.Add(destAttachment);
            await db.SaveChangesAsync();
            return new UploadResult<TKey>() { IDAttachment = destAttachment.IDAttachment};
        }
        /// <summary>
        /// Supprime le fichier physique et deduit la table record de attachement
        /// </summary>
        /// <param name="IDAttachment">Tel que le IDAttachment dans DeleteAsync(string stringID)</param>
        public override async Task DeleteAsync(TKey IDAttachment)
        {
            try
            {
                // The record is removed and saved before the file is deleted. If the file deletion
                // then fails, the error is logged and thrown, and the file stays in the share with
                // no row.
                var attachment = await db.Attachment.FindAsync(IDAttachment) ?? throw new KeyNotFoundException();
                db.Attachment.Remove(attachment);
                await db.SaveChangesAsync();
                
                var directory = await GetDirectoryClientAsync(attachment.Directory, false);
                var file = directory?.GetFileClient(attachment.FileName);

                // DeleteIfExists does not fail when the file is already gone.
                if (file != null)
                    await file.DeleteIfExistsAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                throw;
            }
        }
        /// <summary>
        /// Retourne le contenu du fichier en lecture.
        /// En cas d'erreur, retourne une image de remplacement si ShowPlaceholder est vrai
        /// </summary>
        /// <param name="IDAttachment">Tel que le retourné par UploadAsync, ici le IDAttachment</param>
        /// <param name="ShowPlaceholder">Retourner une image de remplacement en cas d'erreur</param>
        public override async Task<Stream> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder)
        {
            try
            {
                var attachment = await db.Attachment.FindAsync(IDAttachment) ?? throw new KeyNotFoundException();

                // A missing directory is reported as a missing file, and no folder is created.
                ShareDirectoryClient direCli = await GetDirectoryClientAsync(attachment.Directory, false) ?? throw new FileNotFoundException();
                ShareFileClient fileClient = direCli.GetFileClient(attachment.FileName);

                if (await fileClient.ExistsAsync())
                {
                    return (await fileClient.DownloadAsync()).Value.Content;
                }
                // A missing file goes through the same catch as other errors, so ShowPlaceholder
                // also covers it.
                throw new FileNotFoundException();
            }
            catch (Exception)
            {
                // When ShowPlaceholder is true, every error is replaced by the placeholder image,
                // including a null attachment from an unknown ID.
                if (ShowPlaceholder)
                    return UnavailableImageStreaming();
                else throw;
            }
        }
        /// <summary>
        /// Valide si le partage existe. Renvoi NULL si le partage n'existe pas.
        /// Renvoi NULL si le dossier n'existe pas et qu'il n'y a pas d'action sur CreateDirectory
        /// </summary>
        /// <param name="Directory">Chemin du dossier</param>
        /// <param name="CreateDirectory">Créer les dossiers manquants</param>

        public virtual async Task<ShareDirectoryClient> GetDirectoryClientAsync( string Directory, bool CreateDirectory)
        {
            try
            {       // Path delimiter  slash or backslash
                // Both '\\' and '/' split the path, so "a/b\\c" gives three segments. An empty
                // Directory gives one empty segment, and a leading or trailing separator adds
                // empty segments that are then passed as subdirectory names.
                string[] dirArray = Directory.Split(new[] {'\\', '/'});
                ShareClient share = new(AzureFileShareConnectionString, ShareName);

                ShareDirectoryClient currentDir = null;

                // If the share does not exist, currentDir stays null and null is returned.
                if (await share.ExistsAsync())
                {
                    currentDir = share.GetRootDirectoryClient();

                    for (int i = 0; i < dirArray.Length; i++)
                    {
                        currentDir = currentDir.GetSubdirectoryClient(dirArray[i]);
                        if (CreateDirectory)
                        {
                            // With CreateDirectory set, each level of the path is created in
                            // order, since a file share needs the parent to exist before the
                            // child.
                            await currentDir.CreateIfNotExistsAsync();
                        }
                        else
                        {
                            // The walk stops at the first missing level and returns null. This
                            // only happens when creation was not requested.
                            if (!await currentDir.ExistsAsync())
                            {
                                return null;
                            }
                        }
                    }
                }
                return currentDir;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                throw;
            }
        }
        
        /// <summary>
        /// Téléverse le fichier et retourne le IDAttachment créé
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="FileName"></param>
        /// <param name="Subdirectory"></param>
        /// <param name="cancellationToken"></param>
        
        public override async Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory, CancellationToken cancellationToken = default)
        {
            try
            {
                ShareDirectoryClient subDir = await GetDirectoryClientAsync(Subdirectory, true) ?? throw new DirectoryNotFoundException(ShareName);

                // Get a valid windows file name
                //https://stackoverflow.com/questions/309485/c-sharp-sanitize-file-name
                char[] invalidChars = Path.GetInvalidFileNameChars();
                // Characters that are invalid in a file name are dropped, not replaced. For
                // example, "a:b?.txt" becomes "ab.txt". The record stores this cleaned name, not
                // the name passed in.
                FileName = new string(FileName.Where(a => !invalidChars.Contains(a)).ToArray());

                //Upload du fichier
                ShareFileClient file = subDir.GetFileClient(FileName);
                // A share file must be created at its full size before its content is uploaded.
                // This needs a stream whose Length can be read.
                await file.CreateAsync(stream.Length, cancellationToken: cancellationToken);
                await file.UploadAsync(stream, options: null, cancellationToken: cancellationToken);

                // Atachement
                IAttachment<TKey> attachment = db.Attachment.New();
                attachment.FileName = FileName;
                // The Subdirectory is stored as given. It is not cleaned the way FileName is.
                attachment.Directory = Subdirectory;
                attachment.AttachmentLocation = AttachmentLocation;
                db.Attachment.Add(attachment);
                await db.SaveChangesAsync();

                return new UploadResult<TKey>() { IDAttachment = attachment.IDAttachment };

            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so the caller still sees the failure.
                Logger.LogError(ex);
                throw;
            }
        }

    }


}
