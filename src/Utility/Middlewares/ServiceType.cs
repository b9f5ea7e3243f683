/*
 * Four service kinds numbered from one; the default zero names none of them.
 */
namespace RMS.Utility.Middlewares;

public enum ServiceType
{
    Plumber = 1,
    Electrician = 2,
    Cleaner = 3,
    Other = 4
}
