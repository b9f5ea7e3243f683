using Google.Protobuf;
using RMS.Utility.Helper;

namespace RMS.Utility.Common;

// Reads an uploaded file back for an answer message.
public static class StoredFile
{
    public static async Task<ByteString> ReadAsync(string path) => ByteString.CopyFrom(await FileHelper.ReadAsync(path));
}
