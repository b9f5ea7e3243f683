/*
 * Stored parking space of a residence, flagged when kept for visitors.
 */
namespace RMS.GrpcService.Entities;

public class Parking
{
    public int Id { get; set; }
    public int ResidenceId { get; set; }
    public string Name { get; set; } = "";
    public bool IsForVisitor { get; set; }
}
