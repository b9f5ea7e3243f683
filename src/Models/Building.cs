namespace RMS.GrpcService.Models;

public class Building
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Guid OwnerId { get; set; }
    public Guid? ActualOwnerId { get; set; }
    public bool IsActualOwner { get; set; }
    public string Code { get; set; } = "";
    public string Address { get; set; } = "";
    public string Color { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? CompanyId { get; set; }
    public bool NewsletterNotificationSubscribed { get; set; }
    public int MinimumNewsletterSubscriptionDays { get; set; }
    public DateTime UpdatedDate { get; set; }
    public string UpdatedBy { get; set; } = "";
}
