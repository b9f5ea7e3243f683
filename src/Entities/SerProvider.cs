/*
 * Stored service provider of a residence, with phone, numeric service type, a featured flag and
 * one uploaded document through IStoredDocument.
 */
namespace RMS.GrpcService.Entities;

public class SerProvider : IStoredDocument
{
    public int Id { get; set; }
    public int ResidenceId { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public int ServiceType { get; set; }
    public bool IsFeatured { get; set; }
    public string DocName { get; set; } = "";
    public string DocType { get; set; } = "";
    public string DocPath { get; set; } = "";
}
