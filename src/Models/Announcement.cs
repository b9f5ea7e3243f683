namespace RMS.GrpcService.Models;

public class Announcement
{
    public int Id { get; set; }
    public DateTime AnnouncePublicationDate { get; set; }
    public int AnnouncementType { get; set; }
    public DateTime ValidityDate { get; set; }
    public string Title { get; set; } = "";
    public string RelatedToGov { get; set; } = "";
    public string RelatedToConstruction { get; set; } = "";
    public string RelatedToInhabitant { get; set; } = "";
    public bool IsUrgent { get; set; }
    public string Description { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime UpdatedDate { get; set; }
    public string UpdatedBy { get; set; } = "";
    public bool IsDeleted { get; set; }
}
