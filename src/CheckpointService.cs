/*
 * Exposes checkpoint records and checkpoint visits over gRPC. Each handler checks the caller
 * through AuthHelper.IsAuthorizedByHeaders, turns the protobuf request into a CheckpointVisitModel
 * or CheckpointModel, calls that model's async data method, and maps the result back into a
 * protobuf reply. Encrypted identifiers from the client go through Cipher.Decrypt before they
 * reach the model layer. Each handler's catch turns an exception inside its try block into a fixed
 * BadRequest reply with an empty token. Successful reads also carry ErrorModel.NothingFound in
 * their error list, so a non-empty error list alone does not mark a failure.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using Microsoft.IdentityModel.Tokens;
using RMS.Utility.Models;
using RMS.GrpcService.Helper;
using RMS.Utility.Enums;
using Microsoft.AspNetCore.Authorization;

namespace RMS.GrpcService.Services
{
    /// <summary>
    /// Implements the RpcCheckpoint service with one override per RPC. The class keeps no fields,
    /// so nothing is shared between calls and each handler works only from its request and call
    /// context.
    /// </summary>
    public class CheckpointService : RpcCheckpoint.RpcCheckpointBase
    {
        /// <summary>
        /// The injected database context and auth config are not kept. Handlers reach data through
        /// the model classes' own async methods.
        /// </summary>
        public CheckpointService(AppDbContext db, AuthConfig authConfig) : base() { }
        /// <summary>
        /// Updates an existing visit. The request's image ids become ImagesModel entries that carry
        /// only an id, the remaining visit fields are copied across one to one, and the update runs
        /// only after the Role.Admins header check passes.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard")]
        public override async Task<CheckpointResponse> CheckpointVisit(CheckpointVisitRequest request, ServerCallContext context)
        {
            var lst = new List<ImagesModel>();
            // Default reply, returned only when the header check fails. It is created with
            // NothingFound and Forbidden is appended later, so a refused caller receives both
            // errors.
            var response = new CheckpointResponse
            {
                IsSuccess = false,
                Token = request.Token,
                Errors = { ErrorModel.NothingFound },
                GoTo = false
            };
            // Each id in ImageIds becomes its own ImagesModel, in request order. An empty ImageIds
            // gives an empty list rather than null.
            foreach (var item in request.ImageIds)
            {
                var img = new ImagesModel
                {
                    Id = item
                };
                lst.Add(img);
            }
            // Built before the try block. An exception thrown by ParseDateTimePerfectly on
            // StartTime or EndTime therefore escapes the handler and is not turned into the
            // BadRequest reply.
            var checkpointvisit = new CheckpointVisitModel
            {
                Id = request.Id,
                AccountId = request.AccountId,
                CheckpointId = request.CheckpointId,
                ImageModels = lst,
                IsActive = request.IsActive,
                IsVerified = request.IsVerified,
                IsBlackListReport = request.IsBlackListReport,
                IsCrimeReport = request.IsCrimeReport,
                CrimeTitle = request.CrimeTitle,
                CrimeDescription = request.CrimeDescription,
                VehicleType = request.VehicleType,
                TransType = request.TransType,
                VehicleColor = request.VehicleColor,
                PlateNumber = request.PlateNumber,
                Direction = request.Direction,
                Mileage = request.Mileage,
                ChasisNo = request.ChasisNo,
                DepartedFor = request.DepartedFor,
                HasBeenTo = request.HasBeenTo,
                RefferedTo = request.RefferedTo,
                StartTime = StrLib.ParseDateTimePerfectly(request.StartTime),
                EndTime = StrLib.ParseDateTimePerfectly(request.EndTime)
            };

            try
            {
                // Role.Admins narrows the header check. The returned object carries IsAuthorized,
                // Token, AccessToken and the caller's Id; the other handlers pass that Id through
                // Cipher.Decrypt before using it.
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }
                // These values matter only for the default reply. The success reply below is built
                // fresh: it echoes request.Token and does not set AccessToken.
                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;
                // The visit update receives the decrypted form of the token sent in the request,
                // not the token returned by the header check.
                var result = await checkpointvisit.UpdateCheckpointVisitAsync(PRIRIMEX.SERVICE.Cipher.Decrypt(request.Token));
                return new CheckpointResponse
                {
                    Token = request.Token,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors },
                    GoTo = result.GoTo
                };
            }
            catch
            {
                // Reached on any exception inside the try block, such as a failed decrypt or a
                // failing model call. The reply then has an empty token, IsSuccess false and
                // BadRequest.
                return new CheckpointResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Creates a visit from a CheckpointRequest. Blank start or end times default to the
        /// current UTC time, and the creator is the authorized caller's decrypted id rather than
        /// anything the client sends.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard")]
        public override async Task<CheckpointResponse> InsertCheckpoint(CheckpointRequest request, ServerCallContext context)
        {
            var response = new CheckpointResponse
            {
                IsSuccess = false,
                Token = request.Token,
                Errors = { ErrorModel.NothingFound },
                GoTo = false
            };

            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }
                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;
                // Example: a StartTime of "" or "   " gives DateTime.UtcNow. Any non-blank text
                // goes to ParseDateTimePerfectly, and an exception there lands in the BadRequest
                // catch because this line sits inside the try.
                DateTime stime = !string.IsNullOrWhiteSpace(request.StartTime) ? StrLib.ParseDateTimePerfectly(request.StartTime!) : DateTime.UtcNow;
                DateTime etime = !string.IsNullOrWhiteSpace(request.EndTime) ? StrLib.ParseDateTimePerfectly(request.EndTime!) : DateTime.UtcNow;

                // Only the residence, account, checkpoint, unit, time and attendee fields are set
                // here. The vehicle, crime-report and image fields keep whatever defaults
                // CheckpointVisitModel gives them.
                var checkpointmodel = new CheckpointVisitModel
                {
                    ResidenceId = request.ResidenceId,
                    AccountId = request.AccountId,
                    CheckpointId = request.CheckpointId,
                    UnitId = request.UnitId,
                    StartTime = stime,
                    EndTime = etime,
                    CreatedById = PRIRIMEX.SERVICE.Cipher.Decrypt(auth.Id),
                    CreatedTime = DateTime.UtcNow,
                    UnitNumber = request.UnitNumber,
                    AttendedPersonName = request.AttendedPersonName
                };

                // The model instance is passed to its own insert method as the record to write.
                var result = await checkpointmodel.InsertCheckpointAsync(checkpointmodel);
                // Unlike CheckpointVisit, this reply carries the AccessToken from the header check
                // alongside the echoed request token.
                return new CheckpointResponse
                {
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors },
                    GoTo = result.GoTo
                };
            }
            catch
            {
                return new CheckpointResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Rewrites a visit by Id using the same field mapping as InsertCheckpoint. The header
        /// check here passes no role set, so IsAuthorizedByHeaders applies its default role
        /// handling.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<CheckpointResponse> UpdateCheckpoint(CheckpointRequest request, ServerCallContext context)
        {
            var response = new CheckpointResponse
            {
                IsSuccess = false,
                Token = request.Token,
                Errors = { ErrorModel.NothingFound },
                GoTo = false
            };

            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }
                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;
                // Blank times fall back to DateTime.UtcNow here too. An update that omits EndTime
                // therefore sends the current time, not the stored one.
                DateTime stime = !string.IsNullOrWhiteSpace(request.StartTime) ? StrLib.ParseDateTimePerfectly(request.StartTime!) : DateTime.UtcNow;
                DateTime etime = !string.IsNullOrWhiteSpace(request.EndTime) ? StrLib.ParseDateTimePerfectly(request.EndTime!) : DateTime.UtcNow;

                // CreatedById and CreatedTime are filled from the current caller and the current
                // clock on every update. Whether the store keeps or ignores them is decided by
                // UpdateCheckpointAsync.
                var checkpointmodel = new CheckpointVisitModel
                {
                    Id = request.Id,
                    ResidenceId = request.ResidenceId,
                    AccountId = request.AccountId,
                    CheckpointId = request.CheckpointId,
                    UnitId = request.UnitId,
                    StartTime = stime,
                    EndTime = etime,
                    CreatedById = PRIRIMEX.SERVICE.Cipher.Decrypt(auth.Id),
                    CreatedTime = DateTime.UtcNow,
                    UnitNumber = request.UnitNumber,
                    AttendedPersonName = request.AttendedPersonName
                };

                // UpdateCheckpointAsync receives request.Token exactly as sent. The
                // CheckpointVisit handler decrypts its token before passing it on, but this one
                // does not.
                var result = await checkpointmodel.UpdateCheckpointAsync(request.Token);
                // Echoes request.Id so the client can match the reply to the record it changed.
                return new CheckpointResponse
                {
                    Id = request.Id,
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors },
                    GoTo = result.GoTo
                };
            }
            catch
            {
                return new CheckpointResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }

        /// <summary>
        /// Loads one visit by its decrypted id and flattens it into a CheckpointVisitRequest
        /// message, which serves here as the reply type. The image ids and image names are sent as
        /// two parallel lists.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard")]
        public override async Task<CheckpointVisitRequest> GetVisiteCheckpointById(CheckpointRequest request, ServerCallContext context)
        {
            try
            {
                // Role.AllRoles accepts a wider set of roles than the Role.Admins check used by
                // the write handlers.
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.AllRoles);
                if (!auth.IsAuthorized)
                {
                    return new CheckpointVisitRequest
                    {
                        Token = request.Token,
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                var checkpoint = new CheckpointModel();
                // isByPassGoTo is true only when there is no call context. For a normal gRPC call
                // the context is present, so the flag is false.
                var checkpointvisit = await checkpoint.GetCheckpointVisitByIdAsync(
                    PRIRIMEX.SERVICE.Cipher.Decrypt(request.Id),
                    isByPassGoTo: context == null);
                // The null-forgiving operators only silence compiler warnings. A protobuf string
                // property throws when assigned null, so a null field from the model ends in the
                // BadRequest catch. The list handlers avoid this with ?? string.Empty.
                return new CheckpointVisitRequest
                {
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    ImageIds = { (from c in checkpointvisit.ImageModels select c.Id).ToList() },
                    ImageNames = { (from c in checkpointvisit.ImageModels select c.Name).ToList() },
                    Id = checkpointvisit.Id,
                    AccountId = checkpointvisit.AccountId,
                    AccountType = checkpointvisit.AccountType,
                    AccountName = checkpointvisit.AccountName,
                    CheckpointId = checkpointvisit.CheckpointId,
                    CheckpointModelName = checkpointvisit.CheckpointModelName!,
                    CheckpointLocation = checkpointvisit.CheckpointLocation!,
                    CheckpointCompanyName = checkpointvisit.CheckpointCompanyName!,
                    IsActive = checkpointvisit.IsActive,
                    IsVerified = checkpointvisit.IsVerified,
                    IsBlackListReport = checkpointvisit.IsBlackListReport,
                    IsCrimeReport = checkpointvisit.IsCrimeReport,
                    CrimeTitle = checkpointvisit.CrimeTitle,
                    CrimeDescription = checkpointvisit.CrimeDescription,
                    VehicleType = checkpointvisit.VehicleType!,
                    TransType = checkpointvisit.TransType!,
                    VehicleColor = checkpointvisit.VehicleColor!,
                    PlateNumber = checkpointvisit.PlateNumber!,
                    Direction = checkpointvisit.Direction!,
                    Mileage = checkpointvisit.Mileage!,
                    ChasisNo = checkpointvisit.ChasisNo!,
                    DepartedFor = checkpointvisit.DepartedFor!,
                    HasBeenTo = checkpointvisit.HasBeenTo!,
                    RefferedTo = checkpointvisit.RefferedTo!,
                    ResidenceType = checkpointvisit.ResidenceType!,
                    UnitId = checkpointvisit.UnitId,
                    UnitNumber = checkpointvisit.UnitNumber,
                    AttendedPersonName = checkpointvisit.AttendedPersonName,
                    BlockId = checkpointvisit.BlockId,
                    BlockName = checkpointvisit.BlockName,
                    SectorId = checkpointvisit.SectorId!,
                    SectorName = checkpointvisit.SectorName!,
                    StartTime = StrLib.ParseToStandardString(checkpointvisit.StartTime),
                    EndTime = StrLib.ParseToStandardString(checkpointvisit.EndTime),
                    Name = checkpointvisit.Name,
                    CNICNo = checkpointvisit.CNICNo!,
                    CellNo = checkpointvisit.CellNo,
                    GmcNo = checkpointvisit.GmcNo,
                    ImageId = checkpointvisit.ImageId,
                    CardNumber = checkpointvisit.CardNumber,
                    CreatedById = checkpointvisit.CreatedById,
                    CreatedByName = checkpointvisit.CreatedByName!,
                    CreateDateTime = StrLib.ParseToStandardString(checkpointvisit.CreatedTime),
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                // The failure reply has no AccessToken and no visit data. Only the empty token,
                // BadRequest and GoTo are set.
                return new CheckpointVisitRequest
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Reads one checkpoint by decrypted id. Each optional string falls back to the empty
        /// string because protobuf string fields reject null. CreatedTime is rendered with
        /// DateTime.ToString, so its text follows the server's current culture, and an unset time
        /// becomes an empty string.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard")]
        public override async Task<CheckpointRequest> GetCheckpointById(CheckpointLookupModel request, ServerCallContext context)
        {
            try
            {
                // Role.AllRoles is used here as in GetVisiteCheckpointById, so any recognised role
                // passes the header check.
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.AllRoles);
                if (!auth.IsAuthorized)
                {
                    return new CheckpointRequest
                    {
                        Token = request.Token,
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                // isByPassGoTo follows the same rule as in GetVisiteCheckpointById.
                var checkpoint = new CheckpointModel();
                var checkpointModel = await checkpoint.GetCheckpointByIdAsync(
                    PRIRIMEX.SERVICE.Cipher.Decrypt(request.Id),
                    isByPassGoTo: context == null);
                return new CheckpointRequest
                {
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    Id = checkpointModel.Id,
                    AccountId = checkpointModel.AccountId ?? string.Empty,
                    AccountName = checkpointModel.AccountName ?? string.Empty,
                    CheckpointLocation = checkpointModel.CheckpointLocation ?? string.Empty,
                    CheckpointModelName = checkpointModel.CheckpointModelName ?? string.Empty,
                    CheckpointName = checkpointModel.CheckpointName ?? string.Empty,
                    ImageId = checkpointModel.ImageId ?? string.Empty,
                    BlockId = checkpointModel.BlockId ?? string.Empty,
                    BlockName = checkpointModel.BlockName ?? string.Empty,
                    CompanyName = checkpointModel.CompanyName ?? string.Empty,
                    IsActive = checkpointModel.IsActive,
                    ResidenceId = checkpointModel.ResidenceId ?? string.Empty,
                    ResidenceType = checkpointModel.ResidenceType ?? string.Empty,
                    CreatedById = checkpointModel.CreatedById ?? string.Empty,
                    CreatedByName = checkpointModel.CreatedByName ?? string.Empty,
                    CreatedTime = checkpointModel.CreatedTime?.ToString() ?? string.Empty,
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                return new CheckpointRequest
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Lists checkpoints, optionally filtered by account type, account and residence. The
        /// filters travel on a CheckpointModel instance, and its GetAllCheckpointsAsync reads them
        /// from its own properties.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<CheckpointsList> GetAllCheckpoints(ResCheckpointLookupModel request, ServerCallContext context)
        {
            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    return new CheckpointsList
                    {
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                // MaxResults falls back to AppConstants.DefaultMaxResult only when the request
                // field is null. Blank filter strings become null so the query skips them. The
                // account and residence ids are decrypted first, while AccountType is passed on as
                // plain text.
                var checkpoint = new CheckpointModel
                {
                    MaxResults = request.MaxResults != null ? request.MaxResults : AppConstants.DefaultMaxResult,
                    AccountType = !string.IsNullOrWhiteSpace(request.AccountType) ? request.AccountType : null,
                    AccountId = !string.IsNullOrWhiteSpace(request.AccountId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.AccountId) : null,
                    ResidenceId = !string.IsNullOrWhiteSpace(request.ResidenceId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.ResidenceId) : null,
                };

                var checkpoints = await checkpoint.GetAllCheckpointsAsync();

                // Every row gets its own NothingFound marker, and the list gets one more, matching
                // the single-item readers. An empty query result gives an empty Checkpoints
                // collection, not an error.
                return new CheckpointsList
                {
                    Checkpoints =
                    {
                        checkpoints.Select(x => new CheckpointRequest
                        {
                            Id = x.Id,
                            AccountId = x.AccountId ?? string.Empty,
                            AccountName = x.AccountName ?? string.Empty,
                            CheckpointLocation = x.CheckpointLocation ?? string.Empty,
                            CheckpointModelName = x.CheckpointModelName ?? string.Empty,
                            CheckpointName = x.CheckpointName ?? string.Empty,
                            ImageId = x.ImageId ?? string.Empty,
                            BlockId = x.BlockId ?? string.Empty,
                            BlockName = x.BlockName ?? string.Empty,
                            CompanyName = x.CompanyName ?? string.Empty,
                            IsActive = x.IsActive,
                            ResidenceId = x.ResidenceId ?? string.Empty,
                            ResidenceType = x.ResidenceType ?? string.Empty,
                            CreatedById = x.CreatedById ?? string.Empty,
                            CreatedByName = x.CreatedByName ?? string.Empty,
                            CreatedTime = x.CreatedTime?.ToString() ?? string.Empty,
                            Errors = { ErrorModel.NothingFound },
                            GoTo = false
                        }).ToList()
                    },
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                // Any exception, including a failed decrypt of a filter id, returns an empty list
                // with BadRequest.
                return new CheckpointsList
                {
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }

        /// <summary>
        /// Pages through visits with optional filters. Unlike GetAllVisiteCheckpoints, it takes a
        /// page size, a page number and a time window, and it converts the residence type text into
        /// the ResidenceType enum.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<VisiteCheckpointsList> GetAllVisiteFilterCheckpoints(CheckpointVisitRequest request, ServerCallContext context)
        {
            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    return new VisiteCheckpointsList
                    {
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                var checkpoint = new CheckpointModel();

                // Non-positive values fall back to defaults. A PageSize of 0 or -5 gives 100 rows
                // per page, and a CurrentPage of 0 gives page 1; positive values pass unchanged.
                int pageSize = request.PageSize > 0 ? request.PageSize : 100;
                int currentPage = request.CurrentPage > 0 ? request.CurrentPage : 1;
                // Starts at ResidenceType.Null. Only the nine names matched below change it.
                ResidenceType residenceType = Utility.Enums.ResidenceType.Null;

                // Each comparison trims and lowercases the text first, so " Sector " and "SECTOR"
                // both give ResidenceType.Sector. Any other text, including the empty string,
                // keeps the starting value.
                if (request.ResidenceType != null)
                {
                    if (request.ResidenceType.Trim().ToLower().Equals("society"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Society;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("sector"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Sector;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("block"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Block;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("mauza"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Mauza;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("campus"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Campus;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("cantonment"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Cantonment;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("official"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Official;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("enterprise"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Enterprise;
                    }
                    else if (request.ResidenceType.Trim().ToLower().Equals("committee"))
                    {
                        residenceType = Utility.Enums.ResidenceType.Committee;
                    }
                }

                // createdById, unitId and checkpointId are always null here, and isActive is
                // always true. AccountType goes through Enum.Parse, which is case-sensitive and
                // throws on a name it does not know, so such input ends as BadRequest. The
                // residence type is sent only when the enum value is not zero; otherwise null is
                // sent. Both times are parsed even when blank, with no UtcNow fallback.
                var checkpointvisits = await checkpoint.GetAllVisitsAsyncFilter(pageSize, currentPage,
                    residenceId: !string.IsNullOrWhiteSpace(request.ResidenceId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.ResidenceId) : null,
                    blockId: !string.IsNullOrWhiteSpace(request.BlockId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.BlockId) : null,
                    sectorId: !string.IsNullOrWhiteSpace(request.SectorId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.SectorId) : null,
                    accountId: !string.IsNullOrWhiteSpace(request.AccountId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.AccountId) : null,
                    createdById: null,
                    unitId: null,
                    checkpointId: null,
                    accountType: !string.IsNullOrWhiteSpace(request.AccountType) ? (AccountType)Enum.Parse(typeof(AccountType), request.AccountType) : null,
                    unitNumber: !string.IsNullOrWhiteSpace(request.UnitNumber) ? request.UnitNumber : null,
                    residenceType: residenceType != 0 ? residenceType : null,
                    isActive: true,
                    startTime: StrLib.ParseDateTimePerfectly(request.StartTime),
                    endTime: StrLib.ParseDateTimePerfectly(request.EndTime));

                // Each visit becomes its own CheckpointVisitRequest. Optional strings fall back to
                // the empty string, and the three times are formatted with
                // StrLib.ParseToStandardString.
                return new VisiteCheckpointsList
                {
                    VisitCheckpoints =
                    {
                        checkpointvisits.Select(x => new CheckpointVisitRequest
                        {
                            Id = x.Id,
                            ImageId = x.ImageId ?? string.Empty,
                            ImageName = x.ImageName ?? string.Empty,
                            AccountId = x.AccountId ?? string.Empty,
                            AccountType = x.AccountType ?? string.Empty,
                            AccountName = x.AccountName ?? string.Empty,
                            CheckpointId = x.CheckpointId ?? string.Empty,
                            CheckpointModelName = x.CheckpointModelName ?? string.Empty,
                            CheckpointLocation = x.CheckpointLocation ?? string.Empty,
                            CheckpointCompanyName = x.CheckpointCompanyName ?? string.Empty,
                            IsActive = x.IsActive,
                            IsVerified = x.IsVerified,
                            IsBlackListReport = x.IsBlackListReport,
                            IsCrimeReport = x.IsCrimeReport,
                            CrimeTitle = x.CrimeTitle ?? string.Empty,
                            CrimeDescription = x.CrimeDescription ?? string.Empty,
                            VehicleType = x.VehicleType ?? string.Empty,
                            TransType = x.TransType ?? string.Empty,
                            VehicleColor = x.VehicleColor ?? string.Empty,
                            PlateNumber = x.PlateNumber ?? string.Empty,
                            Direction = x.Direction ?? string.Empty,
                            Mileage = x.Mileage ?? string.Empty,
                            ChasisNo = x.ChasisNo ?? string.Empty,
                            DepartedFor = x.DepartedFor ?? string.Empty,
                            HasBeenTo = x.HasBeenTo ?? string.Empty,
                            RefferedTo = x.RefferedTo ?? string.Empty,
                            ResidenceType = x.ResidenceType ?? string.Empty,
                            UnitId = x.UnitId ?? string.Empty,
                            UnitNumber = x.UnitNumber ?? string.Empty,
                            AttendedPersonName = x.AttendedPersonName ?? string.Empty,
                            BlockId = x.BlockId ?? string.Empty,
                            BlockName = x.BlockName ?? string.Empty,
                            SectorId = x.SectorId ?? string.Empty,
                            SectorName = x.SectorName ?? string.Empty,
                            StartTime = StrLib.ParseToStandardString(x.StartTime),
                            EndTime = StrLib.ParseToStandardString(x.EndTime),
                            Name = x.Name ?? string.Empty,
                            CNICNo = x.CNICNo ?? string.Empty,
                            CellNo = x.CellNo ?? string.Empty,
                            GmcNo = x.GmcNo ?? string.Empty,
                            CardNumber = x.CardNumber,
                            CreatedByName = x.CreatedByName ?? string.Empty,
                            CreateDateTime = StrLib.ParseToStandardString(x.CreatedTime),
                            Errors = { ErrorModel.NothingFound },
                            GoTo = false
                        }).ToList()
                    },
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                return new VisiteCheckpointsList
                {
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }

        /// <summary>
        /// Lists visits without paging. It is limited by MaxResults and can be filtered by account
        /// type and account; the row mapping is the same as in GetAllVisiteFilterCheckpoints.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<VisiteCheckpointsList> GetAllVisiteCheckpoints(ResCheckpointLookupModel request, ServerCallContext context)
        {
            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    return new VisiteCheckpointsList
                    {
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                // Here AccountType stays a string and is not parsed into an enum, so unknown text
                // reaches the query instead of throwing. No residence filter is passed.
                var checkpoint = new CheckpointModel
                {
                    MaxResults = request.MaxResults != null ? request.MaxResults : AppConstants.DefaultMaxResult,
                    AccountType = !string.IsNullOrWhiteSpace(request.AccountType) ? request.AccountType : null,
                    AccountId = !string.IsNullOrWhiteSpace(request.AccountId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.AccountId) : null
                };

                var checkpointvisits = await checkpoint.GetAllVisitsAsync();

                return new VisiteCheckpointsList
                {
                    VisitCheckpoints =
                    {
                        checkpointvisits.Select(x => new CheckpointVisitRequest
                        {
                            Id = x.Id,
                            ImageId = x.ImageId ?? string.Empty,
                            ImageName = x.ImageName ?? string.Empty,
                            AccountId = x.AccountId ?? string.Empty,
                            AccountType = x.AccountType ?? string.Empty,
                            AccountName = x.AccountName ?? string.Empty,
                            CheckpointId = x.CheckpointId ?? string.Empty,
                            CheckpointModelName = x.CheckpointModelName ?? string.Empty,
                            CheckpointLocation = x.CheckpointLocation ?? string.Empty,
                            CheckpointCompanyName = x.CheckpointCompanyName ?? string.Empty,
                            IsActive = x.IsActive,
                            IsVerified = x.IsVerified,
                            IsBlackListReport = x.IsBlackListReport,
                            IsCrimeReport = x.IsCrimeReport,
                            CrimeTitle = x.CrimeTitle ?? string.Empty,
                            CrimeDescription = x.CrimeDescription ?? string.Empty,
                            VehicleType = x.VehicleType ?? string.Empty,
                            TransType = x.TransType ?? string.Empty,
                            VehicleColor = x.VehicleColor ?? string.Empty,
                            PlateNumber = x.PlateNumber ?? string.Empty,
                            Direction = x.Direction ?? string.Empty,
                            Mileage = x.Mileage ?? string.Empty,
                            ChasisNo = x.ChasisNo ?? string.Empty,
                            DepartedFor = x.DepartedFor ?? string.Empty,
                            HasBeenTo = x.HasBeenTo ?? string.Empty,
                            RefferedTo = x.RefferedTo ?? string.Empty,
                            ResidenceType = x.ResidenceType ?? string.Empty,
                            UnitId = x.UnitId ?? string.Empty,
                            UnitNumber = x.UnitNumber ?? string.Empty,
                            AttendedPersonName = x.AttendedPersonName ?? string.Empty,
                            BlockId = x.BlockId ?? string.Empty,
                            BlockName = x.BlockName ?? string.Empty,
                            SectorId = x.SectorId ?? string.Empty,
                            SectorName = x.SectorName ?? string.Empty,
                            StartTime = StrLib.ParseToStandardString(x.StartTime),
                            EndTime = StrLib.ParseToStandardString(x.EndTime),
                            Name = x.Name ?? string.Empty,
                            CNICNo = x.CNICNo ?? string.Empty,
                            CellNo = x.CellNo ?? string.Empty,
                            GmcNo = x.GmcNo ?? string.Empty,
                            CardNumber = x.CardNumber,
                            CreatedByName = x.CreatedByName ?? string.Empty,
                            CreateDateTime = StrLib.ParseToStandardString(x.CreatedTime),
                            Errors = { ErrorModel.NothingFound },
                            GoTo = false
                        }).ToList()
                    },
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                return new VisiteCheckpointsList
                {
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Removes a checkpoint by its decrypted id. The default reply starts with an empty token,
        /// so a refused caller gets neither a token nor an access token back.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<CheckpointResponse> DeleteCheckpoint(CheckpointLookupModel request, ServerCallContext context)
        {
            var response = new CheckpointResponse
            {
                IsSuccess = false,
                Token = string.Empty,
                Errors = { ErrorModel.NothingFound },
                GoTo = false
            };

            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }

                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;
                // Decrypted once and used both on the model and as the argument, so the two ids
                // always agree. A decrypt failure goes to the catch before anything is deleted.
                var id = PRIRIMEX.SERVICE.Cipher.Decrypt(request.Id);
                var checkpoint = new CheckpointModel
                {

                    Id = id
                };
                var result = await checkpoint.DeleteCheckpointAsync(id);

                // The reply echoes the request's token rather than the one from the header check,
                // and it carries no AccessToken.
                return new CheckpointResponse
                {
                    Token = request.Token,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors },
                    GoTo = result.GoTo
                };
            }
            catch
            {
                return new CheckpointResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
    }
}
