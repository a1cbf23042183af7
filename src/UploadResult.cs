/*
 * Hands back the key of the row an upload or copy added.
 */
namespace Talrenia.Common.Models
{
    public class UploadResult<TKey>
    {
        public TKey IDAttachment { get; set; }
    }
}
