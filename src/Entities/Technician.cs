/*
 * Stored technician of a residence, linked to an account, with skill, numeric status, a photo and
 * related documents.
 */
namespace RMS.GrpcService.Entities;

public class Technician
{
    public int Id { get; set; }
    public string AccountId { get; set; } = "";
    public int ResidenceId { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Skill { get; set; } = "";
    public int Status { get; set; }
    public string PhotoName { get; set; } = "";
    public string PhotoPath { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so documents can be added without a null check.
    /// </summary>
    public List<TechnicianDocument> Documents { get; set; } = [];
}
