namespace RMS.GrpcService.Models;

public class TblUserRole
{
    public int Id { get; set; }
    public int UserLoginId { get; set; }
    public int UserRoleId { get; set; }
}
