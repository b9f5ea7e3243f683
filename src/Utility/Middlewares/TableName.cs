namespace RMS.Utility.Middlewares;

// The tables that CoreService looks records up in, as AppDbContext names them.
public static class TableName
{
    public const string User = "RmsUsers";
    public const string Building = "Buildings";
    public const string Management = "Managements";
    public const string Residence = "Residences";
    public const string SerProvider = "SerProviders";
}
