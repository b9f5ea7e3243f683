using Google.Protobuf.WellKnownTypes;

namespace RMS.GrpcService;

// The unit lists set the unit's InactiveTime as a DateTime; the message carries it as a timestamp.
public partial class UnitModel
{
    public DateTime InactiveTime
    {
        get => InactiveAt.ToDateTime();
        set => InactiveAt = Timestamp.FromDateTime(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }
}
