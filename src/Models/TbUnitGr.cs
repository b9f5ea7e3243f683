using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Models;

public class TbUnitGr
{
    [Key]
    public int UnitGrId { get; set; }
    public string UnitGrName { get; set; } = "";
}
