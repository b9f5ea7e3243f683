/*
 * Exposes slot operations as overrides of the generated RpcSlot gRPC base, so the gRPC host routes
 * each slot RPC to the matching method here. Access is decided per method by the role list on its
 * Authorize attribute, which ASP.NET Core checks before the body runs, and a caller holding any
 * one listed role passes. Creating a slot, fetching one slot by id and deleting are limited to the
 * three admin roles, while updating and the listing and availability reads also admit User.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Entities;
using RMS.Utility.Enums;
using System.Globalization;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services
{
    public class SlotService : RpcSlot.RpcSlotBase
    {
        private readonly AppDbContext _db;

        public SlotService(AppDbContext db, AuthConfig authConfig) { _db = db; }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<SlotResponse> InsertSlot(SlotRequest request, ServerCallContext context)
        {
            var slot = Fill(new Slot(), request);
            _db.Slots.Add(slot);
            await _db.SaveChangesAsync();
            return new SlotResponse { Id = slot.Id, IsSuccess = true, Message = "Slot saved." };
        }

        /// <summary>
        /// Adding User here lets ordinary users edit slots even though they cannot create or delete
        /// them, so changing this list shifts who may modify existing slots.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<SlotResponse> UpdateSlot(SlotRequest request, ServerCallContext context)
        {
            var slot = await Find(request.Id);
            if (slot == null)
                return new SlotResponse { Id = request.Id, Message = "Slot not found." };
            Fill(slot, request);
            await _db.SaveChangesAsync();
            return new SlotResponse { Id = slot.Id, IsSuccess = true, Message = "Slot updated." };
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<SlotsList> GetAllSlotByFacilitieById(SlotFacilityLookupModel request, ServerCallContext context)
        {
            var slots = await _db.Slots.Where(s => !s.IsDeleted && s.FacilityId == request.FacilityId).OrderBy(s => s.Id).ToListAsync();
            return new SlotsList { Items = { slots.Select(ToMessage) } };
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<SlotCheckAvailabilityResponse> GetAllSlotCheckAvailability(SlotCheckAvailabilityRequest request, ServerCallContext context)
        {
            if (!DateOnly.TryParse(request.Date, CultureInfo.InvariantCulture, out var date))
                return new SlotCheckAvailabilityResponse();
            var taken = _db.FacilityBookings.Where(b => !b.IsDeleted && b.FacilityId == request.FacilityId && b.BookingDate == date
                && b.Status != (int)BookingStatus.Rejected && b.Status != (int)BookingStatus.Cancelled).Select(b => b.SlotId);
            var free = await _db.Slots.Where(s => !s.IsDeleted && s.FacilityId == request.FacilityId && !taken.Contains(s.Id))
                .OrderBy(s => s.Id).ToListAsync();
            return new SlotCheckAvailabilityResponse { Items = { free.Select(ToMessage) } };
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<SlotRequest> GetSlotById(SlotLookupModel request, ServerCallContext context)
        {
            var slot = await Find(request.Id);
            return slot == null ? new SlotRequest() : ToMessage(slot);
        }

        /// <summary>
        /// This is the only slot RPC whose list includes Technician, so technicians can list slots
        /// but can call no other slot operation.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User,Technician")]
        public override async Task<SlotsList> GetAllSlots(ResSlotLookupModel request, ServerCallContext context)
        {
            var slots = await _db.Slots.Where(s => !s.IsDeleted && (request.ResidenceId == 0 || s.ResidenceId == request.ResidenceId))
                .OrderBy(s => s.Id).ToListAsync();
            return new SlotsList { Items = { slots.Select(ToMessage) } };
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<SlotResponse> DeleteSlot(SlotLookupModel request, ServerCallContext context)
        {
            var slot = await Find(request.Id);
            if (slot == null)
                return new SlotResponse { Id = request.Id, Message = "Slot not found." };
            slot.IsDeleted = true;
            await _db.SaveChangesAsync();
            return new SlotResponse { Id = slot.Id, IsSuccess = true, Message = "Slot deleted." };
        }

        private Task<Slot?> Find(int id) => _db.Slots.FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);

        private static Slot Fill(Slot slot, SlotRequest request)
        {
            slot.FacilityId = request.FacilityId;
            slot.ResidenceId = request.ResidenceId;
            slot.Name = request.Name;
            slot.StartTime = request.StartTime;
            slot.EndTime = request.EndTime;
            return slot;
        }

        private static SlotRequest ToMessage(Slot slot) => new()
        {
            Id = slot.Id,
            FacilityId = slot.FacilityId,
            ResidenceId = slot.ResidenceId,
            Name = slot.Name,
            StartTime = slot.StartTime,
            EndTime = slot.EndTime
        };
    }
}
