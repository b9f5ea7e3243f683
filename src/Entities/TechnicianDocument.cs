/*
 * Stored document of one technician, named and kept at a path, joined through TechnicianId.
 */
namespace RMS.GrpcService.Entities;

public class TechnicianDocument
{
    public int Id { get; set; }
    public int TechnicianId { get; set; }
    public string DocName { get; set; } = "";
    public string DocPath { get; set; } = "";
}
