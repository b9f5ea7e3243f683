namespace RMS.Utility.Enums;

// A resident account owns or rents a unit.
public enum AccountType
{
    Owner = 1,
    Tenant = 2
}
