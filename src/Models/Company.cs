namespace RMS.GrpcService.Models;

public class Company
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}
