/*
 * Handles inquiry create, update, lookup, listing and delete over gRPC, with each call gated by
 * role and passed straight to a newly constructed InquiryRepo built from the stored database
 * context and auth configuration. The repository's result is awaited and returned as the reply
 * without change.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using RMS.GrpcService.Context;
using RMS.GrpcService.DbModels;
using RMS.Utility.Constants;
using RMS.Utility.Helper;
using RMS.Utility.Models;
using System;
using System.Threading.Tasks;

namespace RMS.GrpcService.Services
{
    public partial class InquiryService : RpcInquiry.RpcInquiryBase
    {
        /// <summary>
        /// The context and configuration stored here are handed to every repository that the
        /// handlers create.
        /// </summary>
        public InquiryService(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        #region Insert, Update, Get, Delete
        /// <summary>
        /// Any one of the four roles admits the caller, so ordinary users may submit and edit
        /// inquiries.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<InquiryResponse> InsertInquiry(InquiryRequest request, ServerCallContext context)
        {
            return await new InquiryRepo(_db, _authConfig).InsertInquiry(request, context);
        }

        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<InquiryResponse> UpdateInquiry(InquiryRequest request, ServerCallContext context)
        {
            return await new InquiryRepo(_db, _authConfig).UpdateInquiry(request, context);
        }

        /// <summary>
        /// Single lookup returns the InquiryRequest message as the record shape and is reserved for
        /// the administrative roles.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<InquiryRequest> GetInquiryById(InquiryLookupModel request, ServerCallContext context)
        {
            return await new InquiryRepo(_db, _authConfig).GetInquiryById(request, context);
        }

        /// <summary>
        /// Listing takes a ResInquiryLookupModel and, like insert and update, also admits the User
        /// role.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<InquirysList> GetAllInquirys(ResInquiryLookupModel request, ServerCallContext context)
        {
            return await new InquiryRepo(_db, _authConfig).GetAllInquirys(request, context);
        }


        /// <summary>
        /// Deletion drops the User role, so only the three administrative roles can remove an
        /// inquiry.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<InquiryResponse> DeleteInquiry(InquiryLookupModel request, ServerCallContext context)
        {
            return await new InquiryRepo(_db, _authConfig).DeleteInquiry(request, context);
        }

        #endregion
    }
}
