/*
 * Stored management record of a building, keeping one uploaded document through IStoredDocument's
 * name, type and path.
 */
namespace RMS.GrpcService.Entities;

public class Management : IStoredDocument
{
    public int Id { get; set; }
    public int BuildingId { get; set; }
    public string Name { get; set; } = "";
    public string DocName { get; set; } = "";
    public string DocType { get; set; } = "";
    public string DocPath { get; set; } = "";
}
