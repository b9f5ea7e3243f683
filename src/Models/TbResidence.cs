using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Models;

public class TbResidence
{
    [Key]
    public string ResidenceId { get; set; } = "";
    public string ResidenceName { get; set; } = "";
}
