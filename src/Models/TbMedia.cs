using System.ComponentModel.DataAnnotations;

namespace RMS.GrpcService.Models;

// An uploaded file: it is served at /FolderPath/ServerMediaName.
public class TbMedia
{
    [Key]
    public string MediaId { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public string ServerMediaName { get; set; } = "";
}
