/*
 * Moves building images between base64 and files on disk and maps building responses to messages.
 * ProcessUploadedFile decodes the upload and saves it under the buildings folder, returning the
 * path to keep. The single-building mapper reads that file back into base64, while the list
 * overload only wraps the responses.
 */
using RMS.GrpcService.Context;
using RMS.Utility.Helper;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services;

public partial class BuildingService
{
    private readonly AppDbContext _db;
    private readonly AuthConfig _authConfig;

    // The image arrives as base64; it is stored under the upload folder and its path kept.
    private static Task<string> ProcessUploadedFile(string content) =>
        FileHelper.SaveAsync("buildings", "building", Convert.FromBase64String(content));

    /// <summary>
    /// Every call reads the whole image file at ImagePath into memory and encodes it again.
    /// </summary>
    private static async Task<BuildingRequest> GetBuildingList(BuildingResponse building) => new()
    {
        Id = building.Id,
        OwnerId = building.OwnerId,
        ActualOwnerId = building.ActualOwnerId,
        Name = building.Name,
        Code = building.Code,
        Address = building.Address,
        Color = building.Color,
        BuildingImageContent = Convert.ToBase64String(await FileHelper.ReadAsync(building.ImagePath)),
        IsActive = building.IsActive,
        CompanyId = building.CompanyId
    };

    /// <summary>
    /// The list overload copies the responses as they are and reads no image.
    /// </summary>
    private static Task<BuildingsList> GetBuildingList(List<BuildingResponse> buildings) =>
        Task.FromResult(new BuildingsList { Buildings = { buildings } });
}
