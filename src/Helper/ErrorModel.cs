/*
 * Error texts for results. ResultModel.NothingFound uses the first one.
 */
namespace RMS.GrpcService.Helper;

public static class ErrorModel
{
    public const string NothingFound = "Nothing found.";
    public const string Forbidden = "Forbidden.";
    public const string BadRequest = "Bad request.";
}
