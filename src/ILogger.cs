using System;

namespace Talrenia.Common.Helpers
{
    /// <summary>
    /// The caller's logger, handed in to the attachments.
    /// </summary>
    public interface ILogger
    {
        void LogError(Exception ex);
    }
}
