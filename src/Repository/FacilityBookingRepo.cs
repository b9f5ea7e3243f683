/*
 * Creates, edits, changes the status of, soft-deletes and lists facility bookings through
 * AppDbContext, and answers each call with a gRPC message. Writes go through Fill, which checks
 * the facility and parses the booking date before it touches the entity. Reads go through Find or
 * List, and both hide rows whose IsDeleted flag is set. Failures do not throw: they return a
 * response with IsSuccess left false and a message giving the reason. Status is kept apart from
 * the other fields: an insert starts it at Pending, and afterwards only
 * StatusUpdateFacilityBooking changes it.
 */
using System.Globalization;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.DbModels;
using RMS.GrpcService.Repository.Interface;
using RMS.Utility.Enums;
using RMS.Utility.Models;

namespace RMS.GrpcService.Repository
{
    public class FacilityBookingRepo : IFacilityBookingRepo
    {
        private readonly AppDbContext _db;
        private readonly AuthConfig _authConfig;

        public FacilityBookingRepo(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        public async Task<FacilityBookingResponse> InsertFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            // Fill never sets Status, so this is the only place a new booking gets one.
            var booking = new FacilityBooking { Status = (int)BookingStatus.Pending };
            var error = await Fill(booking, request);
            // A refused request returns before Add, so nothing is tracked or saved.
            if (error != null)
                return new FacilityBookingResponse { Message = error };
            _db.FacilityBookings.Add(booking);
            await _db.SaveChangesAsync();
            // Id is read after SaveChangesAsync so that the response carries the key stored with
            // the new row.
            return new FacilityBookingResponse { Id = booking.Id, IsSuccess = true, Message = "Facility booking saved." };
        }

        public async Task<FacilityBookingResponse> UpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            // Find skips soft-deleted rows, so editing a deleted booking reports it as not found.
            var booking = await Find(request.Id);
            if (booking == null)
                return new FacilityBookingResponse { Id = request.Id, Message = "Facility booking not found." };
            var error = await Fill(booking, request);
            // Fill assigns fields only after both of its checks pass, so a refusal leaves the
            // tracked entity unchanged and this method returns before saving.
            if (error != null)
                return new FacilityBookingResponse { Id = request.Id, Message = error };
            await _db.SaveChangesAsync();
            return new FacilityBookingResponse { Id = booking.Id, IsSuccess = true, Message = "Facility booking updated." };
        }

        public async Task<FacilityBookingResponse> StatusUpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            var booking = await Find(request.Id);
            if (booking == null)
                return new FacilityBookingResponse { Id = request.Id, Message = "Facility booking not found." };
            // Only numbers that name a BookingStatus member are accepted; any other value is
            // refused before the booking is touched.
            if (!Enum.IsDefined(typeof(BookingStatus), request.Status))
                return new FacilityBookingResponse { Id = request.Id, Message = "Unknown booking status." };
            booking.Status = request.Status;
            // Remarks is overwritten together with the status, so an empty remark in the request
            // clears the stored one.
            booking.Remarks = request.Remarks;
            await _db.SaveChangesAsync();
            return new FacilityBookingResponse { Id = booking.Id, IsSuccess = true, Message = "Facility booking status updated." };
        }

        public async Task<FacilityBookingRequest> GetFacilityBookingById(FacilityBookingLookupModel request, ServerCallContext context)
        {
            var booking = await Find(request.Id);
            // A missing booking yields an empty message whose fields keep their defaults, not an
            // error.
            return booking == null ? new FacilityBookingRequest() : ToMessage(booking);
        }

        public Task<FacilityBookingsList> GetAllFacilityBookings(ResidenceFacilityBookingLookupModel request, ServerCallContext context) =>
            List(_db.FacilityBookings.Where(b => b.ResidenceId == request.ResidenceId));

        public Task<FacilityBookingsList> GetAllFillterFacilityBookings(FacilityBookingRequest request, ServerCallContext context)
        {
            // Each filter below is added only when its field is set, so a request with every field
            // at its default lists all bookings that are not deleted. For example, FacilityId 3
            // and Status 2 with the rest unset returns the bookings of facility 3 that are in
            // status 2.
            var bookings = _db.FacilityBookings.AsQueryable();
            if (request.FacilityId > 0) bookings = bookings.Where(b => b.FacilityId == request.FacilityId);
            if (request.ResidenceId > 0) bookings = bookings.Where(b => b.ResidenceId == request.ResidenceId);
            if (request.UserId != "") bookings = bookings.Where(b => b.UserId == request.UserId);
            if (request.SlotId > 0) bookings = bookings.Where(b => b.SlotId == request.SlotId);
            if (request.Status > 0) bookings = bookings.Where(b => b.Status == request.Status);
            // A date that is empty or does not parse in invariant culture is not an error here; it
            // just adds no date filter.
            if (DateOnly.TryParse(request.BookingDate, CultureInfo.InvariantCulture, out var date))
                bookings = bookings.Where(b => b.BookingDate == date);
            return List(bookings);
        }

        public Task<FacilityBookingsList> GetUserFacilityBookingById(UserFacilityBookingLookupModel request, ServerCallContext context) =>
            List(_db.FacilityBookings.Where(b => b.UserId == request.UserId));

        public async Task<FacilityBookingResponse> DeleteFacilityBooking(FacilityBookingLookupModel request, ServerCallContext context)
        {
            var booking = await Find(request.Id);
            if (booking == null)
                return new FacilityBookingResponse { Id = request.Id, Message = "Facility booking not found." };
            // Soft delete: the row stays in the table, but Find and List no longer return it, so a
            // second delete reports not found.
            booking.IsDeleted = true;
            await _db.SaveChangesAsync();
            return new FacilityBookingResponse { Id = booking.Id, IsSuccess = true, Message = "Facility booking deleted." };
        }

        private Task<FacilityBooking?> Find(int id) => _db.FacilityBookings.FirstOrDefaultAsync(b => b.Id == id && !b.IsDeleted);

        /// <summary>
        /// The filters and ordering are composed onto the query, so they run in the database, and
        /// results come back in Id order.
        /// </summary>
        private static async Task<FacilityBookingsList> List(IQueryable<FacilityBooking> bookings)
        {
            var found = await bookings.Where(b => !b.IsDeleted).OrderBy(b => b.Id).ToListAsync();
            return new FacilityBookingsList { FacilityBookings = { found.Select(ToMessage) } };
        }

        // Returns why the booking is refused, or null once its fields are set.
        private async Task<string?> Fill(FacilityBooking booking, FacilityBookingRequest request)
        {
            // A soft-deleted facility counts as missing, so it cannot take new bookings or have
            // existing ones moved onto it.
            if (!await _db.Facilities.AnyAsync(f => f.Id == request.FacilityId && !f.IsDeleted))
                return "Facility not found.";
            if (!DateOnly.TryParse(request.BookingDate, CultureInfo.InvariantCulture, out var date))
                return "Invalid booking date.";
            booking.FacilityId = request.FacilityId;
            booking.ResidenceId = request.ResidenceId;
            booking.UserId = request.UserId;
            booking.SlotId = request.SlotId;
            booking.BookingDate = date;
            booking.Remarks = request.Remarks;
            return null;
        }

        /// <summary>
        /// Dates go out as yyyy-MM-dd in invariant culture, which the DateOnly.TryParse calls in
        /// Fill and in the filter read back.
        /// </summary>
        private static FacilityBookingRequest ToMessage(FacilityBooking booking) => new()
        {
            Id = booking.Id,
            FacilityId = booking.FacilityId,
            ResidenceId = booking.ResidenceId,
            UserId = booking.UserId,
            SlotId = booking.SlotId,
            BookingDate = booking.BookingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Status = booking.Status,
            Remarks = booking.Remarks
        };
    }
}
