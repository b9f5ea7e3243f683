namespace RMS.GrpcService.Helper;

// What AuthHelper finds about the caller: Id and Token carry the caller's id in the form Cipher.Decrypt reads.
public class AuthModel
{
    public bool IsAuthorized { get; set; }
    public string Token { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string Id { get; set; } = "";
}
