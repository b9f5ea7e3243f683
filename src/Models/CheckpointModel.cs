using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using RMS.Utility.Enums;

namespace RMS.GrpcService.Models;

// Reads the checkpoint entries (CheckpointVisitModel rows): as checkpoints, as visits and as counts.
public class CheckpointModel
{
    public string Id { get; set; } = "";
    public string? AccountId { get; set; }
    public string? AccountType { get; set; }
    public string? AccountName { get; set; }
    public string? ResidenceId { get; set; }
    public string? ResidenceType { get; set; }
    public string? CheckpointName { get; set; }
    public string? CheckpointLocation { get; set; }
    public string? CheckpointModelName { get; set; }
    public string? CompanyName { get; set; }
    public string? ImageId { get; set; }
    public string? BlockId { get; set; }
    public string? BlockName { get; set; }
    public bool IsActive { get; set; }
    public string? CreatedById { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime? CreatedTime { get; set; }
    public int? MaxResults { get; set; }
    public int TotalCheckpoint { get; set; }

    public async Task<CheckpointVisitModel> GetCheckpointVisitByIdAsync(string id, bool isByPassGoTo = false)
    {
        using var db = new AppDbContext();
        return (await CheckpointVisitModel.LoadAsync(db, db.CheckpointVisits.Where(x => x.Id == id))).First();
    }

    public async Task<CheckpointModel> GetCheckpointByIdAsync(string id, bool isByPassGoTo = false)
    {
        using var db = new AppDbContext();
        return ToCheckpoint((await CheckpointVisitModel.LoadAsync(db, db.CheckpointVisits.Where(x => x.Id == id))).First());
    }

    public async Task<List<CheckpointModel>> GetAllCheckpointsAsync()
    {
        using var db = new AppDbContext();
        var rows = await CheckpointVisitModel.LoadAsync(db, db.CheckpointVisits
            .Where(x => (AccountId == null || x.AccountId == AccountId) && (ResidenceId == null || x.ResidenceId == ResidenceId)));
        return rows.Where(x => AccountType == null || x.AccountType == AccountType)
            .Take(MaxResults ?? AppConstants.DefaultMaxResult).Select(ToCheckpoint).ToList();
    }

    public async Task<List<CheckpointVisitModel>> GetAllVisitsAsync()
    {
        using var db = new AppDbContext();
        var rows = await CheckpointVisitModel.LoadAsync(db, db.CheckpointVisits.Where(x => AccountId == null || x.AccountId == AccountId));
        return rows.Where(x => AccountType == null || x.AccountType == AccountType).Take(MaxResults ?? AppConstants.DefaultMaxResult).ToList();
    }

    // A start or end time of DateTime.MinValue bounds nothing.
    public async Task<List<CheckpointVisitModel>> GetAllVisitsAsyncFilter(int pageSize, int currentPage, string? residenceId,
        string? blockId, string? sectorId, string? accountId, string? createdById, string? unitId, string? checkpointId,
        AccountType? accountType, string? unitNumber, ResidenceType? residenceType, bool? isActive, DateTime startTime, DateTime endTime)
    {
        using var db = new AppDbContext();
        var rows = await CheckpointVisitModel.LoadAsync(db, db.CheckpointVisits.Where(x =>
            (residenceId == null || x.ResidenceId == residenceId) && (accountId == null || x.AccountId == accountId)
            && (createdById == null || x.CreatedById == createdById) && (unitId == null || x.UnitId == unitId)
            && (checkpointId == null || x.CheckpointId == checkpointId) && (unitNumber == null || x.UnitNumber == unitNumber)
            && (isActive == null || x.IsActive == isActive)
            && (startTime == DateTime.MinValue || x.StartTime >= startTime) && (endTime == DateTime.MinValue || x.StartTime <= endTime)));
        return rows.Where(x => (blockId == null || x.BlockId == blockId) && (sectorId == null || x.SectorId == sectorId)
                && (accountType == null || x.AccountType == accountType.ToString())
                && (residenceType == null || x.ResidenceType == residenceType.ToString()))
            .Skip((currentPage - 1) * pageSize).Take(pageSize).ToList();
    }

    public async Task<ResultModel> DeleteCheckpointAsync(string id)
    {
        using var db = new AppDbContext();
        var count = await db.CheckpointVisits.Where(x => x.Id == id).ExecuteDeleteAsync();
        return count > 0 ? ResultModel.Success() : ResultModel.NothingFound();
    }

    public async Task<CheckpointModel> CheckpointTotalCount(string residenceId, bool isByPassGoTo = false)
    {
        using var db = new AppDbContext();
        TotalCheckpoint = await db.CheckpointVisits.CountAsync(x => x.ResidenceId == residenceId);
        return this;
    }

    private static CheckpointModel ToCheckpoint(CheckpointVisitModel x) => new()
    {
        Id = x.Id,
        AccountId = x.AccountId,
        AccountType = x.AccountType,
        AccountName = x.AccountName,
        ResidenceId = x.ResidenceId,
        ResidenceType = x.ResidenceType,
        CheckpointLocation = x.CheckpointLocation,
        CheckpointModelName = x.CheckpointModelName,
        ImageId = x.ImageId,
        BlockId = x.BlockId,
        BlockName = x.BlockName,
        IsActive = x.IsActive,
        CreatedById = x.CreatedById,
        CreatedByName = x.CreatedByName,
        CreatedTime = x.CreatedTime
    };
}
