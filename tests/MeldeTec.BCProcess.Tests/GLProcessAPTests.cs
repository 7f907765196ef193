/*
 * Posts AP documents to the general ledger through GLProcess and checks the voucher lines in
 * bctranssub and the headers in bctrans. Data sets up one supplier, a bank book, a branch current
 * account, an item with its account group, and one GL format per group: 0 for the deposit, 1 for
 * the goods invoice, 2 for the service invoice and 9 for the payment, each with a document that
 * uses it. PostAsync runs IntitailAsync before choosing the group and documents, and the last test
 * shows that posting without it throws. Voucher renders each line as account:debit:credit in line
 * order. Further tests cover tax-included items, foreign currency, jobs, rounding lines, a failed
 * save and reruns.
 */
using MeldeTec;

namespace MeldeTec.Tests;

public class GLProcessAPTests
{
    // Supplier AP01 (account 2110-01); bank book BB-01 posts to 1120; branch BR1's current account is 1190.
    // Item IT1 is in account group G1, whose item account is 1140. One format per group; condition numbers are the group's own.
    private const string Data = @"
        update bcconfigurations set costpoint = 2;
        insert into bcap (code, name1, name2, accountcode, activestatus) values ('AP01', 'Gamma', 'Gamma Ltd', '2110-01', 1);
        insert into bcbankbook (bookno, accountcode) values ('BB-01', '1120');
        insert into bcsalebranch (code, accountcode) values ('BR1', '1190');
        insert into bcitem (code, accgroupcode) values ('IT1', 'G1');
        insert into bcitemaccgroup (code, itemaccount) values ('G1', '1140');
        insert into bcglformat (code, formatgroup, glbookcode, gldescription) values ('DP', 0, 'JV', 'Deposit &AP_CODE& &BILLDESC&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('DP', 1, '1150', 0, 1), ('DP', 2, '1160', 0, 2), ('DP', 3, '1110', 1, 5), ('DP', 4, '', 1, 7);
        insert into bcglformat (code, formatgroup, glbookcode, gldescription) values ('PI', 1, 'PJ', 'Purchase &AP_NAME&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('PI', 1, '', 0, 15), ('PI', 2, '1160', 0, 2), ('PI', 3, '', 1, 10);
        insert into bcglformat (code, formatgroup, glbookcode, gldescription) values ('PS', 2, 'PJ', 'Service &AP_CODE&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('PS', 1, '', 0, 2), ('PS', 2, '1160', 0, 3), ('PS', 3, '', 1, 11);
        insert into bcglformat (code, formatgroup, glbookcode, gldescription) values ('PV', 9, 'PV', 'Payment &AP_CODE&');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('PV', 1, '', 0, 2), ('PV', 2, '1110', 1, 7), ('PV', 3, '', 1, 9), ('PV', 4, '', 1, 83), ('PV', 5, '5990', 0, 90), ('PV', 6, '4990', 1, 91);
        insert into bcapdeposit (docno, docdate, apcode, glformat, mydescription, beforetaxamount, taxamount, sumcashamount, sumbankamount)
            values ('DP1', '2026-01-05', 'AP01', 'DP', 'advance', 100, 7, 57, 50);
        insert into bcpaymoney (docno, refno, paymenttype, savefrom, payamount, apcode) values ('DP1', 'BB-01', 3, 0, 50, 'AP01');
        insert into bcapinvoice (docno, docdate, apcode, glformat, grirbillstatus, taxamount, netdebtamount) values ('PI1', '2026-01-10', 'AP01', 'PI', 0, 70, 1070);
        insert into bcapinvoicesub (docno, itemcode, amount, netamount, homeamount) values ('PI1', 'IT1', 1000, 1000, 1000);
        insert into bcapinvoice (docno, docdate, apcode, glformat, grirbillstatus, taxamount, netdebtamount) values ('PS1', '2026-01-11', 'AP01', 'PS', 0, 14, 214);
        insert into bcapinvoicesub (docno, itemcode, amount, netamount, homeamount) values ('PS1', 'IT1', 200, 200, 200);
        insert into bcpayment (docno, docdate, apcode, glformat, sumhomeamount1, sumcashamount, sumbankamount, sumcurrentacc)
            values ('PV1', '2026-01-20', 'AP01', 'PV', 1000.4, 500, 300, 200);
        insert into bcpaymoney (docno, refno, paymenttype, savefrom, payamount, apcode) values ('PV1', 'BB-01', 3, 2, 300, 'AP01');
        insert into bcrecmoney (docno, paymenttype, currentaccbranch) values ('PV1', 9, 'BR1');";

    /// <summary>
    /// GLGroup is applied before choose adds the document list or the date range.
    /// </summary>
    internal static async Task PostAsync(int group, Func<GLProcess, GLProcess> choose)
    {
        var process = new GLProcess();
        await process.IntitailAsync();
        await choose(process.GLGroup(group)).StartProcessAsync(null);
    }

    /// <summary>
    /// Posts by document name and number instead of by group, still after IntitailAsync.
    /// </summary>
    internal static async Task PostByNameAsync(Action<GLDocProcessParameter> choose)
    {
        var process = new GLProcess();
        await process.IntitailAsync();
        await process.StartProcessByNameAsync(choose);
    }

    /// <summary>
    /// docNo is pasted into the SQL text, so document numbers used here must not contain quotes.
    /// </summary>
    internal static List<string> Voucher(string docNo) =>
        TestDatabase.Query($"select accountcode, debit, credit from bctranssub where docno = '{docNo}' order by linenumber");

    [Fact]
    public async Task Group0_APDeposit_PostsAmountsAndBankBook()
    {
        TestDatabase.Create(Data);
        await PostAsync(0, p => p.Documents("DP1"));

        // DP1 debits the before-tax 100 and the tax 7, then credits cash 57 and bank 50. The bank
        // line has no account of its own and takes 1120 from bank book BB-01, the refno on DP1's
        // bcpaymoney row.
        Assert.Equal(["1150:100:0", "1160:7:0", "1110:0:57", "1120:0:50"], Voucher("DP1"));
        // The header amount is the debit total, 100 + 7 = 107. &AP_CODE& and &BILLDESC& are filled
        // from the supplier code and from mydescription.
        Assert.Equal(["DP1:JV:Deposit AP01 advance :107:0:1"], TestDatabase.Query("select docno, bookcode, mydescription, amount, source, transtype from bctrans"));
    }

    [Fact]
    public async Task Group1_PurchaseInvoiceGoods_PostsItemAccountTaxAndSupplier()
    {
        TestDatabase.Create(Data);
        await PostAsync(1, p => p.Documents("PI1"));

        // PI1 debits IT1's group G1 account 1140 with the item total of 1000 and tax account 1160
        // with 70. It credits the supplier's 2110-01 with the net debt of 1070.
        Assert.Equal(["1140:1000:0", "1160:70:0", "2110-01:0:1070"], Voucher("PI1"));
        // &AP_NAME& is filled with name2, Gamma Ltd, not with name1.
        Assert.Equal(["PJ:Purchase Gamma Ltd :2"], TestDatabase.Query("select bookcode, mydescription, source from bctrans where docno = 'PI1'"));
    }

    [Fact]
    public async Task Group1_PurchaseInvoiceGoods_TaxIncludedInTheItems_CostAndAverageTax()
    {
        // PT1: items of 1070 include 7% tax (70); their cost is 1000. PA1: tax 70 of which 50 is claimed, so 20 adds to the first item account group only.
        TestDatabase.Create(Data + @"
            update bcconfigurations set useavgtax = 1;
            insert into bcitem (code, accgroupcode) values ('IT3', 'G3');
            insert into bcitemaccgroup (code, itemaccount) values ('G3', '1145');
            insert into bcglformat (code, formatgroup, glbookcode) values ('PT', 1, 'PJ'), ('PA', 1, 'PJ');
            insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
                ('PT', 1, '5100', 0, 16), ('PT', 2, '1160', 0, 23), ('PT', 3, '', 1, 10), ('PT', 4, '1140', 0, 82), ('PT', 5, '5200', 1, 82),
                ('PA', 1, '', 0, 15), ('PA', 2, '1160', 0, 2), ('PA', 3, '', 1, 10);
            insert into bcapinvoice (docno, docdate, apcode, glformat, grirbillstatus, taxtype, taxno, taxrate, taxamount, avgtaxamount, sumofitemamount, netdebtamount) values
                ('PT1', '2026-02-01', 'AP01', 'PT', 0, 1, 'T1', 7, 70, 0, 1070, 1070), ('PA1', '2026-02-02', 'AP01', 'PA', 0, 0, '', 7, 70, 50, 1000, 1070);
            insert into bcapinvoicesub (docno, itemcode, amount, netamount, homeamount, sumofcost) values
                ('PT1', 'IT1', 1070, 1070, 1070, 1000), ('PA1', 'IT1', 600, 600, 600, 600), ('PA1', 'IT3', 400, 400, 400, 400);");
        // Both February invoices are chosen by the date range rather than by number.
        await PostAsync(1, p => p.DocDateRange(new DateTime(2026, 2, 1), new DateTime(2026, 2, 28)));

        // For PT1, with taxtype 1 and items of 1070, the expected voucher puts the cost of 1000 on
        // 5100, 70 on 1160 and 1070 on the supplier. It then debits 1140 and credits 5200 by the
        // same cost of 1000.
        Assert.Equal(["5100:1000:0", "1160:70:0", "2110-01:0:1070", "1140:1000:0", "5200:0:1000"], Voucher("PT1"));
        // With useavgtax, only 50 of PA1's 70 tax is posted to 1160. The unclaimed 20 is added to
        // the first group's account, 600 + 20 = 620 on 1140, and IT3's 400 stays on 1145.
        Assert.Equal(["1140:620:0", "1145:400:0", "1160:50:0", "2110-01:0:1070"], Voucher("PA1"));
    }

    [Fact]
    public async Task Group2_PurchaseInvoiceService_ByDate_PostsItemAccountTaxAndSupplier_AndAutoPostMarks()
    {
        TestDatabase.Create(Data + "update bcconfigurations set autopostgl = 1;");
        // A one-day range picks PS1 alone. With autopostgl set, only the posted invoice gets
        // ispostgl 1.
        await PostAsync(2, p => p.DocDateRange(new DateTime(2026, 1, 11), new DateTime(2026, 1, 11)));

        // PS1 debits 200 of items to 1140 and tax 14 to 1160, and credits the supplier with 214.
        Assert.Equal(["1140:200:0", "1160:14:0", "2110-01:0:214"], Voucher("PS1"));
        Assert.Equal(["PI1:0", "PS1:1"], TestDatabase.Query("select docno, ispostgl from bcapinvoice order by docno"));
    }

    [Fact]
    public async Task Group2_PurchaseInvoiceService_ForeignCurrency_AddsTheCostDifferenceInHomeCurrency()
    {
        // 100 at rate 2 is 200 at home against a cost of 199.50: the 0.50 difference is 0.25 in the invoice's currency
        TestDatabase.Create(Data + @"
            update bcconfigurations set multicurrency = 1;
            insert into bcglformat (code, formatgroup, glbookcode) values ('PX', 2, 'PJ');
            insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values ('PX', 1, '1140', 0, 1);
            insert into bcapinvoice (docno, docdate, apcode, glformat, grirbillstatus, exchangerate, beforetaxamount) values ('PX1', '2026-02-03', 'AP01', 'PX', 0, 2, 100);
            insert into bcapinvoicesub (docno, itemcode, homeamount, sumofcost) values ('PX1', 'IT1', 199.5, 199.5);");
        await PostAsync(2, p => p.Documents("PX1"));

        // PX's format has one line, so the voucher is a single debit on 1140.
        Assert.Equal(["1140:200.5:0"], Voucher("PX1"));
    }

    [Fact]
    public async Task Group9_APPayment_PostsCashBankCurrentAccountAndRounding()
    {
        TestDatabase.Create(Data);
        // Among the payments, only PV1 falls in January. The bank credit of 300 takes 1120 from
        // BB-01, and the current-account credit of 200 takes 1190 from branch BR1, named on PV1's
        // bcrecmoney row.
        await PostAsync(9, p => p.DocDateRange(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31)));

        // debits 1000.40 against credits 500 + 300 + 200: the 0.40 goes to the rounding line's account
        Assert.Equal(["2110-01:1000.4:0", "1110:0:500", "1120:0:300", "1190:0:200", "5990:0:0.4"], Voucher("PV1"));
    }

    [Fact]
    public async Task Group9_APPayment_ByInvoice_CarriesThePaymentsJob()
    {
        TestDatabase.Create(Data + @"
            update bcconfigurations set jobseparate = 1;
            insert into bcglformat (code, formatgroup, glbookcode) values ('PJ', 9, 'PV');
            insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values ('PJ', 1, '2110-01', 0, 20), ('PJ', 2, '1110', 1, 7);
            insert into bcpayment (docno, docdate, apcode, glformat, jobno, sumcashamount) values ('PV3', '2026-02-04', 'AP01', 'PJ', 'J1', 300);
            insert into bcpaymentsub (docno, invoiceno, payamount, homeamount1) values ('PV3', 'PI1', 300, 300);");
        await PostAsync(9, p => p.Documents("PV3"));

        // With jobseparate set, both lines carry PV3's job J1. The 300 debit to 2110-01 matches
        // the bcpaymentsub row against PI1, and the cash credit of 300 balances it.
        Assert.Equal(["2110-01:300:0:J1", "1110:0:300:J1"], TestDatabase.Query("select accountcode, debit, credit, jobcode from bctranssub where docno = 'PV3' order by linenumber"));
    }

    // For each group, A's format has rounding lines (90, 91) and B's has none; B, posted after A in the same run, is 0.50 out of balance.
    private const string Rounding = @"
        insert into bcglformat (code, formatgroup, glbookcode) values ('A0', 0, 'JV'), ('B0', 0, 'JV'), ('A1', 1, 'PJ'), ('B1', 1, 'PJ'), ('A2', 2, 'PJ'), ('B2', 2, 'PJ'), ('A9', 9, 'PV'), ('B9', 9, 'PV');
        insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
            ('A0', 1, '1150', 0, 1), ('A0', 2, '1110', 1, 5), ('A0', 3, '5990', 0, 90), ('A0', 4, '4990', 1, 91), ('B0', 1, '1150', 0, 1), ('B0', 2, '1110', 1, 5),
            ('A1', 1, '1160', 0, 2), ('A1', 2, '1110', 1, 6), ('A1', 3, '5990', 0, 90), ('A1', 4, '4990', 1, 91), ('B1', 1, '1160', 0, 2), ('B1', 2, '1110', 1, 6),
            ('A2', 1, '1160', 0, 3), ('A2', 2, '1110', 1, 7), ('A2', 3, '5990', 0, 90), ('A2', 4, '4990', 1, 91), ('B2', 1, '1160', 0, 3), ('B2', 2, '1110', 1, 7),
            ('A9', 1, '2110-01', 0, 1), ('A9', 2, '1110', 1, 7), ('A9', 3, '5990', 0, 90), ('A9', 4, '4990', 1, 91), ('B9', 1, '2110-01', 0, 1), ('B9', 2, '1110', 1, 7);
        insert into bcapdeposit (docno, docdate, apcode, glformat, beforetaxamount, sumcashamount) values ('A0', '2026-03-10', 'AP01', 'A0', 100, 100), ('B0', '2026-03-10', 'AP01', 'B0', 100.5, 100);
        insert into bcapinvoice (docno, docdate, apcode, glformat, grirbillstatus, taxamount, sumcashamount) values
            ('A1', '2026-03-11', 'AP01', 'A1', 0, 100, 100), ('B1', '2026-03-11', 'AP01', 'B1', 0, 100.5, 100), ('A2', '2026-03-12', 'AP01', 'A2', 0, 100, 100), ('B2', '2026-03-12', 'AP01', 'B2', 0, 100.5, 100);
        insert into bcpayment (docno, docdate, apcode, glformat, sumhomeamount1, sumcashamount) values ('A9', '2026-03-19', 'AP01', 'A9', 100, 100), ('B9', '2026-03-19', 'AP01', 'B9', 100.5, 100);";

    /// <summary>
    /// Each group posts its own A and B pair. Group 9, for example, reads day 19, the payment date
    /// in Rounding.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(9)]
    public Task GLRules_RoundingLineOnlyWhereTheDocumentsFormatHasOne(int group) => PostRoundingPairAsync(Data + Rounding, group);

    /// <summary>
    /// Posts the group's A and B of the day 2026-03-(10 + group) and checks that B has only its own two lines.
    /// </summary>
    internal static async Task PostRoundingPairAsync(string data, int group)
    {
        TestDatabase.Create(data);
        // Group n's documents fall on day 10 + n, so group 1 reads day 11 and picks up only A1 and
        // B1.
        var day = new DateTime(2026, 3, 10 + group);
        await PostAsync(group, p => p.DocDateRange(day, day));

        // Two lines means B got no rounding line, even though A, posted just before it in the same
        // run, had rounding lines in its format.
        Assert.Equal(2, Voucher($"B{group}").Count);
    }

    [Fact]
    public async Task GLRules_AVoucherWhoseLineFailsToSave_LeavesNoHeaderOrLines()
    {
        // The trigger aborts the insert of the supplier line, which is the third line of PI1's
        // voucher.
        TestDatabase.Create(Data + "create trigger refuse_line before insert on bctranssub when new.accountcode = '2110-01' begin select raise(abort, 'line refused'); end;");
        await PostAsync(1, p => p.Documents("PI1"));

        // Neither the header nor PI1's earlier lines remain, so the voucher is saved as a whole or
        // not at all.
        Assert.Empty(TestDatabase.Query("select docno from bctrans union all select docno from bctranssub"));
    }

    [Fact]
    public async Task GLRules_SecondRunReplaces_AutoPostMarks_RangeAndNameFindTheDocument()
    {
        TestDatabase.Create(Data + "update bcconfigurations set autopostgl = 1;");
        // A range from PI1 to PI1 includes its own bounds.
        await PostAsync(1, p => p.DocumentRange("PI1", "PI1"));
        Assert.Equal(3, Voucher("PI1").Count);
        // Reposting the same invoice by date still gives three lines and a single header, so the
        // second run replaces the voucher instead of adding to it.
        await PostAsync(1, p => p.DocDateRange(new DateTime(2026, 1, 10), new DateTime(2026, 1, 10)));
        Assert.Equal(3, Voucher("PI1").Count);
        Assert.Single(TestDatabase.Query("select docno from bctrans"));
        // Only PI1 was posted in these runs, so only PI1 is marked.
        Assert.Equal(["PI1:1", "PS1:0"], TestDatabase.Query("select docno, ispostgl from bcapinvoice order by docno"));

        // The lines are deleted first, so the by-name post must rebuild them.
        TestDatabase.Execute("delete from bctranssub");
        await PostByNameAsync(p => { p.GLDocumentName = GLProcess.PurchaseInvoice; p.DocNo = "PI1"; });
        Assert.Equal(["1140:1000:0", "1160:70:0", "2110-01:0:1070"], Voucher("PI1"));
    }

    [Fact]
    public async Task GLRules_UnknownNameAndPostingBeforeIntitail_Throw()
    {
        TestDatabase.Create(Data);
        // Posting without IntitailAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new GLProcess().GLGroup(1).Documents("PI1").StartProcessAsync(null));
        // An unknown GLDocumentName throws ArgumentNullException, here without any initialisation.
        await Assert.ThrowsAsync<ArgumentNullException>(() => new GLProcess().StartProcessByNameAsync(p => p.GLDocumentName = "Unknown"));
    }
}
