/*
 * Stored panic alert raised by a user in a residence, with type, numeric status and creation time.
 */
namespace RMS.GrpcService.Entities;

public class Panic
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public int ResidenceId { get; set; }
    public int Status { get; set; }
    public string UserId { get; set; } = "";
    public DateTime CreatedDate { get; set; }
}
