/*
 * Exposes gRPC endpoints for management records. Each handler reads the request and runs existence
 * or in-use checks through a fresh CoreService, then either returns a 400 error response or hands
 * the call to a new Implementation.ManagementService instance that does the actual work. Nothing
 * is kept between calls, since every handler builds its own helper objects. Checks run in sequence
 * and the first one that fails ends the call, so later checks and the implementation call are
 * skipped.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using RMS.GrpcService.Model;
using RMS.Utility.Models;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using RMS.Utility.Middlewares;
using RMS.GrpcService.Entity;
using RMS.GrpcService.Services.Services;

namespace RMS.GrpcService.Services;

public class ManagementService : RpcManagement.RpcManagementBase
{
    public ManagementService(AppDbContext db, AuthConfig authConfig)
    {
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<ManagementResponse> InsertManagement(ManagementRequest request, ServerCallContext context)
    {
        ManagementModel model = request.ManagementDoc;
        FileModel file = request.File;
        // The filter is built as text from the id, so BuildingId 7 gives "id=7", and the insert
        // goes ahead only if that building row exists.
        var isBuildingExists = await new CoreService().IsEntityExistsAsync($"id={model.BuildingId}", TableName.Building);
        if (isBuildingExists == false)
        {
            return new ManagementResponse
            {
                Status = 400,
                Message = "Building with provided Id does not exists!",
                IsError = true
            };
        }

        return await new Implementation.ManagementService().InsertManagementAsync(model, file);
    }
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<ManagementResponse> UpdateManagement(ManagementRequest request, ServerCallContext context)
    {
        ManagementModel model = request.ManagementDoc;
        FileModel file = request.File;

        // The building is checked before the management record itself, so a request with both ids
        // unknown gets the building error.
        var isBuildingExists = await new CoreService().IsEntityExistsAsync($"id={model.BuildingId}", TableName.Building);
        if (isBuildingExists == false)
        {
            return new ManagementResponse
            {
                Status = 400,
                Message = "Building with provided Id does not exists!",
                IsError = true
            };
        }

        var isManagementExists = await new CoreService().IsEntityExistsAsync($"id={model.Id}", TableName.Management);
        if (isManagementExists == false)
        {
            return new ManagementResponse
            {
                Status = 400,
                Message = "Management with provided Id does not exists!",
                IsError = true
            };
        }

        return await new Implementation.ManagementService().UpdateManagementAsync(model, file);
    }
    /// <summary>
    /// Reads and deletes are limited to administrator roles, and the User role allowed on insert
    /// and update is not listed here.
    /// </summary>
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]

    public override async Task<ManagementRequest> GetManagementById(ManagementLookupModel request, ServerCallContext context)
    {
        // A missing record is reported by returning a document whose Id is -1 rather than an error
        // status, because this call answers with the ManagementRequest shape, so callers must test
        // for that value.
        var isManagementExists = await new CoreService().IsEntityExistsAsync($"id={request.Id}", TableName.Management);
        if (isManagementExists == false)
        {
            return new ManagementRequest
            {
                ManagementDoc = new ManagementModel
                {
                    Id = -1
                }
            };
        }

        return await new Implementation.ManagementService().GetManagementByIdAsync(request);
    }
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]

    public override async Task<ManagementsList> GetAllManagements(Empty request, ServerCallContext context)
    {
        return await new Implementation.ManagementService().GetAllManagementsAsync();
    }
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public async override Task<ManagementDocModel> GetManagementDocById(ManagementDocLookUpModel request, ServerCallContext context)
    {
        // No existence check runs here, and the lookup by id and document type is left wholly to
        // the implementation.
        return await new Implementation.ManagementService().GetManagementDocByIdAndDocTypeAsync(request);
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<ManagementResponse> DeleteManagement(ManagementLookupModel request, ServerCallContext context)
    {
        var isManagementExists = await new CoreService().IsEntityExistsAsync($"id={request.Id}", TableName.Management);
        if (isManagementExists == false)
        {
            return new ManagementResponse
            {
                Status = 400,
                Message = "Management with provided Id does not exists!",
                IsError = true
            };
        }
        // Names of referring tables are collected with a trailing ", " so the message can trim the
        // last separator. Only Staff is ever added, and only when IsEntityInUseAsync reports the
        // record as referenced.
        string tablesReferring = string.Empty;

        var isOtherEntitityRelated = await new CoreService().IsEntityInUseAsync(request.Id, TableName.Management);
        if (isOtherEntitityRelated)
        {
            tablesReferring = "Staff, ";
        }


        if (tablesReferring != string.Empty)
        {
            // Substring drops the final two characters, so "Staff, " (7 chars) becomes "Staff" and
            // the message ends in "entities : Staff.".
            return new ManagementResponse
            {
                Status = 400,
                Message = $"Management can not be deleted   because it is referenced by other entities : {tablesReferring.Substring(0, tablesReferring.Length - 2)}.",
                IsError = true
            };
        }
        // This is reached only when the record exists and nothing refers to it.
        return await new Implementation.ManagementService().DeleteManagementAsync(request);
    }



}
