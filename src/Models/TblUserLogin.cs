using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Models;

public class TblUserLogin
{
    [Key]
    public int AccessId { get; set; }
    public int UserUnitId { get; set; }
    public string LoginId { get; set; } = "";
    public string EnPass { get; set; } = "";
    public int UserStatus { get; set; }
    public string UserPassword { get; set; } = "";
}
