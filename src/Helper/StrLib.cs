using System.Globalization;

namespace RMS.GrpcService.Helper;

// Times travel as text; they are read and kept in UTC.
public static class StrLib
{
    public static DateTime? ParseDateTime(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time)
            ? time
            : null;

    // Text that is no time gives DateTime.MinValue.
    public static DateTime ParseDateTimePerfectly(string? value) =>
        ParseDateTime(value) ?? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

    public static string ParseToStandardString(DateTime? value) =>
        value?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";
}
