/*
 * Serves gRPC calls that create, edit, list, fetch and soft-delete announcements and their
 * attached documents, reading and writing through the shared _db context. Insert and update first
 * reject a validity date that is not after today. They then save the announcement row, and only
 * afterwards pass its Id to the document helpers. Descriptions are stored gzip-compressed by
 * StringExtension.ToGzip and are decompressed with FromGzip on every read path. Each read maps
 * entities to AnnouncementResponse objects, loads their documents by id and wraps both with
 * GetAnnouncementsList. Every method catches exceptions, logs them, and returns a failure or empty
 * result instead of a gRPC error.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Extensions;
using RMS.GrpcService.Helper;
using RMS.GrpcService.Models;
using RMS.Utility.Constants;
using RMS.Utility.Logs;
using RMS.Utility.Models;
using System.Security.Claims;

namespace RMS.GrpcService.Services;

public partial class AnnouncementService : RpcAnnouncement.RpcAnnouncementBase
{
    /// <summary>
    /// Receives the database context and auth configuration through dependency injection and keeps
    /// them in fields that all methods of this partial class share.
    /// </summary>
    public AnnouncementService(AppDbContext db, AuthConfig authConfig)
    {
        _db = db;
        _authConfig = authConfig;
    }

    /// <summary>
    /// Only the three administrative roles may create announcements. The attribute lists the roles
    /// as one comma-separated string, and a caller holding any one of them passes.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<AnnouncementResponse> InsertAnnouncement(AnnouncementRequest request,
        ServerCallContext context)
    {
        AnnouncementResponse annResponse;
        try
        {
            // Compares calendar dates in server local time, so the earliest accepted validity date
            // is tomorrow. With today's date D, ValidityDate D fails the <= test and D+1 passes.
            // The publication date is not checked.
            if (request.ValidityDate.ToDateTime().Date <= DateTime.Now.Date)
            {
                annResponse = new AnnouncementResponse
                {
                    IsSuccess = false,
                    Message = "Announcement insert validity date should be greater than or equal to tomorrow."
                };
                return annResponse;
            }

            // AnnouncementType arrives as text, and int.Parse throws on non-numeric input; the
            // catch then returns IsSuccess false. The request's user is written to both CreatedBy
            // and UpdatedBy, and CreatedBy later drives the ownership check in UpdateAnnouncement
            // and the per-user listings.
            var announcement = new Announcement
            {
                AnnouncePublicationDate = request.PublicationDate.ToDateTime(),
                AnnouncementType = int.Parse(request.AnnouncementType),
                ValidityDate = request.ValidityDate.ToDateTime(),
                Title = request.Title,
                RelatedToGov = request.RelatedToGov,
                RelatedToConstruction = request.RelatedToConstruction,
                RelatedToInhabitant = request.RelatedToInhabitant,
                IsUrgent = request.IsUrgent,
                Description = StringExtension.ToGzip(request.Description),
                UpdatedDate = DateTime.UtcNow,
                UpdatedBy = request.UserId,
                CreatedBy = request.UserId,
            };
            
            // Saving first commits the announcement, so the Id passed to UploadDocuments belongs
            // to a stored row. If the upload then throws, the saved announcement stays and the
            // caller still gets a failure response.
            await _db.Announcements.AddAsync(announcement);
            await _db.SaveChangesAsync();

            await UploadDocuments(announcement.Id, request.DocPath, request.UserId);
            
            annResponse = new AnnouncementResponse
            {
                IsSuccess = true,
                Message = ""
            };

            return annResponse;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, while the response carries the full text of
            // ex.ToString(), including the stack trace.
            LogWriter.LogError($"Method : {nameof(InsertAnnouncement)}, Error Message : {ex.Message}");
            annResponse = new AnnouncementResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return annResponse;
        }
    }

    /// <summary>
    /// Unlike insert, plain User callers are admitted here; whether they may touch a given record
    /// is decided inside the method.
    /// </summary>
    [Authorize(Roles =
        $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin},{UserRoles.User}")]
    public override async Task<AnnouncementResponse> UpdateAnnouncement(AnnouncementRequest request,
        ServerCallContext context)
    {
        AnnouncementResponse annResponse;
        try
        {
            // Same rule as on insert: the new validity date must fall on a calendar day after
            // today's local date.
            if (request.ValidityDate.ToDateTime().Date <= DateTime.Now.Date)
            {
                annResponse = new AnnouncementResponse
                {
                    IsSuccess = false,
                    Message = "Announcement update validity date should be greater than or equal to tomorrow."
                };
                return annResponse;
            }

            // FindAsync looks the row up by primary key. A missing row gets the same not-found
            // reply as a caller who fails AuthHelper.IsAdminOr against the NameIdentifier claim
            // and the record's CreatedBy, so the two cases cannot be told apart from the response.
            Announcement? announcement = await _db.Announcements.FindAsync(request.Id);
            if (announcement == null ||
                !AuthHelper.IsAdminOr(context, ClaimTypes.NameIdentifier, announcement.CreatedBy))
            {
                annResponse = new AnnouncementResponse
                {
                    IsSuccess = false,
                    Message = "Announcement not found."
                };
                return annResponse;
            }

            if (announcement != null)
            {
                announcement.AnnouncePublicationDate = request.PublicationDate.ToDateTime();
                announcement.AnnouncementType = int.Parse(request.AnnouncementType);
                announcement.ValidityDate = request.ValidityDate.ToDateTime();
                announcement.Title = request.Title;
                announcement.RelatedToGov = request.RelatedToGov;
                announcement.RelatedToConstruction = request.RelatedToConstruction;
                announcement.RelatedToInhabitant = request.RelatedToInhabitant;
                announcement.IsUrgent = request.IsUrgent;
                // The description is recompressed on every update, keeping it in the gzip form
                // that the read methods decompress.
                announcement.Description = StringExtension.ToGzip(request.Description);
                announcement.UpdatedDate = DateTime.UtcNow;
                announcement.UpdatedBy = request.UserId;

                // Setting the state to Modified makes EF write every mapped column, not only the
                // ones assigned above. CreatedBy keeps its loaded value, so ownership survives the
                // update.
                _db.Entry(announcement).State = EntityState.Modified;
                await _db.SaveChangesAsync();

                // Document changes run only after the announcement fields are saved.
                // GetDocsFromMeta builds the items to add from DocPath, the user and the deleted
                // ids, and AddDocuments attaches them to request.Id. An exception here leaves the
                // field changes already committed while the reply reports failure.
                var meta = await GetDocsFromMeta(request.DocPath, request.UserId, request.DeletedDocIds);
                if (meta.Count > 0)
                {
                    await AddDocuments(request.Id, meta);
                }

                // Removal runs after any additions, and only when the client listed at least one
                // document id.
                if (request.DeletedDocIds.Count > 0)
                {
                    await RemoveDocuments(request.DeletedDocIds);
                }
            }

            annResponse = new AnnouncementResponse
            {
                IsSuccess = true,
                Message = ""
            };

            return annResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(UpdateAnnouncement)}, Error Message : {ex.Message}");
            annResponse = new AnnouncementResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return annResponse;
        }
    }

    /// <summary>
    /// Returns an AnnouncementRequest because GetAnnouncementsList folds the single
    /// AnnouncementResponse and its documents into that message type. A missing id or any exception
    /// yields an empty AnnouncementRequest.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<AnnouncementRequest> GetAnnouncementById(AnnouncementLookupModel request,
        ServerCallContext context)
    {
        AnnouncementRequest annRequest = new();
        try
        {
            // The anonymous wrapper holds the whole entity as data. FirstOrDefaultAsync yields
            // null when no row has this Id.
            var announcement = await (from data in _db.Announcements
                                      where data.Id == request.Id
                                      select new
                                      {
                                          data
                                      }).FirstOrDefaultAsync();

            if (announcement != null)
            {
                // Stored dates are tagged DateTimeKind.Utc without conversion, because
                // Timestamp.FromDateTime throws for any other kind; the wall-clock value passes
                // through unchanged. UserId reports the creator, not the last editor.
                AnnouncementResponse annResponse = new()
                {
                    Id = announcement.data.Id,
                    PublicationDate = Timestamp.FromDateTime(DateTime.SpecifyKind(announcement.data.AnnouncePublicationDate, DateTimeKind.Utc)),
                    AnnouncementType = announcement.data.AnnouncementType.ToString(),
                    ValidityDate = Timestamp.FromDateTime(DateTime.SpecifyKind(announcement.data.ValidityDate, DateTimeKind.Utc)),
                    Title = announcement.data.Title,
                    RelatedToGov = announcement.data.RelatedToGov,
                    RelatedToConstruction = announcement.data.RelatedToConstruction,
                    RelatedToInhabitant = announcement.data.RelatedToInhabitant,
                    IsUrgent = announcement.data.IsUrgent,
                    Description = StringExtension.FromGzip(announcement.data.Description),
                    UserId = announcement.data.CreatedBy
                };

                // Documents are loaded by announcement id in a separate query, and
                // GetAnnouncementsList merges them with the response.
                var docs = await GetAnnouncementDocuments(request.Id);
                annRequest = await GetAnnouncementsList(annResponse, docs);
            }

            return annRequest;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(GetAnnouncementById)}, Error Message : {ex.Message}");
            return annRequest;
        }
    }

    /// <summary>
    /// Lists the records of AnnouncementType 1 that were created by request.UserId.
    /// GetNoticeByUserId runs the same flow for type 0. The user is taken from the request body,
    /// not from the caller's claims.
    /// </summary>
    [Authorize(Roles =
        $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin},{UserRoles.User}")]
    public override async Task<AnnouncementsList> GetAnnouncementByUserId(AnnouncementRequest request,
        ServerCallContext context)
    {
        AnnouncementsList announcementsList = new();
        try
        {
            // Creator and type are filtered in the database. Each returned row is then converted
            // in memory, including gzip decompression of its description.
            var announcements = await (from data in _db.Announcements
                                       where data.CreatedBy == request.UserId && data.AnnouncementType == 1
                                       select new
                                       {
                                           data
                                       }).ToListAsync();

            // When no rows match, the method returns an empty AnnouncementsList without querying
            // documents.
            if (announcements.Count > 0)
            {
                List<AnnouncementResponse> announcementList = new();
                announcements.ForEach(x =>
                {
                    announcementList.Add(new AnnouncementResponse
                    {
                        Id = x.data.Id,
                        PublicationDate = Timestamp.FromDateTime(DateTime.SpecifyKind(x.data.AnnouncePublicationDate, DateTimeKind.Utc)),
                        AnnouncementType = x.data.AnnouncementType.ToString(),
                        ValidityDate = Timestamp.FromDateTime(DateTime.SpecifyKind(x.data.ValidityDate, DateTimeKind.Utc)),
                        Title = x.data.Title,
                        RelatedToGov = x.data.RelatedToGov,
                        RelatedToConstruction = x.data.RelatedToConstruction,
                        RelatedToInhabitant = x.data.RelatedToInhabitant,
                        IsUrgent = x.data.IsUrgent,
                        Description = StringExtension.FromGzip(x.data.Description),
                        UserId = x.data.CreatedBy
                    });
                });

                // All matching ids go to one GetAnnouncementDocuments call, so the documents for
                // the whole list are requested together rather than per announcement.
                // GetAnnouncementsList then combines them with the responses.
                var docs = await GetAnnouncementDocuments(announcements.Select(x => x.data.Id).ToList());
                announcementsList = await GetAnnouncementsList(announcementList, docs);
            }

            return announcementsList;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(GetAnnouncementByUserId)}, Error Message : {ex.Message}");
            return announcementsList;
        }
    }

    /// <summary>
    /// Same flow as GetAnnouncementByUserId, filtered to AnnouncementType 0.
    /// </summary>
    [Authorize(Roles =
        $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin},{UserRoles.User}")]
    public override async Task<AnnouncementsList> GetNoticeByUserId(AnnouncementRequest request,
        ServerCallContext context)
    {
        AnnouncementsList announcementsList = new();
        try
        {
            var announcements = await (from data in _db.Announcements
                                       where data.CreatedBy == request.UserId && data.AnnouncementType == 0
                                       select new
                                       {
                                           data
                                       }).ToListAsync();

            if (announcements.Count > 0)
            {
                List<AnnouncementResponse> announcementList = new();
                announcements.ForEach(x =>
                {
                    announcementList.Add(new AnnouncementResponse
                    {
                        Id = x.data.Id,
                        PublicationDate = Timestamp.FromDateTime(DateTime.SpecifyKind(x.data.AnnouncePublicationDate, DateTimeKind.Utc)),
                        AnnouncementType = x.data.AnnouncementType.ToString(),
                        ValidityDate = Timestamp.FromDateTime(DateTime.SpecifyKind(x.data.ValidityDate, DateTimeKind.Utc)),
                        Title = x.data.Title,
                        RelatedToGov = x.data.RelatedToGov,
                        RelatedToConstruction = x.data.RelatedToConstruction,
                        RelatedToInhabitant = x.data.RelatedToInhabitant,
                        IsUrgent = x.data.IsUrgent,
                        Description = StringExtension.FromGzip(x.data.Description),
                        UserId = x.data.CreatedBy
                    });
                });

                var docs = await GetAnnouncementDocuments(announcements.Select(x => x.data.Id).ToList());
                announcementsList = await GetAnnouncementsList(announcementList, docs);
            }

            return announcementsList;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(GetNoticeByUserId)}, Error Message : {ex.Message}");
            return announcementsList;
        }
    }

    /// <summary>
    /// Returns at most one document: the row whose AnnouncementId and UniqueFileName both match,
    /// with the file's full bytes read from FilePath on the local file system. A missing row yields
    /// an empty model. A missing or unreadable file throws, and the catch also yields an empty
    /// model.
    /// </summary>
    public override async Task<AnnouncementDocsModel> GetAnnouncementDocById(AnnouncementDocLookupModel request,
        ServerCallContext context)
    {
        AnnouncementDocsModel annDocModel = new();
        try
        {
            var annDoc = await (from items in _db.AnnouncementDocuments
                                where items.AnnouncementId == request.AnnouncementId &&
                                      items.UniqueFileName == request.DocId
                                select new
                                {
                                    items
                                }).FirstOrDefaultAsync();

            if (annDoc != null)
            {
                // The download name joins the stored FileName with the extension of FilePath, e.g.
                // FileName "minutes" and a FilePath ending in ".pdf" give "minutes.pdf". The whole
                // file is held in memory and then copied into the message by ByteString.CopyFrom.
                AnnouncementDocsRes ann = new()
                {
                    AnnouncementDocId = annDoc.items.UniqueFileName,
                    AnnouncementDocContent = Google.Protobuf.ByteString.CopyFrom(await System.IO.File.ReadAllBytesAsync(annDoc.items.FilePath)),
                    AnnouncementDocName = $"{annDoc.items.FileName}{Path.GetExtension(annDoc.items.FilePath)}"
                };

                annDocModel.AnnouncementDocs.Add(ann);
            }

            return annDocModel;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(GetAnnouncementDocById)}, Error Message : {ex.Message}");
            return annDocModel;
        }
    }

    /// <summary>
    /// Lists every announcement of one type for administrators. ResAnnouncementTypeId must be
    /// numeric text; otherwise int.Parse throws and the catch returns an empty list.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<AnnouncementsList> GetAllAnnouncements(ResAnnouncementLookupModel request,
        ServerCallContext context)
    {
        AnnouncementsList announcementsList = new();
        try
        {
            var announcements = await (from data in _db.Announcements
                                       where data.AnnouncementType ==
                                             int.Parse(request.ResAnnouncementTypeId)
                                       select new
                                       {
                                           data
                                       }).ToListAsync();

            if (announcements.Count > 0)
            {
                List<AnnouncementResponse> announcementList = new();
                announcements.ForEach(x =>
                {
                    announcementList.Add(new AnnouncementResponse
                    {
                        Id = x.data.Id,
                        PublicationDate = Timestamp.FromDateTime(DateTime.SpecifyKind(x.data.AnnouncePublicationDate, DateTimeKind.Utc)),
                        AnnouncementType = x.data.AnnouncementType.ToString(),
                        ValidityDate = Timestamp.FromDateTime(DateTime.SpecifyKind(x.data.ValidityDate, DateTimeKind.Utc)),
                        Title = x.data.Title,
                        RelatedToGov = x.data.RelatedToGov,
                        RelatedToConstruction = x.data.RelatedToConstruction,
                        RelatedToInhabitant = x.data.RelatedToInhabitant,
                        IsUrgent = x.data.IsUrgent,
                        Description = StringExtension.FromGzip(x.data.Description),
                        UserId = x.data.CreatedBy
                    });
                });

                var docs = await GetAnnouncementDocuments(announcements.Select(x => x.data.Id).ToList());
                announcementsList = await GetAnnouncementsList(announcementList, docs);
            }

            return announcementsList;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(GetAllAnnouncements)}, Error Message : {ex.Message}");
            return announcementsList;
        }
    }

    /// <summary>
    /// Soft delete: the row stays, and only IsDeleted and the audit fields change. An unknown id
    /// still returns IsSuccess true, so repeating the call with the same id reports success each
    /// time.
    /// </summary>
    [Authorize(Roles = $"{UserRoles.SuperAdministrator},{UserRoles.Administrator},{UserRoles.ManagementAdmin}")]
    public override async Task<AnnouncementResponse> DeleteAnnouncement(AnnouncementLookupModel request,
        ServerCallContext context)
    {
        AnnouncementResponse annResponse;
        try
        {
            var announcement = await _db.Announcements.FindAsync(request.Id);

            if (announcement != null)
            {
                announcement.UpdatedDate = DateTime.UtcNow;
                announcement.UpdatedBy = request.UserId;
                announcement.IsDeleted = true;

                _db.Entry(announcement).State = EntityState.Modified;
                await _db.SaveChangesAsync();
            }

            annResponse = new AnnouncementResponse
            {
                IsSuccess = true,
                Message = ""
            };

            return annResponse;
        }
        catch (Exception ex)
        {
            LogWriter.LogError($"Method : {nameof(DeleteAnnouncement)}, Error Message : {ex.Message}");
            annResponse = new AnnouncementResponse
            {
                IsSuccess = false,
                Message = $"Error : {ex}"
            };
            return annResponse;
        }
    }
}
