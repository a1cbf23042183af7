// The caller's part: uploads, downloads, copies and deletes each file given on the command line.
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Storage.AzureFileShare;
using Talrenia.Common.Helpers;
using Azure.Storage.Files.Shares;
using Stubs;
using System;
using System.IO;
using System.Linq;

string connectionString = Environment.GetEnvironmentVariable("AzureFileShareConnectionString");
// Creates the share the attachments write to if it is absent; an existing share is left as it is,
// so rerunning does not fail here.
await new ShareClient(connectionString, "attachments").CreateIfNotExistsAsync();
// The in-memory context keeps rows for this run only, so attachment IDs start again at 1 on every
// run.
var attachments = new AzureFileShareAttachments<int>(new InMemoryAttachmentsDbContext(), new ConsoleLogger(), connectionString, "attachments", new AbstractAttachmentsOptions());

foreach (string path in args)
{
    byte[] bytes = File.ReadAllBytes(path);
    string name = Path.GetFileName(path);
    int id = (await attachments.UploadAsync(new MemoryStream(bytes), name, "uploads")).IDAttachment;
    Console.WriteLine($"{path}: uploaded {bytes.Length} bytes as attachment {id}");

    var downloaded = new MemoryStream();
    await (await attachments.DownloadStreamingAsync(id, false)).CopyToAsync(downloaded);
    Console.WriteLine($"  downloaded {downloaded.Length} bytes, {(downloaded.ToArray().SequenceEqual(bytes) ? "same bytes" : "BYTES DIFFER")}");

    int copyID = (await attachments.CopyAsync(id, "copy-of-" + name, "copies")).IDAttachment;
    Console.WriteLine($"  copied to copies/copy-of-{name} as attachment {copyID}");

    await attachments.DeleteAsync(id);
    var placeholder = new MemoryStream();
    // The deleted ID now has no row; with ShowPlaceholder true that yields the placeholder image
    // rather than an exception, as the tests show for an unknown ID.
    await (await attachments.DownloadStreamingAsync(id, true)).CopyToAsync(placeholder);
    Console.WriteLine($"  deleted attachment {id}; asking for it again gives the {placeholder.Length}-byte placeholder image");
}

/// <summary>
/// Gets whatever the attachments log and prints only the message to standard error.
/// </summary>
class ConsoleLogger : ILogger
{
    public void LogError(Exception ex)
    {
        Console.Error.WriteLine("error: " + ex.Message);
    }
}
