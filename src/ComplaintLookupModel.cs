/*
 * Reads complaint data for lookups, either the id of every complaint or the documents of the
 * complaint in Id. Before comments are returned, the filing account's name and type are filled in
 * from AccountModel.FindAsync. Comments whose AccountId matches no account keep their defaults.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using RMS.GrpcService.Models;
using RMS.Utility.Enums;

namespace RMS.GrpcService;

public sealed partial class ComplaintLookupModel
{
    // Rows: the ids of every complaint.
    public async Task<ResultModel> GetAllComplaintsAsync()
    {
        using var db = new AppDbContext();
        // Rows gets one id per complaint row in the table.
        return new ResultModel { IsSuccess = true, Rows = await db.Complaints.Select(x => x.Id).ToListAsync() };
    }

    // The complaint's attachments (Overview), its comments (Comments), or both for any other OtherParams.
    public async Task<ComplaintDocsModel> GetComplaintDocsByIdAsync()
    {
        using var db = new AppDbContext();
        var docs = new ComplaintDocsModel();
        if (OtherParams != nameof(LookupTypes.Comments))
        {
            // Id is compared as it stands, without Cipher.Decrypt. Every matching attachment is
            // added at once.
            docs.ComplaintAttachments.Add(await db.ComplaintAttachments.Where(x => x.ComplaintId.Id == Id).ToListAsync());
        }
        if (OtherParams != nameof(LookupTypes.Overview))
        {
            var comments = await db.ComplaintComments.Where(x => x.ComplaintId.Id == Id).ToListAsync();
            // All accounts are fetched in one query, rather than one query per comment.
            var accounts = await AccountModel.FindAsync(db, comments.Select(x => x.AccountId));
            // The ContainsKey filter means a comment with an unknown or non-numeric AccountId is
            // left unchanged instead of throwing on the indexer.
            foreach (var comment in comments.Where(x => accounts.ContainsKey(x.AccountId)))
            {
                comment.AccountName = accounts[comment.AccountId].Name;
                comment.AccountType = accounts[comment.AccountId].AccountType;
            }
            docs.ComplaintComments.Add(comments);
        }
        return docs;
    }
}
