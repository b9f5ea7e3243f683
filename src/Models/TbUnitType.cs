using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Models;

public class TbUnitType
{
    [Key]
    public int UnitTypeId { get; set; }
    public string UnitTypeName { get; set; } = "";
    public string? MediaId { get; set; }
    public TbMedia? TbMedia { get; set; }
}
