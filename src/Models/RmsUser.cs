using Microsoft.AspNetCore.Identity;

namespace RMS.GrpcService.Models;

public class RmsUser
{
    // UserPassword keeps a salted hash of the value that the client sends, never that value itself.
    private static readonly PasswordHasher<RmsUser> Hasher = new();

    public static string HashPassword(string password) => Hasher.HashPassword(null!, password);

    public bool IsPassword(string password) =>
        Hasher.VerifyHashedPassword(this, UserPassword, password) != PasswordVerificationResult.Failed;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string UserPassword { get; set; } = "";
    public string UserRole { get; set; } = "";
    public string? Mobile { get; set; }
    public DateTime Dob { get; set; }
    public int BuildingId { get; set; }
    public int? ApartmentId { get; set; }
    public bool IsActive { get; set; }
    public bool IsLead { get; set; }
    public bool IsInhabitant { get; set; }
    public bool IsGuardUser { get; set; }
    public bool IsKeyPad { get; set; }
    public bool IsFewaVerified { get; set; }
    public bool IsPayment { get; set; }
    public bool IsDefaultPassword { get; set; }
    public bool IsSecQstnReq { get; set; }
    public string? SecQuestion { get; set; }
    public string? SecAnswer { get; set; }
    public string? AppTokenValue { get; set; }
    public string? DeviceType { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? UpdatedDate { get; set; }
}
