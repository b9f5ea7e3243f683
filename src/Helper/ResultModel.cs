namespace RMS.GrpcService.Helper;

// What the models' writes answer; Rows holds the ids of the rows a lookup found.
public class ResultModel
{
    public bool IsSuccess { get; set; }
    public List<string> Errors { get; set; } = [];
    public bool GoTo { get; set; }
    public List<string> Rows { get; set; } = [];

    public static ResultModel Success() => new() { IsSuccess = true };

    public static ResultModel NothingFound() => new() { Errors = [ErrorModel.NothingFound] };
}
