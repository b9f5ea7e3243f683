/*
 * Serves gRPC calls for service providers, routing each to a new Implementation.ProviderService
 * after optional checks through CoreService. Update and delete confirm the provider exists first,
 * and delete also refuses when other records refer to it. The single-item read replaces a missing
 * result with an error-carrying model, so callers always get one back.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using RMS.GrpcService.Entity;
using RMS.GrpcService.Model;
using RMS.GrpcService.Services.Services;
using RMS.Utility.Middlewares;
using RMS.Utility.Models;
using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Services;

public class ProviderService : RpcSerProvider.RpcSerProviderBase
{
    public ProviderService(AppDbContext db, AuthConfig authConfig)
    {
    }

    /// <summary>
    /// Insert runs no existence checks in this handler.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<SerProviderResponse> InsertSerProvider(SerProviderRequest request, ServerCallContext context)
    {
        SerProviderModel model = request.SerProviderModel;
        FileModel file = request.File;

        return await new Implementation.ProviderService().InsertSerProviderAsync(model, file);
    }
    /// <summary>
    /// Unlike insert and delete, update is also open to the User role.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<SerProviderResponse> UpdateSerProvider(SerProviderRequest request, ServerCallContext context)
    {
        SerProviderModel model = request.SerProviderModel;
        FileModel file = request.File;

        // Only the provider id is checked, so Id 12 becomes the filter "id=12".
        var isSerpoviderExists = await new CoreService().IsEntityExistsAsync($"id={request.SerProviderModel.Id}", TableName.SerProvider);

        if (isSerpoviderExists == false)
        {
            return new SerProviderResponse
            {
                Status = 400,
                Message = "ServiceProvider with provided Id does not exists!",
                IsError = true
            };
        }
        return await new Implementation.ProviderService().UpdateSerProviderAsync(model, file);
    }
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<SerProviderRequest> GetSerProviderById(SerProviderLookupModel request, ServerCallContext context)
    {
        var result= await new Implementation.ProviderService().GetSerProviderByIdAsync(request);

        // When the implementation returns no provider, the null model is replaced by one with
        // Status 400 and IsError set. That model carries the implementation's message, so the
        // reply always holds a SerProviderModel.
        if(result.SerProviderModel ==null)
        {
            result.SerProviderModel = new Entity.SerProviderModel()
            {
                Status=400,
                IsError=true,
                Message=result.Message,
            };
        }

        return result;
    }
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User,Technician")]
    public override async Task<SerProvidersList> GetAllSerProviders(ResSerProviderLookupModel request, ServerCallContext context)
    {
        // ServiceType from the request is cast to the nullable ServiceType enum and passed along
        // with ResidenceId and IsFeatured as filters. Technician is listed only on this handler.
        return await new Implementation.ProviderService().GetAllSerProvidersAsync(request.ResidenceId, request.IsFeatured,(ServiceType?)request.ServiceType);
    }
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public async override Task<SerProviderResponse> DeleteSerProvider(SerProviderLookupModel request, ServerCallContext context)
    {
        var isSerpoviderExists = await new CoreService().IsEntityExistsAsync($"id={request.Id}", TableName.SerProvider);
        if (isSerpoviderExists == false)
        {
            return new SerProviderResponse
            {
                Status = 400,
                Message = "serProvider with provided Id does not exists!",
                IsError = true
            };
        }


        // As in management deletion, only "Staff, " is ever added, and its trailing separator is
        // cut off when the message is built.
        string tablesReferring = string.Empty;

        var isOtherEntitityRelated = await new CoreService().IsEntityInUseAsync(request.Id, TableName.SerProvider);
        if (isOtherEntitityRelated)
        {
            tablesReferring = "Staff, ";
        }


        if (tablesReferring != string.Empty)
        {
            return new SerProviderResponse
            {
                Status = 400,
                Message = $"SerProvider can not be deleted   because it is referenced by other entities : {tablesReferring.Substring(0, tablesReferring.Length - 2)}.",
                IsError = true
            };
        }

        // This is reached only for an existing provider with no referring records.
        return await new Implementation.ProviderService().DeleteSerProviderAsync(request);
    }


}
