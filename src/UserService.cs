/*
 * Handles the gRPC user operations over TbUsers. These cover registering a user together with a
 * login row and a role row, overwriting a user's profile, reading one user, listing all users or
 * those of a residence and tower block, and deleting a user. Registration runs its three inserts
 * inside one database transaction, so a failure leaves none of them behind. Expiry dates travel as
 * strings: they are parsed with Convert.ToDateTime on write and formatted as yyyy-MM-dd on read.
 * Most methods catch exceptions and report them through the Result and Message fields of their
 * reply.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using Microsoft.AspNetCore.Authorization;
using RMS.GrpcService.Commons;
using RMS.Utility.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System;
using System.Security.Claims;
using RMS.GrpcService.Helper;

namespace RMS.GrpcService.Services;

public partial class UserService : RpcUser.RpcUserBase
{
    /// <summary>
    /// Stores the database context and auth configuration for the handlers; every handler works
    /// through _db.
    /// </summary>
    public UserService(AppDbContext db, AuthConfig authConfig)
    {
        _db = db;
        _authConfig = authConfig;
    }

    /// <summary>
    /// AllowAnonymous takes precedence over the Authorize attribute, so this call is accepted
    /// without an authenticated caller.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [AllowAnonymous]
    public override async Task<UserResponse> InsertUser(UserRequest request, ServerCallContext context)
    {
         // A null request returns Fail before any transaction is opened.
         if (request is null)
            {
                    return new UserResponse
                    {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: Argument is null",
                    };
            }
            try
            {   
                // The transaction is opened with await using. If any later step throws, it is
                // disposed without a commit and the user, login and role inserts are all rolled
                // back, even though each was already sent by its own SaveChangesAsync.
                await using var transaction = await _db.Database.BeginTransactionAsync().ConfigureAwait(false);
                // Status is set to StaticResource.PlUser, the same value GetAllResidentUsers
                // filters on, so a new user appears in that list for their residence and tower
                // block.
                TbUser newUser = new()
                {
                    Name = request.UserName,
                    FatherName = request.FatherName,
                    Nidnumber = request.Nidnumber,
                    TinNumber = request.TinNumber,
                    PassportNumber = request.PassportNumber,
                    UnitTypeId = request.UnitType,
                    Mobile = request.MobileNo,
                    Email = request.EmailAddress,
                    ResidenceId = request.ResidenceId,
                    TowerBlockId = request.TowerBlockId,
                    Status = StaticResource.PlUser,
                    InactiveTime = DateTime.UtcNow,
                    Address = request.ContactAddress,
                    AliasName = request.AliasName,
                    DefaultAddress = request.DefaultAddress,
                    Nidfile = request.Nidfile,
                    PassportFile = request.PassportFile,
                    TinFile = request.TinFile,
                    PassportCopyExpNotApp=request.PassportCopyExpNotApp,
                    NidcopyExpNotApp = request.NidcopyExpNotApp,
                    TincopyExpNotApp = request.TincopyExpNotApp
                    
                };

                     
                     // Each expiry date is parsed only when its string is non-empty; otherwise the
                     // property stays unset. Convert.ToDateTime follows the server's current
                     // culture and throws FormatException on text it cannot parse, which the catch
                     // reports as Fail with the transaction rolled back.
                     if(request.NidcopyExpDate.Length>0){
                        newUser.NidcopyExpDate = Convert.ToDateTime(request.NidcopyExpDate);
                     }
            
            
                    if(request.PassportCopyExpDate.Length>0){
                        newUser.PassportCopyExpDate = Convert.ToDateTime(request.PassportCopyExpDate);
                     }
            
            
                     if(request.TincopyExpDate.Length>0){
                        newUser.TincopyExpDate = Convert.ToDateTime(request.TincopyExpDate);
                     }
            

                // The first save inserts the user, and after it newUser.UserId holds the key the
                // database assigned, which the login row needs.
                await _db.TbUsers.AddAsync(newUser);
              
                await _db.SaveChangesAsync().ConfigureAwait(false);

                int lastId = newUser.UserId;
                
                // When no positive id comes back, the login and role rows are skipped, but the
                // user row is still committed below.
                if(lastId > 0){


                    // Serializing an int with System.Text.Json gives its plain digits, so 42
                    // becomes "42". contentLength is that length plus 20, which is 22 here, and
                    // every SHAHash.Generate call below receives it.
                    string idString = System.Text.Json.JsonSerializer.Serialize(lastId);

                               int contentLength = idString.Length + 20;
                            
                               // Path.Combine joins the id text and a generated string with the
                               // platform's directory separator, a slash on Linux or a backslash
                               // on Windows. The login id therefore always begins with the user's
                               // id.
                               string login_id = Path.Combine(idString,""+SHAHash.Generate(contentLength));
                            
                               string encPass = SHAHash.Generate(contentLength);

                    // EnPass is the login id followed by the string from a separate Generate call,
                    // and UserPassword comes from a third call.
                    TblUserLogin newLogin = new()
                    {
                        UserUnitId = newUser.UserId,
                        LoginId = login_id,
                        EnPass = login_id + encPass,
                        UserStatus = StaticResource.PlUser,
                        UserPassword = SHAHash.Generate(contentLength)
                    };

                    await _db.TblUserLogins.AddAsync(newLogin);
                    await _db.SaveChangesAsync().ConfigureAwait(false);

                    // AccessId is read after the second save for the same reason as UserId: the
                    // role row must point at the stored login.
                    int newLoginId = newLogin.AccessId;

                    if(newLoginId > 0){

                      // Links the new login to UserRoleId 0.
                      TblUserRole userInRole = new()
                      {
                          UserLoginId = newLoginId,
                          UserRoleId = 0
                      };

                    await _db.TblUserRoles.AddAsync(userInRole);
                    await _db.SaveChangesAsync().ConfigureAwait(false);

                    }
            }

              // Nothing from this call is durable until this commit, which runs after all saves
              // have succeeded.
              await transaction.CommitAsync().ConfigureAwait(false);
              return new UserResponse
              {
                 Result = StaticResource.Success,
                 Message = "Data Successfully Saved",
               };
            }
            catch (Exception ex)
            {
               // By the time this runs, the transaction has been disposed without a commit, so the
               // reply text describes a call that left no rows.
               return new UserResponse
               {
                   Result = StaticResource.Fail,
                   Message = "SomeThing wrong: "+ex.Message,
               };
            }
    }
    
    
     /// <summary>
     /// Overwrites a user's profile. Callers in the listed roles pass the attribute, and
     /// AuthHelper.IsAdminOr then decides for each request whether this caller may change this
     /// UserId.
     /// </summary>
     [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
     public override async Task<UserResponse> UpdateUser(UserRequest request, ServerCallContext context)
     {
         if (request is null)
            {
                    return new UserResponse
                    {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: Argument is null",
                    };
            }
            try
            {
                // The check receives the NameIdentifier claim type and the target id as text, "42"
                // for UserId 42. A false result returns Access denied without touching the
                // database.
                if (!AuthHelper.IsAdminOr(context, ClaimTypes.NameIdentifier, request.UserId.ToString()))
                {
                    return new UserResponse
                    {
                        Result = StaticResource.Fail,
                        Message = "SomeThing wrong: Access denied",
                    };
                }
                // The existence check uses AsNoTracking so that no TbUser with this key is
                // tracked. Otherwise the later Update of a new instance with the same key would
                // throw, because the context would already be tracking one.
                TbUser? tbUserItem = _db.TbUsers.AsNoTracking()
                                        .Where(i => i.UserId == request.UserId)
                                        .FirstOrDefault();
                if (tbUserItem is null)
                {
                    return new UserResponse
                    {
                        Result = StaticResource.Fail,
                        Message = "SomeThing wrong:  Id is null",
                    };
                }
                else
                {
                       
                        // Every column comes from the request. Empty date strings become null,
                        // clearing any stored date, and a bad date string throws into the catch.
                        // Status is reset to PlUser and InactiveTime to the current UTC time on
                        // every update.
                        TbUser tbUser = new()
                        {
                        UserId = request.UserId,
                        Name = request.UserName,
                        FatherName = request.FatherName,
                        Nidnumber = request.Nidnumber,
                        TinNumber = request.TinNumber,
                        PassportNumber = request.PassportNumber,
                        UnitTypeId = request.UnitType,
                        Mobile = request.MobileNo,
                        Email = request.EmailAddress,
                        ResidenceId = request.ResidenceId,
                        TowerBlockId = request.TowerBlockId,
                        Status = StaticResource.PlUser,
                        InactiveTime = DateTime.UtcNow,
                        Address = request.ContactAddress,
                        AliasName = request.AliasName,
                        DefaultAddress = request.DefaultAddress,
                        Nidfile = request.Nidfile,
                        PassportFile = request.PassportFile,
                        TinFile = request.TinFile,
                        NidcopyExpDate = request.NidcopyExpDate.Length > 0 ? Convert.ToDateTime(request.NidcopyExpDate) : null,
                        PassportCopyExpDate = request.PassportCopyExpDate.Length > 0 ? Convert.ToDateTime(request.PassportCopyExpDate) : null,
                        TincopyExpDate = request.TincopyExpDate.Length > 0 ? Convert.ToDateTime(request.TincopyExpDate) : null,
                        PassportCopyExpNotApp = request.PassportCopyExpNotApp,
                        NidcopyExpNotApp = request.NidcopyExpNotApp,
                        TincopyExpNotApp = request.TincopyExpNotApp
                        };

                        // Update marks every property of the detached entity as modified, so the
                        // UPDATE writes each column, including defaults for any TbUser property
                        // not set above.
                        _db.TbUsers.Update(tbUser);
                        await _db.SaveChangesAsync().ConfigureAwait(false);

                    return new UserResponse
                    {
                        Result = StaticResource.Success,
                        Message = "Data Updated successfully",
                    };
                }
               
                
            }
            catch (Exception ex)
            {
                return new UserResponse
                {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: "+ex.Message,
                };
            }
    }


/// <summary>
/// Reads one user as a UserRequest. Failure is signalled through its Result and Message fields
/// rather than a gRPC error, so callers must check Result even on a normal return.
/// </summary>
[Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
public override async Task<UserRequest> GetUserById(UserLookupModel request, ServerCallContext context)
    {
        if (request is null)
            {
                    return new UserRequest
                    {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: Argument is null",
                    };
            }
                try{
                
                  // Null file names become empty strings, and dates are formatted yyyy-MM-dd: a
                  // four-digit year, then a two-digit month and day. Missing not-applicable flags
                  // read as false.
                  var data= await _db.TbUsers
                  .Where(e=> e.UserId ==request.UserId)
                  .Select(u =>new  UserRequest 
                  {
                     UserId = u.UserId,
                     UserName = u.Name,
                     FatherName = u.FatherName,
                     Nidnumber = u.Nidnumber,
                     TinNumber = u.TinNumber,
                     PassportNumber = u.PassportNumber,
                     MobileNo = u.Mobile,
                     EmailAddress = u.Email,
                     ResidenceId = u.ResidenceId,
                     TowerBlockId = u.TowerBlockId,
                     UnitType = u.UnitTypeId,
                     ContactAddress = u.Address,
                     AliasName = u.AliasName,
                     DefaultAddress = u.DefaultAddress,
                     Nidfile = u.Nidfile != null ? u.Nidfile : "",
                     PassportFile = u.PassportFile != null ? u.PassportFile : "",
                     TinFile = u.TinFile != null ? u.TinFile : "",
                     NidcopyExpDate = u.NidcopyExpDate == null ? "" : Convert.ToDateTime(u.NidcopyExpDate).ToString("yyyy-MM-dd"),
                     PassportCopyExpDate = u.PassportCopyExpDate == null ? "" : Convert.ToDateTime(u.PassportCopyExpDate).ToString("yyyy-MM-dd"),
                     TincopyExpDate = u.TincopyExpDate == null ? "" : Convert.ToDateTime(u.TincopyExpDate).ToString("yyyy-MM-dd"),
                     NidcopyExpNotApp = u.NidcopyExpNotApp != null ? (bool) u.NidcopyExpNotApp : false,
                     PassportCopyExpNotApp = u.PassportCopyExpNotApp != null ? (bool) u.PassportCopyExpNotApp : false,
                     TincopyExpNotApp = u.TincopyExpNotApp != null ? (bool) u.TincopyExpNotApp : false
                  })
                  .FirstOrDefaultAsync()
                  .ConfigureAwait(false);

                // An id that matches no row gives a Fail message naming the id instead of an
                // exception.
                return data ?? new UserRequest
                {
                    Result = StaticResource.Fail,
                    Message = "Data with id " + request.UserId + " not found",
                };
               }
                catch(Exception ex){
                    return new UserRequest
                    {
                       Result = StaticResource.Fail,
                       Message = "SomeThing wrong: "+ex.Message,
                    };
                }

    }
    
    /// <summary>
    /// Returns every user with no filter and no ordering, so the order is whatever the database
    /// returns. There is no try here, so a query error reaches the caller as a gRPC error status.
    /// </summary>
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<UsersList> GetAllUsers(Empty request, ServerCallContext context)
    {
        // UnitType carries the related type's name, or an empty string when the user has none.
        var list= await _db.TbUsers
                .Select(u =>new UsersModel 
                  {
                     UserId = u.UserId,
                     UserName = u.Name,
                     FatherName = u.FatherName,
                     Nidnumber = u.Nidnumber,
                     TinNumber = u.TinNumber,
                     PassportNumber = u.PassportNumber,
                     MobileNo = u.Mobile,
                     EmailAddress = u.Email,
                     ResidenceId = u.ResidenceId,
                     TowerBlockId = u.TowerBlockId,
                     UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : "",
                     ContactAddress = u.Address,
                     AliasName = u.AliasName,
                     DefaultAddress = u.DefaultAddress,
                     Nidfile = u.Nidfile != null ? u.Nidfile : "",
                     PassportFile = u.PassportFile != null ? u.PassportFile : "",
                     TinFile = u.TinFile != null ? u.TinFile : "",
                     NidcopyExpDate = u.NidcopyExpDate == null ? "" : Convert.ToDateTime(u.NidcopyExpDate).ToString("yyyy-MM-dd"),
                     PassportCopyExpDate = u.PassportCopyExpDate == null ? "" : Convert.ToDateTime(u.PassportCopyExpDate).ToString("yyyy-MM-dd"),
                     TincopyExpDate = u.TincopyExpDate == null ? "" : Convert.ToDateTime(u.TincopyExpDate).ToString("yyyy-MM-dd"),
                     NidcopyExpNotApp = u.NidcopyExpNotApp != null ? (bool)u.NidcopyExpNotApp : false,
                     PassportCopyExpNotApp = u.PassportCopyExpNotApp != null ? (bool)u.PassportCopyExpNotApp : false,
                     TincopyExpNotApp = u.TincopyExpNotApp != null ? (bool)u.TincopyExpNotApp : false
                  })
                  .ToListAsync()
                  .ConfigureAwait(false);
   
   
               // Users is a repeated protobuf field without a setter, which is why each model is
               // added in a loop.
               UsersList usersList = new UsersList();

               foreach (UsersModel user in list)
               {
                   usersList.Users.Add(user);
               }

               return usersList;
    }
    
    /// <summary>
    /// Lists the users of one residence and tower block whose Status is PlUser, highest UserId
    /// first.
    /// </summary>
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
     public override async Task<UsersList> GetAllResidentUsers(ResidenceUserLookupModel request, ServerCallContext context)
     {
        if (request is null)
            {
                    return new UsersList
                    {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: Argument is null",
                    };
            }
       
        try
        {
             // OrderByDescending on the projected UserId is translated into the SQL query, so the
             // sort happens in the database; ids 3, 10 and 7 come back as 10, 7, 3.
             var users= await _db.TbUsers
                .Where(l => l.ResidenceId == request.ResidenceIdFk && l.TowerBlockId == request.TowerBlockIdFk && l.Status ==StaticResource.PlUser )
                .Select(u=>new UsersModel 
                {
                    UserId = u.UserId,
                     UserName = u.Name,
                     FatherName = u.FatherName,
                     Nidnumber = u.Nidnumber,
                     TinNumber = u.TinNumber,
                     PassportNumber = u.PassportNumber,
                     MobileNo = u.Mobile,
                     EmailAddress = u.Email,
                     ResidenceId = u.ResidenceId,
                     TowerBlockId = u.TowerBlockId,
                     UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : "",
                     ContactAddress = u.Address,
                     AliasName = u.AliasName,
                     DefaultAddress = u.DefaultAddress,
                     Nidfile = u.Nidfile != null ? u.Nidfile : "",
                     PassportFile = u.PassportFile != null ? u.PassportFile : "",
                     TinFile = u.TinFile != null ? u.TinFile : "",
                     NidcopyExpDate = u.NidcopyExpDate == null ? "" : Convert.ToDateTime(u.NidcopyExpDate).ToString("yyyy-MM-dd"),
                     PassportCopyExpDate = u.PassportCopyExpDate == null ? "" : Convert.ToDateTime(u.PassportCopyExpDate).ToString("yyyy-MM-dd"),
                     TincopyExpDate = u.TincopyExpDate == null ? "" : Convert.ToDateTime(u.TincopyExpDate).ToString("yyyy-MM-dd"),
                     NidcopyExpNotApp = u.NidcopyExpNotApp != null ? (bool)u.NidcopyExpNotApp : false,
                     PassportCopyExpNotApp = u.PassportCopyExpNotApp != null ? (bool)u.PassportCopyExpNotApp : false,
                     TincopyExpNotApp = u.TincopyExpNotApp != null ? (bool)u.TincopyExpNotApp : false
                })
                .OrderByDescending(u=>u.UserId)
                .ToListAsync()
                .ConfigureAwait(false);
                
                 // A residence and tower block with no matching users yield an empty list with no
                 // Fail flag.
                 UsersList list = new UsersList();

               foreach (UsersModel user in users)
               {
                   list.Users.Add(user);
               }

               return list;
            
            
        }
        catch(Exception ex)
        {
            // Errors come back inside an otherwise empty UsersList with Result set to Fail.
            return new UsersList
            {
                Result = StaticResource.Fail,
                Message = "SomeThing wrong: "+ex.Message,
            };
         }
    }
    
     /// <summary>
     /// Deletes the TbUsers row with the given id and returns Fail when that id does not exist.
     /// </summary>
     [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
     public override async Task<UserResponse> DeleteUser(UserLookupModel request, ServerCallContext context)
     {

        // The synchronous lookup returns a tracked entity, so Remove can mark it deleted without
        // reattaching it.
        TbUser? deleteItem = _db.TbUsers
                .Where(u => u.UserId == request.UserId)
                .FirstOrDefault();

            if (deleteItem is null)
            {
                return new UserResponse
                {
                    Result = StaticResource.Fail,
                    Message = "Data with id " + request.UserId + " not found",
                };
            }

            // Only the TbUsers row is removed here; the method does nothing itself with the login
            // and role rows that InsertUser created. A database error during the save is not
            // caught and reaches the caller as a gRPC error status.
            _db.TbUsers
                .Remove(deleteItem);
            await _db.SaveChangesAsync()
                .ConfigureAwait(false);


            return new UserResponse
            {
                Result = StaticResource.Success,
                Message = "Data Deleted successfully",
            };
     }
}
