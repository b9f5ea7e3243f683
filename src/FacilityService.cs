/*
 * Offers facility create, update, lookup, residence-scoped and full listings, and delete as gRPC
 * calls behind role checks. Each handler constructs a FacilityRepo from the stored database
 * context and auth configuration and returns that repository's result, unchanged, for the same
 * request and call context.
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
    public partial class FacilityService : RpcFacility.RpcFacilityBase
    {
        /// <summary>
        /// These two values are captured once per service instance and passed into each repository
        /// that the handlers create.
        /// </summary>
        public FacilityService(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        #region Insert, Update, Get, Delete

        /// <summary>
        /// Creating a facility requires one of the three administrative roles; the comma-joined
        /// list is satisfied by any single role in it.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilityResponse> InsertFacility(FacilityRequest request, ServerCallContext context)
        {
            return await new FacilityRepo(_db, _authConfig).InsertFacility(request, context);
        }

        /// <summary>
        /// Updates also accept the User role, which cannot create or delete facilities here.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<FacilityResponse> UpdateFacility(FacilityRequest request, ServerCallContext context)
        {
            return await new FacilityRepo(_db, _authConfig).UpdateFacility(request, context);
        }

        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilityRequest> GetFacilityById(FacilityLookupModel request, ServerCallContext context)
        {
            return await new FacilityRepo(_db, _authConfig).GetFacilityById(request, context);
        }

        /// <summary>
        /// Listing by residence is the only facility listing open to User; the residence lookup
        /// model is passed through for the repository to use.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin + "," +
                           UserRole.User)]
        public async override Task<FacilitiesList> GetAllFacilitiesByResidenceById(ResidenceFacilityLookupModel request, ServerCallContext context)
        {
            return await new FacilityRepo(_db, _authConfig).GetAllFacilitiesByResidenceById(request, context);
        }

        /// <summary>
        /// The unfiltered listing takes an Empty message, so callers send no filter, and it is
        /// limited to the administrative roles.
        /// </summary>
        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilitiesList> GetAllFacilities(Empty request, ServerCallContext context)
        {
            return await new FacilityRepo(_db, _authConfig).GetAllFacilities(request, context);
        }

        [Authorize(Roles = UserRole.SuperAdministrator + "," +
                           UserRole.Administrator + "," +
                           UserRole.ManagementAdmin)]
        public async override Task<FacilityResponse> DeleteFacility(FacilityLookupModel request, ServerCallContext context)
        {
            // Removal requires the same three administrative roles as insert.
            return await new FacilityRepo(_db, _authConfig).DeleteFacility(request, context);
        }

        #endregion
    }
}
