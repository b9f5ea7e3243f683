/*
 * Residence kinds, with Null as the zero value a default field holds.
 */
namespace RMS.Utility.Enums;

public enum ResidenceType
{
    Null = 0,
    Society = 1,
    Sector = 2,
    Block = 3,
    Mauza = 4,
    Campus = 5,
    Cantonment = 6,
    Official = 7,
    Enterprise = 8,
    Committee = 9
}
