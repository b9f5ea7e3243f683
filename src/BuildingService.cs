/*
 * Serves gRPC calls that create, update, read, list and soft-delete buildings, and the read paths
 * resolve owner and company names from _db. A building either holds its own owner (IsActualOwner
 * true, ActualOwnerId null) or names a separate actual owner, and reads put the actual owner's
 * name in OwnerName when one is set. A successful update expires the refresh tokens of every user
 * assigned to the building, so their next RefreshToken call in AuthenticationService ends the
 * session. Uploaded image content goes through ProcessUploadedFile, and the path it returns is
 * stored in ImagePath.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using RMS.GrpcService.Models;
using RMS.Utility.Constants;
using RMS.Utility.Logs;
using RMS.Utility.Models;
using System.Security.Claims;

namespace RMS.GrpcService.Services;

public partial class BuildingService : RpcBuilding.RpcBuildingBase
{
    public BuildingService(AppDbContext db, AuthConfig authConfig)
    {
        _db = db;
        _authConfig = authConfig;
    }

    /// <summary>
    /// GUID parsing and image processing happen while the entity is built, before the try. A
    /// malformed OwnerId or a failing ProcessUploadedFile therefore throws out of the method as a
    /// gRPC error rather than returning a failure response.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<BuildingResponse> InsertBuilding(BuildingRequest request,
        ServerCallContext context)
    {
        BuildingResponse buildingResponse;
        // IsActualOwner is derived rather than sent. An empty ActualOwnerId makes it true and
        // leaves ActualOwnerId null; any other value makes it false and must parse as a Guid. With
        // no image content, ImagePath is stored as an empty string.
        Building building = new()
        {
            OwnerId = new Guid(request.OwnerId),
            IsActualOwner = string.IsNullOrEmpty(request.ActualOwnerId),
            ActualOwnerId = !string.IsNullOrEmpty(request.ActualOwnerId) ? Guid.Parse(request.ActualOwnerId) : null,
            CompanyId = !string.IsNullOrEmpty(request.CompanyId) ? Guid.Parse(request.CompanyId) : null,
            Name = request.Name,
            Code = request.Code,
            Address = request.Address,
            Color = request.Color,
            ImagePath = !string.IsNullOrEmpty(request.BuildingImageContent)
                ? await ProcessUploadedFile(request.BuildingImageContent)
                : "",
            IsActive = request.IsActive,
            UpdatedDate = DateTime.UtcNow,
            UpdatedBy = request.UserId
        };
        try
        {
            await _db.Buildings.AddAsync(building);
            await _db.SaveChangesAsync();

            buildingResponse = new BuildingResponse
            {
                IsSuccess = true,
                Message = ""
            };

            return buildingResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(InsertBuilding)}, Error Message : {ex.Message}");
            buildingResponse = new BuildingResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return buildingResponse;
        }
    }

    /// <summary>
    /// User callers may update only the building they belong to. AuthHelper.IsAdminOr receives the
    /// GroupSid claim, which the login methods fill with the user's building id, together with the
    /// requested building id.
    /// </summary>
    [Authorize(Roles =
        $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin},{UserRoles.User}")]
    public override async Task<BuildingResponse> UpdateBuilding(BuildingRequest request,
        ServerCallContext context)
    {
        BuildingResponse buildingResponse;
        if (!AuthHelper.IsAdminOr(context, ClaimTypes.GroupSid, request.Id.ToString()))
        {
            buildingResponse = new BuildingResponse
            {
                IsSuccess = false,
                Message = "You don't have access to this building."
            };
            return buildingResponse;
        }

        // The lookup, the field copying and the image processing run outside the try, so their
        // exceptions escape the method. An empty BuildingImageContent keeps the current ImagePath.
        var building = await _db.Buildings.FindAsync(request.Id);

        if (building != null)
        {
            building.OwnerId = new Guid(request.OwnerId);
            // Same derivation as on insert: clearing ActualOwnerId turns the building back into an
            // owner-held one.
            building.IsActualOwner = string.IsNullOrEmpty(request.ActualOwnerId);
            building.ActualOwnerId = !string.IsNullOrEmpty(request.ActualOwnerId) ? Guid.Parse(request.ActualOwnerId) : null;
            building.Name = request.Name;
            building.Code = request.Code;
            building.Address = request.Address;
            building.Color = request.Color;
            building.IsActive = request.IsActive;
            building.UpdatedDate = DateTime.UtcNow;
            building.UpdatedBy = request.UserId;
            building.CompanyId = !string.IsNullOrEmpty(request.CompanyId) ? Guid.Parse(request.CompanyId) : null;

            if (!string.IsNullOrEmpty(request.BuildingImageContent))
            {
                building.ImagePath = await ProcessUploadedFile(request.BuildingImageContent);
            }
        }

        try
        {
            // Marking the entity Modified writes every column. SaveChangesAsync returns the number
            // of affected rows, and zero leads to the generic update-error reply.
            _db.Entry(building!).State = EntityState.Modified;
            var savedCount = await _db.SaveChangesAsync();

            if (savedCount > 0)
            {
                // For each user whose BuildingId is this building, every refresh token gets
                // Expires one minute in the past, so RefreshToken rejects them. Changes are saved
                // once per user, so an error partway through leaves the earlier users already
                // expired even though the reply reports failure.
                foreach (var rmsUser in _db.RmsUsers.Where(x => x.BuildingId == request.Id).ToList())
                {
                    var refreshDataList = await _db.RefreshTokens
                        .Where(x => x.UserId == rmsUser.Id.ToString())
                        .ToListAsync();

                    if (refreshDataList.Count > 0)
                    {
                        foreach (var refreshToken in refreshDataList)
                        {
                            refreshToken.Expires = DateTime.UtcNow.AddMinutes(-1);
                            _db.Entry(refreshToken).State = EntityState.Modified;
                        }
                    }

                    await _db.SaveChangesAsync();
                }

                buildingResponse = new BuildingResponse
                {
                    IsSuccess = true,
                    Message = ""
                };

                return buildingResponse;
            }

            buildingResponse = new BuildingResponse
            {
                IsSuccess = false,
                Message = "Error while updating building data"
            };
            return buildingResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(UpdateBuilding)}, Error Message : {ex.Message}");
            buildingResponse = new BuildingResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return buildingResponse;
        }
    }

    /// <summary>
    /// A missing building throws RpcException NotFound, and the exception filter lets it through to
    /// the caller. Other errors are logged and return an empty BuildingRequest.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<BuildingRequest> GetBuildingById(BuildingLookupModel request,
        ServerCallContext context)
    {
        BuildingRequest buildingRequest = new();
        try
        {
            Owner? owner;
            Building? building;

            building = await _db.Buildings.FindAsync(request.Id) ??
                       throw new RpcException(new Status(StatusCode.NotFound, "Building not found."));
            // Owner-held buildings report the name of the OwnerId owner. ActualOwnerId is sent as
            // an empty string when IsActualOwner is true, and a null CompanyId becomes an empty
            // string through Nullable.ToString. Unlike GetAllBuildings, no CompanyName is filled
            // in.
            if (building is { IsActualOwner: true })
            {
                owner = await _db.Owners.Where(x => x.Id == building.OwnerId).FirstOrDefaultAsync();

                BuildingResponse buildingResponse = new()
                {
                    Id = building.Id,
                    OwnerId = building.OwnerId.ToString(),
                    ActualOwnerId = building.IsActualOwner ? "" : building.ActualOwnerId.ToString(),
                    OwnerName = owner?.Name ?? "",
                    Name = building.Name,
                    Code = building.Code,
                    Address = building.Address,
                    Color = building.Color,
                    ImagePath = building.ImagePath,
                    IsActive = building.IsActive,
                    CompanyId = building.CompanyId.ToString(),
                    NewsletterNotificationSubscribed = building.NewsletterNotificationSubscribed,
                    MinimumNewsletterSubscriptionDays = building.MinimumNewsletterSubscriptionDays,
                };
                // GetBuildingList turns the single response into the BuildingRequest message
                // returned to the caller.
                buildingRequest = await GetBuildingList(buildingResponse);
                return buildingRequest;
            }

            // FindAsync returns the entity the context already tracks from the first lookup, so
            // building is non-null here. In this branch OwnerName carries the actual owner's name,
            // while both ids are still returned.
            building = await _db.Buildings.FindAsync(request.Id);
            owner = await _db.Owners.Where(x => x.Id == building!.OwnerId).FirstOrDefaultAsync();
            var actualOwner = await _db.Owners.Where(x => x.Id == building!.ActualOwnerId).FirstOrDefaultAsync();

            BuildingResponse actualOwnerResponse = new()
            {
                Id = building!.Id,
                OwnerId = building.OwnerId.ToString(),
                ActualOwnerId = building.IsActualOwner ? "" : building.ActualOwnerId.ToString(),
                OwnerName = actualOwner?.Name ?? "",
                Name = building.Name,
                Code = building.Code,
                Address = building.Address,
                Color = building.Color,
                ImagePath = building.ImagePath,
                IsActive = building.IsActive,
                CompanyId = building.CompanyId.ToString(),
                NewsletterNotificationSubscribed = building.NewsletterNotificationSubscribed,
                MinimumNewsletterSubscriptionDays = building.MinimumNewsletterSubscriptionDays,
            };

            buildingRequest = await GetBuildingList(actualOwnerResponse);
            return buildingRequest;
        }
        catch (Exception ex) when (ex is not RpcException)
        {
            LogWriter.LogError($"Method : {nameof(GetBuildingById)}, Error Message : {ex.Message}");
            return buildingRequest;
        }
    }

    /// <summary>
    /// Loads every building into memory. Owner-held buildings are emitted first and buildings with
    /// a separate actual owner after them; each group keeps the order the query returned. Every
    /// building costs separate owner queries plus a synchronous company Find, and a missing company
    /// gives an empty CompanyName.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<BuildingsList> GetAllBuildings(Empty request,
        ServerCallContext context)
    {
        BuildingsList buildingsList = new();
        try
        {
            var buildings = _db.Buildings.ToList();
            
            if (buildings is { Count: > 0 })
            {
                List<BuildingResponse> buildingResponses = new();
                foreach (var building in buildings.Where(building => building.IsActualOwner))
                {
                    var owner = await _db.Owners.Where(x => x.Id == building.OwnerId).FirstOrDefaultAsync();

                    buildingResponses.Add(new BuildingResponse
                    {
                        Id = building.Id,
                        OwnerId = building.OwnerId.ToString(),
                        ActualOwnerId = building.IsActualOwner ? "" : building.ActualOwnerId.ToString(),
                        OwnerName = owner?.Name ?? "",
                        Name = building.Name,
                        Code = building.Code,
                        Address = building.Address,
                        Color = building.Color,
                        ImagePath = building.ImagePath,
                        IsActive = building.IsActive,
                        CompanyId = building.CompanyId.ToString(),
                        NewsletterNotificationSubscribed = building.NewsletterNotificationSubscribed,
                        MinimumNewsletterSubscriptionDays = building.MinimumNewsletterSubscriptionDays,
                        CompanyName = building.CompanyId != null ? _db.Companies.Find(building.CompanyId)?.Name ?? "" : ""
                    });
                }

                // For these buildings OwnerName is the actual owner's name, matching
                // GetBuildingById.
                foreach (var building in buildings.Where(building => !building.IsActualOwner))
                {
                    var owner = await _db.Owners.Where(x => x.Id == building.OwnerId).FirstOrDefaultAsync();
                    var actualOwner = await _db.Owners.Where(x => x.Id == building.ActualOwnerId).FirstOrDefaultAsync();

                    buildingResponses.Add(new BuildingResponse
                    {
                        Id = building.Id,
                        OwnerId = building.OwnerId.ToString(),
                        ActualOwnerId = building.IsActualOwner ? "" : building.ActualOwnerId.ToString(),
                        OwnerName = actualOwner?.Name ?? "",
                        Name = building.Name,
                        Code = building.Code,
                        Address = building.Address,
                        Color = building.Color,
                        ImagePath = building.ImagePath,
                        IsActive = building.IsActive,
                        CompanyId = building.CompanyId.ToString(),
                        NewsletterNotificationSubscribed = building.NewsletterNotificationSubscribed,
                        MinimumNewsletterSubscriptionDays = building.MinimumNewsletterSubscriptionDays,
                        CompanyName = building.CompanyId != null ? _db.Companies.Find(building.CompanyId)?.Name ?? "" : ""
                    });
                }

                buildingsList = await GetBuildingList(buildingResponses);
            }

            return buildingsList;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(GetAllBuildings)}, Error Message : {ex.Message}");
            return buildingsList;
        }
    }

    /// <summary>
    /// Soft delete that sets IsDeleted and the audit fields; an unknown id still reports success.
    /// Unlike UpdateBuilding, it leaves the users' refresh tokens untouched.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<BuildingResponse> DeleteBuilding(BuildingLookupModel request,
        ServerCallContext context)
    {
        BuildingResponse buildingResponse;
        try
        {
            var building = _db.Buildings.Where(x => x.Id == request.Id).FirstOrDefault();

            if (building != null)
            {
                building.UpdatedDate = DateTime.UtcNow;
                building.UpdatedBy = request.UserId;
                building.IsDeleted = true;

                _db.Entry(building).State = EntityState.Modified;
                await _db.SaveChangesAsync();
            }

            buildingResponse = new BuildingResponse
            {
                IsSuccess = true,
                Message = ""
            };

            return buildingResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(DeleteBuilding)}, Error Message : {ex.Message}");
            buildingResponse = new BuildingResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return buildingResponse;
        }
    }
}
