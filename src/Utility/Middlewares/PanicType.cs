/*
 * Names three panic kinds as strings, with All listing them in declared order.
 */
namespace RMS.Utility.Middlewares;

public static class PanicType
{
    public const string Fire = "Fire";
    public const string Medical = "Medical";
    public const string Intrusion = "Intrusion";

    public static readonly string[] All = [Fire, Medical, Intrusion];
}
