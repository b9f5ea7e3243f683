using Microsoft.EntityFrameworkCore;
using Npgsql;
using RMS.GrpcService.Context;
using RMS.Utility.Middlewares;

namespace RMS.GrpcService.Services.Services;

// Existence and use checks that the services run before they hand a request on.
public class CoreService
{
    // The columns of other tables that point at a table's records.
    private static readonly Dictionary<string, (string Table, string Column)[]> References = new()
    {
        [TableName.Management] = [(TableName.Residence, "ManagementId")]
    };

    // condition: "column=value", such as "id=5"; the value goes to the database as a parameter.
    public async Task<bool> IsEntityExistsAsync(string condition, string table)
    {
        var parts = condition.Split('=', 2);
        var column = char.ToUpperInvariant(parts[0].Trim()[0]) + parts[0].Trim()[1..];
        return await ExistsAsync(table, column, parts[1].Trim());
    }

    public async Task<bool> IsEntityInUseAsync(int id, string table)
    {
        foreach (var reference in References.GetValueOrDefault(table, []))
        {
            if (await ExistsAsync(reference.Table, reference.Column, id.ToString()))
            {
                return true;
            }
        }

        return false;
    }

    public Task<bool> IsEnumExistsAsync(string value, IEnumerable<string> values) =>
        Task.FromResult(values.Contains(value));

    private static async Task<bool> ExistsAsync(string table, string column, string value)
    {
        await using var db = new AppDbContext();
        return await db.Database
            .SqlQueryRaw<bool>($"SELECT EXISTS (SELECT 1 FROM \"{table}\" WHERE \"{column}\"::text = @value) AS \"Value\"",
                new NpgsqlParameter("value", value))
            .SingleAsync();
    }
}
