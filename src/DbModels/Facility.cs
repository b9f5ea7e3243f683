/*
 * Stored facility of a residence, with name, description, capacity, and active and soft-delete
 * flags.
 */
namespace RMS.GrpcService.DbModels;

public class Facility
{
    public int Id { get; set; }
    public int ResidenceId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int Capacity { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
