/*
 * Three technician states numbered from one; the default zero names none.
 */
namespace RMS.Utility.Enums;

public enum TechnicianStatus
{
    Pending = 1,
    Active = 2,
    Complete = 3
}
