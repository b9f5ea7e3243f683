namespace RMS.GrpcService.Models;

// The members of a committee for one sector.
public class CommiteeSectionModel
{
    public int Id { get; set; }
    public string Sector_Id { get; set; } = "";
    public List<CommiteeMemberModel> Members { get; set; } = [];
}
