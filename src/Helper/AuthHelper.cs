using System.Security.Claims;
using System.Text;
using Grpc.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;

namespace RMS.GrpcService.Helper;

public static class AuthHelper
{
    // Checks the bearer token of the call's headers and, when roles are given, that the caller holds one of them.
    public static async Task<AuthModel> IsAuthorizedByHeaders(ServerCallContext context, string[]? roles = null)
    {
        var result = await context.GetHttpContext().AuthenticateAsync(JwtBearerDefaults.AuthenticationScheme);
        if (!result.Succeeded || (roles != null && !roles.Any(result.Principal.IsInRole)))
        {
            return new AuthModel();
        }
        var id = Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? ""));
        return new AuthModel
        {
            IsAuthorized = true,
            Id = id,
            Token = id,
            AccessToken = context.RequestHeaders.GetValue("authorization")!["Bearer ".Length..]
        };
    }

    // True when the caller is an administrator, or its token's claim of the given type holds the value.
    public static bool IsAdminOr(ServerCallContext context, string claimType, string? value)
    {
        var user = context.GetHttpContext().User;
        return Role.Admins.Any(user.IsInRole) || user.FindFirstValue(claimType) == value;
    }
}
