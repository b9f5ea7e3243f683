/*
 * Writes a complaint's attachment and comment lists in one context, with a single SaveChangesAsync
 * at the end, so nothing is stored if a step throws before it. Sent ids are decrypted before
 * lookup, rows that are found are updated in place, and the rest are created with a fresh GUID.
 */
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using PRIRIMEX.SERVICE;

namespace RMS.GrpcService;

// Stores a complaint's attachments and comments. Ids arrive in the form Cipher.Decrypt reads; a document without
// an id is added, and one without a complaint id belongs, when isNew, to the complaint filed last.
public sealed partial class ComplaintDocsModel
{
    public async Task<ResultModel> UpdateComplaintDocAsync(string token, bool isNew = false)
    {
        using var db = new AppDbContext();
        // The newest complaint id is read once, before both loops. It is null when isNew is false
        // or when no complaint exists.
        var newest = isNew ? db.Complaints.OrderByDescending(x => x.CreatedTime).Select(x => x.Id).FirstOrDefault() : null;
        foreach (var attachment in ComplaintAttachments)
        {
            // An empty id skips the lookup. A non-empty id that matches no row is also added as
            // new, under a fresh GUID rather than the sent id.
            var row = attachment.Id != "" ? await db.ComplaintAttachments.FindAsync(Cipher.Decrypt(attachment.Id)) : null;
            if (row == null)
            {
                row = new ComplaintDocAttachments { Id = Guid.NewGuid().ToString() };
                db.ComplaintAttachments.Add(row);
            }
            // These fields are overwritten whether the row was found or just created.
            row.FileId = attachment.FileId;
            row.FileAlt = attachment.FileAlt;
            row.FilePath = attachment.FilePath;
            // An empty complaint id falls back to newest. Any other id is decrypted and looked up.
            row.ComplaintId = await FindComplaintAsync(db, attachment.ComplaintId.Id, newest);
        }
        foreach (var comment in ComplaintComments)
        {
            var row = comment.Id != "" ? await db.ComplaintComments.FindAsync(Cipher.Decrypt(comment.Id)) : null;
            if (row == null)
            {
                row = new ComplaintDocComment { Id = Guid.NewGuid().ToString() };
                db.ComplaintComments.Add(row);
            }
            row.MaterialType = comment.MaterialType;
            // The account id is decrypted here, unlike MaterialType and Comment, which are stored
            // as sent.
            row.AccountId = Cipher.Decrypt(comment.AccountId);
            row.Comment = comment.Comment;
            row.ComplaintId = await FindComplaintAsync(db, comment.ComplaintId.Id, newest);
        }
        // One save covers the attachments and the comments together.
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    private static async Task<ComplaintModel?> FindComplaintAsync(AppDbContext db, string id, string? newest) =>
        await db.Complaints.FindAsync(id == "" ? newest : Cipher.Decrypt(id));
}
