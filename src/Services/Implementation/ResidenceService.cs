/*
 * Manages residences together with their attached document and their generated parking rows,
 * opening a fresh AppDbContext for each call. Insert and update copy the model and configuration
 * onto the entity, store any file with the kind "residences" and save. They then rebuild the
 * residence's parkings from the stored counts through SetParkingsAsync. The parking lists read
 * those generated rows back, either all of them or only the residents' or the visitors' ones.
 * Deleting a residence removes its parkings in the same save.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Entities;
using RMS.GrpcService.Model;

namespace RMS.GrpcService.Services.Implementation;

public class ResidenceService
{
    public async Task<ResidenceResponse> InsertResidenceAsync(ResidenceModel model, FileModel file, ConfigModel config)
    {
        await using var db = new AppDbContext();
        var residence = new Residence();
        // SaveAsync runs before Add, so the document fields and parking counts go into the first
        // save.
        await SaveAsync(residence, model, file, config);
        db.Residences.Add(residence);
        // The residence is saved before its parkings are built, so its Id is known when each
        // Parking row takes it as ResidenceId.
        await db.SaveChangesAsync();
        await SetParkingsAsync(db, residence);
        return new ResidenceResponse { Status = 200, Message = "Residence inserted." };
    }

    public async Task<ResidenceResponse> UpdateResidenceAsync(ResidenceModel model, FileModel file, ConfigModel config)
    {
        await using var db = new AppDbContext();
        var residence = (await db.Residences.FindAsync(model.Id))!;
        await SaveAsync(residence, model, file, config);
        await db.SaveChangesAsync();
        // Parkings are rebuilt on every update, even when the counts did not change, so the old
        // rows are removed and new ones with new Ids take their place.
        await SetParkingsAsync(db, residence);
        return new ResidenceResponse { Status = 200, Message = "Residence updated." };
    }

    public async Task<ResidenceRequest> GetResidenceByIdAsync(ResidenceLookupModel request)
    {
        await using var db = new AppDbContext();
        var residence = await db.Residences.FindAsync(request.Id);
        // The configuration is read back from the counts stored on the residence, not from the
        // parking rows.
        return residence == null
            ? new ResidenceRequest()
            : new ResidenceRequest
            {
                ResidenceModel = ToModel(residence), File = residence.Describe(),
                Configuration = new ConfigModel { ParkingCount = residence.ParkingCount, VisitorParkingCount = residence.VisitorParkingCount }
            };
    }

    public async Task<ResidencesList> GetAllResidencesAsync()
    {
        await using var db = new AppDbContext();
        return new ResidencesList { Residences = { (await db.Residences.OrderBy(x => x.Id).ToListAsync()).Select(ToModel) } };
    }

    public async Task<ResidenceDocModel> GetResidenceDocByIdAndDocTypeAsync(ResidenceDocLookUpModel request)
    {
        await using var db = new AppDbContext();
        // File is null when no residence has that Id, when it has no stored document, or when its
        // stored type differs from DocType.
        return new ResidenceDocModel { File = await (await db.Residences.FindAsync(request.Id)).ReadAsync(request.DocType) };
    }

    public async Task<ResidenceResponse> DeleteResidenceAsync(ResidenceLookupModel request)
    {
        await using var db = new AppDbContext();
        // The residence's parkings are queued for removal along with it, so one SaveChangesAsync
        // drops both.
        db.Parkings.RemoveRange(db.Parkings.Where(x => x.ResidenceId == request.Id));
        db.Residences.Remove((await db.Residences.FindAsync(request.Id))!);
        await db.SaveChangesAsync();
        return new ResidenceResponse { Status = 200, Message = "Residence deleted." };
    }

    // Visitor parkings: the ones the security guards hand out at the gate.
    public Task<ResidencesParkingList> GetResidenceAvailableParkingListByIdAsync(ResidenceLookupModel request) =>
        GetParkingsAsync(request.Id, true);

    // Residents' parkings.
    public Task<ResidencesParkingList> GetResidenceAvailableParkingListForuserByIdAsync(ResidenceLookupModel request) =>
        GetParkingsAsync(request.Id, false);

    /// <summary>
    /// Null applies no IsForVisitor filter, so residents' and visitors' parkings come back
    /// together.
    /// </summary>
    public Task<ResidencesParkingList> GetResidenceAllParkingListByIdAsync(ResidenceLookupModel request) =>
        GetParkingsAsync(request.Id, null);

    /// <summary>
    /// forVisitor true keeps visitor parkings, false keeps residents' ones and null keeps both;
    /// results are in Id order.
    /// </summary>
    private static async Task<ResidencesParkingList> GetParkingsAsync(int residenceId, bool? forVisitor)
    {
        await using var db = new AppDbContext();
        var parkings = await db.Parkings
            .Where(x => x.ResidenceId == residenceId && (forVisitor == null || x.IsForVisitor == forVisitor))
            .OrderBy(x => x.Id).ToListAsync();
        return new ResidencesParkingList
        {
            Parkings = { parkings.Select(x => new ParkingModel { Id = x.Id, Name = x.Name, IsForVisitor = x.IsForVisitor }) }
        };
    }

    // The configuration gives the number of residents' and visitors' parkings: P1.. and V1.. .
    private static async Task SetParkingsAsync(AppDbContext db, Residence residence)
    {
        // Every existing parking of the residence is removed first, so repeated calls do not pile
        // up rows with duplicate names.
        db.Parkings.RemoveRange(db.Parkings.Where(x => x.ResidenceId == residence.Id));
        // Counts of 2 residents' parkings and 1 visitor parking give P1, P2 and V1, with only V1
        // flagged IsForVisitor; a count of 0 adds none of that kind.
        db.Parkings.AddRange(Enumerable.Range(1, residence.ParkingCount)
            .Select(i => new Parking { ResidenceId = residence.Id, Name = $"P{i}" })
            .Concat(Enumerable.Range(1, residence.VisitorParkingCount)
                .Select(i => new Parking { ResidenceId = residence.Id, Name = $"V{i}", IsForVisitor = true })));
        await db.SaveChangesAsync();
    }

    private static async Task SaveAsync(Residence residence, ResidenceModel model, FileModel file, ConfigModel config)
    {
        residence.UserId = model.UserId;
        residence.BuildingId = model.BuildingId;
        residence.ManagementId = model.ManagementId;
        residence.Name = model.Name;
        residence.Address = model.Address;
        // A null config sets both counts to 0, which leaves the residence with no parkings after
        // SetParkingsAsync.
        residence.ParkingCount = config?.ParkingCount ?? 0;
        residence.VisitorParkingCount = config?.VisitorParkingCount ?? 0;
        await residence.StoreAsync(file, "residences");
    }

    private static ResidenceModel ToModel(Residence residence) => new()
    {
        Id = residence.Id, UserId = residence.UserId, BuildingId = residence.BuildingId,
        ManagementId = residence.ManagementId, Name = residence.Name, Address = residence.Address
    };
}
