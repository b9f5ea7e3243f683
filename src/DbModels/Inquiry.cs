/*
 * Stored inquiry a user sends within a residence: subject, message and a soft-delete flag.
 */
namespace RMS.GrpcService.DbModels;

public class Inquiry
{
    public int Id { get; set; }
    public int ResidenceId { get; set; }
    public string UserId { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Message { get; set; } = "";
    public bool IsDeleted { get; set; }
}
