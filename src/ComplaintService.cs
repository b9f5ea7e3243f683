/*
 * Handles complaints and their documents over gRPC. Insert and update first write a
 * ComplaintModel, and only if that succeeds do they write attachments and comments through
 * ComplaintDocsModel. No step here undoes the complaint write when the document write then fails.
 * The readers combine one complaint with two document lookups, one for comments and one for
 * overview attachments, each keyed by a LookupTypes name. New complaint numbers are built from the
 * current count of complaints, and exceptions inside each try block come back as BadRequest with
 * an empty token.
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
    /// Implements the RpcComplaint service with one override per RPC. The class keeps no fields, so
    /// nothing is shared between calls.
    /// </summary>
    public class ComplaintService : RpcComplaint.RpcComplaintBase
    {
        public ComplaintService(AppDbContext db, AuthConfig authConfig) : base() { }
        /// <summary>
        /// Creates a complaint with a generated number and Open status, then stores any attachments
        /// and comments sent with it.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<ComplaintResponse> InsertComplaint(ComplaintRequest request, ServerCallContext context)
        {
            // Every new complaint starts with the Open status, stored as the enum member's name
            // text.
            LookupTypes status = LookupTypes.Open;
            var complaintLookup = new ComplaintLookupModel();
            // Runs before the header check and outside the try block. An exception from this count
            // query reaches the caller as a gRPC error rather than as BadRequest.
            var getcomplaints = await complaintLookup.GetAllComplaintsAsync();
            string complaintNo;
            // Example: with 4 existing rows the number is "CN", then the current UTC year, then 5.
            // With no rows, or when the count query reports failure, it ends in 1 instead. The
            // literal 1 is appended as text because the left side is already a string, while
            // Rows.Count + 1 is in parentheses and is added as a number first.
            if (getcomplaints.IsSuccess)
            {
                if(getcomplaints.Rows.Count > 0)
                {
                    complaintNo = "CN" + DateTime.UtcNow.Year + (getcomplaints.Rows.Count + 1);
                }
                else
                {
                    complaintNo = "CN" + DateTime.UtcNow.Year + 1;
                }
                
            }
            else
            {
                complaintNo = "CN" + DateTime.UtcNow.Year + 1;
            }
            
            try
            {
                // StatusValueId is always set to Open here, whatever status the request carries.
                var complaintmodel = new ComplaintModel
                {
                    TransId = request.TransId,
                    Title = request.Title,
                    ImageId = request.ImageId,
                    ImagealtId = request.ImagealtId,
                    Description = request.Description,
                    StatusValueId = status.ToString(),
                    CategoryValueId = request.CategoryValueId,
                    NatureofComplaintValueId = request.NatureofComplaintValueId,
                    ComplaintNo = complaintNo

                };

                var response = new ComplaintResponse
                {
                    IsSuccess = false,
                    Token = request.Token,
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };


                // This header check passes no role set, so IsAuthorizedByHeaders applies its
                // default role handling.
                var auth = await AuthHelper.IsAuthorizedByHeaders(context);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }

                var result = await complaintmodel.InsertComplaintAsync(complaintmodel);
                if (result.IsSuccess)
                {
                    // Documents are written only when at least one of the two lists has items. If
                    // one list is empty, it then maps to an empty collection.
                    if (!request.Attachments.IsNullOrEmpty() || !request.Comments.IsNullOrEmpty())
                    {
                        // Every attachment and comment must carry a ComplaintId message. If one is
                        // missing, reading .Id throws and the call returns BadRequest even though
                        // the complaint row has already been inserted.
                        var complaint_docs = new ComplaintDocsModel
                        {
                            ComplaintAttachments = { request.Attachments.Select(a => new ComplaintDocAttachments
                            {
                                Id = a.Id,
                                FileId = a.FileId,
                                ComplaintId = new ComplaintModel { Id = a.ComplaintId.Id },
                                FileAlt = a.FileAlt,
                                FilePath = a.FilePath
                            }).ToList() },

                            ComplaintComments = { request.Comments.Select(a => new ComplaintDocComment
                            {
                                Id = a.Id,
                                MaterialType = a.MaterialType,
                                AccountId = a.AccountId,
                                ComplaintId = new ComplaintModel { Id = a.ComplaintId.Id },
                                Comment = a.Comment
                            }).ToList() },
                        };
                        // response.Token still holds request.Token at this point, because
                        // auth.Token is copied into it only later. The second argument, true, is
                        // passed only from the insert path.
                        var complaintdocsRes = await complaint_docs.UpdateComplaintDocAsync(response.Token, true);
                        if (!complaintdocsRes.IsSuccess)
                        {
                            // A failed document write returns the default reply. That reply
                            // carries NothingFound plus the document errors, and no AccessToken.
                            response.Errors.Add(complaintdocsRes.Errors);
                            return response;
                        }
                    }
                }
                else
                {
                    response.Errors.Add(result.Errors);
                    return response;
                }


                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;


                // The reply leaves GoTo unset, so the protobuf default of false is sent.
                return new ComplaintResponse
                {
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors }
                };
            }
            catch
            {
                return new ComplaintResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Follows the same flow as InsertComplaint but skips the numbering and the forced status.
        /// The client's StatusValueId is stored, and UpdateComplaintAsync receives the raw request
        /// token.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<ComplaintResponse> UpdateComplaint(ComplaintRequest request, ServerCallContext context)
        {
            try
            {
                var complaintmodel = new ComplaintModel
                {
                    Id = request.Id,
                    TransId = request.TransId,
                    Title = request.Title,
                    ImageId = request.ImageId,
                    ImagealtId = request.ImagealtId,
                    Description = request.Description,
                    StatusValueId = request.StatusValueId,
                    CategoryValueId = request.CategoryValueId,
                    NatureofComplaintValueId = request.NatureofComplaintValueId
                };

                var response = new ComplaintResponse
                {
                    IsSuccess = false,
                    Token = request.Token,
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };


                var auth = await AuthHelper.IsAuthorizedByHeaders(context);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }

                var result = await complaintmodel.UpdateComplaintAsync(request.Token);
                if (result.IsSuccess)
                {
                    if (!request.Attachments.IsNullOrEmpty() || !request.Comments.IsNullOrEmpty())
                    {
                        var complaint_docs = new ComplaintDocsModel
                        {
                            ComplaintAttachments = { request.Attachments.Select(a => new ComplaintDocAttachments
                            {
                                Id = a.Id,
                                FileId = a.FileId,
                                ComplaintId = new ComplaintModel { Id = a.ComplaintId.Id },
                                FileAlt = a.FileAlt,
                                FilePath = a.FilePath
                            }).ToList() },

                            ComplaintComments = { request.Comments.Select(a => new ComplaintDocComment
                            {
                                Id = a.Id,
                                MaterialType = a.MaterialType,
                                AccountId = a.AccountId,
                                ComplaintId = new ComplaintModel { Id = a.ComplaintId.Id },
                                Comment = a.Comment
                            }).ToList() },
                        };
                        // Called without the second argument that the insert path passes.
                        var complaintdocsRes = await complaint_docs.UpdateComplaintDocAsync(response.Token);
                        if (!complaintdocsRes.IsSuccess)
                        {
                            response.Errors.Add(complaintdocsRes.Errors);
                            return response;
                        }
                    }
                }
                else
                {
                    response.Errors.Add(result.Errors);
                    return response;
                }

                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;


                return new ComplaintResponse
                {
                    Id = request.Id,
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors }
                };
            }
            catch
            {
                return new ComplaintResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Returns one complaint with its comments and overview attachments. Each comes from its
        /// own GetComplaintDocsByIdAsync call, with OtherParams set to a LookupTypes name.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<ComplaintRequest> GetComplaintById(ComplaintLookupModel request, ServerCallContext context)
        {
            try
            {

                var auth = await AuthHelper.IsAuthorizedByHeaders(context);
                if (!auth.IsAuthorized)
                {
                    return new ComplaintRequest
                    {
                        Token = request.Token,
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                var complaint = new ComplaintModel();
                var complaintModels = await complaint.GetComplaintByIdAsync(
                    PRIRIMEX.SERVICE.Cipher.Decrypt(request.Id));
                // Keyed by complaintModels.Id as returned by the store, not by the decrypted
                // request id.
                var complaintcommentLookup = new ComplaintLookupModel
                {
                    Id = complaintModels.Id,
                    OtherParams = LookupTypes.Comments.ToString()

                };
                var complaintoverviewLookup = new ComplaintLookupModel
                {
                    Id = complaintModels.Id,
                    OtherParams = LookupTypes.Overview.ToString()
                };
                  
                // The two lookups run one after the other. Attachments are taken only from the
                // overview result and comments only from the comments result.
                var complaintcomments = await complaintcommentLookup.GetComplaintDocsByIdAsync();
                var complaintoverview = await complaintoverviewLookup.GetComplaintDocsByIdAsync();


                // Title, the value ids, ComplaintNo and CreatedById have no empty-string fallback.
                // A null in any of them throws on assignment and ends in the BadRequest catch.
                var response = new ComplaintRequest
                {
                    Token = request.Token,
                    Id = complaintModels.Id,
                    Title = complaintModels.Title,
                    ImageId = complaintModels.ImageId ?? string.Empty,
                    ImagealtId = complaintModels.ImagealtId ?? string.Empty,
                    Description = complaintModels.Description ?? string.Empty,
                    StatusValueId = complaintModels.StatusValueId,
                    CategoryValueId = complaintModels.CategoryValueId,
                    NatureofComplaintValueId = complaintModels.NatureofComplaintValueId,
                    TransId = complaintModels.TransId,
                    ComplaintNo = complaintModels.ComplaintNo,
                    CreatedById = complaintModels.CreatedById,
                    CreatedByName = complaintModels.CreatedByName ?? string.Empty,
                    CreatedTime = complaintModels.CreatedTime?.ToString() ?? string.Empty,
                    Attachments = { complaintoverview.ComplaintAttachments.Select(a => new ComplaintAttachments
                    {
                        Id = a.Id,
                        FileId = a.FileId,
                        FileAlt = a.FileAlt ?? string.Empty,
                    })},
                    Comments = { complaintcomments.ComplaintComments.Select(a => new ComplaintCommentslist
                    {
                        Id = a.Id,
                        MaterialType = a.MaterialType,
                        MaterialName = a.MaterialName ?? string.Empty,
                        Comment = a.Comment,
                        AccountId = a.AccountId,
                        AccountName = a.AccountName ?? string.Empty
                    })}
                };

                if (auth.IsAuthorized)
                {
                    response.AccessToken = auth.AccessToken;
                    response.Errors.Add(ErrorModel.NothingFound);
                    response.GoTo = false;
                }
                else
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    response.GoTo = false;
                }

                return response;
            }
            catch
            {
                return new ComplaintRequest
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }

        /// <summary>
        /// No role attribute sits on this method, so access rests on the header check with
        /// Role.AllRoles. The request's OtherParams is passed through unchanged as the lookup's
        /// OtherParams, the same field that GetComplaintById fills with LookupTypes names.
        /// </summary>
        public override async Task<ComplaintDocsModel> GetComplaintDocById(ComplaintDocLookupModel request, ServerCallContext context)
        {
            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.AllRoles);
                if (!auth.IsAuthorized)
                {
                    return new ComplaintDocsModel
                    {
                        Errors = { ErrorModel.Forbidden }
                    };
                }

                var complaintlookup = new ComplaintLookupModel
                {
                    Id = PRIRIMEX.SERVICE.Cipher.Decrypt(request.ComplaintId),
                    OtherParams = request.OtherParams,
                };

                var complaintdoc = await complaintlookup.GetComplaintDocsByIdAsync();

                // The reply sets Token but no AccessToken and no error list. Attachments carry a
                // FilePath here, which the GetComplaintById mapping leaves out.
                return new ComplaintDocsModel
                {
                    Token = request.Token,
                    ComplaintAttachments = { complaintdoc.ComplaintAttachments.Select(x => new ComplaintDocAttachments
                    {
                        Id = x.Id,
                        FileId = x.FileId,
                        FileAlt = x.FileAlt ?? string.Empty,    
                        FilePath = x.FilePath ?? string.Empty
                    }).ToList() },

                    ComplaintComments = { complaintdoc.ComplaintComments.Select(x => new ComplaintDocComment
                    {
                        Id= x.Id,
                        Comment = x.Comment,
                        MaterialName = x.MaterialName ?? string.Empty,
                        MaterialType = x.MaterialType,
                        AccountName = x.AccountName ?? string.Empty,
                        AccountType= x.AccountType ?? string.Empty
                    }).ToList() },
                };
            }
            catch
            {
                return new ComplaintDocsModel
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }

        /// <summary>
        /// Returns image and account details for one complaint record. The header check passes no
        /// role set.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<ComplaintImageResponse> GetComplaintImageByAccountId(ComplaintImageRequest request, ServerCallContext context)
        {
            try
            {

                var auth = await AuthHelper.IsAuthorizedByHeaders(context);
                if (!auth.IsAuthorized)
                {
                    return new ComplaintImageResponse
                    {
                        Token = request.Token,
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                var complaint = new ComplaintModel();
                // The key given to GetComplaintImageByAccountIdAsync is the decrypted ResidenceId
                // field of the request.
                var complaintModels = await complaint.GetComplaintImageByAccountIdAsync(
                    PRIRIMEX.SERVICE.Cipher.Decrypt(request.ResidenceId));


                var response = new ComplaintImageResponse
                {
                    Token = request.Token,
                    Id = complaintModels.Id,
                    Title = complaintModels.Title,
                    ImageId = complaintModels.ImageId ?? string.Empty,
                    ImagealtId = complaintModels.ImagealtId ?? string.Empty,
                    AccountName = complaintModels.AccountName,
                    AccountId = complaintModels.AccountId,
                    AccountType = complaintModels.AccountType
                };

                if (auth.IsAuthorized)
                {
                    response.AccessToken = auth.AccessToken;
                    response.Errors.Add(ErrorModel.NothingFound);
                    response.GoTo = false;
                }
                else
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    response.GoTo = false;
                }

                return response;
            }
            catch
            {
                return new ComplaintImageResponse
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Runs no header check, so the role attribute alone governs access and the reply carries
        /// no tokens. Only MaxResults is read from the request, falling back to
        /// AppConstants.DefaultMaxResult when null.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<ComplaintsList> GetAllComplaints(ResComplaintLookupModel request, ServerCallContext context)
        {
            try
            {
                var complaint = new ComplaintModel
                {
                    MaxResults = request.MaxResults != null ? request.MaxResults : AppConstants.DefaultMaxResult,
                };

                var complaints = await complaint.GetAllComplaintsAsync();

                return new ComplaintsList
                {
                    Complaints =
                    {
                        complaints.Select(x => new ComplaintRequest
                        {
                            Id = x.Id,
                            ImageId = x.ImageId ?? string.Empty,
                            ImageName = x.ImageName ?? string.Empty,
                            Title = x.Title,
                            StatusValueId = x.StatusValueId,
                            StatusValueName = x.StatusValueName ?? string.Empty,
                            CategoryValueId = x.CategoryValueId,
                            CategoryValueName = x.CategoryValueName ?? string.Empty,
                            NatureofComplaintValueId= x.NatureofComplaintValueId,
                            NatureofComplaintValueName = x.NatureofComplaintValueName ?? string.Empty,
                            ComplaintNo = x.ComplaintNo,
                            CreatedById = x.CreatedById,
                            CreatedByGmcNo = x.CreatedByGmcNo ?? string.Empty,
                            CreatedByName = x.CreatedByName ?? string.Empty,
                            CreatedTime = x.CreatedTime?.ToString() ?? string.Empty,
                            EmployeeName = x.EmployeeName ?? string.Empty,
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
                return new ComplaintsList
                {
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Filtered listing with no header check, like GetAllComplaints. Blank filter strings
        /// become null so they drop out of the query.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<ComplaintsList> GetFiltterAllComplaints(ComplaintRequest request, ServerCallContext context)
        {
            try
            {
                // The time window uses StrLib.ParseDateTime rather than the ParseDateTimePerfectly
                // used by the checkpoint handlers. Title, ComplaintNo and the value ids are passed
                // as sent, without decrypting.
                var complaint = new ComplaintModel
                {
                    MaxResults = request.MaxResults != null ? request.MaxResults : AppConstants.DefaultMaxResult,
                    Title = !string.IsNullOrWhiteSpace(request.Title) ? request.Title : null,
                    ComplaintNo = !string.IsNullOrWhiteSpace(request.ComplaintNo) ? request.ComplaintNo : null,
                    CategoryValueId = !string.IsNullOrWhiteSpace(request.CategoryValueId) ? request.CategoryValueId : null,
                    NatureofComplaintValueId = !string.IsNullOrWhiteSpace(request.NatureofComplaintValueId) ? request.NatureofComplaintValueId : null,
                    StatusValueId = !string.IsNullOrWhiteSpace(request.StatusValueId) ? request.StatusValueId : null,
                    StartTime = StrLib.ParseDateTime(request.StartTime),
                    EndTime = StrLib.ParseDateTime(request.EndTime)

                };

                var complaints = await complaint.GetAllFiltterComplaintsAsync();

                return new ComplaintsList
                {
                    Complaints =
                    {
                        complaints.Select(x => new ComplaintRequest
                        {
                            Id = x.Id,
                            ImageId = x.ImageId ?? string.Empty,
                            ImageName = x.ImageName ?? string.Empty,
                            Title = x.Title,
                            StatusValueId = x.StatusValueId,
                            StatusValueName = x.StatusValueName ?? string.Empty,
                            CategoryValueId = x.CategoryValueId,
                            CategoryValueName = x.CategoryValueName ?? string.Empty,
                            NatureofComplaintValueId= x.NatureofComplaintValueId,
                            NatureofComplaintValueName = x.NatureofComplaintValueName ?? string.Empty,
                            ComplaintNo = x.ComplaintNo,
                            CreatedById = x.CreatedById,
                            CreatedByGmcNo = x.CreatedByGmcNo ?? string.Empty,
                            CreatedByName = x.CreatedByName ?? string.Empty,
                            CreatedTime = x.CreatedTime?.ToString() ?? string.Empty,
                            EmployeeName = x.EmployeeName ?? string.Empty,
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
                return new ComplaintsList
                {
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Deletes a complaint by its decrypted id after a Role.Admins header check. The reply
        /// leaves GoTo unset and echoes the request token.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<ComplaintResponse> DeleteComplaint(ComplaintLookupModel request, ServerCallContext context)
        {
            // Starts with an empty token, so a refused caller gets no token back.
            var response = new ComplaintResponse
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
                var id = PRIRIMEX.SERVICE.Cipher.Decrypt(request.Id);
                var complaint = new ComplaintModel
                {

                    Id = id
                };
                var result = await complaint.DeleteComplaintAsync(id);

                return new ComplaintResponse
                {
                    Token = request.Token,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors }
                };
            }
            catch
            {
                return new ComplaintResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest }
                };
            }
        }
    }
}
