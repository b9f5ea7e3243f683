/*
 * Records panic alerts, lists them by status and deletes them, opening a fresh AppDbContext for
 * each call. Entries are removed outright rather than flagged, and the creation time is set on the
 * server in UTC.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Entities;
using RMS.GrpcService.Model;

namespace RMS.GrpcService.Services.Implementation;

public class PanicService
{
    public async Task<PanicResponse> InsertPanicAsync(PanicModel model)
    {
        await using var db = new AppDbContext();
        // The model's Id is not copied, and CreatedDate is stamped here at the time of the insert.
        db.Panics.Add(new Panic
        {
            Type = model.Type, ResidenceId = model.ResidenceId, Status = model.Status, UserId = model.UserId,
            CreatedDate = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
        return new PanicResponse { Status = 200, Message = "Panic inserted." };
    }

    public async Task<PanicsList> GetAllPanicsAsync(int status)
    {
        await using var db = new AppDbContext();
        // Only panics whose Status equals the given value are returned, in Id order; CreatedDate
        // is not part of the listed model.
        var panics = await db.Panics.Where(x => x.Status == status).OrderBy(x => x.Id).ToListAsync();
        return new PanicsList
        {
            Panics =
            {
                panics.Select(x => new PanicModel { Id = x.Id, Type = x.Type, ResidenceId = x.ResidenceId, Status = x.Status, UserId = x.UserId })
            }
        };
    }

    public async Task<PanicResponse> DeletePanicAsync(PanicLookupModel request)
    {
        await using var db = new AppDbContext();
        var panic = await db.Panics.FindAsync(request.Id);
        if (panic == null)
        {
            // A missing Id is reported as status 400 with IsError set, instead of throwing.
            return new PanicResponse { Status = 400, Message = "Panic with provided Id does not exists!", IsError = true };
        }

        db.Panics.Remove(panic);
        await db.SaveChangesAsync();
        return new PanicResponse { Status = 200, Message = "Panic deleted." };
    }
}
