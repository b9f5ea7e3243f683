/*
 * Creates, edits, reads, lists and soft-deletes facility records through AppDbContext, and answers
 * with gRPC messages. Find and List both hide rows flagged IsDeleted, so a deleted facility is not
 * found for update, lookup or a second delete. Bookings check facilities the same way, so they
 * refuse a deleted facility too. Fill copies the request onto an entity for both insert and
 * update, and ToMessage maps an entity back for each read.
 */
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.DbModels;
using RMS.Utility.Models;

namespace RMS.GrpcService.Repository
{
    public class FacilityRepo
    {
        private readonly AppDbContext _db;
        private readonly AuthConfig _authConfig;

        public FacilityRepo(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        public async Task<FacilityResponse> InsertFacility(FacilityRequest request, ServerCallContext context)
        {
            // Fill returns the same instance it was given, so a new entity can be built and filled
            // in one step.
            var facility = Fill(new Facility(), request);
            _db.Facilities.Add(facility);
            await _db.SaveChangesAsync();
            return new FacilityResponse { Id = facility.Id, IsSuccess = true, Message = "Facility saved." };
        }

        public async Task<FacilityResponse> UpdateFacility(FacilityRequest request, ServerCallContext context)
        {
            var facility = await Find(request.Id);
            if (facility == null)
                return new FacilityResponse { Id = request.Id, Message = "Facility not found." };
            // Every field is copied from the request without checks, so fields left at their
            // defaults overwrite the stored values.
            Fill(facility, request);
            await _db.SaveChangesAsync();
            return new FacilityResponse { Id = facility.Id, IsSuccess = true, Message = "Facility updated." };
        }

        public async Task<FacilityRequest> GetFacilityById(FacilityLookupModel request, ServerCallContext context)
        {
            var facility = await Find(request.Id);
            // A missing facility yields an empty message whose fields keep their defaults.
            return facility == null ? new FacilityRequest() : ToMessage(facility);
        }

        public Task<FacilitiesList> GetAllFacilitiesByResidenceById(ResidenceFacilityLookupModel request, ServerCallContext context) =>
            List(f => f.ResidenceId == request.ResidenceId);

        /// <summary>
        /// The always-true filter lists every facility that is not deleted.
        /// </summary>
        public Task<FacilitiesList> GetAllFacilities(Empty request, ServerCallContext context) => List(f => true);

        public async Task<FacilityResponse> DeleteFacility(FacilityLookupModel request, ServerCallContext context)
        {
            var facility = await Find(request.Id);
            if (facility == null)
                return new FacilityResponse { Id = request.Id, Message = "Facility not found." };
            // Soft delete: the row stays, but it no longer passes Find, List or the facility check
            // made for bookings.
            facility.IsDeleted = true;
            await _db.SaveChangesAsync();
            return new FacilityResponse { Id = facility.Id, IsSuccess = true, Message = "Facility deleted." };
        }

        private Task<Facility?> Find(int id) => _db.Facilities.FirstOrDefaultAsync(f => f.Id == id && !f.IsDeleted);

        /// <summary>
        /// The filter is an expression tree, so it is translated into the query and runs in the
        /// database along with the IsDeleted check and the Id ordering.
        /// </summary>
        private async Task<FacilitiesList> List(System.Linq.Expressions.Expression<Func<Facility, bool>> filter)
        {
            var facilities = await _db.Facilities.Where(f => !f.IsDeleted).Where(filter).OrderBy(f => f.Id).ToListAsync();
            return new FacilitiesList { Facilities = { facilities.Select(ToMessage) } };
        }

        private static Facility Fill(Facility facility, FacilityRequest request)
        {
            facility.ResidenceId = request.ResidenceId;
            facility.Name = request.Name;
            facility.Description = request.Description;
            facility.Capacity = request.Capacity;
            facility.IsActive = request.IsActive;
            return facility;
        }

        private static FacilityRequest ToMessage(Facility facility) => new()
        {
            Id = facility.Id,
            ResidenceId = facility.ResidenceId,
            Name = facility.Name,
            Description = facility.Description,
            Capacity = facility.Capacity,
            IsActive = facility.IsActive
        };
    }
}
