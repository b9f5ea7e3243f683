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
using RMS.Utility.Models;

namespace RMS.GrpcService.Services
{
    public class SlotService : RpcSlot.RpcSlotBase
    {
        public SlotService(AppDbContext db, AuthConfig authConfig) { }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<SlotResponse> InsertSlot(SlotRequest request, ServerCallContext context)
        {

            var response = new SlotResponse();

            return response;
        }

        /// <summary>
        /// Adding User here lets ordinary users edit slots even though they cannot create or delete
        /// them, so changing this list shifts who may modify existing slots.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<SlotResponse> UpdateSlot(SlotRequest request, ServerCallContext context)
        {

            var response = new SlotResponse();

            return response;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<SlotsList> GetAllSlotByFacilitieById(SlotFacilityLookupModel request, ServerCallContext context)
        {
            var list = new SlotsList();            

            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<SlotCheckAvailabilityResponse> GetAllSlotCheckAvailability(SlotCheckAvailabilityRequest request, ServerCallContext context)
        {
            var list = new SlotCheckAvailabilityResponse();

            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<SlotRequest> GetSlotById(SlotLookupModel request, ServerCallContext context)
        {
            var list = new SlotRequest();            

            return list;
        }

        /// <summary>
        /// This is the only slot RPC whose list includes Technician, so technicians can list slots
        /// but can call no other slot operation.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User,Technician")]
        public override async Task<SlotsList> GetAllSlots(ResSlotLookupModel request, ServerCallContext context)
        {
            var list = new SlotsList();          

            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<SlotResponse> DeleteSlot(SlotLookupModel request, ServerCallContext context)
        {

            var response = new SlotResponse();

            return response;
        }
    }
}
