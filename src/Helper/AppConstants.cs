/*
 * Row cap ComplaintModel.LoadAsync uses when MaxResults is null.
 */
namespace RMS.GrpcService.Helper;

public static class AppConstants
{
    public const int DefaultMaxResult = 100;
}
