/*
 * Runs the AP process against a small seeded database and checks the period-state, debt-table and
 * supplier-balance rows it writes. Each test rebuilds the database from Data and reads results
 * back as colon-joined column values. The tests cover a full run from January, a rerun from March
 * after a debit note changes, and restricting the run by a list of codes or by a code range.
 */
using MeldeTec;

namespace MeldeTec.Tests;

public class APProcessTests
{
    // AP01: purchase invoice 1000 and payment 400 in January, debit note 60 in March; cheque 400 paid, 150 of it passed.
    // AP02: other debt 300, goods returned 50 and a write-off of 20 in February.
    private const string Data = @"
        insert into bcap (code, name1, activestatus) values ('AP01', 'Gamma', 1);
        insert into bcap (code, name1, activestatus) values ('AP02', 'Delta', 1);
        insert into bcapinvoice (docno, docdate, apcode, netdebtamount, exchangerate, billtype) values ('PI1', '2026-01-05', 'AP01', 1000, 1, 1);
        insert into bcpaymentsub (docno, docdate, apcode, invoiceno, billtype, payamount, invexchangerate) values ('PV1', '2026-01-20', 'AP01', 'PI1', 0, 400, 1);
        insert into bcdebitnote2 (docno, docdate, apcode, netdebtamount, exchangerate) values ('DN1', '2026-03-02', 'AP01', 60, 1);
        insert into bcchqout (chqnumber, apcode, paymentdate, amount) values ('CQ1', 'AP01', '2026-01-20', 400);
        insert into bcchqoutpasssub (docno, apcode, docdate, chqamount) values ('CP1', 'AP01', '2026-03-05', 150);
        insert into bcapotherdebt (docno, docdate, apcode, netdebtamount, exchangerate) values ('OD1', '2026-02-10', 'AP02', 300, 1);
        insert into bcstkrefund (docno, docdate, apcode, netdebtamount, exchangerate) values ('RT1', '2026-02-12', 'AP02', 50, 1);
        insert into bcpaymentsub2 (docno, docdate, apcode, billtype, payamount, invexchangerate) values ('WO1', '2026-02-25', 'AP02', 0, 20, 1);";

    /// <summary>
    /// The month sets where the date range starts: month 3 starts after AP01's January and AP02's
    /// February movements.
    /// </summary>
    private static Task RunAsync(int month = 1) =>
        new BCProcess().Name(BCProcessName.APProcess).DocDateRange(new DateTime(2026, month, 1)).StartProcessAsync(null!);

    [Fact]
    public async Task APProcess_WritesPeriodStatesDebtTableAndBalances()
    {
        TestDatabase.Create(Data);
        await RunAsync();

        // AP01: Jan 1000 - 400 = 600; Mar begins at 600 (no February movement) + 60. AP02: Feb 300 - 50 - 20 = 230.
        Assert.Equal(["AP01:1:0:600:1000:400", "AP01:3:600:660:0:0", "AP02:2:0:230:300:20"],
            TestDatabase.Query("select apcode, periodno, beginamount, endamount, debtamount, paymentamount from bcapperiodstate order by apcode, periodno"));
        // Each period-state row has a debt-table row whose debtamount equals that period's end
        // amount, with currency THB.
        Assert.Equal(["AP01:1:600:THB", "AP01:3:660:THB", "AP02:2:230:THB"],
            TestDatabase.Query("select apcode, periodno, debtamount, currencycode from bcapdebttable order by apcode, periodno"));
        // cheques on hand 400 - 150
        Assert.Equal(["AP01:660:250", "AP02:230:0"], TestDatabase.Query("select code, debtamount, chqonhand from bcap order by code"));
    }

    /// <summary>
    /// The debit note rises from 60 to 90, so rerunning from March moves AP01's March end to 600 +
    /// 90 = 690. January and AP02's February keep the values from the first run.
    /// </summary>
    [Fact]
    public async Task APProcess_RerunFromLaterPeriod_UpdatesRowsFromTheStoredBalance()
    {
        TestDatabase.Create(Data);
        await RunAsync();
        TestDatabase.Execute("update bcdebitnote2 set netdebtamount = 90");
        await RunAsync(3);

        Assert.Equal(["AP01:1:600", "AP01:3:690", "AP02:2:230"], TestDatabase.Query("select apcode, periodno, endamount from bcapperiodstate order by apcode, periodno"));
        // There are still three debt-table rows after two runs, so the rerun updates the existing
        // rows rather than adding new ones.
        Assert.Equal(3, TestDatabase.Query("select roworder from bcapdebttable").Count);
    }

    [Fact]
    public async Task APProcess_ConditionsAndRange_ProcessOnlyThoseSuppliers()
    {
        TestDatabase.Create(Data);
        // The lower-case "ap02" still selects AP02, so the condition match ignores case.
        await new BCProcess().Name(BCProcessName.APProcess).DocDateRange(new DateTime(2026, 1, 1)).Conditions("ap02").StartProcessAsync(null!);
        Assert.Equal(["AP02"], TestDatabase.Query("select distinct apcode from bcapperiodstate"));

        // Clearing the rows first means the next check sees only what the range run writes.
        TestDatabase.Execute("delete from bcapperiodstate");
        // The upper bound AP01 is itself included, and AP02 above it is left out.
        await new BCProcess().Name(BCProcessName.APProcess).DocDateRange(new DateTime(2026, 1, 1)).ConditionRange("AP00", "AP01").StartProcessAsync(null!);
        Assert.Equal(["AP01"], TestDatabase.Query("select distinct apcode from bcapperiodstate"));
    }
}
