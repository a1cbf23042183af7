using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Attachments.Data
{
    /// <summary>
    /// The caller's database context. Rows added or removed take effect on SaveChangesAsync,
    /// which gives each new row its IDAttachment.
    /// </summary>
    public interface IAttachmentsDbContext<TKey>
    {
        IAttachmentSet<TKey> Attachment { get; }
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// The attachment rows. Find and FindAsync return null for an unknown IDAttachment.
    /// </summary>
    public interface IAttachmentSet<TKey>
    {
        IAttachment<TKey> Find(TKey IDAttachment);
        Task<IAttachment<TKey>> FindAsync(TKey IDAttachment);
        IAttachment<TKey> New();
        void Add(IAttachment<TKey> attachment);
        void Remove(IAttachment<TKey> attachment);
    }
}
