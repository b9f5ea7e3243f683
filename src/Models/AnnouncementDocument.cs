namespace RMS.GrpcService.Models;

public class AnnouncementDocument
{
    public int Id { get; set; }
    public int AnnouncementId { get; set; }
    public string UniqueFileName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string CreatedBy { get; set; } = "";
}
