namespace RMS.GrpcService.Models;

public class Apartment
{
    public int Id { get; set; }
    public string UnitNo { get; set; } = "";
}
