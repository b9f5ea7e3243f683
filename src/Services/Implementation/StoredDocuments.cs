/*
 * Gives each IStoredDocument entity the same document steps. StoreAsync passes the kind, name and
 * bytes to FileHelper.SaveAsync and records the path it returns along with the name and type.
 * Describe returns that metadata without content, and ReadAsync loads the content through
 * StoredFile.
 */
using RMS.GrpcService.Entities;
using RMS.GrpcService.Model;
using RMS.Utility.Common;
using RMS.Utility.Helper;

namespace RMS.GrpcService.Services.Implementation;

// Stores the document of a FileModel under the upload folder and reads it back by its type.
internal static class StoredDocuments
{
    public static async Task StoreAsync(this IStoredDocument record, FileModel? file, string kind)
    {
        // A null or empty file leaves the record's document fields as they were, which is how
        // updates without a file keep the old document.
        if (file == null || file.Content.IsEmpty)
        {
            return;
        }

        record.DocName = file.Name;
        record.DocType = file.DocType;
        record.DocPath = await FileHelper.SaveAsync(kind, file.Name, file.Content.ToByteArray());
    }

    public static FileModel Describe(this IStoredDocument record) => new() { Name = record.DocName, DocType = record.DocType };

    /// <summary>
    /// Content is loaded only when the record exists, its path is not empty and its stored type
    /// matches docType exactly; otherwise the result is null.
    /// </summary>
    public static async Task<FileModel?> ReadAsync(this IStoredDocument? record, string docType) =>
        record == null || record.DocPath == "" || record.DocType != docType
            ? null
            : new FileModel { Name = record.DocName, DocType = record.DocType, Content = await StoredFile.ReadAsync(record.DocPath) };
}
