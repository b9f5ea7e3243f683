/*
 * Stores management records and their attached document. Each public method opens its own
 * AppDbContext and disposes it when the call ends, so nothing stays tracked between calls.
 * SaveAsync copies the model fields and hands the file to StoreAsync with the kind "managements"
 * before the row is saved, so the document's name, type and path go into the same write. Reads
 * return only metadata from Describe; the file content comes back only through
 * GetManagementDocByIdAndDocTypeAsync.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Entities;
using RMS.GrpcService.Model;

namespace RMS.GrpcService.Services.Implementation;

public class ManagementService
{
    public async Task<ManagementResponse> InsertManagementAsync(ManagementModel model, FileModel file)
    {
        await using var db = new AppDbContext();
        var management = new Management();
        // The entity is filled, stored document fields included, before Add, so one
        // SaveChangesAsync writes them all.
        await SaveAsync(management, model, file);
        db.Managements.Add(management);
        await db.SaveChangesAsync();
        return new ManagementResponse { Status = 200, Message = "Management inserted." };
    }

    public async Task<ManagementResponse> UpdateManagementAsync(ManagementModel model, FileModel file)
    {
        await using var db = new AppDbContext();
        // StoreAsync skips a file that is null or has empty content, so an update without a file
        // keeps the stored document.
        await SaveAsync((await db.Managements.FindAsync(model.Id))!, model, file);
        await db.SaveChangesAsync();
        return new ManagementResponse { Status = 200, Message = "Management updated." };
    }

    public async Task<ManagementRequest> GetManagementByIdAsync(ManagementLookupModel request)
    {
        await using var db = new AppDbContext();
        var management = (await db.Managements.FindAsync(request.Id))!;
        // File carries only the document's name and type, not its content.
        return new ManagementRequest { ManagementDoc = ToModel(management), File = management.Describe() };
    }

    public async Task<ManagementsList> GetAllManagementsAsync()
    {
        await using var db = new AppDbContext();
        return new ManagementsList { Managements = { (await db.Managements.OrderBy(x => x.Id).ToListAsync()).Select(ToModel) } };
    }

    public async Task<ManagementDocModel> GetManagementDocByIdAndDocTypeAsync(ManagementDocLookUpModel request)
    {
        await using var db = new AppDbContext();
        // File is null when no record has that Id, when the record has no stored document, or when
        // its stored type differs from DocType.
        return new ManagementDocModel { File = await (await db.Managements.FindAsync(request.Id)).ReadAsync(request.DocType) };
    }

    public async Task<ManagementResponse> DeleteManagementAsync(ManagementLookupModel request)
    {
        await using var db = new AppDbContext();
        // This is a hard delete: the row is removed rather than flagged.
        db.Managements.Remove((await db.Managements.FindAsync(request.Id))!);
        await db.SaveChangesAsync();
        return new ManagementResponse { Status = 200, Message = "Management deleted." };
    }

    private static async Task SaveAsync(Management management, ManagementModel model, FileModel file)
    {
        management.BuildingId = model.BuildingId;
        management.Name = model.Name;
        await management.StoreAsync(file, "managements");
    }

    private static ManagementModel ToModel(Management management) =>
        new() { Id = management.Id, BuildingId = management.BuildingId, Name = management.Name };
}
