/*
 * Stored bookable slot of a facility in a residence. Start and end times are kept as text, not as
 * time values.
 */
namespace RMS.GrpcService.Entities;

public class Slot
{
    public int Id { get; set; }
    public int FacilityId { get; set; }
    public int ResidenceId { get; set; }
    public string Name { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public bool IsDeleted { get; set; }
}
