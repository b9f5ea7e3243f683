/*
 * Writes error lines to standard error, each prefixed with a round-trip UTC timestamp.
 */
namespace RMS.Utility.Logs;

public static class LogWriter
{
    public static void LogError(string message) =>
        Console.Error.WriteLine($"{DateTime.UtcNow:O} ERROR {message}");
}
