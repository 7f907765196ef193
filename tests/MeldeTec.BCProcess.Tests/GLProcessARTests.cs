/*
 * Tests that each accounts-receivable document kind is posted to the general ledger by GLProcess,
 * picked by group number, document name, number, number range or date range. Every test builds its
 * database from the shared Data rows plus its own extra rows or settings. It then runs one posting
 * through the helpers imported statically from GLProcessAPTests. The assertions compare the
 * voucher lines, written as account:debit:credit, and sometimes the bctrans source and description
 * or the posted flag on the document.
 */
using MeldeTec;
using static MeldeTec.Tests.GLProcessAPTests;

namespace MeldeTec.Tests;

public class GLProcessARTests
{
    /// <summary>
    /// Appended after Data, this updates the single bcconfigurations row that TestDatabase.Periods
    /// inserts, so the posted-flag assertions in the tests that use it can expect 1.
    /// </summary>
    private const string AutoPost = "update bcconfigurations set autopostgl = 1;";

    // Customer AR01 (account 1130-01); bank book BB-01 posts to 1120; wallet type W1 to 2190; item IT2's account group G2 to 04100 (a code with its leading zero).
    private const string Data = @"
        insert into bcar (code, name1, name2, accountcode, activestatus) values ('AR01', 'Alpha', 'Alpha Co', '1130-01', 1);
        insert into bcbankbook (bookno, accountcode) values ('BB-01', '1120');
        insert into bcwallettype (code, accountcode) values ('W1', '2190');
        insert into bcitem (code, accgroupcode) values ('IT2', 'G2');
        insert into bcitemaccgroup (code, itemaccount) values ('G2', '04100');
        insert into bcglformat (code, glbookcode, gldescription) values ('RD', 'RV', 'Deposit &AR_NAME&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('RD', 1, '1110', 0, 4), ('RD', 2, '', 0, 7), ('RD', 3, '', 0, 31), ('RD', 4, '2180', 1, 1), ('RD', 5, '2150', 1, 2);
        insert into bcglformat (code, glbookcode, gldescription) values ('AD', 'RV', 'Advance &AR_CODE&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values ('AD', 1, '1110', 0, 4), ('AD', 2, '2185', 1, 1);
        insert into bcglformat (code, glbookcode, gldescription) values ('SI', 'SV', 'Sale &AR_CODE&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values ('SI', 1, '', 0, 11), ('SI', 2, '', 1, 18), ('SI', 3, '2150', 1, 2);
        insert into bcglformat (code, glbookcode, gldescription) values ('RC', 'RV', 'Receipt &AR_CODE&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('RC', 1, '', 1, 2), ('RC', 2, '1110', 0, 6), ('RC', 3, '', 0, 8), ('RC', 4, '5990', 0, 90), ('RC', 5, '4990', 1, 91);
        insert into bcardeposit (docno, docdate, arcode, glformat, beforetaxamount, taxamount, sumcashamount, sumbankamount)
            values ('DEP1', '2026-01-05', 'AR01', 'RD', 187, 13, 100, 60);
        insert into bcrecmoney (docno, refno, paymenttype, savefrom, payamount, arcode) values ('DEP1', 'BB-01', 3, 0, 60, 'AR01');
        insert into bcrecmoney (docno, paymenttype, savefrom, credittype, payamount, homeamount) values ('DEP1', 12, 0, 'W1', 40, 40);
        insert into bcardepositspecial (docno, docdate, arcode, glformat, beforetaxamount, sumcashamount) values ('ADV1', '2026-01-06', 'AR01', 'AD', 500, 500);
        insert into bcarinvoice (docno, docdate, arcode, glformat, billtype, taxtype, taxno, taxrate, taxamount, netdebtamount)
            values ('SI1', '2026-01-07', 'AR01', 'SI', 1, 1, 'T1', 7, 70, 1070);
        insert into bcarinvoicesub (docno, itemcode, amount, netamount, homeamount, exchangerate) values ('SI1', 'IT2', 1070, 1070, 1070, 1);
        insert into bcreceipt1 (docno, docdate, arcode, glformat, sumhomeamount1, sumcashamount, sumbankamount)
            values ('RC1', '2026-01-08', 'AR01', 'RC', 500.3, 300, 200);
        insert into bcrecmoney (docno, refno, paymenttype, savefrom, payamount, arcode) values ('RC1', 'BB-01', 3, 0, 200, 'AR01');";

    /// <summary>
    /// DEP1 balances: debits of 100 cash, 60 through BB-01 and 40 through wallet W1 make 200, the
    /// same as the credits of 187 before tax and 13 tax.
    /// </summary>
    [Fact]
    public async Task Group5_ARDeposit_PostsCashBankWalletAndDeposit_UnderSource5_OnEveryRun()
    {
        TestDatabase.Create(Data);
        var process = new GLProcess();
        await process.IntitailAsync();
        // The same document is posted a second time in the same process.
        await process.GLGroup(5).Documents("DEP1").StartProcessAsync(null);
        await process.GLGroup(5).Documents("DEP1").StartProcessAsync(null);

        Assert.Equal(["1110:100:0", "1120:60:0", "2190:40:0", "2180:0:187", "2150:0:13"], Voucher("DEP1"));
        // One bctrans row after two runs shows that the second run does not add a second
        // transaction, and &AR_NAME& in the description becomes name1 of AR01.
        Assert.Equal(["5:Deposit Alpha "], TestDatabase.Query("select source, mydescription from bctrans"));
    }

    [Fact]
    public async Task Group40_ARAdvanceDeposit_ByName_PostsUnderSource38()
    {
        TestDatabase.Create(Data);
        // The document is chosen here by name and number instead of by group; the source asserted
        // below is 38.
        await PostByNameAsync(p => { p.GLDocumentName = GLProcess.ARAdvanceDeposit; p.DocNo = "ADV1"; });

        Assert.Equal(["1110:500:0", "2185:0:500"], Voucher("ADV1"));
        Assert.Equal(["38"], TestDatabase.Query("select source from bctrans"));
    }

    [Fact]
    public async Task Group6_SaleInvoice_ByDate_PostsCustomerAccountItemRevenueAndTax_AndAutoPostMarks()
    {
        TestDatabase.Create(Data + AutoPost);
        // Only SI1, dated 2026-01-07, is an invoice inside January, so it is the only document
        // this range picks up.
        await PostAsync(6, p => p.DocDateRange(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31)));

        // the item line of 1070 includes 7% tax: 1070 * 7 / 107 = 70, so revenue 1000
        Assert.Equal(["1130-01:1070:0", "04100:0:1000", "2150:0:70"], Voucher("SI1"));
        // The invoice is marked as posted because AutoPost set autopostgl.
        Assert.Equal(["SI1:1"], TestDatabase.Query("select docno, ispostgl from bcarinvoice"));
    }

    [Fact]
    public async Task Group6_SaleInvoice_TotalAmountTakesTaxOutAndExemptOnce_ProjectCostPostsTheCost()
    {
        // 1070 of taxed items (tax 70) and 100 exempt: sales 1000 + 100; the items cost 600
        TestDatabase.Create(Data + @"
            update bcconfigurations set excepttax = 1;
            insert into bcchartofaccount (code) values ('5100');
            insert into bcglformat (code, glbookcode) values ('SX', 'SV');
            insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values ('SX', 1, '4100', 1, 17), ('SX', 2, '5100', 0, 23);
            insert into bcarinvoice (docno, docdate, arcode, glformat, billtype, taxtype, taxno, taxrate, taxamount, excepttaxamount, sumofitemamount, netdebtamount)
                values ('SI2', '2026-02-01', 'AR01', 'SX', 1, 1, 'T2', 7, 70, 100, 1070, 1170);
            insert into bcarinvoicesub (docno, linenumber, itemcode, amount, netamount, homeamount, exchangerate, sumofcost) values ('SI2', 1, 'IT2', 1070, 1070, 1070, 1, 600);");
        // This run posts SI2 alone, by its number, leaving SI1 unposted.
        await PostAsync(6, p => p.Documents("SI2"));

        // The exempt 100 is counted once with the 1000 net of tax, giving 1100 on 4100, while 5100
        // takes the line's sumofcost of 600.
        Assert.Equal(["4100:0:1100", "5100:600:0"], Voucher("SI2"));
    }

    [Fact]
    public async Task Group10_ARReceipt_BillItems_TaxOfEachInvoiceByItsOwnSettings()
    {
        // IA's 107 includes 7% tax (100 without it); IB's 100 excludes it (107 with it)
        TestDatabase.Create(Data + @"
            insert into bcchartofaccount (code) values ('4100');
            insert into bcglformat (code, glbookcode) values ('RS', 'RV');
            insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values ('RS', 1, '4100', 0, 32);
            insert into bcreceipt1 (docno, docdate, arcode, glformat) values ('RC3', '2026-02-02', 'AR01', 'RS');
            insert into bcarinvoice (docno, arcode, taxtype, taxno, taxrate) values ('IA', 'AR01', 1, 'TA', 7), ('IB', 'AR01', 0, 'TB', 7);
            insert into bcreceiptsub1 (docno, invoiceno, invexchangerate) values ('RC3', 'IA', 1), ('RC3', 'IB', 1);
            insert into bcrecbillitemsub (docno, invoiceno, amount) values ('RC3', 'IA', 107), ('RC3', 'IB', 100);");
        // RC3 pays IA (taxtype 1, 7%) and IB (taxtype 0, 7%), and each bill item amount is posted
        // to 4100.
        await PostAsync(10, p => p.Documents("RC3"));

        // The expected lines follow the order of the bill items: IA's 107 less its included tax
        // gives 100, and IB's 100 plus 7% gives 107.
        Assert.Equal(["4100:100:0", "4100:107:0"], Voucher("RC3"));
    }

    // For each group, A's format has rounding lines (90, 91) and B's has none; B, posted after A in the same run, is 0.50 out of balance.
    private const string Rounding = @"
        insert into bcglformat (code, glbookcode) values ('A5', 'RV'), ('B5', 'RV'), ('A6', 'SV'), ('B6', 'SV'), ('A10', 'RV'), ('B10', 'RV');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('A5', 1, '1110', 0, 4), ('A5', 2, '2180', 1, 1), ('A5', 3, '5990', 0, 90), ('A5', 4, '4990', 1, 91), ('B5', 1, '1110', 0, 4), ('B5', 2, '2180', 1, 1),
            ('A6', 1, '1110', 0, 6), ('A6', 2, '4200', 1, 15), ('A6', 3, '5990', 0, 90), ('A6', 4, '4990', 1, 91), ('B6', 1, '1110', 0, 6), ('B6', 2, '4200', 1, 15),
            ('A10', 1, '1110', 0, 6), ('A10', 2, '', 1, 2), ('A10', 3, '5990', 0, 90), ('A10', 4, '4990', 1, 91), ('B10', 1, '1110', 0, 6), ('B10', 2, '', 1, 2);
        insert into bcardeposit (docno, docdate, arcode, glformat, sumcashamount, beforetaxamount) values ('A5', '2026-03-15', 'AR01', 'A5', 100, 100), ('B5', '2026-03-15', 'AR01', 'B5', 100.5, 100);
        insert into bcarinvoice (docno, docdate, arcode, glformat, sumcashamount, otherincome) values ('A6', '2026-03-16', 'AR01', 'A6', 100, 100), ('B6', '2026-03-16', 'AR01', 'B6', 100.5, 100);
        insert into bcreceipt1 (docno, docdate, arcode, glformat, sumcashamount, sumhomeamount1) values ('A10', '2026-03-20', 'AR01', 'A10', 100, 100), ('B10', '2026-03-20', 'AR01', 'B10', 100.5, 100);";

    /// <summary>
    /// The test runs once for each of groups 5, 6 and 10, posting that group's A and B documents
    /// from Rounding together.
    /// </summary>
    [Theory]
    [InlineData(5)]
    [InlineData(6)]
    [InlineData(10)]
    public Task GLRules_RoundingLineOnlyWhereTheDocumentsFormatHasOne(int group) => PostRoundingPairAsync(Data + Rounding, group);

    [Fact]
    public async Task Group10_ARReceipt_ByNameAndNumberRange_PostsCustomerCashBankAndRounding_AndAutoPostMarks()
    {
        TestDatabase.Create(Data + AutoPost);
        // The start and stop numbers are both RC1, so the range holds exactly one receipt.
        await PostByNameAsync(p => { p.GLDocumentName = GLProcess.ARReceipt; p.StartDocNo = "RC1"; p.StopDocNo = "RC1"; });

        // credits 500.30 against debits 300 + 200: the rounding line debits the 0.30
        Assert.Equal(["1130-01:0:500.3", "1110:300:0", "1120:200:0", "4990:0.3:0"], Voucher("RC1"));
        // AutoPost was appended, so the receipt's ispostgl becomes 1 after posting.
        Assert.Equal(["RC1:1"], TestDatabase.Query("select docno, ispostgl from bcreceipt1"));
    }
}
