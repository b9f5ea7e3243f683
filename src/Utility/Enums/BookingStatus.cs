/*
 * Four booking states numbered from one, so the default zero names none.
 */
namespace RMS.Utility.Enums;

public enum BookingStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Cancelled = 4
}
