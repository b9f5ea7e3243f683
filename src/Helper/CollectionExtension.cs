/*
 * True for a null sequence or an empty one. Any stops at the first item.
 */
namespace RMS.GrpcService.Helper;

public static class CollectionExtension
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();
}
