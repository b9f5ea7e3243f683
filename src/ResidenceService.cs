/*
 * Exposes gRPC calls for residences. Insert and update validate referenced ids through a fresh
 * CoreService in a fixed order and return a 400 response at the first failure. All other handlers,
 * including the three parking lists, pass the request directly to a new
 * Implementation.ResidenceService created per call. Insert and update requests carry a residence
 * model, a file and a configuration, which travel together to the implementation.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using RMS.GrpcService.Context;
using RMS.GrpcService.Model;
using RMS.GrpcService.Services.Services;
using RMS.Utility.Middlewares;
using RMS.Utility.Models;
using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Services;

public class ResidenceService : RpcResidence.RpcResidenceBase
{
    public ResidenceService(AppDbContext db, AuthConfig authConfig)
    {
    }

    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<ResidenceResponse> InsertResidence(ResidenceRequest request, ServerCallContext context)
    {
        ResidenceModel model = request.ResidenceModel;
        FileModel file = request.File;
        ConfigModel config = request.Configuration;

        // The owning user is checked before the building, so with both ids unknown the user error
        // is returned.
        var isUserExists = await new CoreService().IsEntityExistsAsync($"id={model.UserId}", TableName.User);
        if (isUserExists == false)
        {
            return new ResidenceResponse
            {
                Status = 400,
                Message = "User with provided Id does not exists!",
                IsError = true
            };
        }

        var isBuildingExists = await new CoreService().IsEntityExistsAsync($"id={model.BuildingId}", TableName.Building);
        if (isBuildingExists == false)
        {
            return new ResidenceResponse
            {
                Status = 400,
                Message = "Building with provided Id does not exists!",
                IsError = true
            };
        }

        // Model, file and configuration are passed on together only once both referenced records
        // are confirmed.
        return await new Implementation.ResidenceService().InsertResidenceAsync(model, file, config);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<ResidenceResponse> UpdateResidence(ResidenceRequest request, ServerCallContext context)
    {
        ResidenceModel model = request.ResidenceModel;
        FileModel file = request.File;
        ConfigModel config = request.Configuration;

        // Update checks the residence itself first, then the user, then the building, and the
        // first missing one decides the message.
        var isResidenceExists = await new CoreService().IsEntityExistsAsync($"id={model.Id}", TableName.Residence);
        if (isResidenceExists == false)
        {
            return new ResidenceResponse
            {
                Status = 400,
                Message = "Residence with provided Id does not exists!",
                IsError = true
            };
        }

        var isUserExists = await new CoreService().IsEntityExistsAsync($"id={model.UserId}", TableName.User);
        if (isUserExists == false)
        {
            return new ResidenceResponse
            {
                Status = 400,
                Message = "User with provided Id does not exists!",
                IsError = true
            };
        }

        var isBuildingExists = await new CoreService().IsEntityExistsAsync($"id={model.BuildingId}", TableName.Building);
        if (isBuildingExists == false)
        {
            return new ResidenceResponse
            {
                Status = 400,
                Message = "Building with provided Id does not exists!",
                IsError = true
            };
        }

        // This is reached only when the residence, user and building all exist.
        return await new Implementation.ResidenceService().UpdateResidenceAsync(model, file, config);
    }

    /// <summary>
    /// A single residence can be read without any sign-in, unlike the other handlers in this class
    /// that carry an attribute.
    /// </summary>
    [AllowAnonymous]
    public override async Task<ResidenceRequest> GetResidenceById(ResidenceLookupModel request, ServerCallContext context)
    {
        return await new Implementation.ResidenceService().GetResidenceByIdAsync(request);
    }

    /// <summary>
    /// This handler and GetResidenceDocById carry no authorization attribute of their own.
    /// </summary>
    public async override Task<ResidencesList> GetAllResidences(Empty request, ServerCallContext context)
    {
        return await new Implementation.ResidenceService().GetAllResidencesAsync();
    }
    public async override Task<ResidenceDocModel> GetResidenceDocById(ResidenceDocLookUpModel request, ServerCallContext context)
    {
        return await new Implementation.ResidenceService().GetResidenceDocByIdAndDocTypeAsync(request);
    }

    /// <summary>
    /// Deletion checks only that the residence exists. Unlike management and provider deletion, no
    /// in-use check is made before the implementation is called.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public async override Task<ResidenceResponse> DeleteResidence(ResidenceLookupModel request, ServerCallContext context)
    {
        var isResidenceExists = await new CoreService().IsEntityExistsAsync($"id={request.Id}", TableName.Residence);
        if (isResidenceExists == false)
        {
            return new ResidenceResponse
            {
                Status = 400,
                Message = "Residence with provided Id does not exists!",
                IsError = true
            };
        }

        return await new Implementation.ResidenceService().DeleteResidenceAsync(request);
    }
    /// <summary>
    /// SecurityGuard and User may read parking lists. The three parking handlers differ only in
    /// which implementation method they call: the available list, the available list for a user, or
    /// the full list.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
    public async override Task<ResidencesParkingList> GetResidenceAvailableParkingListById(ResidenceLookupModel request, ServerCallContext context)
    {
        return await new Implementation.ResidenceService().GetResidenceAvailableParkingListByIdAsync(request);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
    public override async Task<ResidencesParkingList> GetResidenceAvailableParkingListForuserById(ResidenceLookupModel request, ServerCallContext context)
    {
        return await new Implementation.ResidenceService().GetResidenceAvailableParkingListForuserByIdAsync(request);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
    public async override Task<ResidencesParkingList> GetResidenceAllParkingListById(ResidenceLookupModel request, ServerCallContext context)
    {
        return await new Implementation.ResidenceService().GetResidenceAllParkingListByIdAsync(request);
    }
}
