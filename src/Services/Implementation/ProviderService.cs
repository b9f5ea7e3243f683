/*
 * Keeps service provider records with an optional attached document, opening a fresh AppDbContext
 * for each call. SaveAsync copies the model onto the entity and stores any file with the kind
 * "providers" before the row is saved, so inserts and updates write the document fields together
 * with the rest. Reads return the provider model plus the document's name and type. Listing
 * narrows a residence's providers by an optional featured flag and an optional service type.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Entities;
using RMS.GrpcService.Entity;
using RMS.GrpcService.Model;
using RMS.Utility.Middlewares;

namespace RMS.GrpcService.Services.Implementation;

public class ProviderService
{
    public async Task<SerProviderResponse> InsertSerProviderAsync(SerProviderModel model, FileModel file)
    {
        await using var db = new AppDbContext();
        var provider = new SerProvider();
        await SaveAsync(provider, model, file);
        db.SerProviders.Add(provider);
        await db.SaveChangesAsync();
        return new SerProviderResponse { Status = 200, Message = "Service provider inserted." };
    }

    public async Task<SerProviderResponse> UpdateSerProviderAsync(SerProviderModel model, FileModel file)
    {
        await using var db = new AppDbContext();
        // StoreAsync skips a null or empty file, so the provider's existing document survives an
        // update that sends none.
        await SaveAsync((await db.SerProviders.FindAsync(model.Id))!, model, file);
        await db.SaveChangesAsync();
        return new SerProviderResponse { Status = 200, Message = "Service provider updated." };
    }

    public async Task<SerProviderRequest> GetSerProviderByIdAsync(SerProviderLookupModel request)
    {
        await using var db = new AppDbContext();
        var provider = await db.SerProviders.FindAsync(request.Id);
        // A missing provider is answered with a message, not an error.
        return provider == null
            ? new SerProviderRequest { Message = "ServiceProvider with provided Id does not exists!" }
            : new SerProviderRequest { SerProviderModel = ToModel(provider), File = provider.Describe() };
    }

    public async Task<SerProvidersList> GetAllSerProvidersAsync(int residenceId, bool? isFeatured, ServiceType? serviceType)
    {
        await using var db = new AppDbContext();
        // A null isFeatured or serviceType means that filter is not applied. For example,
        // residence 4 with isFeatured true and serviceType null lists all featured providers of
        // residence 4, whatever their type. The enum is cast to int to compare with the stored
        // value.
        var providers = await db.SerProviders
            .Where(x => x.ResidenceId == residenceId && (isFeatured == null || x.IsFeatured == isFeatured) &&
                        (serviceType == null || x.ServiceType == (int)serviceType))
            .OrderBy(x => x.Id).ToListAsync();
        return new SerProvidersList { SerProviders = { providers.Select(ToModel) } };
    }

    public async Task<SerProviderResponse> DeleteSerProviderAsync(SerProviderLookupModel request)
    {
        await using var db = new AppDbContext();
        // This is a hard delete: the row is removed, not flagged.
        db.SerProviders.Remove((await db.SerProviders.FindAsync(request.Id))!);
        await db.SaveChangesAsync();
        return new SerProviderResponse { Status = 200, Message = "Service provider deleted." };
    }

    private static async Task SaveAsync(SerProvider provider, SerProviderModel model, FileModel file)
    {
        provider.ResidenceId = model.ResidenceId;
        provider.Name = model.Name;
        provider.Phone = model.Phone;
        provider.ServiceType = model.ServiceType;
        provider.IsFeatured = model.IsFeatured;
        await provider.StoreAsync(file, "providers");
    }

    /// <summary>
    /// Every model gets Status 200, including each item in a list.
    /// </summary>
    private static SerProviderModel ToModel(SerProvider provider) => new()
    {
        Id = provider.Id, ResidenceId = provider.ResidenceId, Name = provider.Name, Phone = provider.Phone,
        ServiceType = provider.ServiceType, IsFeatured = provider.IsFeatured, Status = 200
    };
}
