/*
 * Gives UserService the database context and auth settings its other parts share.
 */
using RMS.GrpcService.Context;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services;

public partial class UserService
{
    private readonly AppDbContext _db;
    private readonly AuthConfig _authConfig;
}
