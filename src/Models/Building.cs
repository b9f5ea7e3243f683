namespace RMS.GrpcService.Models;

public class Building
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
