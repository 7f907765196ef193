// SQL Server stand-in: the BC company database runs on SQL Server, which can't run on these machines.
// This ADO.NET provider runs the library's T-SQL on SQLite (through Microsoft.Data.Sqlite) after rewriting
// what SQLite can't read. Register it under "Microsoft.Data.SqlClient" and use a SQLite connection string:
//   DbProviderFactories.RegisterFactory("Microsoft.Data.SqlClient", SqlServerStandInFactory.Instance);
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class SqlServerStandInFactory : DbProviderFactory
{
    public static readonly SqlServerStandInFactory Instance = new();

    public override DbConnection CreateConnection() => new StandInConnection();
}

public class StandInConnection : SqliteConnection
{
    public override SqliteCommand CreateCommand()
    {
        return new StandInCommand { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };
    }
}

public class StandInCommand : SqliteCommand
{
    private static readonly (Regex Pattern, string Replacement)[] Rewrites =
    [
        (new Regex(@"\bwith\s*\(\s*nolock\s*\)", RegexOptions.IgnoreCase), ""),
        (new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase), "ifnull("),
        (new Regex(@"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)", RegexOptions.IgnoreCase), "integer"),
        (new Regex(@"\bdecimal\s*\(\s*\d+\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase), "real"),
    ];

    public override string CommandText
    {
        get => base.CommandText;
        set => base.CommandText = Rewrites.Aggregate(value ?? "", (sql, rewrite) => rewrite.Pattern.Replace(sql, rewrite.Replacement));
    }

    /// <summary>
    /// Binds decimals as numbers and dates as SQL Server's date text, so they compare as they do there.
    /// </summary>
    public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
    {
        foreach (SqliteParameter parameter in Parameters)
        {
            parameter.Value = parameter.Value switch
            {
                decimal value => (double)value,
                DateTime value => value.ToString(value.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                _ => parameter.Value
            };
        }
        return base.ExecuteReader(behavior);
    }
}
