using System.Security.Cryptography;

namespace RMS.GrpcService.Models;

public class RefreshToken
{
    public int Id { get; set; }
    public string Token { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
    public string UserId { get; set; } = "";
    public DateTime Created { get; set; }
    public DateTime Expires { get; set; }
}
