/*
 * Runs the AR process on seeded customers and checks the period states, the debt table and the
 * balances written back to bcar. Data gives AR01 movements in two months and gives AR02 a March
 * invoice with a credit-card receipt, so period beginnings, cheques on hand, credit cards on hand
 * and the credit-limit balance can be traced by hand. Further tests rerun after data changes,
 * start from a later month, restrict the customers, switch the credit-limit rule, and exercise the
 * partner lookups and the error paths.
 */
using MeldeTec;

namespace MeldeTec.Tests;

public class ARProcessTests
{
    // AR01: invoice 500 in January; receipt 200 and credit note 50 in February; a cheque of 200 on hand; credit limit 1000.
    // AR02: invoice 300 in March; a credit card receipt of 100 of which 40 has passed.
    private const string Data = @"
        insert into bcar (code, name1, name2, accountcode, persontype, activestatus, debtlimit1) values ('AR01', 'Alpha', 'Alpha Co', '1130-01', 1, 1, 1000);
        insert into bcar (code, name1, name2, accountcode, activestatus) values ('AR02', 'Beta', 'Beta Co', '1130-02', 1);
        insert into bcarinvoice (docno, docdate, arcode, netdebtamount, billbalance, exchangerate, billtype) values ('INV1', '2026-01-10', 'AR01', 500, 500, 1, 1);
        insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1, invexchangerate) values ('RC1', '2026-02-05', 'AR01', 'INV1', 0, 200, 200, 1);
        insert into bccreditnote (docno, docdate, arcode, netdebtamount, exchangerate) values ('CN1', '2026-02-20', 'AR01', 50, 1);
        insert into bcchqin (chqnumber, arcode, receivedate, amount) values ('CHQ1', 'AR01', '2026-02-05', 200);
        insert into bcarinvoice (docno, docdate, arcode, netdebtamount, billbalance, exchangerate, billtype) values ('INV2', '2026-03-03', 'AR02', 300, 300, 1, 1);
        insert into bccreditcard (arcode, receivedate, amount, exchangerate) values ('AR02', '2026-03-04', 100, 1);
        insert into bccreditpasssub (creditroworder, creditamount, exchangerate) values (1, 40, 1);";

    /// <summary>
    /// restrict lets a test add Conditions or ConditionRange to the builder before it starts.
    /// Without it, both customers are run from January.
    /// </summary>
    private static Task RunAsync(Func<BCProcess, BCProcess>? restrict = null)
    {
        var process = new BCProcess().Name(BCProcessName.ARProcess).DocDateRange(new DateTime(2026, 1, 1));
        return (restrict?.Invoke(process) ?? process).StartProcessAsync(null!);
    }

    /// <summary>
    /// Rows come back as arcode:periodno:beginamount:endamount, ordered so the expected lists
    /// compare in a fixed order.
    /// </summary>
    private static List<string> PeriodStates() =>
        TestDatabase.Query("select arcode, periodno, beginamount, endamount from bcarperiodstate order by arcode, periodno");

    [Fact]
    public async Task ARProcess_WritesPeriodStatesDebtTableAndBalances()
    {
        TestDatabase.Create(Data);
        await RunAsync();

        // AR01: Jan 0 + 500 = 500; Feb 500 - 200 - 50 = 250. AR02: Mar 0 + 300 = 300.
        Assert.Equal(["AR01:1:0:500", "AR01:2:500:250", "AR02:3:0:300"], PeriodStates());
        // Each debt-table row carries its own period's end amount.
        Assert.Equal(["AR01:1:500:THB", "AR01:2:250:THB", "AR02:3:300:THB"],
            TestDatabase.Query("select arcode, periodno, debtamount, currencycode from bcardebttable order by arcode, periodno"));
        // debtamount, cheques on hand 200, credit cards 100 - 40, limit 1000 - 250
        Assert.Equal(["AR01:250:200:0:0:750", "AR02:300:0:0:60:0"],
            TestDatabase.Query("select code, debtamount, chqonhand, chqreturn, creditonhand, debtlimitbal from bcar order by code"));
    }

    [Fact]
    public async Task ARProcess_RunTwice_UpdatesTheSameRows()
    {
        TestDatabase.Create(Data);
        await RunAsync();
        TestDatabase.Execute("update bccreditnote set netdebtamount = 80");
        await RunAsync();

        // The credit note goes from 50 to 80, so February ends at 500 - 200 - 80 = 220. January
        // and AR02 are unchanged.
        Assert.Equal(["AR01:1:0:500", "AR01:2:500:220", "AR02:3:0:300"], PeriodStates());
        // There are three rows after two runs, so the second run updated the existing debt-table
        // rows.
        Assert.Equal(3, TestDatabase.Query("select roworder from bcardebttable").Count);
    }

    [Fact]
    public async Task ARProcess_StartingLater_BeginsFromTheStoredEndOfThePreviousPeriod()
    {
        TestDatabase.Create(Data);
        await RunAsync();
        // Adds a March receipt of 100 for AR01 with no invoice number. The next run starts in
        // March, so it has no February movement to read.
        TestDatabase.Execute("insert into bcreceiptsub1 (docno, docdate, arcode, billtype, payamount, invexchangerate) values ('RC2', '2026-03-10', 'AR01', 0, 100, 1)");
        await new BCProcess().Name(BCProcessName.ARProcess).DocDateRange(new DateTime(2026, 3, 1)).StartProcessAsync(null!);

        // March begins at February's stored 250, less the receipt of 100.
        Assert.Equal("150", TestDatabase.Query("select endamount from bcarperiodstate where arcode = 'AR01' and periodno = 3").Single());
        // The customer's debtamount follows the newly computed March end of 150.
        Assert.Equal(150m, TestDatabase.Amount("select debtamount from bcar where code = 'AR01'"));
    }

    [Fact]
    public async Task ARProcess_ConditionsAndRange_ProcessOnlyThoseCustomers()
    {
        TestDatabase.Create(Data);
        // Naming AR01 in Conditions leaves AR02 without period-state rows.
        await RunAsync(p => p.Conditions("AR01"));
        Assert.Equal(["AR01"], TestDatabase.Query("select distinct arcode from bcarperiodstate"));

        TestDatabase.Execute("delete from bcarperiodstate");
        // The range AR02 to AR09 includes its lower bound AR02 and leaves out AR01.
        await RunAsync(p => p.ConditionRange("AR02", "AR09"));
        Assert.Equal(["AR02"], TestDatabase.Query("select distinct arcode from bcarperiodstate"));
    }

    [Fact]
    public async Task ARProcess_CreditLimitFlag1_AlsoTakesChequesOnHand()
    {
        // The update is appended after Data, so creditlimitflag is set before the run starts.
        TestDatabase.Create(Data + "update bcconfigurations set creditlimitflag = 1;");
        await RunAsync();

        // 1000 - (250 + cheque 200)
        Assert.Equal(550m, TestDatabase.Amount("select debtlimitbal from bcar where code = 'AR01'"));
    }

    [Fact]
    public async Task PartnerLookups_GiveTheConfiguredNameAndComeFromCacheTheSecondTime()
    {
        // AP01 gets name1, name2, an account and a person type, so the supplier lookup has a full
        // row to return.
        TestDatabase.Create(Data + "insert into bcap (code, name1, name2, accountcode, persontype) values ('AP01', 'Gamma', 'Gamma Ltd', '2110-01', 2);");

        // The lower-case "ar01" returns code AR01 with name1 Alpha. The supplier lookup below
        // returns name2, Gamma Ltd.
        var customer = await BCProcess.GetArPartner("ar01");
        Assert.Equal(("AR01", "Alpha", "1130-01", 1), (customer.Code, customer.Name, customer.AccountCode, customer.PersonType));
        var supplier = await BCProcess.GetApPartner("AP01");
        Assert.Equal(("AP01", "Gamma Ltd", "2110-01", 2), (supplier.Code, supplier.Name, supplier.AccountCode, supplier.PersonType));

        // With both tables emptied, the name lookups can only succeed from values kept by the
        // earlier lookups.
        TestDatabase.Execute("delete from bcar; delete from bcap;");
        Assert.Equal("Alpha", BCProcess.GetArName2("ar01"));
        Assert.Equal("Gamma Ltd", BCProcess.GetApName2("AP01"));
    }

    [Fact]
    public async Task BCProcess_ErrorPaths()
    {
        TestDatabase.Create(Data);
        // A run with no DocDateRange throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => new BCProcess().Name(BCProcessName.ARProcess).StartProcessAsync(null!));

        // An unsupported process name does not throw. Its message is found in QXLog.log beside the
        // test binaries.
        await new BCProcess().Name(BCProcessName.ReceiptProcess).StartProcessAsync(null!);
        Assert.Contains("Process ReceiptProcess is not supported.", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "QXLog.log")));

        // Without QXConfig.json the run throws InvalidOperationException. Deleting the file last
        // keeps the earlier checks in this test working.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "QXConfig.json"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new BCProcess().Name(BCProcessName.ARProcess).DocDateRange(new DateTime(2026, 1, 1)).StartProcessAsync(null!));
    }
}
