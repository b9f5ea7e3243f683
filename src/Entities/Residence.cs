/*
 * Stored residence of a user within a building, with address, parking counts and one uploaded
 * document through IStoredDocument.
 */
namespace RMS.GrpcService.Entities;

public class Residence : IStoredDocument
{
    public int Id { get; set; }
    public string UserId { get; set; } = "";
    public int BuildingId { get; set; }
    /// <summary>
    /// Nullable, so a residence can exist with no management record linked.
    /// </summary>
    public int? ManagementId { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int ParkingCount { get; set; }
    public int VisitorParkingCount { get; set; }
    public string DocName { get; set; } = "";
    public string DocType { get; set; } = "";
    public string DocPath { get; set; } = "";
}
