/*
 * Handles gRPC calls for panic alerts. Insert validates the alert before storing it, while listing
 * and deleting pass straight to a new Implementation.PanicService created per call.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using RMS.GrpcService.Model;
using RMS.GrpcService.Services.Implementation;
using RMS.GrpcService.Services.Services;
using RMS.Utility.Middlewares;
using RMS.Utility.Models;
using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Services;

public class PanicService : RpcPanic.RpcPanicBase
{
    public PanicService(AppDbContext db, AuthConfig authConfig)
    {
    }
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public async override Task<PanicResponse> InsertPanic(PanicRequest request, ServerCallContext context)
    {
        PanicModel model = request.PanicModel;

        // The type's string form is checked by IsEnumExistsAsync against PanicType.All. This runs
        // before the residence check, so an unknown type is reported even when the residence is
        // also missing.
        var isEnumExists = await new CoreService().IsEnumExistsAsync(model.Type.ToString(), PanicType.All);
        if (isEnumExists == false)
        {

            return new PanicResponse
            {
                Status = 400,
                Message = "Panic with provided Type does not exists!",
                IsError = true
            };
        }


        var isResidenceExists = await new CoreService().IsEntityExistsAsync($"id={model.ResidenceId}", TableName.Residence);
        if (isResidenceExists == false)
        {
            return new PanicResponse
            {
                Status = 400,
                Message = "Residence with provided Id does not exists!",
                IsError = true
            };
        }

        return await new Implementation.PanicService().InsertPanicAsync(model);

    }
    /// <summary>
    /// SecurityGuard can list panics but is not listed for insert or delete.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard")]
    public async override Task<PanicsList> GetAllPanics(PanicLookupModel request, ServerCallContext context)
    {
        // Only the request's Status is forwarded as the filter.
        return await new Implementation.PanicService().GetAllPanicsAsync(request.Status);

    }
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<PanicResponse> DeletePanic(PanicLookupModel request, ServerCallContext context)
    {
        // No existence check precedes the delete, so the implementation decides the response for
        // an unknown id.
        return await new Implementation.PanicService().DeletePanicAsync(request);
    }
}
