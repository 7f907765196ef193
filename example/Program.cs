// The library's example: the jobs run on a fresh sample company in the SQL Server stand-in (stubs/).
using System.Data.Common;
using MeldeTec;
using QXLib;
using SqlServerStandIn;

// Registering under "Microsoft.Data.SqlClient" makes QXDB's constructor pick this factory through
// TryGetFactory instead of SqlClientFactory.Instance, so it has to happen before any QXDB is
// created.
DbProviderFactories.RegisterFactory("Microsoft.Data.SqlClient", SqlServerStandInFactory.Instance);
string databaseFile = Path.Combine(Path.GetTempPath(), "bcprocess-example.db");
// Deleting the file first gives each run an empty database for the schema and sample scripts, and
// File.Delete does not throw when the file is missing.
File.Delete(databaseFile);
string connectionString = $"Data Source={databaseFile}";
new BCProcess().ConnectionString(connectionString).QXDBServer(QXDBServer.MsSql);

using var db = new QXDB(connectionString, QXDBServer.MsSql);
// The schema script runs before the sample company script, which fills the tables it creates.
await db.ExeSQLCommandAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "BCCompany.sql")));
await db.ExeSQLCommandAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SampleCompany.sql")));
CompanyProfile.Initial();

// Printing bill balances before and after the receipt job shows what that job changed in
// bcarinvoice.
Print("Bill balances before the receipt", "select docno, billbalance from bcarinvoice order by docno");
await new BCProcess().Name(BCProcessName.ReceiptProcessBill).ProcessMode(BCDataProcessMode.Normal).Conditions("RC2602-001").StartProcessAsync(null!);
Print("Bill balances after receipt RC2602-001", "select docno, billbalance from bcarinvoice order by docno");

await new BCProcess().Name(BCProcessName.ARProcess).DocDateRange(new DateTime(2026, 1, 1)).StartProcessAsync(null!);
Print("AR period states (customer, period, begin, end)", "select arcode, periodno, beginamount, endamount from bcarperiodstate order by arcode, periodno");
Print("AR balances (customer, debt, cheques on hand, credit limit left)", "select code, debtamount, chqonhand, debtlimitbal from bcar order by code");

await new BCProcess().Name(BCProcessName.APProcess).DocDateRange(new DateTime(2026, 1, 1)).StartProcessAsync(null!);
Print("AP period states (supplier, period, begin, end)", "select apcode, periodno, beginamount, endamount from bcapperiodstate order by apcode, periodno");
Print("AP balances (supplier, debt)", "select code, debtamount from bcap order by code");

var gl = new GLProcess();
await gl.IntitailAsync();
// One GLProcess is initialized once and then reused for every group and document pair, each run in
// turn through GLGroup, Documents and StartProcessAsync.
foreach (var (group, docNo) in new[] { (0, "DP2601-001"), (1, "PI2601-001"), (2, "PI2603-001"), (9, "PV2602-001"), (5, "DE2601-001"), (6, "IV2601-001"), (10, "RC2602-001") })
{
    await gl.GLGroup(group).Documents(docNo).StartProcessAsync(null);
}
await gl.StartProcessByNameAsync(p => { p.GLDocumentName = GLProcess.ARAdvanceDeposit; p.DocNo = "AV2601-001"; });
Print("GL vouchers (document, description)", "select docno, mydescription from bctrans order by docno");
Print("GL voucher lines (document, account, debit, credit)", "select docno, accountcode, debit, credit from bctranssub order by docno, linenumber");

// Print captures db, so it works only until the using declaration disposes db at the end of the
// program. Columns are joined with two spaces, DBNull prints as "-", and a double prints with N2,
// e.g. 1234.5 as "1,234.50" under an en-US culture; other values use ToString.
void Print(string title, string sql)
{
    Console.WriteLine(title);
    // GetDataReader is declared nullable, and the null-forgiving operator assumes a reader comes
    // back.
    var dr = db.GetDataReader(sql)!;
    while (dr.Read())
    {
        Console.WriteLine("  " + string.Join("  ", Enumerable.Range(0, dr.FieldCount).Select(i => dr.IsDBNull(i) ? "-" : dr.GetValue(i) is double d ? d.ToString("N2") : dr.GetValue(i).ToString())));
    }
    // The reader is closed once its last row is read, before Print returns.
    dr.Close();
}
