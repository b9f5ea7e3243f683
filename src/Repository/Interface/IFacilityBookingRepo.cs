/*
 * Declares the facility booking operations that FacilityBookingRepo implements, each taking a gRPC
 * request message and the ServerCallContext of the call. Writes answer with a
 * FacilityBookingResponse, single reads with a FacilityBookingRequest and list reads with a
 * FacilityBookingsList, so callers can depend on this contract rather than on the class.
 */
using Grpc.Core;

namespace RMS.GrpcService.Repository.Interface
{
    public interface IFacilityBookingRepo
    {
        Task<FacilityBookingResponse> InsertFacilityBooking(FacilityBookingRequest request, ServerCallContext context);
        Task<FacilityBookingResponse> UpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context);
        Task<FacilityBookingResponse> StatusUpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context);
        Task<FacilityBookingRequest> GetFacilityBookingById(FacilityBookingLookupModel request, ServerCallContext context);
        Task<FacilityBookingsList> GetAllFacilityBookings(ResidenceFacilityBookingLookupModel request, ServerCallContext context);
        Task<FacilityBookingsList> GetAllFillterFacilityBookings(FacilityBookingRequest request, ServerCallContext context);
        Task<FacilityBookingsList> GetUserFacilityBookingById(UserFacilityBookingLookupModel request, ServerCallContext context);
        Task<FacilityBookingResponse> DeleteFacilityBooking(FacilityBookingLookupModel request, ServerCallContext context);
    }
}
