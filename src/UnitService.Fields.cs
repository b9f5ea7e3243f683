/*
 * Gives UnitService the database context and auth settings its other parts share.
 */
using RMS.GrpcService.Context;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services;

public partial class UnitService
{
    private readonly AppDbContext _db;
    private readonly AuthConfig _authConfig;
}
