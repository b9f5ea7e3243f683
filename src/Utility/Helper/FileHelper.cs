namespace RMS.Utility.Helper;

// Uploaded documents live under the configured upload folder; the database keeps their path.
public static class FileHelper
{
    public static string Folder { get; set; } = "uploads";

    public static async Task<string> SaveAsync(string kind, string name, byte[] content)
    {
        var directory = Path.Combine(Folder, kind);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{Guid.NewGuid():N}_{Path.GetFileName(name)}");
        await File.WriteAllBytesAsync(path, content);
        return path;
    }

    public static async Task<byte[]> ReadAsync(string path) =>
        File.Exists(path) ? await File.ReadAllBytesAsync(path) : [];
}
