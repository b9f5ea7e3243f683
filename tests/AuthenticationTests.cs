/*
 * Exercises the authentication service, and the role checks that other services apply, through the
 * shared server fixture. Each test seeds its own accounts with the fixture helpers and the shared
 * password, signs them in, and reads the role claim out of the returned JWT to see which role the
 * server put in it. Reads through Db() confirm what the sign-in, refresh, reset and account calls
 * stored.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Grpc.Core;
using RMS.GrpcService;
using RMS.GrpcService.Models;
using Xunit;
using static RMS.GrpcService.Tests.ServerFixture;

namespace RMS.GrpcService.Tests;

[Collection("server")]
public class AuthenticationTests(ServerFixture server)
{
    /// <summary>
    /// Decodes the token without validating it and takes the first claim whose type is either the
    /// short "role" name or the ClaimTypes.Role URI, accepting both spellings.
    /// </summary>
    private static string RoleOf(string token) =>
        new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(c => c.Type is "role" or ClaimTypes.Role).Value;

    [Fact]
    public void WebSignInGivesTokenAndStoredRefreshToken()
    {
        // The web sign-in answers client kind "Users", puts the seeded account's role in the
        // token, and stores the returned refresh token against that account's id.
        var ok = server.Auth.Authenticate(new AuthenticationRequest { Username = SeededUsername, EncHashPassword = Password });
        Assert.True(ok.IsSuccess);
        Assert.Equal("SuperAdministrator", RoleOf(ok.Token));
        Assert.Equal("Users", ok.UserRole);
        string stored;
        using (var db = Db())
        {
            Assert.Equal(ok.Id, db.RefreshTokens.Single(t => t.Token == ok.RefreshToken).UserId);
            stored = db.RmsUsers.Single(u => u.Id == ok.Id).UserPassword;
        }
        // Sending the stored password column value fails, so the column holds something other than
        // what clients send.
        Assert.False(server.Auth.Authenticate(new AuthenticationRequest { Username = SeededUsername, EncHashPassword = stored }).IsSuccess);

        var wrong = server.Auth.Authenticate(new AuthenticationRequest { Username = SeededUsername, EncHashPassword = "x" });
        var unknown = server.Auth.Authenticate(new AuthenticationRequest { Username = "nobody", EncHashPassword = Password });
        // A wrong password and an unknown username get the identical message.
        Assert.All(new[] { wrong, unknown }, r => Assert.Equal("Invalid user. Please contact support center.", r.Message));

        // An account flagged as inhabitant is refused on the web sign-in.
        AddUser("web-inhabitant", u => u.IsInhabitant = true);
        var app = server.Auth.Authenticate(new AuthenticationRequest { Username = "web-inhabitant", EncHashPassword = Password });
        Assert.False(app.IsSuccess);
        Assert.StartsWith("You don't have access to web application", app.Message);
    }

    [Fact]
    public void AppSignInsGiveTheirRoles()
    {
        // Seeds a guard, a worker with no role flag set, a resident and an inactive guard, all
        // tied to one building.
        var buildingId = AddBuilding("Tower A");
        AddUser("guard", u => u.IsGuardUser = true, buildingId);
        AddUser("worker", null, buildingId);
        AddUser("resident", u => u.IsInhabitant = true, buildingId);
        AddUser("idle-guard", u => { u.IsGuardUser = true; u.IsActive = false; }, buildingId);
        // The building name is sent padded and in lower case, so the app sign-ins must match it
        // after trimming and ignoring case.
        AuthenticationRequest Request(string name, string building = " tower a ") =>
            new() { Username = name, EncHashPassword = Password, BuildingName = building, TokenValue = "device", DeviceType = "android" };

        var guard = server.Auth.AppGuardAuthenticate(Request("guard"));
        Assert.Equal(("Guard", "SecurityGuard"), (guard.Role, RoleOf(guard.Token)));
        var worker = server.Auth.AppWorkerAuthenticate(Request("worker"));
        Assert.Equal(("Worker", "Technician"), (worker.Role, RoleOf(worker.Token)));
        // AppUserAuthenticate also accepts a guard, answering role Guard and unit number "NA"; an
        // inactive guard still gets a token, but with role InActiveAppUser.
        var user = server.Auth.AppUserAuthenticate(Request("guard"));
        Assert.Equal(("Guard", "SecurityGuard", "NA"), (user.Role, RoleOf(user.Token), user.UnitNo));
        Assert.Equal("InActiveAppUser", RoleOf(server.Auth.AppUserAuthenticate(Request("idle-guard")).Token));
        // The app sign-in stores the device token sent in the request on the account.
        using (var db = Db())
            Assert.Equal("device", db.RmsUsers.Single(u => u.Username == "guard").AppTokenValue);

        // A building name other than the guard's own is refused, and each app sign-in refuses
        // accounts of the wrong kind.
        Assert.StartsWith("Invalid building name", server.Auth.AppGuardAuthenticate(Request("guard", "Tower B")).Message);
        Assert.StartsWith("You don't have access", server.Auth.AppGuardAuthenticate(Request("worker")).Message);
        Assert.StartsWith("You don't have access", server.Auth.AppWorkerAuthenticate(Request("resident")).Message);
        Assert.StartsWith("You don't have access", server.Auth.AppUserAuthenticate(Request("resident")).Message);
    }

    [Fact]
    public void RefreshTokenRenewsOnlyALiveToken()
    {
        var user = AddUser("refresher", u => u.UserRole = "Administrator");
        var signIn = server.Auth.Authenticate(new AuthenticationRequest { Username = "refresher", EncHashPassword = Password });

        // Refreshing with the live token yields a new token with the same role and a different
        // refresh token.
        var renewed = server.Auth.RefreshToken(new AuthenticationRequest { Id = user.Id, RefreshToken = signIn.RefreshToken });
        Assert.True(renewed.IsSuccess, renewed.Message);
        Assert.Equal("Administrator", RoleOf(renewed.Token));
        Assert.NotEqual(signIn.RefreshToken, renewed.RefreshToken);

        // An unknown refresh token answers "Session expired." and sets IsAppLogout.
        var unknown = server.Auth.RefreshToken(new AuthenticationRequest { Id = user.Id, RefreshToken = "unknown" });
        Assert.Equal((false, true, "Session expired."), (unknown.IsSuccess, unknown.IsAppLogout, unknown.Message));

        // Moving the new refresh token's expiry a minute into the past makes the next refresh fail
        // the same way.
        using (var db = Db())
        {
            db.RefreshTokens.Single(t => t.Token == renewed.RefreshToken).Expires = DateTime.UtcNow.AddMinutes(-1);
            db.SaveChanges();
        }
        var expired = server.Auth.RefreshToken(new AuthenticationRequest { Id = user.Id, RefreshToken = renewed.RefreshToken });
        Assert.Equal((false, "Session expired."), (expired.IsSuccess, expired.Message));
    }

    [Fact]
    public void ForgotAndResetPassword()
    {
        // An account flagged as having a default password is stopped at sign-in and asked to
        // reset.
        var user = AddUser("forgetful", u => { u.IsDefaultPassword = true; u.IsSecQstnReq = true; });
        Assert.Equal("Please reset your login password.",
            server.Auth.Authenticate(new AuthenticationRequest { Username = "forgetful", EncHashPassword = Password }).Message);

        // ResetPassword also needs the current password; without it the answer is "Invalid
        // Details.", and repeating the reset with the now-current password answers the same.
        var reset = new ResetPasswordRequest { Id = user.Id, SecurityQuestion = "pet", SecurityAnswer = "cat", NewEncPassword = "second" };
        Assert.Equal("Invalid Details.", server.Auth.ResetPassword(reset).Message);
        reset.EncHashPassword = Password;
        Assert.True(server.Auth.ResetPassword(reset).IsSuccess);
        server.SignIn("forgetful", "second");
        reset.EncHashPassword = "second";
        Assert.Equal("Invalid Details.", server.Auth.ResetPassword(reset).Message);

        // ForgotPassword needs only the username and the security question and answer; a wrong
        // answer gives "Invalid Details.".
        var forgot = new ForgotPasswordRequest { Username = "forgetful", SecurityQuestion = "pet", SecurityAnswer = "dog", NewEncPassword = "third" };
        Assert.Equal("Invalid Details.", server.Auth.ForgotPassword(forgot).Message);
        forgot.SecurityAnswer = "cat";
        Assert.True(server.Auth.ForgotPassword(forgot).IsSuccess);
        server.SignIn("forgetful", "third");
    }

    [Fact]
    public void AccountActivateDeviceTokenAndInactive()
    {
        var user = AddUser("switched");
        var signIn = server.Auth.Authenticate(new AuthenticationRequest { Username = "switched", EncHashPassword = Password });

        // Deactivating an account makes its earlier refresh token fail, and a fresh web sign-in
        // then gets role WebInActiveAppUser.
        Assert.True(server.Auth.AccountActivate(new AccountActivateRequest { Id = user.Id, IsActive = false }).IsSuccess);
        Assert.False(server.Auth.RefreshToken(new AuthenticationRequest { Id = user.Id, RefreshToken = signIn.RefreshToken }).IsSuccess);
        Assert.Equal("WebInActiveAppUser", RoleOf(server.SignIn("switched", Password)));
        Assert.True(server.Auth.AccountActivate(new AccountActivateRequest { Id = user.Id, IsActive = true }).IsSuccess);

        // The device token and type are overwritten, and the app-side inactivation leaves IsActive
        // false, as the final read shows.
        Assert.True(server.Auth.AppDeviceTokenUpdate(new DeviceTokenRequest { UserId = user.Id, TokenValue = "t2", DeviceType = "ios" }).IsSuccess);
        Assert.True(server.Auth.AppInactiveAccount(new InactiveRequest { UserId = user.Id }).IsSuccess);
        using var db = Db();
        var stored = db.RmsUsers.Single(u => u.Id == user.Id);
        Assert.Equal(("t2", "ios", false), (stored.AppTokenValue, stored.DeviceType, stored.IsActive));
    }

    [Fact]
    public void ServicesAcceptTheIssuedTokenByRole()
    {
        // InsertSlot passes with the admin token, throws Unauthenticated without a token and
        // PermissionDenied for a plain user, while UpdateSlot accepts that same user.
        var slots = new RpcSlot.RpcSlotClient(server.Channel);
        Assert.NotNull(slots.InsertSlot(new SlotRequest(), Bearer(server.AdminToken)));

        var none = Assert.Throws<RpcException>(() => slots.InsertSlot(new SlotRequest()));
        Assert.Equal(StatusCode.Unauthenticated, none.StatusCode);

        AddUser("plain-user");
        var userToken = server.SignIn("plain-user", Password);
        var denied = Assert.Throws<RpcException>(() => slots.InsertSlot(new SlotRequest(), Bearer(userToken)));
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
        Assert.NotNull(slots.UpdateSlot(new SlotRequest(), Bearer(userToken)));
    }
}
