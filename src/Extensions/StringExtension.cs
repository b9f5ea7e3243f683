/*
 * Compresses text with gzip and back, carrying the compressed bytes as base64 so they fit in a
 * string. ToGzip encodes UTF-8 and then compresses, and FromGzip reverses both steps.
 */
using System.IO.Compression;
using System.Text;

namespace RMS.GrpcService.Extensions;

public static class StringExtension
{
    public static string ToGzip(this string text)
    {
        using var output = new MemoryStream();
        // The inner block disposes the GZipStream before ToArray, because disposal writes the
        // final compressed block. Without it the output would be cut short.
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
            gzip.Write(Encoding.UTF8.GetBytes(text));
        return Convert.ToBase64String(output.ToArray());
    }

    public static string FromGzip(this string base64)
    {
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
