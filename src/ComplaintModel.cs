/*
 * Stores, updates, reads and deletes complaints, opening a fresh AppDbContext for each call.
 * Writes decrypt the account id in TransId before saving. Reads all go through LoadAsync, which
 * orders newest first, caps the row count and fills the NotMapped display fields: account name and
 * type from AccountModel.FindAsync, and image name from TbMedia. NotMapped members carry filters
 * such as MaxResults, StartTime and EndTime, or display values, and none of them is stored.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using PRIRIMEX.SERVICE;

namespace RMS.GrpcService;

// The complaint message (its id travels in documents) is also the stored complaint. TransId names the resident
// account that files it; ids arrive in the form Cipher.Decrypt reads.
public sealed partial class ComplaintModel
{
    public string? TransId { get; set; }
    public string? Title { get; set; }
    public string? ImageId { get; set; }
    public string? ImagealtId { get; set; }
    public string? Description { get; set; }
    public string? StatusValueId { get; set; }
    public string? CategoryValueId { get; set; }
    public string? NatureofComplaintValueId { get; set; }
    public string? ComplaintNo { get; set; }
    public DateTime? CreatedTime { get; set; }
    /// <summary>
    /// Caps how many rows a read returns. Null means AppConstants.DefaultMaxResult, which is 100.
    /// </summary>
    [NotMapped] public int? MaxResults { get; set; }
    [NotMapped] public DateTime? StartTime { get; set; }
    [NotMapped] public DateTime? EndTime { get; set; }
    /// <summary>
    /// CreatedById and AccountId both read TransId and give "" when it is null.
    /// </summary>
    [NotMapped] public string CreatedById => TransId ?? "";
    [NotMapped] public string AccountId => TransId ?? "";
    [NotMapped] public string CreatedByName { get; set; } = "";
    /// <summary>
    /// Mirrors CreatedByName, which LoadAsync fills.
    /// </summary>
    [NotMapped] public string AccountName => CreatedByName;
    [NotMapped] public string AccountType { get; set; } = "";
    [NotMapped] public string? CreatedByGmcNo { get; set; }
    [NotMapped] public string? EmployeeName { get; set; }
    [NotMapped] public string? ImageName { get; set; }
    [NotMapped] public string? StatusValueName { get; set; }
    [NotMapped] public string? CategoryValueName { get; set; }
    [NotMapped] public string? NatureofComplaintValueName { get; set; }

    /// <summary>
    /// Works on the model argument, not on this. The caller's Id and CreatedTime are replaced,
    /// while ComplaintNo and the other fields are stored as sent.
    /// </summary>
    public async Task<ResultModel> InsertComplaintAsync(ComplaintModel model)
    {
        using var db = new AppDbContext();
        model.Id = Guid.NewGuid().ToString();
        model.TransId = Cipher.Decrypt(model.TransId!);
        model.CreatedTime = DateTime.UtcNow;
        db.Complaints.Add(model);
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    public async Task<ResultModel> UpdateComplaintAsync(string token)
    {
        using var db = new AppDbContext();
        // Id is decrypted before the lookup, and an unknown id answers NothingFound.
        var row = await db.Complaints.FindAsync(Cipher.Decrypt(Id));
        if (row == null)
        {
            return ResultModel.NothingFound();
        }
        // ComplaintNo and CreatedTime are not copied, so they keep their stored values.
        row.TransId = Cipher.Decrypt(TransId!);
        row.Title = Title;
        row.ImageId = ImageId;
        row.ImagealtId = ImagealtId;
        row.Description = Description;
        row.StatusValueId = StatusValueId;
        row.CategoryValueId = CategoryValueId;
        row.NatureofComplaintValueId = NatureofComplaintValueId;
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    public async Task<ComplaintModel> GetComplaintByIdAsync(string id)
    {
        using var db = new AppDbContext();
        // First throws InvalidOperationException when no complaint has this id. The id is compared
        // without decryption.
        return (await LoadAsync(db, db.Complaints.Where(x => x.Id == id))).First();
    }

    // The newest complaint that the account filed.
    public async Task<ComplaintModel> GetComplaintImageByAccountIdAsync(string accountId)
    {
        using var db = new AppDbContext();
        // LoadAsync's newest-first order makes First the latest complaint of this account. No
        // match throws.
        return (await LoadAsync(db, db.Complaints.Where(x => x.TransId == accountId))).First();
    }

    public async Task<List<ComplaintModel>> GetAllComplaintsAsync()
    {
        using var db = new AppDbContext();
        // No filter, only the newest MaxResults rows, or 100.
        return await LoadAsync(db, db.Complaints, MaxResults);
    }

    public async Task<List<ComplaintModel>> GetAllFiltterComplaintsAsync()
    {
        using var db = new AppDbContext();
        // Each filter applies only when its property is non-null. Title is a substring match, the
        // other ids are exact, and StartTime and EndTime are inclusive. For example, Title "leak"
        // with every other filter null returns the newest complaints whose title contains "leak".
        return await LoadAsync(db, db.Complaints.Where(x => (Title == null || x.Title!.Contains(Title))
                && (ComplaintNo == null || x.ComplaintNo == ComplaintNo) && (CategoryValueId == null || x.CategoryValueId == CategoryValueId)
                && (NatureofComplaintValueId == null || x.NatureofComplaintValueId == NatureofComplaintValueId)
                && (StatusValueId == null || x.StatusValueId == StatusValueId)
                && (StartTime == null || x.CreatedTime >= StartTime) && (EndTime == null || x.CreatedTime <= EndTime)), MaxResults);
    }

    public async Task<ResultModel> DeleteComplaintAsync(string id)
    {
        using var db = new AppDbContext();
        // One SQL DELETE runs without loading or tracking rows, and the affected count chooses
        // Success or NothingFound.
        var count = await db.Complaints.Where(x => x.Id == id).ExecuteDeleteAsync();
        return count > 0 ? ResultModel.Success() : ResultModel.NothingFound();
    }

    // Newest first, with the names of the filing accounts and of the images.
    private static async Task<List<ComplaintModel>> LoadAsync(AppDbContext db, IQueryable<ComplaintModel> query, int? maxResults = null)
    {
        // Ordering comes before Take, so the cap keeps the newest rows.
        var rows = await query.OrderByDescending(x => x.CreatedTime).Take(maxResults ?? AppConstants.DefaultMaxResult).ToListAsync();
        var accounts = await AccountModel.FindAsync(db, rows.Select(x => x.TransId));
        var mediaIds = rows.Select(x => x.ImageId).ToList();
        // Image names come from one query over the loaded rows' ImageIds. A null ImageId is looked
        // up as "" and a missing media row gives a null ImageName.
        var media = await db.TbMedia.Where(x => mediaIds.Contains(x.MediaId)).ToDictionaryAsync(x => x.MediaId, x => x.ServerMediaName);
        rows.ForEach(x => x.ImageName = media.GetValueOrDefault(x.ImageId ?? ""));
        // Rows whose TransId matches no account keep an empty CreatedByName and AccountType.
        foreach (var row in rows.Where(x => accounts.ContainsKey(x.TransId!)))
        {
            row.CreatedByName = accounts[row.TransId!].Name;
            row.AccountType = accounts[row.TransId!].AccountType;
        }
        return rows;
    }
}
