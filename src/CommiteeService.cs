/*
 * Manages committees over gRPC. Handlers turn nested request messages (sections with their
 * members, plus residences) into a CommiteeModel graph, check the caller with
 * AuthHelper.IsAuthorizedByHeaders, and call the model's async insert, update, lookup or
 * deactivate method. The readers walk the same nesting in reverse and project sections, members
 * and residences back into protobuf messages. Encrypted ids from the client pass through
 * Cipher.Decrypt before lookups and deactivation, and any exception inside a try block becomes a
 * BadRequest reply with an empty token.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using Microsoft.IdentityModel.Tokens;
using RMS.Utility.Models;
using RMS.GrpcService.Helper;
using Microsoft.AspNetCore.Authorization;
using System.Security.Cryptography;

namespace RMS.GrpcService.Services
{
    /// <summary>
    /// Implements the RpcCommitee service with one override per RPC. The class keeps no fields, so
    /// nothing is shared between calls.
    /// </summary>
    public class CommiteeService : RpcCommitee.RpcCommiteeBase
    {
        public CommiteeService(AppDbContext db, AuthConfig authConfig) : base() { }
        /// <summary>
        /// Creates a committee. The section members and residences are projected first, and the
        /// model is written only after the Role.Admins header check passes. CompanyId is set from
        /// the raw request token.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<CommiteeResponse> InsertCommitee(CommiteeRequest request, ServerCallContext context)
        {
            // Runs before the try block, so an exception during this projection is not turned into
            // the BadRequest reply. ToList fixes the lists now, and empty repeated fields give
            // empty lists rather than null.
            var section = (from a in request.CommiteeSectionMembers
                           select new CommiteeSectionModel
                           {
                               Sector_Id = a.SectorId,
                               Members = (from m in a.Members
                                          select new CommiteeMemberModel
                                          {
                                              Name = m.Name,
                                              Role = m.Role
                                          }).ToList(),
                           }).ToList();

            // Each residence keeps its id and type text unchanged, with no decrypt step.
            var resdents = (from a in request.Residences
                            select new ResidencesModel
                            {
                                Residence_id = a.Id,
                                ResidenceType = a.ResidenceType
                            }).ToList();
            try
            {
                var commiteemodel = new CommiteeModel
                {
                    CompanyId = request.Token,
                    Name = request.Name,
                    IsActive = request.IsActive,
                    CommiteeSectionMembers = section,
                    Residences = resdents
                };

                // Default reply for a refused caller. It starts with NothingFound and then gets
                // Forbidden appended, so it carries both errors.
                var response = new CommiteeResponse
                {
                    IsSuccess = false,
                    Token = request.Token,
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };

                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }
                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;

                // The model passes itself to its own insert method as the record to write.
                var result = await commiteemodel.InsertCommiteeAsync(commiteemodel);

                // The reply echoes request.Token and adds the AccessToken from the header check.
                return new CommiteeResponse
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
                return new CommiteeResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Applies the same projection as InsertCommitee. The model is keyed by Id and has no
        /// CompanyId, and the raw request token goes to UpdateCommiteeAsync instead.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<CommiteeResponse> UpdateCommitee(CommiteeRequest request, ServerCallContext context)
        {
            var section = (from a in request.CommiteeSectionMembers
                           select new CommiteeSectionModel
                           {
                               Sector_Id = a.SectorId,
                               Members = (from m in a.Members
                                          select new CommiteeMemberModel
                                          {
                                              Name = m.Name,
                                              Role = m.Role
                                          }).ToList(),
                           }).ToList();
            var resdents = (from a in request.Residences
                            select new ResidencesModel
                            {
                                Residence_id = a.Id,
                                ResidenceType = a.ResidenceType
                            }).ToList();
            try
            {
                var commiteemodel = new CommiteeModel
                {
                    Id = request.Id,
                    Name = request.Name,
                    IsActive = request.IsActive,
                    CommiteeSectionMembers = section,
                    Residences = resdents
                };

                var response = new CommiteeResponse
                {
                    IsSuccess = false,
                    Token = request.Token,
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };

                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    response.Errors.Add(ErrorModel.Forbidden);
                    return response;
                }
                response.Token = auth.Token;
                response.AccessToken = auth.AccessToken;

                // The token is passed as sent, without Cipher.Decrypt, while the record id goes on
                // the model itself.
                var result = await commiteemodel.UpdateCommiteeAsync(request.Token);

                return new CommiteeResponse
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
                return new CommiteeResponse
                {
                    Token = string.Empty,
                    IsSuccess = false,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Loads one committee by its decrypted id. The null-forgiving access on the result means a
        /// missing committee throws on the Id read and ends in the BadRequest catch.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<CommiteeRequest> GetCommiteeById(CommiteeLookupModel request, ServerCallContext context)
        {
            try
            {
                // This handler uses Role.AllRoles, a wider check than the Role.Admins check used
                // by the committee write handlers.
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.AllRoles);
                if (!auth.IsAuthorized)
                {
                    return new CommiteeRequest
                    {
                        Token = request.Token,
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                var commitee = new CommiteeModel();
                var commiteeModels = await commitee.GetCommiteeByIdAsync(
                    PRIRIMEX.SERVICE.Cipher.Decrypt(request.Id),
                    isByPassGoTo: context == null);

                // The nested Select sequences are enumerated when the repeated fields' collection
                // initializers add them. Sections, members and residences therefore keep the order
                // of the model's lists.
                return new CommiteeRequest
                {
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    Id = commiteeModels!.Id,
                    Name = commiteeModels.Name,
                    IsActive = commiteeModels.IsActive,
                    CommiteeSectionMembers =
                    {
                     commiteeModels.CommiteeSectionMembers.Select(a => new CommiteeSectionMembers
                     {
                         SectorId = a.Sector_Id,
                         Members =
                         {
                             a.Members.Select(m => new CommiteeMembers
                             {
                                 Name = m.Name,Role = m.Role
                             })
                         }
                     })
                    },
                    Residences =
                    { commiteeModels.Residences.Select(r=> new Residences
                    {
                        Id = r.Residence_id,
                        ResidenceType= r.ResidenceType
                    })},
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                return new CommiteeRequest
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Lists committees up to MaxResults, optionally for a single residence. The header check
        /// here requires Role.Admins.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<CommiteesList> GetAllCommitees(ResCommiteeLookupModel request, ServerCallContext context)
        {
            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context, Role.Admins);
                if (!auth.IsAuthorized)
                {
                    return new CommiteesList
                    {
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                // MaxResults falls back to AppConstants.DefaultMaxResult only when null. A blank
                // residence id means no residence filter; otherwise the id is decrypted first.
                var commitee = new CommiteeModel
                {
                    MaxResults = request.MaxResults != null ? request.MaxResults : AppConstants.DefaultMaxResult,
                    ResidenceId = !string.IsNullOrWhiteSpace(request.ResidenceId) ? PRIRIMEX.SERVICE.Cipher.Decrypt(request.ResidenceId) : null
                };

                var commitees = await commitee.GetAllCommiteesAsync();

                // The nested lambdas reuse the name a, so in each Select it refers to the
                // innermost item: first the committee, then the section, then the member.
                return new CommiteesList
                {
                    Commitees =
                    {
                        commitees.Select(a => new CommiteeRequest
                        {
                            Id = a.Id,
                            Name = a.Name,
                            IsActive = a.IsActive,
                            CommiteeSectionMembers =
                            {
                                a.CommiteeSectionMembers.Select(a => new CommiteeSectionMembers
                                {
                                    SectorId =a.Sector_Id,
                                    Members =
                                    {
                                        a.Members.Select(a => new CommiteeMembers
                                        {
                                            Name = a.Name, Role = a.Role
                                        })
                                    }
                                })
                            },
                            Residences =
                            {
                                a.Residences.Select(r=>new Residences
                                {
                                    Id=r.Residence_id,
                                    ResidenceType=r.ResidenceType
                                })
                            },
                            Errors = { ErrorModel.NothingFound },
                            GoTo = false
                        })
                    },
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                return new CommiteesList
                {
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Calls DeactivateCommiteeAsync with the decrypted id. The committee is passed to
        /// deactivation, not to a delete method.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<CommiteeResponse> DeleteCommitee(CommiteeLookupModel request, ServerCallContext context)
        {
            // Starts with an empty token, so a refused caller gets no token back.
            var response = new CommiteeResponse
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
                var commitee = new CommiteeModel
                {
                    Id = id
                };
                var result = await commitee.DeactivateCommiteeAsync(id);

                // The reply echoes the request token and carries no AccessToken.
                return new CommiteeResponse
                {
                    Token = request.Token,
                    IsSuccess = result.IsSuccess,
                    Errors = { result.Errors },
                    GoTo = result.GoTo
                };
            }
            catch
            {
                return new CommiteeResponse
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
