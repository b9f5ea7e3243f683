using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using PRIRIMEX.SERVICE;

namespace RMS.GrpcService.Models;

// A checkpoint entry: InsertCheckpoint opens it for an account's unit, CheckpointVisit records the visit on it.
// Ids arrive in the form Cipher.Decrypt reads and are kept plain.
public class CheckpointVisitModel
{
    public string Id { get; set; } = "";
    public string ResidenceId { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string CheckpointId { get; set; } = "";
    public string UnitId { get; set; } = "";
    public string UnitNumber { get; set; } = "";
    public string AttendedPersonName { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string CreatedById { get; set; } = "";
    public DateTime CreatedTime { get; set; }
    public List<string> ImageIds { get; set; } = [];
    public bool IsActive { get; set; }
    public bool IsVerified { get; set; }
    public bool IsBlackListReport { get; set; }
    public bool IsCrimeReport { get; set; }
    public string CrimeTitle { get; set; } = "";
    public string CrimeDescription { get; set; } = "";
    public string VehicleType { get; set; } = "";
    public string TransType { get; set; } = "";
    public string VehicleColor { get; set; } = "";
    public string PlateNumber { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Mileage { get; set; } = "";
    public string ChasisNo { get; set; } = "";
    public string DepartedFor { get; set; } = "";
    public string HasBeenTo { get; set; } = "";
    public string RefferedTo { get; set; } = "";
    public string Name { get; set; } = "";
    public string CNICNo { get; set; } = "";
    public string CellNo { get; set; } = "";
    public string GmcNo { get; set; } = "";
    public string CardNumber { get; set; } = "";

    // Read from the rows that the ids name.
    [NotMapped] public List<ImagesModel> ImageModels { get; set; } = [];
    [NotMapped] public string ImageId => ImageModels.FirstOrDefault()?.Id ?? "";
    [NotMapped] public string ImageName => ImageModels.FirstOrDefault()?.Name ?? "";
    [NotMapped] public string AccountName { get; set; } = "";
    [NotMapped] public string AccountType { get; set; } = "";
    [NotMapped] public string CheckpointModelName { get; set; } = "";
    [NotMapped] public string CheckpointLocation { get; set; } = "";
    [NotMapped] public string CheckpointCompanyName { get; set; } = "";
    [NotMapped] public string ResidenceType { get; set; } = "";
    [NotMapped] public string BlockId { get; set; } = "";
    [NotMapped] public string BlockName { get; set; } = "";
    [NotMapped] public string SectorId { get; set; } = "";
    [NotMapped] public string SectorName { get; set; } = "";
    [NotMapped] public string CreatedByName { get; set; } = "";

    public async Task<ResultModel> InsertCheckpointAsync(CheckpointVisitModel model)
    {
        using var db = new AppDbContext();
        model.Id = Guid.NewGuid().ToString();
        model.ResidenceId = Cipher.Decrypt(model.ResidenceId);
        model.AccountId = Cipher.Decrypt(model.AccountId);
        model.CheckpointId = Cipher.Decrypt(model.CheckpointId);
        model.UnitId = Cipher.Decrypt(model.UnitId);
        model.IsActive = true;
        db.CheckpointVisits.Add(model);
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    public async Task<ResultModel> UpdateCheckpointAsync(string token)
    {
        using var db = new AppDbContext();
        var row = await db.CheckpointVisits.FindAsync(Cipher.Decrypt(Id));
        if (row == null)
        {
            return ResultModel.NothingFound();
        }
        row.ResidenceId = Cipher.Decrypt(ResidenceId);
        row.AccountId = Cipher.Decrypt(AccountId);
        row.CheckpointId = Cipher.Decrypt(CheckpointId);
        row.UnitId = Cipher.Decrypt(UnitId);
        row.UnitNumber = UnitNumber;
        row.AttendedPersonName = AttendedPersonName;
        row.StartTime = StartTime;
        row.EndTime = EndTime;
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    public async Task<ResultModel> UpdateCheckpointVisitAsync(string updatedById)
    {
        using var db = new AppDbContext();
        var row = await db.CheckpointVisits.FindAsync(Cipher.Decrypt(Id));
        if (row == null)
        {
            return ResultModel.NothingFound();
        }
        row.AccountId = Cipher.Decrypt(AccountId);
        row.CheckpointId = Cipher.Decrypt(CheckpointId);
        row.ImageIds = ImageModels.Select(x => x.Id).ToList();
        row.IsActive = IsActive;
        row.IsVerified = IsVerified;
        row.IsBlackListReport = IsBlackListReport;
        row.IsCrimeReport = IsCrimeReport;
        row.CrimeTitle = CrimeTitle;
        row.CrimeDescription = CrimeDescription;
        row.VehicleType = VehicleType;
        row.TransType = TransType;
        row.VehicleColor = VehicleColor;
        row.PlateNumber = PlateNumber;
        row.Direction = Direction;
        row.Mileage = Mileage;
        row.ChasisNo = ChasisNo;
        row.DepartedFor = DepartedFor;
        row.HasBeenTo = HasBeenTo;
        row.RefferedTo = RefferedTo;
        row.StartTime = StartTime;
        row.EndTime = EndTime;
        await db.SaveChangesAsync();
        return ResultModel.Success();
    }

    // Loads the rows of the query with the names that their ids point at.
    public static async Task<List<CheckpointVisitModel>> LoadAsync(AppDbContext db, IQueryable<CheckpointVisitModel> query)
    {
        var rows = await query.OrderByDescending(x => x.CreatedTime).ToListAsync();
        var accounts = await AccountModel.FindAsync(db, rows.Select(x => x.AccountId));
        var unitIds = rows.Select(x => int.TryParse(x.UnitId, out var id) ? id : 0).ToList();
        var units = await db.TbUnits.Include(x => x.TowerBlock).Include(x => x.UnitGr)
            .Where(x => unitIds.Contains(x.UnitId)).ToDictionaryAsync(x => x.UnitId.ToString());
        var creatorIds = rows.Select(x => x.CreatedById).ToList();
        var creators = await db.RmsUsers.Where(x => creatorIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Username);
        var residenceIds = rows.Select(x => x.ResidenceId).ToList();
        var residenceTypes = (await db.CommiteeResidences.Where(x => residenceIds.Contains(x.Residence_id)).ToListAsync())
            .GroupBy(x => x.Residence_id).ToDictionary(x => x.Key, x => x.First().ResidenceType);
        var mediaIds = rows.SelectMany(x => x.ImageIds).ToList();
        var media = await db.TbMedia.Where(x => mediaIds.Contains(x.MediaId)).ToDictionaryAsync(x => x.MediaId, x => x.ServerMediaName);
        foreach (var row in rows)
        {
            row.ImageModels = row.ImageIds.Select(x => new ImagesModel { Id = x, Name = media.GetValueOrDefault(x) ?? "" }).ToList();
            row.AccountName = accounts.GetValueOrDefault(row.AccountId)?.Name ?? "";
            row.AccountType = accounts.GetValueOrDefault(row.AccountId)?.AccountType ?? "";
            row.ResidenceType = residenceTypes.GetValueOrDefault(row.ResidenceId) ?? "";
            row.CreatedByName = creators.GetValueOrDefault(row.CreatedById) ?? "";
            if (units.TryGetValue(row.UnitId, out var unit))
            {
                row.BlockId = unit.TowerBlockId.ToString();
                row.BlockName = unit.TowerBlock.TowerBlockName;
                row.SectorId = unit.UnitGrId?.ToString() ?? "";
                row.SectorName = unit.UnitGr?.UnitGrName ?? "";
            }
        }
        return rows;
    }
}
