namespace RMS.GrpcService.Commons;

public static class StaticResource
{
    public const string Success = "Success";
    public const string Fail = "Fail";

    // Status of a resident user and of its login.
    public const int PlUser = 1;
}
