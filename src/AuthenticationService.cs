/*
 * Issues and renews sign-in credentials for the mobile apps and the web client, and also handles
 * password recovery, account activation and device tokens, all against the RmsUsers table in _db.
 * Each login method looks the user up by Username and checks the password with IsPassword, then
 * applies its own eligibility rule. It then builds a JWT whose claims carry name, email, user id,
 * role, building id (GroupSid) and lead flag (UserData). The token is signed with HMAC-SHA256
 * using the Secret, issuer, audience and expiry hours read from _authConfig. Authenticate and
 * RefreshToken are the methods here that add RefreshToken rows, and AccountActivate expires those
 * rows so that the next RefreshToken call reports the session as ended.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using RMS.GrpcService.Context;
using RMS.GrpcService.Extensions;
using RMS.GrpcService.Models;
using RMS.Utility.Constants;
using RMS.Utility.Logs;
using RMS.Utility.Models;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace RMS.GrpcService.Services;

public partial class AuthenticationService : RpcAuthentication.RpcAuthenticationBase
{
    /// <summary>
    /// Receives the database context and the auth configuration through dependency injection. The
    /// configuration supplies the JWT secret, issuer, audience and lifetime for every token built
    /// below.
    /// </summary>
    public AuthenticationService(AppDbContext db, AuthConfig authConfig)
    {
        _db = db;
        _authConfig = authConfig;
    }

    /// <summary>
    /// App login that admits both guards and workers. A user passes if IsGuardUser is set, or if
    /// both IsInhabitant and IsLead are false.
    /// </summary>
    public override async Task<AppAuthenticationResponse> AppUserAuthenticate(
        AuthenticationRequest request, ServerCallContext context)
    {
        AppAuthenticationResponse authResponse;
        try
        {
            // The inner join on Buildings drops users whose BuildingId matches no building, so
            // those users fail as invalid. The apartment join is a left join through
            // DefaultIfEmpty, which gives UnitNo "NA" when the user has no apartment. The query
            // runs synchronously, and the user entity in the projection is tracked, which lets the
            // later SaveChangesAsync persist the device fields.
            var appUser = (from rmsUsers in _db.RmsUsers
                           join building in _db.Buildings on rmsUsers.BuildingId equals building.Id
                           join apartment in _db.Apartments on rmsUsers.ApartmentId equals apartment.Id into
                               apartments
                           from userApartment in apartments.DefaultIfEmpty()
                           where rmsUsers.Username == request.Username
                           select new
                           {
                               rmsUsers,
                               UnitNo = userApartment == null ? "NA" : userApartment.UnitNo,
                               BuildingName = building.Name
                           }).FirstOrDefault();

            // An unknown username and a wrong password return the same message, so the reply does
            // not reveal which check failed.
            if (appUser == null || !appUser.rmsUsers.IsPassword(request.EncHashPassword))
            {
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = false,
                    Message = "Invalid user. Please contact support center."
                };
                return authResponse;
            }

            // Building names are compared case-insensitively, and only the request value is
            // trimmed. For example, a stored "Tower A" matches a request of " tower a ".
            if (appUser.BuildingName.ToLower() != request.BuildingName.Trim().ToLower())
            {
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = false,
                    Message = "Invalid building name. Please contact support center."
                };
                return authResponse;
            }

            // Guards always pass, because the guard test comes first, even when they are also
            // leads. Any other user must be neither an inhabitant nor a lead.
            if (appUser.rmsUsers.IsGuardUser ||
                (appUser.rmsUsers.IsInhabitant == false && appUser.rmsUsers.IsLead == false))
            {
                // The app token value and device type are set on the tracked entity here and
                // written by the SaveChangesAsync below. A rejected login never reaches this
                // point, so it stores nothing.
                appUser.rmsUsers.AppTokenValue = request.TokenValue;
                appUser.rmsUsers.DeviceType = request.DeviceType;

                // An inactive account gets the InActiveAppUser role whatever its type; an active
                // one gets GuardUser or WorkerUser. GroupSid holds the building id, which
                // BuildingService.UpdateBuilding passes to AuthHelper.IsAdminOr. UserData holds
                // IsLead as "True" or "False".
                var authClaims = new List<Claim>
                {
                    new(ClaimTypes.Name, appUser.rmsUsers.Username),
                    new(ClaimTypes.Email, appUser.rmsUsers.Email),
                    new(ClaimTypes.NameIdentifier, appUser.rmsUsers.Id.ToString()),
                    new(ClaimTypes.Role,
                        appUser.rmsUsers.IsActive
                            ? appUser.rmsUsers.IsGuardUser ? UserRoles.GuardUser : UserRoles.WorkerUser
                            : UserRoles.InActiveAppUser),
                    new(ClaimTypes.GroupSid, appUser.rmsUsers.BuildingId.ToString()),
                    new(ClaimTypes.UserData, appUser.rmsUsers.IsLead.ToString())
                };

                // The signing key is the UTF-8 bytes of the configured Secret. LiveExpiration is
                // read as a number of hours added to the current local time, e.g. 2.5 gives a
                // token that lasts two and a half hours.
                var authSignInKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(
                    _authConfig.GetClientSecretValue<string>("Secret")
                ));

                var token = new JwtSecurityToken(
                    _authConfig.GetClientSecretValue<string>("ValidIssuer"),
                    _authConfig.GetClientSecretValue<string>("ValidAudience"),
                    authClaims,
                    expires: DateTime.Now.AddHours(_authConfig.GetClientSecretValue<double>("LiveExpiration")),
                    signingCredentials: new SigningCredentials(authSignInKey,
                        SecurityAlgorithms.HmacSha256Signature)
                );

                // This save writes only the device fields changed above; the JWT itself is not
                // stored.
                await _db.SaveChangesAsync();

                // A null Mobile becomes "NA". Role is the plain text Guard or Worker and does not
                // depend on IsActive, unlike the role claim inside the token.
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = true,
                    Token = new JwtSecurityTokenHandler().WriteToken(token),
                    Username = appUser.rmsUsers.Username,
                    Email = appUser.rmsUsers.Email,
                    Id = appUser.rmsUsers.Id,
                    BuildingId = appUser.rmsUsers.BuildingId,
                    IsLead = appUser.rmsUsers.IsLead,
                    UserMobile = appUser.rmsUsers.Mobile ?? "NA",
                    BuildingName = appUser.BuildingName,
                    UnitNo = appUser.UnitNo,
                    IsKeyPad = appUser.rmsUsers.IsKeyPad,
                    Role = appUser.rmsUsers.IsGuardUser ? "Guard" : "Worker",
                    IsFewaVerified = appUser.rmsUsers.IsFewaVerified,
                    IsPayment = appUser.rmsUsers.IsPayment
                };
                return authResponse;
            }

            // Reached by inhabitants and leads who are not guards: their credentials were valid,
            // but this app is closed to them.
            authResponse = new AppAuthenticationResponse
            {
                IsSuccess = false,
                Message = "You don't have access to this application. Please contact support center."
            };

            return authResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(AppUserAuthenticate)}, Error Message : {ex.Message}");

            authResponse = new AppAuthenticationResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };

            return authResponse;
        }
    }

    /// <summary>
    /// Guard-only login. It uses the same lookup, password check and building check as
    /// AppUserAuthenticate, but has no apartment join, and it admits only users with IsGuardUser
    /// set.
    /// </summary>
    public override async Task<AppAuthenticationResponse> AppGuardAuthenticate(
        AuthenticationRequest request, ServerCallContext context)
    {
        AppAuthenticationResponse authResponse;
        try
        {
            var appUser = (from rmsUser in _db.RmsUsers
                           join building in _db.Buildings on rmsUser.BuildingId equals building.Id
                           where rmsUser.Username == request.Username
                           select new
                           {
                               rmsUser, BuildingName = building.Name
                           }).FirstOrDefault();

            if (appUser == null || !appUser.rmsUser.IsPassword(request.EncHashPassword))
            {
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = false,
                    Message = "Invalid user. Please contact support center."
                };
                return authResponse;
            }

            if (appUser.BuildingName.ToLower() != request.BuildingName.Trim().ToLower())
            {
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = false,
                    Message = "Invalid building name. Please contact support center."
                };
                return authResponse;
            }

            // Only IsGuardUser is tested, so a guard who is also a lead or an inhabitant is still
            // admitted.
            if (appUser.rmsUser.IsGuardUser)
            {
                appUser.rmsUser.AppTokenValue = request.TokenValue;
                appUser.rmsUser.DeviceType = request.DeviceType;

                // Active guards get the UserRoles.Guard claim, which is a different constant from
                // the GuardUser role that AppUserAuthenticate issues. Inactive guards get
                // InActiveAppUser.
                var authClaims = new List<Claim>
                {
                    new(ClaimTypes.Name, appUser.rmsUser.Username),
                    new(ClaimTypes.Email, appUser.rmsUser.Email),
                    new(ClaimTypes.NameIdentifier, appUser.rmsUser.Id.ToString()),
                    new(ClaimTypes.Role,
                        appUser.rmsUser.IsActive ? UserRoles.Guard : UserRoles.InActiveAppUser),
                    new(ClaimTypes.GroupSid, appUser.rmsUser.BuildingId.ToString()),
                    new(ClaimTypes.UserData, appUser.rmsUser.IsLead.ToString())
                };

                var authSignInKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(
                    _authConfig.GetClientSecretValue<string>("Secret")
                ));

                var token = new JwtSecurityToken(
                    _authConfig.GetClientSecretValue<string>("ValidIssuer"),
                    _authConfig.GetClientSecretValue<string>("ValidAudience"),
                    authClaims,
                    expires: DateTime.Now.AddHours(_authConfig.GetClientSecretValue<double>("LiveExpiration")),
                    signingCredentials: new SigningCredentials(authSignInKey,
                        SecurityAlgorithms.HmacSha256Signature)
                );

                await _db.SaveChangesAsync();

                // Unlike AppUserAuthenticate, this reply omits UnitNo, IsKeyPad and the
                // verification and payment flags.
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = true,
                    Token = new JwtSecurityTokenHandler().WriteToken(token),
                    Username = appUser.rmsUser.Username,
                    Email = appUser.rmsUser.Email,
                    Id = appUser.rmsUser.Id,
                    BuildingId = appUser.rmsUser.BuildingId,
                    IsLead = appUser.rmsUser.IsLead,
                    UserMobile = appUser.rmsUser.Mobile ?? "NA",
                    BuildingName = appUser.BuildingName,
                    Role = "Guard"
                };
                return authResponse;
            }

            authResponse = new AppAuthenticationResponse
            {
                IsSuccess = false,
                Message = "You don't have access to this application. Please contact support center."
            };

            return authResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(AppGuardAuthenticate)}, Error Message : {ex.Message}");

            authResponse = new AppAuthenticationResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };

            return authResponse;
        }
    }

    /// <summary>
    /// Worker-only login. It admits a user only when IsGuardUser, IsInhabitant and IsLead are all
    /// false, which is the same group that AppUserAuthenticate treats as workers.
    /// </summary>
    public override async Task<AppAuthenticationResponse> AppWorkerAuthenticate(
        AuthenticationRequest request, ServerCallContext context)
    {
        AppAuthenticationResponse authResponse;
        try
        {
            var appUser = (from rmsUser in _db.RmsUsers
                           join building in _db.Buildings on rmsUser.BuildingId equals building.Id
                           where rmsUser.Username == request.Username
                           select new
                           {
                               rmsUser, BuildingName = building.Name
                           }).FirstOrDefault();

            if (appUser == null || !appUser.rmsUser.IsPassword(request.EncHashPassword))
            {
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = false,
                    Message = "Invalid user. Please contact support center."
                };
                return authResponse;
            }

            if (appUser.BuildingName.ToLower() != request.BuildingName.Trim().ToLower())
            {
                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = false,
                    Message = "Invalid building name. Please contact support center."
                };
                return authResponse;
            }

            // The property pattern matches only when all three flags are false. If any one is set,
            // the user gets the access-denied reply.
            if (appUser.rmsUser is { IsGuardUser: false, IsInhabitant: false, IsLead: false })
            {
                appUser.rmsUser.AppTokenValue = request.TokenValue;
                appUser.rmsUser.DeviceType = request.DeviceType;

                // Active workers get the WorkerUser role claim, and inactive ones get
                // InActiveAppUser.
                var authClaims = new List<Claim>
                {
                    new(ClaimTypes.Name, appUser.rmsUser.Username),
                    new(ClaimTypes.Email, appUser.rmsUser.Email),
                    new(ClaimTypes.NameIdentifier, appUser.rmsUser.Id.ToString()),
                    new(ClaimTypes.Role,
                        appUser.rmsUser.IsActive ? UserRoles.WorkerUser : UserRoles.InActiveAppUser),
                    new(ClaimTypes.GroupSid, appUser.rmsUser.BuildingId.ToString()),
                    new(ClaimTypes.UserData, appUser.rmsUser.IsLead.ToString())
                };

                var authSignInKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(
                    _authConfig.GetClientSecretValue<string>("Secret")
                ));

                var token = new JwtSecurityToken(
                    _authConfig.GetClientSecretValue<string>("ValidIssuer"),
                    _authConfig.GetClientSecretValue<string>("ValidAudience"),
                    authClaims,
                    expires: DateTime.Now.AddHours(_authConfig.GetClientSecretValue<double>("LiveExpiration")),
                    signingCredentials: new SigningCredentials(authSignInKey,
                        SecurityAlgorithms.HmacSha256Signature)
                );

                await _db.SaveChangesAsync();

                authResponse = new AppAuthenticationResponse
                {
                    IsSuccess = true,
                    Token = new JwtSecurityTokenHandler().WriteToken(token),
                    Username = appUser.rmsUser.Username,
                    Email = appUser.rmsUser.Email,
                    Id = appUser.rmsUser.Id,
                    BuildingId = appUser.rmsUser.BuildingId,
                    IsLead = appUser.rmsUser.IsLead,
                    UserMobile = appUser.rmsUser.Mobile ?? "NA",
                    BuildingName = appUser.BuildingName,
                    Role = "Worker"
                };
                return authResponse;
            }

            authResponse = new AppAuthenticationResponse
            {
                IsSuccess = false,
                Message = "You don't have access to this application. Please contact support center."
            };

            return authResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(AppWorkerAuthenticate)}, Error Message : {ex.Message}");

            authResponse = new AppAuthenticationResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };

            return authResponse;
        }
    }

    /// <summary>
    /// Web login. A JWT plus a seven-day refresh token is returned only to users who have left
    /// their default password and are neither guard, lead nor inhabitant. A non-inhabitant still on
    /// the default password instead gets IsSuccess true, IsDefaultPassword true, its Id and a reset
    /// prompt, and no token; ResetPassword accepts that Id.
    /// </summary>
    public override async Task<AuthenticationResponse> Authenticate(AuthenticationRequest request,
        ServerCallContext context)
    {
        AuthenticationResponse authResponse;
        try
        {
            // The user is looked up by username only; unlike the app logins, no building name is
            // checked.
            var appUser = await _db.RmsUsers
                .Where(x => x.Username == request.Username)
                .FirstOrDefaultAsync();

            if (appUser == null || !appUser.IsPassword(request.EncHashPassword))
            {
                authResponse = new AuthenticationResponse
                {
                    IsSuccess = false,
                    Message = "Invalid user. Please contact support center.",
                    IsDefaultPassword = false
                };
                return authResponse;
            }

            // All four conditions must hold. A worker with a changed password passes. A lead with
            // a changed password fails here and, not being on the default password, falls through
            // to the access-denied reply. A non-inhabitant guard on the default password fails
            // here but matches the reset branch below.
            if (!appUser.IsDefaultPassword && !appUser.IsGuardUser && appUser.IsLead is false &&
                appUser.IsInhabitant is false)
            {
                // For active users the token's role claim is the stored UserRole; inactive users
                // get WebInActiveAppUser.
                var authClaims = new List<Claim>
                {
                    new(ClaimTypes.Name, appUser.Username),
                    new(ClaimTypes.Email, appUser.Email),
                    new(ClaimTypes.NameIdentifier, appUser.Id.ToString()),
                    new(ClaimTypes.Role, appUser.IsActive ? appUser.UserRole : UserRoles.WebInActiveAppUser),
                    new(ClaimTypes.GroupSid, appUser.BuildingId.ToString()),
                    new(ClaimTypes.UserData, appUser.IsLead.ToString())
                };

                var authSignInKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(
                    _authConfig.GetClientSecretValue<string>("Secret")
                ));

                var token = new JwtSecurityToken(
                    _authConfig.GetClientSecretValue<string>("ValidIssuer"),
                    _authConfig.GetClientSecretValue<string>("ValidAudience"),
                    authClaims,
                    expires: DateTime.Now.AddHours(_authConfig.GetClientSecretValue<double>("LiveExpiration")),
                    signingCredentials: new SigningCredentials(authSignInKey,
                        SecurityAlgorithms.HmacSha256Signature)
                );

                // Each successful login adds a new refresh-token row that expires seven days from
                // now in UTC, and earlier rows for the user are left as they are. Token is not
                // assigned here; its value is read from the entity after saving.
                var refreshToken = new RefreshToken
                {
                    Expires = DateTime.UtcNow.AddDays(7), Created = DateTime.UtcNow,
                    UserId = appUser.Id.ToString()
                };

                await _db.RefreshTokens.AddAsync(refreshToken);
                await _db.SaveChangesAsync();

                // The reply's UserRole is MobileUsers or Users depending on IsMobiRequest, or
                // InActiveAppUser for an inactive account. It does not echo the stored UserRole
                // that the token carries.
                var role = request.IsMobiRequest ? UserRoles.MobileUsers : UserRoles.Users;

                // Dob is tagged as UTC without conversion, because Timestamp.FromDateTime accepts
                // only UTC values. A null Mobile becomes an empty string.
                authResponse = new AuthenticationResponse
                {
                    IsSuccess = true,
                    Token = new JwtSecurityTokenHandler().WriteToken(token),
                    Username = appUser.Username,
                    Email = appUser.Email,
                    Id = appUser.Id,
                    BuildingId = appUser.BuildingId,
                    IsLead = appUser.IsLead,
                    UserRole = appUser.IsActive ? role : UserRoles.InActiveAppUser,
                    RefreshToken = refreshToken.Token,
                    IsDefaultPassword = false,
                    IsSecQstnReq = appUser.IsSecQstnReq,
                    Dob = Timestamp.FromDateTime(DateTime.SpecifyKind(appUser.Dob, DateTimeKind.Utc)),
                    MobileNumber = appUser.Mobile ?? ""
                };
                return authResponse;
            }

            // Matches any user on the default password who is not an inhabitant, whatever the
            // guard or lead flags. Inhabitants on the default password fall through to the
            // access-denied reply.
            if (appUser is { IsDefaultPassword: true, IsInhabitant: false })
            {
                authResponse = new AuthenticationResponse
                {
                    IsSuccess = true,
                    Id = appUser.Id,
                    IsDefaultPassword = true,
                    Message = "Please reset your login password.",
                    Email = appUser.Email
                };
                return authResponse;
            }

            // Reached by inhabitants, and by guards or leads who have already changed their
            // default password.
            authResponse = new AuthenticationResponse
            {
                IsSuccess = false,
                Message = "You don't have access to web application. Please contact support center.",
                IsDefaultPassword = false
            };
            return authResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(Authenticate)}, Error Message : {ex.Message}");

            authResponse = new AuthenticationResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}",
                IsDefaultPassword = false
            };
            return authResponse;
        }
    }

    /// <summary>
    /// Resets a password after the stored security question and answer both match exactly. C#
    /// string comparison here is ordinal, so case and spacing must agree. An unknown username or
    /// any mismatch gives the same Invalid Details reply.
    /// </summary>
    public override async Task<ForgotPasswordResponse> ForgotPassword(ForgotPasswordRequest request,
        ServerCallContext context)
    {
        ForgotPasswordResponse forgotPasswordResponse;
        try
        {
            var rmsUser = await _db.RmsUsers
                .Where(x => x.Username == request.Username)
                .FirstOrDefaultAsync();

            if (rmsUser == null || rmsUser.SecQuestion != request.SecurityQuestion ||
                rmsUser.SecAnswer != request.SecurityAnswer)
            {
                forgotPasswordResponse = new ForgotPasswordResponse
                    { IsSuccess = false, Message = "Invalid Details." };
                return forgotPasswordResponse;
            }

            // The new password is stored through RmsUser.HashPassword. Clearing IsDefaultPassword
            // means a later Authenticate issues tokens instead of asking for a reset. The user is
            // recorded as their own updater.
            rmsUser.UserPassword = RmsUser.HashPassword(request.NewEncPassword);
            rmsUser.IsDefaultPassword = false;
            rmsUser.UpdatedBy = rmsUser.Id;
            rmsUser.UpdatedDate = DateTime.UtcNow;

            _db.Entry(rmsUser).State = EntityState.Modified;
            await _db.SaveChangesAsync();

            forgotPasswordResponse = new ForgotPasswordResponse
            {
                IsSuccess = true,
            };

            return forgotPasswordResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(ForgotPassword)}, Error Message : {ex.Message}");

            forgotPasswordResponse = new ForgotPasswordResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return forgotPasswordResponse;
        }
    }

    /// <summary>
    /// Changes the password given the current one, and also stores a new security question and
    /// answer.
    /// </summary>
    public override async Task<ResetPasswordResponse> ResetPassword(ResetPasswordRequest request,
        ServerCallContext context)
    {
        ResetPasswordResponse authResponse;
        try
        {
            var rmsUser = await _db.RmsUsers
                .Where(x => x.Id == request.Id)
                .FirstOrDefaultAsync();

            // The request is rejected when the user is missing, when the current password is
            // wrong, or when the account is off its default password while IsSecQstnReq is set. So
            // a default-password user can always reset, and a user with a changed password can
            // reset only while IsSecQstnReq is false.
            if (rmsUser == null || !rmsUser.IsPassword(request.EncHashPassword) || (rmsUser.IsDefaultPassword != true && rmsUser.IsSecQstnReq))
            {
                authResponse = new ResetPasswordResponse
                    { IsSuccess = false, Message = "Invalid Details." };
                return authResponse;
            }

            // The security question and answer are overwritten with whatever the request holds, so
            // an empty value replaces the stored one.
            rmsUser.SecQuestion = request.SecurityQuestion;
            rmsUser.SecAnswer = request.SecurityAnswer;
            rmsUser.UserPassword = RmsUser.HashPassword(request.NewEncPassword);
            rmsUser.IsDefaultPassword = false;
            rmsUser.UpdatedBy = rmsUser.Id;
            rmsUser.UpdatedDate = DateTime.UtcNow;

            _db.Entry(rmsUser).State = EntityState.Modified;
            await _db.SaveChangesAsync();

            authResponse = new ResetPasswordResponse
            {
                IsSuccess = true
            };

            return authResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(ResetPassword)}, Error Message : {ex.Message}");
            authResponse = new ResetPasswordResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return authResponse;
        }
    }

    /// <summary>
    /// Exchanges a stored refresh token for a new JWT and a new refresh token. Every failure path,
    /// including the catch, sets IsAppLogout true.
    /// </summary>
    public override async Task<AuthenticationResponse> RefreshToken(AuthenticationRequest request,
        ServerCallContext context)
    {
        AuthenticationResponse authRes;
        try
        {
            // Id and RefreshToken must both be non-null; otherwise the method goes straight to the
            // session-expired reply.
            if (request is { Id: not null, RefreshToken: not null })
            {
                // Picks the newest row, by Created, whose UserId and Token both match. An unknown
                // pair falls through to the session-expired reply. This query runs synchronously.
                var validCheck = _db.RefreshTokens
                    .Where(x => x.UserId == request.Id && x.Token == request.RefreshToken)
                    .OrderByDescending(x => x.Created)
                    .FirstOrDefault();

                if (validCheck != null)
                {
                    // Expiry is compared in UTC, the same clock used to write Expires. A row that
                    // AccountActivate or UpdateBuilding moved one minute into the past fails here.
                    if (validCheck.Expires < DateTime.UtcNow)
                    {
                        authRes = new AuthenticationResponse
                        {
                            IsSuccess = false,
                            IsAppLogout = true,
                            Message = "Session expired.",
                        };
                        return authRes;
                    }

                    // The user is loaded by primary key with the same Id string that the token
                    // rows store.
                    var appUser = await _db.RmsUsers
                        .FindAsync(request.Id);

                    if (appUser != null)
                    {
                        var authClaims = new List<Claim>
                        {
                            new(ClaimTypes.Name, appUser.Username),
                            new(ClaimTypes.Email, appUser.Email),
                            new(ClaimTypes.NameIdentifier, appUser.Id.ToString()),
                            new(ClaimTypes.Role, appUser.IsActive ? appUser.UserRole : UserRoles.WebInActiveAppUser),
                            new(ClaimTypes.GroupSid, appUser.BuildingId.ToString()),
                            new(ClaimTypes.UserData, appUser.IsLead.ToString())
                        };

                        var authSignInKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(
                            _authConfig.GetClientSecretValue<string>("Secret")
                        ));

                        var token = new JwtSecurityToken(
                            _authConfig.GetClientSecretValue<string>("ValidIssuer"),
                            _authConfig.GetClientSecretValue<string>("ValidAudience"),
                            authClaims,
                            expires: DateTime.Now.AddHours(_authConfig.GetClientSecretValue<double>("LiveExpiration")),
                            signingCredentials: new SigningCredentials(authSignInKey,
                                SecurityAlgorithms.HmacSha256Signature)
                        );

                        // A new seven-day refresh token is added on every renewal. The token just
                        // presented is neither deleted nor expired, so it stays usable until its
                        // own Expires passes.
                        var refreshToken = new RefreshToken
                        {
                            Expires = DateTime.UtcNow.AddDays(7), Created = DateTime.UtcNow,
                            UserId = appUser.Id.ToString()
                        };

                        await _db.RefreshTokens.AddAsync(refreshToken);
                        await _db.SaveChangesAsync();

                        var role = request.IsMobiRequest ? UserRoles.MobileUsers : UserRoles.Users;
                        
                        // Inactive users get InActiveAppUser, active inhabitants get
                        // InhabitantUser, and any other active user gets MobileUsers or Users
                        // depending on IsMobiRequest. Authenticate has no inhabitant case because
                        // it never signs inhabitants in.
                        authRes = new AuthenticationResponse
                        {
                            IsSuccess = true,
                            IsAppLogout = false,
                            Token = new JwtSecurityTokenHandler().WriteToken(token),
                            RefreshToken = refreshToken.Token,
                            Username = appUser.Username,
                            Email = appUser.Email,
                            Id = appUser.Id,
                            BuildingId = appUser.BuildingId,
                            IsLead = appUser.IsLead,
                            UserRole = appUser.IsActive ? appUser.IsInhabitant ? UserRoles.InhabitantUser :role : UserRoles.InActiveAppUser,
                            IsDefaultPassword = false,
                            Dob = Timestamp.FromDateTime(DateTime.SpecifyKind(appUser.Dob, DateTimeKind.Utc)),
                            MobileNumber = !string.IsNullOrEmpty(appUser.Mobile) ? appUser.Mobile : ""
                        };

                        return authRes;
                    }

                    // A token row whose user id no longer matches an RmsUsers row gets the same
                    // session-expired reply.
                    authRes = new AuthenticationResponse
                    {
                        IsSuccess = false,
                        IsAppLogout = true,
                        Message = "Session expired.",
                    };
                    return authRes;
                }
            }

            authRes = new AuthenticationResponse
            {
                IsSuccess = false,
                IsAppLogout = true,
                Message = "Session expired.",
            };
            return authRes;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(RefreshToken)}, Error Message : {ex.Message}");
            // Even an unexpected error sets IsAppLogout, and the message carries the full
            // exception text.
            authRes = new AuthenticationResponse
            {
                IsSuccess = false,
                IsAppLogout = true,
                Message = $"Error : {ex}"
            };
            return authRes;
        }
    }

    /// <summary>
    /// Sets IsActive to the requested value and expires all of the user's refresh tokens. The next
    /// RefreshToken call then fails with IsAppLogout, and the user must sign in again to get a
    /// token whose role reflects the new state. An unknown id still returns IsSuccess true.
    /// </summary>
    public override async Task<AccountActivateResponse> AccountActivate(AccountActivateRequest request,
        ServerCallContext context)
    {
        AccountActivateResponse authResponse;
        try
        {
            var rmsUser = await _db.RmsUsers.FindAsync(request.Id);

            if (rmsUser != null)
            {
                rmsUser.IsActive = request.IsActive;
                // UpdatedBy records the target user's own id, not the caller's.
                rmsUser.UpdatedBy = request.Id.ToString();
                rmsUser.UpdatedDate = DateTime.UtcNow;

                _db.Entry(rmsUser).State = EntityState.Modified;

                // Tokens are selected by the string form of the user id, which is the form
                // Authenticate and RefreshToken write into RefreshToken.UserId.
                var refreshDataList = await _db.RefreshTokens
                    .Where(x => x.UserId == request.Id.ToString())
                    .ToListAsync();

                if (refreshDataList.Count > 0)
                {
                    foreach (var refreshToken in refreshDataList)
                    {
                        // Setting Expires one minute in the past makes the Expires < UtcNow test
                        // in RefreshToken succeed at once. The user change and the token changes
                        // are written by the single SaveChangesAsync below.
                        refreshToken.Expires = DateTime.UtcNow.AddMinutes(-1);
                        _db.Entry(refreshToken).State = EntityState.Modified;
                    }
                }

                await _db.SaveChangesAsync();
            }

            authResponse = new AccountActivateResponse
            {
                IsSuccess = true
            };

            return authResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(AccountActivate)}, Error Message : {ex.Message}");
            authResponse = new AccountActivateResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return authResponse;
        }
    }

    /// <summary>
    /// Replaces the stored app token value and device type for the given user. An unknown UserId
    /// changes nothing and is still reported as success.
    /// </summary>
    public override async Task<DeviceTokenResponse> AppDeviceTokenUpdate(DeviceTokenRequest request,
        ServerCallContext context)
    {
        DeviceTokenResponse deviceTokenResponse;
        try
        {
            var appUser = await _db.RmsUsers.FindAsync(request.UserId);

            if (appUser != null)
            {
                appUser.AppTokenValue = request.TokenValue;
                appUser.DeviceType = request.DeviceType;
                appUser.UpdatedDate = DateTime.UtcNow;

                _db.Entry(appUser).State = EntityState.Modified;
                await _db.SaveChangesAsync();
            }

            deviceTokenResponse = new DeviceTokenResponse
            {
                IsSuccess = true
            };
            return deviceTokenResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(AppDeviceTokenUpdate)}, Error Message : {ex.Message}");
            deviceTokenResponse = new DeviceTokenResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return deviceTokenResponse;
        }
    }

    /// <summary>
    /// Deactivates the user by clearing IsActive; Update marks the whole entity modified. Refresh
    /// tokens are not touched here, so RefreshToken still renews the session, with InActiveAppUser
    /// in the reply and WebInActiveAppUser in the token. An unknown id still returns success.
    /// </summary>
    public override async Task<InactiveResponse> AppInactiveAccount(InactiveRequest request,
        ServerCallContext context)
    {
        InactiveResponse inactiveResponse;

        try
        {
            var appUser = await _db.RmsUsers.FindAsync(request.UserId);

            if (appUser != null)
            {
                appUser.IsActive = false;
                appUser.UpdatedDate = DateTime.UtcNow;

                _db.RmsUsers.Update(appUser);
                await _db.SaveChangesAsync();
            }
            
            inactiveResponse = new InactiveResponse
            {
                IsSuccess = true
            };

            return inactiveResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(AppInactiveAccount)}, Error Message : {ex.Message}");
            inactiveResponse = new InactiveResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return inactiveResponse;
        }
    }
}
