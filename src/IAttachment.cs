/*
 * Gives the shape of one attachment row: callers can only read its key, while every other field is
 * a string they can set.
 */
namespace Talrenia.Attachments.Data
{
    /// <summary>
    /// One attachment row of the caller's database.
    /// </summary>
    public interface IAttachment<TKey>
    {
        TKey IDAttachment { get; }
        string FileName { get; set; }
        string Description { get; set; }
        string AttachmentTypeCode { get; set; }
        string Directory { get; set; }
        string FileType { get; set; }
        string SHA256 { get; set; }
        string AttachmentLocation { get; set; }
    }
}
