/*
 * Holds token settings; GetClientSecretValue finds a property by its exact name through reflection
 * and converts its value to T, throwing when no property matches.
 */
namespace RMS.Utility.Models;

public class AuthConfig
{
    public string Secret { get; set; } = "";
    public string ValidIssuer { get; set; } = "";
    public string ValidAudience { get; set; } = "";
    public double LiveExpiration { get; set; }

    public T GetClientSecretValue<T>(string name) =>
        (T)Convert.ChangeType(GetType().GetProperty(name)!.GetValue(this)!, typeof(T));
}
