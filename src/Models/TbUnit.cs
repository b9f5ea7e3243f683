using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Models;

public class TbUnit
{
    [Key]
    public int UnitId { get; set; }
    public string ResidenceId { get; set; } = "";
    public int TowerBlockId { get; set; }
    public short TypeCode { get; set; }
    public int? UnitTypeId { get; set; }
    public int? UnitGrId { get; set; }
    public short FloorNumber { get; set; }
    public string? NumberOfBedroom { get; set; }
    public string? ToiletNumber { get; set; }
    public double? SuperBuildArea { get; set; }
    public double? PlotArea { get; set; }
    public string? CornerViewType { get; set; }
    public string? Identity { get; set; }
    public string? YearOfConstruction { get; set; }
    public double? SuperBuildAreaRate { get; set; }
    public double? UndividedShareOfPlotArea { get; set; }
    public double? UndividedShareOfPlotAreaRate { get; set; }
    public double? ParkingAreaRate { get; set; }
    public double? UtilityShare { get; set; }
    public double? UtilityShareRate { get; set; }
    public double? VatRate { get; set; }
    public double? VatFee { get; set; }
    public double? MaintenenceAmount { get; set; }
    public double? AdvanceAmount { get; set; }
    public double? CarryForward { get; set; }
    public int? OwnerId { get; set; }
    public int? TenantId { get; set; }
    public bool? SoldStatus { get; set; }
    public DateTime InactiveTime { get; set; }
    public bool? UnitHold { get; set; }
    public string? UnitKey { get; set; }

    public TbTowerBlock TowerBlock { get; set; } = null!;
    public TbUnitType? UnitType { get; set; }
    public TbUser? Owner { get; set; }
    public TbUser? Tenant { get; set; }
    public TbUnitGr? UnitGr { get; set; }
    public TbResidence Residence { get; set; } = null!;
}
