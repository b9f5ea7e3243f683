/*
 * Role name groups. AuthHelper.IsAdminOr grants access on Admins, and AllRoles lists every role
 * named here.
 */
using RMS.Utility.Constants;

namespace RMS.GrpcService.Helper;

public static class Role
{
    public static readonly string[] Admins = [UserRoles.SuperAdministrator, UserRoles.Administrator, UserRoles.ManagementAdmin];

    /// <summary>
    /// The three admin roles come first, followed by four other roles.
    /// </summary>
    public static readonly string[] AllRoles =
    [
        .. Admins, UserRoles.UnitAdmin, UserRoles.User, UserRoles.Technician, UserRoles.SecurityGuard
    ];
}
