using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using PRIRIMEX.SERVICE;

namespace RMS.GrpcService.Models;

// A committee with its sections' members and the residences it serves. Ids arrive in the form Cipher.Decrypt reads.
public class CommiteeModel
{
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public List<CommiteeSectionModel> CommiteeSectionMembers { get; set; } = [];
    public List<ResidencesModel> Residences { get; set; } = [];
    [NotMapped] public int? MaxResults { get; set; }
    [NotMapped] public string? ResidenceId { get; set; }

    public async Task<ResultModel> InsertCommiteeAsync(CommiteeModel model)
    {
        using var db = new AppDbContext();
        model.Id = Guid.NewGuid().ToString();
        model.Residences.ForEach(x => x.Residence_id = Cipher.Decrypt(x.Residence_id));
        db.Commitees.Add(model);
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    public async Task<ResultModel> UpdateCommiteeAsync(string token)
    {
        using var db = new AppDbContext();
        var id = Cipher.Decrypt(Id);
        var row = await Query(db).FirstOrDefaultAsync(x => x.Id == id);
        if (row == null)
        {
            return ResultModel.NothingFound();
        }
        Residences.ForEach(x => x.Residence_id = Cipher.Decrypt(x.Residence_id));
        row.Name = Name;
        row.IsActive = IsActive;
        row.CommiteeSectionMembers = CommiteeSectionMembers;
        row.Residences = Residences;
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    public async Task<CommiteeModel?> GetCommiteeByIdAsync(string id, bool isByPassGoTo = false)
    {
        using var db = new AppDbContext();
        return await Query(db).FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<List<CommiteeModel>> GetAllCommiteesAsync()
    {
        using var db = new AppDbContext();
        return await Query(db).Where(x => ResidenceId == null || x.Residences.Any(r => r.Residence_id == ResidenceId))
            .OrderBy(x => x.Name).Take(MaxResults ?? AppConstants.DefaultMaxResult).ToListAsync();
    }

    public async Task<ResultModel> DeactivateCommiteeAsync(string id)
    {
        using var db = new AppDbContext();
        var count = await db.Commitees.Where(x => x.Id == id).ExecuteUpdateAsync(x => x.SetProperty(c => c.IsActive, false));
        return count > 0 ? ResultModel.Success() : ResultModel.NothingFound();
    }

    private static IQueryable<CommiteeModel> Query(AppDbContext db) =>
        db.Commitees.Include(x => x.CommiteeSectionMembers).ThenInclude(x => x.Members).Include(x => x.Residences).AsSplitQuery();
}
