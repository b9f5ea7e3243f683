/*
 * Exposes doc banner create, update, lookup, listing and delete as gRPC calls, gating most of them
 * by role and handing each one unchanged to a DocBannerRepo. Every handler builds a new repository
 * from the same stored database context and auth configuration, then awaits and returns the
 * repository's result, so data access and validation happen in the repository.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using RMS.GrpcService.Context;
using RMS.GrpcService.DbModels;
using RMS.Utility.Constants;
using RMS.Utility.Helper;
using RMS.Utility.Models;
using System;
using System.Threading.Tasks;

namespace RMS.GrpcService.Services
{
    public partial class DocBannerService : RpcDocBanner.RpcDocBannerBase
    {
        /// <summary>
        /// Both dependencies arrive through constructor injection and are kept for the repositories
        /// that each handler creates.
        /// </summary>
        public DocBannerService(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        #region Insert, Update, Get, Delete
        /// <summary>
        /// The role names are joined into one comma-separated string, which ASP.NET Core treats as
        /// any-of: holding just one listed role is enough, and other callers are rejected before
        /// this body runs.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<DocBannerResponse> InsertDocBanner(DocBannerRequest request, ServerCallContext context)
        {
            return await new DocBannerRepo(_db, _authConfig).InsertDocBanner(request, context);
        }

        /// <summary>
        /// Unlike insert, this list also admits the User role, so a caller holding only User may
        /// update an existing banner but may not create one.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<DocBannerResponse> UpdateDocBanner(DocBannerRequest request, ServerCallContext context)
        {
            return await new DocBannerRepo(_db, _authConfig).UpdateDocBanner(request, context);
        }

        /// <summary>
        /// The lookup reply reuses the DocBannerRequest message as the shape of a stored banner.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<DocBannerRequest> GetDocBannerById(DocBannerLookupModel request, ServerCallContext context)
        {
            return await new DocBannerRepo(_db, _authConfig).GetDocBannerById(request, context);
        }

        public async override Task<DocBannerDocsModel> GetDocBannerDocById(DocBannerDocLookupModel request, ServerCallContext context)
        {
            return await new DocBannerRepo(_db, _authConfig).GetDocBannerDocById(request, context);
        }

        /// <summary>
        /// Listing admits the widest set of roles in this service, adding Technician and
        /// SecurityGuard to the roles allowed on the other handlers.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User + "," +
                           UserRole.Technician + "," +
                           UserRole.SecurityGuard)]
        public async override Task<DocBannersList> GetAllDocBanners(ResDocBannerLookupModel request, ServerCallContext context)
        {
            return await new DocBannerRepo(_db, _authConfig).GetAllDocBanners(request, context);
        }

        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<DocBannerResponse> DeleteDocBanner(DocBannerLookupModel request, ServerCallContext context)
        {
            return await new DocBannerRepo(_db, _authConfig).DeleteDocBanner(request, context);
        }

        #endregion
    }
}
