namespace RMS.GrpcService.Models;

public class CommiteeMemberModel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
}
