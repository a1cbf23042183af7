// Stand-in for the calling application's database context: keeps the attachment rows in memory.
using Talrenia.Attachments.Data;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class InMemoryAttachment : IAttachment<int>
    {
        public int IDAttachment { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public string AttachmentTypeCode { get; set; }
        public string Directory { get; set; }
        public string FileType { get; set; }
        public string SHA256 { get; set; }
        public string AttachmentLocation { get; set; }
    }

    public class InMemoryAttachmentSet : IAttachmentSet<int>
    {
        public readonly Dictionary<int, IAttachment<int>> Rows = new();
        private readonly List<IAttachment<int>> Added = new();
        private readonly List<IAttachment<int>> Removed = new();
        private int LastID;

        public IAttachment<int> Find(int IDAttachment) => Rows.GetValueOrDefault(IDAttachment);
        public Task<IAttachment<int>> FindAsync(int IDAttachment) => Task.FromResult(Find(IDAttachment));
        public IAttachment<int> New() => new InMemoryAttachment();
        public void Add(IAttachment<int> attachment) => Added.Add(attachment);
        public void Remove(IAttachment<int> attachment) => Removed.Add(attachment ?? throw new ArgumentNullException(nameof(attachment)));

        public int SaveChanges()
        {
            foreach (InMemoryAttachment attachment in Added)
            {
                attachment.IDAttachment = ++LastID;
                Rows.Add(attachment.IDAttachment, attachment);
            }
            foreach (IAttachment<int> attachment in Removed)
            {
                Rows.Remove(attachment.IDAttachment);
            }
            int changes = Added.Count + Removed.Count;
            Added.Clear();
            Removed.Clear();
            return changes;
        }
    }

    public class InMemoryAttachmentsDbContext : IAttachmentsDbContext<int>
    {
        public InMemoryAttachmentSet Attachment { get; } = new();
        IAttachmentSet<int> IAttachmentsDbContext<int>.Attachment => Attachment;
        /// <summary>
        /// The cancellation token is ignored and the save runs at once, so the returned task is
        /// already complete.
        /// </summary>
        public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) => Task.FromResult(Attachment.SaveChanges());
    }
}
