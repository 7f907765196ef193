/*
 * Tests the ReceiptProcessBill process, which applies a receipt's lines to the bills they pay. It
 * reduces each bill's balance, the linked bill collection or pay bill, the period debt table and
 * the customer's debt and contact dates. RC1 pays one bill of each of the five bill types, 0 to 4,
 * and each type lives in its own table. The tests also cover a reverse run, the "champ" running
 * mode, a line that fails, and a run with no process mode.
 */
using MeldeTec;

namespace MeldeTec.Tests;

public class ReceiptProcessBillTests
{
    // Receipt RC1 of 2026-02-05 pays one bill of each type; the invoice line belongs to bill collection BC1, the
    // invoice-balance line to pay bill PB1. RC2 pays 10 more of the invoice.
    private const string Data = @"
        insert into bcar (code, name1, activestatus, debtamount, lastcontactdate, lastpaydate) values ('AR01', 'Alpha', 1, 1000, '2026-01-01', '2026-01-01');
        insert into bcarinvoice (docno, arcode, billbalance) values ('INV1', 'AR01', 500);
        insert into bcarinvbalance (docno, arcode, billbalance) values ('IB1', 'AR01', 300);
        insert into bccreditnote (docno, arcode, billbalance) values ('CN1', 'AR01', 50);
        insert into bcdebitnote1 (docno, arcode, billbalance) values ('DN1', 'AR01', 40);
        insert into bcarotherdebt (docno, arcode, billbalance) values ('OD1', 'AR01', 70);
        insert into bcreceipt2 (docno, totalamount, billstatus) values ('BC1', 200, 0);
        insert into bcreceiptsub2 (docno, invoiceno, billtype, invbalance) values ('BC1', 'INV1', 0, 500);
        insert into bcpaybill (docno, billstatus) values ('PB1', 0);
        insert into bcpaybillsub (docno, invoiceno, billtype, paybalance) values ('PB1', 'IB1', 1, 100);
        insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1, refno, reftype) values ('RC1', '2026-02-05', 'AR01', 'INV1', 0, 200, 200, 'BC1', 1);
        insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1, refno, reftype) values ('RC1', '2026-02-05', 'AR01', 'IB1', 1, 100, 100, 'PB1', 0);
        insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1) values ('RC1', '2026-02-05', 'AR01', 'CN1', 2, 50, 50);
        insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1) values ('RC1', '2026-02-05', 'AR01', 'DN1', 3, 40, 40);
        insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1) values ('RC1', '2026-02-05', 'AR01', 'OD1', 4, 70, 70);
        insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1) values ('RC2', '2026-03-01', 'AR01', 'INV1', 0, 10, 10);";

    /// <summary>
    /// Each bill table holds one row, and the union keeps the table order, so each position in the
    /// expected lists matches bill types 0 to 4.
    /// </summary>
    private const string Bills = @"select billbalance from bcarinvoice union all select billbalance from bcarinvbalance union all select billbalance from bccreditnote
        union all select billbalance from bcdebitnote1 union all select billbalance from bcarotherdebt";

    /// <summary>
    /// Conditions names only RC1, so RC2's payment of 10 is never applied in the tests that use
    /// this helper.
    /// </summary>
    private static Task RunAsync(BCDataProcessMode mode) =>
        new BCProcess().Name(BCProcessName.ReceiptProcessBill).ProcessMode(mode).Conditions("RC1").StartProcessAsync(null!);

    [Fact]
    public async Task ReceiptProcessBill_ReducesBillsCollectionsDebtTableAndCustomer()
    {
        TestDatabase.Create(Data);
        await RunAsync(BCDataProcessMode.Normal);

        // Each balance drops by its line's payamount: 500−200=300, 300−100=200, and 50, 40 and 70
        // each fall to 0.
        Assert.Equal(["300", "200", "0", "0", "0"], TestDatabase.Query(Bills));
        // BC1's invoice line falls from 500 to 300, and its billstatus becomes 1.
        Assert.Equal(["BC1:1:300"], TestDatabase.Query("select h.docno, h.billstatus, s.invbalance from bcreceipt2 h join bcreceiptsub2 s on s.docno = h.docno"));
        // PB1's line is paid in full, 100−100=0.
        Assert.Equal(["PB1:1:0"], TestDatabase.Query("select h.docno, h.billstatus, s.paybalance from bcpaybill h join bcpaybillsub s on s.docno = h.docno"));
        // 200 + 100 + 50 + 40 + 70 = 460 in February (period 2)
        Assert.Equal(["AR01:2:-460:THB"], TestDatabase.Query("select arcode, periodno, debtamount, currencycode from bcardebttable"));
        // 1000−460 leaves 540, and both dates become RC1's docdate.
        Assert.Equal(["540:2026-02-05:2026-02-05"], TestDatabase.Query("select debtamount, lastcontactdate, lastpaydate from bcar"));
    }

    [Fact]
    public async Task ReceiptProcessBill_ReverseRestoresTheBalances()
    {
        TestDatabase.Create(Data);
        await RunAsync(BCDataProcessMode.Normal);
        // The reverse run goes over the same receipt after the normal run.
        await RunAsync(BCDataProcessMode.Reverse);

        // Every bill returns to its value from Data.
        Assert.Equal(["500", "300", "50", "40", "70"], TestDatabase.Query(Bills));
        // After reversing, the debt table row for AR01 is still there, with a debt of 0.
        Assert.Equal(["AR01:0"], TestDatabase.Query("select arcode, debtamount from bcardebttable"));
        Assert.Equal(1000m, TestDatabase.Amount("select debtamount from bcar"));
    }

    [Fact]
    public async Task ReceiptProcessBill_ChampUpdatesOnlyTheCustomersDates()
    {
        TestDatabase.Create(Data);
        // The range RC2 to RC9 matches only RC2, so only INV1 is paid, 500−10=490.
        await new BCProcess().RunningMode("champ").Name(BCProcessName.ReceiptProcessBill).ProcessMode(BCDataProcessMode.Normal)
            .ConditionRange("RC2", "RC9").StartProcessAsync(null!);

        Assert.Equal("490", TestDatabase.Query("select billbalance from bcarinvoice").Single());
        // The customer's debt stays at 1000 while both dates move to RC2's docdate.
        Assert.Equal(["1000:2026-03-01:2026-03-01"], TestDatabase.Query("select debtamount, lastcontactdate, lastpaydate from bcar"));
    }

    [Fact]
    public async Task ReceiptProcessBill_AFailingLineIsRolledBackAndTheOthersApply()
    {
        // The first line's bill collection can't be updated: its table is gone.
        TestDatabase.Create(Data + "drop table bcreceipt2;");
        // The run does not throw even though one line fails.
        await RunAsync(BCDataProcessMode.Normal);

        // INV1 keeps 500 because its line failed, while IB1, CN1, DN1 and OD1 are reduced as in a
        // normal run.
        Assert.Equal(["500", "200", "0", "0", "0"], TestDatabase.Query(Bills));
        // The failure is written to QXLog.log in the test output folder, with the receipt number
        // in brackets.
        Assert.Contains("Error in ReceiptProcessBill [RC1]", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "QXLog.log")));
    }

    [Fact]
    public async Task ReceiptProcessBill_WithoutProcessMode_Throws()
    {
        TestDatabase.Create(Data);
        // No ProcessMode is set here, and StartProcessAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new BCProcess().Name(BCProcessName.ReceiptProcessBill).StartProcessAsync(null!));
    }
}
