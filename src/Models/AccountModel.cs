/*
 * Counts and looks up resident accounts. CountAsync fills the dashboard totals for one residence,
 * or for all residences when residenceId is null, deriving the inactive totals by subtraction.
 * ManagementAdminProvider runs the counts and returns this same instance. FindAsync turns a set of
 * string ids into accounts with names and an owner or tenant label, and the complaint classes use
 * it to fill display fields.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Commons;
using RMS.GrpcService.Context;

namespace RMS.GrpcService.Models;

// A resident account (TbUsers) with its logins (TblUserLogins), and the dashboard's counts of them.
public class AccountModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AccountType { get; set; } = "";
    public string ResidenceId { get; set; } = "";
    public int TotalAccounts { get; set; }
    public int TotalActiveAccounts { get; set; }
    public int TotalInActiveAccounts { get; set; }
    public int TotalUsers { get; set; }
    public int TotalActiveUsers { get; set; }
    public int TotalInActiveUsers { get; set; }
    public int TotalComplaints { get; set; }

    public async Task<AccountModel> ManagementAdminProvider(string residenceId, bool isByPassGoTo = false)
    {
        await CountAsync(residenceId);
        return this;
    }

    protected async Task CountAsync(string? residenceId)
    {
        using var db = new AppDbContext();
        // These queries are only composed here. Each CountAsync below runs its own SQL against
        // them.
        var accounts = db.TbUsers.Where(x => residenceId == null || x.ResidenceId == residenceId);
        // A login belongs to the set when its UserUnitId equals the UserId of one of the filtered
        // accounts.
        var users = db.TblUserLogins.Where(x => accounts.Any(a => a.UserId == x.UserUnitId));
        var accountIds = accounts.Select(a => a.UserId.ToString());
        TotalAccounts = await accounts.CountAsync();
        TotalActiveAccounts = await accounts.CountAsync(x => x.Status == StaticResource.PlUser);
        // Any status other than StaticResource.PlUser counts as inactive, so 10 accounts with 7
        // active give 3.
        TotalInActiveAccounts = TotalAccounts - TotalActiveAccounts;
        TotalUsers = await users.CountAsync();
        TotalActiveUsers = await users.CountAsync(x => x.UserStatus == StaticResource.PlUser);
        TotalInActiveUsers = TotalUsers - TotalActiveUsers;
        // With a residence, a complaint counts when its TransId equals one of that residence's
        // UserIds as text. Without one, every complaint counts.
        TotalComplaints = await db.Complaints.CountAsync(x => residenceId == null || accountIds.Contains(x.TransId));
    }

    // The accounts of the given ids, by id; an account is an owner or a tenant by the units it holds.
    public static async Task<Dictionary<string, AccountModel>> FindAsync(AppDbContext db, IEnumerable<string?> ids)
    {
        // Ids that are non-numeric, null, zero or negative are dropped and duplicates merged, so
        // ["5","x","5",null] gives [5].
        var keys = ids.Select(x => int.TryParse(x, out var id) ? id : 0).Where(x => x > 0).Distinct().ToList();
        // Owner wins when an account is both owner and tenant, and the label is empty when it is
        // neither. Keys are the parsed numbers as text, so a lookup by "005" misses the "5" entry.
        return await db.TbUsers.Where(x => keys.Contains(x.UserId)).Select(x => new AccountModel
        {
            Id = x.UserId.ToString(),
            Name = x.Name,
            ResidenceId = x.ResidenceId,
            AccountType = db.TbUnits.Any(u => u.OwnerId == x.UserId) ? nameof(Utility.Enums.AccountType.Owner)
                : db.TbUnits.Any(u => u.TenantId == x.UserId) ? nameof(Utility.Enums.AccountType.Tenant) : ""
        }).ToDictionaryAsync(x => x.Id);
    }
}
