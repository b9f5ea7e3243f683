using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RMS.GrpcService.Models;

public class TbUser
{
    [Key]
    public int UserId { get; set; }
    public string Name { get; set; } = "";
    public string FatherName { get; set; } = "";
    public string Nidnumber { get; set; } = "";
    public string TinNumber { get; set; } = "";
    public string PassportNumber { get; set; } = "";
    public int? UnitTypeId { get; set; }
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string ResidenceId { get; set; } = "";
    public int TowerBlockId { get; set; }
    public short Status { get; set; }
    public DateTime InactiveTime { get; set; }
    public string Address { get; set; } = "";
    public string AliasName { get; set; } = "";
    public string DefaultAddress { get; set; } = "";
    public string? Nidfile { get; set; }
    public string? PassportFile { get; set; }
    public string? TinFile { get; set; }
    [Column(TypeName = "date")]
    public DateTime? NidcopyExpDate { get; set; }
    [Column(TypeName = "date")]
    public DateTime? PassportCopyExpDate { get; set; }
    [Column(TypeName = "date")]
    public DateTime? TincopyExpDate { get; set; }
    public bool? NidcopyExpNotApp { get; set; }
    public bool? PassportCopyExpNotApp { get; set; }
    public bool? TincopyExpNotApp { get; set; }

    public TbUnitType? UnitType { get; set; }
    // The uploaded NID, passport and TIN copies.
    public TbMedia? NidMedia { get; set; }
    public TbMedia? PassportMedia { get; set; }
    public TbMedia? TinMedia { get; set; }
}
