/*
 * Serves facility booking create, update, status change, single and filtered lookups, per-user
 * listing and delete over gRPC. Each handler carries a role restriction, creates a fresh
 * FacilityBookingRepo from the stored database context and auth configuration, and awaits the
 * repository method of the same name with the untouched request and call context. Validation and
 * persistence are left to the repository, and the reply is returned as the repository produced it.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RMS.GrpcService.Context;
using RMS.GrpcService.DbModels;
using RMS.GrpcService.Repository;
using RMS.GrpcService.Repository.Interface;
using RMS.Utility.Constants;
using RMS.Utility.Enums;
using RMS.Utility.Helper;
using RMS.Utility.Models;
using System;
using System.Threading.Tasks;

namespace RMS.GrpcService.Services
{
    public partial class FacilityBookingService : RpcFacilityBooking.RpcFacilityBookingBase
    {
        /// <summary>
        /// The injected context and configuration are passed to every repository built in this
        /// instance, so they all read and write through the same database context.
        /// </summary>
        public FacilityBookingService(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        #region Insert, Update, Get, Delete

        /// <summary>
        /// Any one of the four listed roles admits the caller, so creating a booking is open to the
        /// User role as well as to the administrative roles.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<FacilityBookingResponse> InsertFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).InsertFacilityBooking(request, context);
        }

        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<FacilityBookingResponse> UpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).UpdateFacilityBooking(request, context);
        }

        /// <summary>
        /// Status changes take the full FacilityBookingRequest rather than a smaller message, and
        /// the repository decides which of its fields it reads.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<FacilityBookingResponse> StatusUpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).StatusUpdateFacilityBooking(request, context);
        }

        /// <summary>
        /// Fetching one booking by id is limited to the three administrative roles, so a caller
        /// holding only User is turned away.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilityBookingRequest> GetFacilityBookingById(FacilityBookingLookupModel request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).GetFacilityBookingById(request, context);
        }

        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilityBookingsList> GetAllFacilityBookings(ResidenceFacilityBookingLookupModel request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).GetAllFacilityBookings(request, context);
        }

        /// <summary>
        /// This filtered listing receives a FacilityBookingRequest as its filter input and returns
        /// the same list type as the unfiltered listing above.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilityBookingsList> GetAllFillterFacilityBookings(FacilityBookingRequest request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).GetAllFillterFacilityBookings(request, context);
        }

        /// <summary>
        /// Unlike the administrative listings above, the per-user listing also admits the User
        /// role, and it returns a list rather than a single booking.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<FacilityBookingsList> GetUserFacilityBookingById(UserFacilityBookingLookupModel request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).GetUserFacilityBookingById(request, context);
        }

        /// <summary>
        /// Deleting a booking needs an administrative role; holding only User is not enough, even
        /// though that role may create and update bookings.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilityBookingResponse> DeleteFacilityBooking(FacilityBookingLookupModel request, ServerCallContext context)
        {
            return await new FacilityBookingRepo(_db, _authConfig).DeleteFacilityBooking(request, context);
        }

        #endregion
    }
}
