/*
 * Stored booking of one facility slot by a user on a given date, with numeric status, remarks and
 * a soft-delete flag.
 */
namespace RMS.GrpcService.DbModels;

public class FacilityBooking
{
    public int Id { get; set; }
    public int FacilityId { get; set; }
    public int ResidenceId { get; set; }
    public string UserId { get; set; } = "";
    public int SlotId { get; set; }
    public DateOnly BookingDate { get; set; }
    public int Status { get; set; }
    public string Remarks { get; set; } = "";
    public bool IsDeleted { get; set; }
}
