/*
 * An empty options type; the AbstractAttachments constructor accepts it and reads nothing.
 */
namespace Talrenia.Attachments.Common.Helpers
{
    public class AbstractAttachmentsOptions
    {
    }
}
