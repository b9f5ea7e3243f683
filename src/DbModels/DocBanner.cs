/*
 * Stored banner of a residence, with title, description, document name and path, and active and
 * soft-delete flags.
 */
namespace RMS.GrpcService.DbModels;

public class DocBanner
{
    public int Id { get; set; }
    public int ResidenceId { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string DocName { get; set; } = "";
    public string DocPath { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
