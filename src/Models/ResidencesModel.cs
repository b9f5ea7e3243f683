namespace RMS.GrpcService.Models;

// A residence that a committee serves, with the residence's type.
public class ResidencesModel
{
    public int Id { get; set; }
    public string Residence_id { get; set; } = "";
    public string ResidenceType { get; set; } = "";
}
