using System.Security.Cryptography;

namespace RMS.GrpcService.Commons;

public static class SHAHash
{
    // A random text of the given length, from the SHA-256 hash of random bytes.
    public static string Generate(int length)
    {
        var text = "";
        while (text.Length < length)
        {
            text += Convert.ToHexString(SHA256.HashData(RandomNumberGenerator.GetBytes(32)));
        }

        return text[..length];
    }
}
