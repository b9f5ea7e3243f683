using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Models;

public class TbTowerBlock
{
    [Key]
    public int TowerBlockId { get; set; }
    public string TowerBlockName { get; set; } = "";
    public string TowerBlockNumber { get; set; } = "";
}
