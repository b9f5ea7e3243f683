// Stand-in for PRIRIMEX.SERVICE.Cipher, outside code that no package registry serves.
// Clients send ids as the base64 of the id's UTF-8 text; Decrypt turns that form back into the plain id.
using System.Text;

namespace PRIRIMEX.SERVICE;

public static class Cipher
{
    public static string Decrypt(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));
}
