namespace RMS.GrpcService.Models;

public class Owner
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}
