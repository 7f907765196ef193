/*
 * Test helpers that give each test a database of its own and read rows back as strings. Create
 * registers the provider, points BCProcess at a new database file and runs the schema, the shared
 * periods and the test's rows as one batch. It then resets CompanyProfile and LocalCache. Execute,
 * Query and Amount each open their own short-lived connection through Open. Because that state is
 * static and shared across the process, parallel test runs are turned off for the assembly.
 */
using System.Data.Common;
using System.Globalization;
using MeldeTec;
using QXLib;
using SqlServerStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeTec.Tests;

/// <summary>
/// A fresh stand-in database per test: src/Schema plus the test's own rows, with the library's static state reset.
/// </summary>
internal static class TestDatabase
{
    /// <summary>
    /// Three monthly periods from January to March 2026, so February dates fall in period 2, and
    /// one configuration row whose THB currency code shows up in the debt table.
    /// </summary>
    public const string Periods = @"
        insert into bcconfigurations (amountpoint, hcurrencycode, defaultarname, defaultapname, creditlimitflag) values (2, 'THB', 0, 1, 0);
        insert into bcperiod (periodno, startdate, stopdate) values (1, '2026-01-01', '2026-01-31');
        insert into bcperiod (periodno, startdate, stopdate) values (2, '2026-02-01', '2026-02-28');
        insert into bcperiod (periodno, startdate, stopdate) values (3, '2026-03-01', '2026-03-31');";

    public static void Create(string data)
    {
        // Registering this factory under the Microsoft.Data.SqlClient name means code that looks
        // up that provider name gets this factory.
        DbProviderFactories.RegisterFactory("Microsoft.Data.SqlClient", SqlServerStandInFactory.Instance);
        // A new GUID in "N" form makes a new file in the temp folder on every call, so no two
        // tests share data.
        string connectionString = $"Data Source={Path.Combine(Path.GetTempPath(), $"bc-test-{Guid.NewGuid():N}.db")}";
        new BCProcess().ConnectionString(connectionString).QXDBServer(QXDBServer.MsSql).RunningMode("");
        // The schema runs first and Periods second, so the test's own rows can insert into those
        // tables and update the configuration row.
        Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "BCCompany.sql")) + Periods + data);
        // Periods are emptied and Initial runs only after the new rows exist, and LocalCache is
        // cleared, so the static state matches this database.
        CompanyProfile.Periods = [];
        CompanyProfile.Initial();
        LocalCache.Clear();
    }

    /// <summary>
    /// A connection to the current test database.
    /// </summary>
    public static QXDB Open() => new(new QXConfigFile().GetConfigValue<string>("ConnectionString")!, QXDBServer.MsSql);

    public static void Execute(string sql)
    {
        using var db = Open();
        // Wait blocks until the batch finishes, keeping Create synchronous.
        db.ExeSQLCommandAsync(sql).Wait();
    }

    /// <summary>
    /// Each row as its columns joined by ':', numbers as decimals ("250", "0.5"), NULL as "".
    /// </summary>
    public static List<string> Query(string sql)
    {
        using var db = Open();
        var dr = db.GetDataReader(sql)!;
        var rows = new List<string>();
        while (dr.Read())
        {
            // Doubles go through decimal so that a stored 500.3 prints as "500.3", and the
            // invariant culture keeps '.' as the decimal separator.
            rows.Add(string.Join(":", Enumerable.Range(0, dr.FieldCount).Select(i => dr.GetValue(i) switch
            {
                double value => ((decimal)value).ToString(CultureInfo.InvariantCulture),
                DBNull => "",
                var value => Convert.ToString(value, CultureInfo.InvariantCulture)
            })));
        }
        // The reader is closed before the using statement disposes the connection.
        dr.Close();
        return rows;
    }

    /// <summary>
    /// Single throws unless the query returns exactly one row, and a row with several columns would
    /// be joined with ':' and fail to parse.
    /// </summary>
    public static decimal Amount(string sql) => decimal.Parse(Query(sql).Single(), NumberStyles.Float, CultureInfo.InvariantCulture);
}
