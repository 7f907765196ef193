/*
 * Turns purchase invoice headers from bcapinvoice that are not yet transferred and not cancelled
 * into general-ledger vouchers, one per invoice, by walking the posting-format lines set up for
 * each invoice's glformat code. Each format line's Condition picks which invoice figure, or which
 * helper-built detail lines, become entries, and its IsDebit flag picks the side. The filter text
 * and parameter list built at the start are reused by the read, the deletes of earlier bctrans,
 * bctranssub and bcglchq rows, and the final update, so every step covers the same set of
 * documents. The collected vouchers go to SaveDocAsync only after those deletes have run. With
 * auto-posting on, the same invoices are then flagged ispostgl = 1 inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QXLib;

namespace MeldeTec;

public class GLProcessGroup1_PurchaseInvoiceGoods : GLProcessWorker
{
    /// <summary> 初始化当前业务类别对应的凭证来源类型 </summary>
    public override int InitialGLSource() => 2;

    /// <summary> 初始化业务特有的凭证类别标识 </summary>
    public override int InitialGLTransType() => 1;

    /// <summary> 初始化数据标识 </summary>
    public override void InitialGLDataId() => DataId = "PurchaseInvoiceGoods";

    /// <summary> 处理AP发票过账生成凭证 </summary>
    public override async Task ProcessAsync()
    {
        // Holds the condition of the format line being processed so that both catch blocks can log
        // which condition was active; -1 means the failure came before any format line ran.
        var condition = -1;
        try
        {
            // Set before any query because the delete and update statements below build their SQL
            // from SourceTableName.
            SourceTableName = "bcapinvoice";
            var isPostGL = false;
            var cmdParameter = new List<(string Key, object Value)>();
            var l_strExtFilter = new List<string>();

            // Each helper may append a SQL fragment to l_strExtFilter and matching values to
            // cmdParameter; that one parameter list goes with every later command, so fragments
            // and values have to stay in step.
            TryAddDocDateParameter(ref l_strExtFilter, ref cmdParameter);
            TryAddDocNoParameter(ref l_strExtFilter, ref cmdParameter);
            TryAddExtFilterParameter(ref l_strExtFilter);

            // Without auto-posting, only invoices not yet posted are read; with auto-posting this
            // filter is left out and the posted flag is set at the end instead.
            if (!CompanyProfile.AutoPostGL)
                l_strExtFilter.Add("ispostgl=0");
            // -1 means no sub-type was asked for, so Invoice is used; the value is later cast to
            // PurchaseInvoiceDocType for the item helpers and compared in condition 16.
            if (DocProcessParameter.SubDocType == -1) DocProcessParameter.SubDocType = (int)PurchaseInvoiceDocType.Invoice;

            // The grirbillstatus test is added only when the caller's ExtFilter does not already
            // mention that column (case-insensitive), so a caller-supplied status test is not
            // joined by a second one.
            if (string.IsNullOrEmpty(DocProcessParameter.ExtFilter) ||
                !DocProcessParameter.ExtFilter.Contains("grirbillstatus", StringComparison.OrdinalIgnoreCase))
                l_strExtFilter.Add($"grirbillstatus={DocProcessParameter.SubDocType}");

            var lstDocItem = new List<ProcessGLDocItem>();
            var strExtFilter = "";
            using (var dbGL = new QXDB(ConnectionString, DBServerType))
            {
                // Fragments are joined with " and " and one more " and " goes in front, e.g.
                // ["ispostgl=0", "grirbillstatus=N"] gives " and ispostgl=0 and grirbillstatus=N";
                // with no fragments strExtFilter stays empty and the base where clause stands
                // alone.
                if (l_strExtFilter.Any()) strExtFilter = " and " + string.Join(" and ", l_strExtFilter);

                // The same gltransdata = 0 and iscancel = 0 predicate appears again in the delete
                // and update subqueries below, so all three work on one set of invoices.
                var sqlRead = $"select * from bcapinvoice where gltransdata = 0 and iscancel = 0 {strExtFilter}";

                var dr = await dbGL.GetDataReaderAsync(sqlRead, cmdParameter).ConfigureAwait(false);
                // Caches the last format code so the format is looked up again only when the code
                // changes from one row to the next; the query has no ORDER BY, so alternating
                // codes cause repeated lookups.
                var strOldGLFormatCode = "";
                if (dr != null && dr.HasRows)
                    while (await dr.ReadAsync())
                    {
                        var toSaveDoc = new ProcessGLDocItem();

                        // Rows with an empty format code or document number are skipped without a
                        // voucher.
                        var strGLFormatCode = QXDBRow.GetFieldValueString(ref dr, "glformat") ?? "";
                        var strDocNo = QXDBRow.GetFieldValueString(ref dr, "docno");
                        if (string.IsNullOrEmpty(strGLFormatCode) || string.IsNullOrEmpty(strDocNo)) continue;

                        if (string.Compare(strGLFormatCode, strOldGLFormatCode, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            // GLFormatLines and GLFormat are shared fields: they are overwritten
                            // here, read by the inner loop, and stay as they are for following
                            // rows with the same code.
                            GLFormatLines = FindGLFormatLine(strGLFormatCode);
                            GLFormat = FindGLFormat(strGLFormatCode);
                            strOldGLFormatCode = strGLFormatCode;
                        }

                        // If either lookup gave null the invoice gets no voucher; the cached code
                        // is already updated, so following rows with that code are skipped as
                        // well, without a new lookup.
                        if (GLFormat == null || GLFormatLines == null) continue;

                        var strDepartCode = QXDBRow.GetFieldValueString(ref dr, "departcode");
                        var strProjectCode = QXDBRow.GetFieldValueString(ref dr, "projectcode");
                        var strAllocateCode = QXDBRow.GetFieldValueString(ref dr, "allocatecode");

                        var intTaxType = QXDBRow.GetFieldValueInt(ref dr, "Taxtype");
                        var decTaxRate = QXDBRow.GetFieldValueDecimal(ref dr, "TaxRate");
                        var strTaxNo = QXDBRow.GetFieldValueString(ref dr, "TaxNo");
                        var decTaxAmount = QXDBRow.GetFieldValueDecimal(ref dr, "TaxAmount");
                        var strDescription = QXDBRow.GetFieldValueString(ref dr, "MyDescription") ?? "";

                        var strPersonCode = QXDBRow.GetFieldValueString(ref dr, "ApCode") ?? "";

                        // The partner's PersonType decides between withholding conditions 3 and 4,
                        // and its AccountCode is the account for condition 10.
                        var apPartner = await BCProcess.GetApPartner(strPersonCode);
                        var intPersonType = apPartner.PersonType;


                        var decCurrencyRate = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeRate");
                        // The stored rate is used only when multi-currency is on and the rate is
                        // positive; otherwise it becomes 1, e.g. MultiCurrency off with a stored
                        // 35.5 gives 1.
                        decCurrencyRate = CompanyProfile.MultiCurrency && decCurrencyRate > 0 ? decCurrencyRate : 1;
                        var decBeforeTaxAmount = QXDBRow.GetFieldValueDecimal(ref dr, "BeforeTaxAmount");
                        var decExceptTaxAmount = QXDBRow.GetFieldValueDecimal(ref dr, "ExceptTaxAmount");
                        var decZeroTaxAmount = QXDBRow.GetFieldValueDecimal(ref dr, "ZeroTaxAmount");

                        // SumOfDeposit1 is the default deposit figure; tax type 1 uses
                        // SumOfDeposit2 instead.
                        var decDepositAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit1");
                        if (intTaxType == 1)
                        {
                            decDepositAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit2");
                        }
                        // Summed cost of the invoice lines, compared below with the header total
                        // to find the deviation, and posted as is by condition 82.
                        var decCost = await GetSummaryCostAPInvoiceSubAsync(strDocNo).ConfigureAwait(false);

                        var decAVTaxAmount = new decimal(0.0);

                        // With average tax in use and a positive avgtaxamount, the gap between
                        // full and average tax moves into the pre-tax base: TaxAmount 70 with
                        // average 50 adds 20 to BeforeTaxAmount; condition 2 then posts the
                        // average amount.
                        if (CompanyProfile.IsUseAvgTax)
                        {
                            QXDBRow.GetFieldValueDecimal(ref dr, "avgtaxrate");
                            decAVTaxAmount = QXDBRow.GetFieldValueDecimal(ref dr, "avgtaxamount");
                            if (decAVTaxAmount > 0)
                            {
                                var decTA = QXDBRow.GetFieldValueDecimal(ref dr, "TaxAmount");
                                decBeforeTaxAmount += decTA - decAVTaxAmount;
                            }
                        }

                        // The deposit counts toward cost only when DepositIncTax is nonzero, and
                        // zero-rate and exempt amounts count only when the company profile enables
                        // them.
                        if (QXDBRow.GetFieldValueInt(ref dr, "DepositIncTax") == 0)
                            decDepositAmount = 0;
                        if (!CompanyProfile.IsZeroTaxRate)
                            decZeroTaxAmount = 0;
                        if (!CompanyProfile.IsExceptTax)
                            decExceptTaxAmount = 0;


                        var decTotalCost = new decimal(0.0);
                        // Tax type 2 leaves the pre-tax amount out of total cost; the other types
                        // include it, rounded to CostPoint. Example: before-tax 1000, exempt 50,
                        // zero-rate 0, deposit 0 gives 1050.00, or 50.00 under tax type 2.
                        if (intTaxType == 2)
                            decTotalCost = Math.Round(decExceptTaxAmount + decZeroTaxAmount + decDepositAmount,
                                CompanyProfile.CostPoint);
                        else
                            decTotalCost = Math.Round(
                                decBeforeTaxAmount + decExceptTaxAmount + decZeroTaxAmount + decDepositAmount,
                                CompanyProfile.CostPoint);

                        var decCreditBalance = new decimal(0.0);
                        var decDebitBalance = new decimal(0.0);

                        // The total is converted at the rate and rounded to AmountPoint, then the
                        // line cost is subtracted and the result rounded to CostPoint. A negative
                        // deviation becomes a debit balance (its absolute value) and a positive
                        // one a credit balance, posted by conditions 81 and 80; e.g. total 100,
                        // rate 1, cost 100.30 gives -0.30 and a debit balance of 0.30.
                        var deviation = Math.Round(
                            Math.Round(decTotalCost * decCurrencyRate, CompanyProfile.AmountPoint) - decCost,
                            CompanyProfile.CostPoint);
                        if (deviation != 0.0000m)
                        {
                            if (deviation < 0.00m)
                                decDebitBalance = deviation * -1;
                            else
                                decCreditBalance = deviation;
                        }


                        toSaveDoc.DocNo = strDocNo;
                        toSaveDoc.GLFormatCode = strGLFormatCode;

                        // The document date may be null; the description comes from
                        // GLProcess.GetGLDesc with the format's template, the partner code and the
                        // invoice description.
                        toSaveDoc.DocItem = new GLDocItem
                        {
                            DocNo = strDocNo,
                            DocDate = QXDBRow.GetFieldValueDateNull(ref dr, "docdate"),
                            CurrencyCode = QXDBRow.GetFieldValueString(ref dr, "currencycode"),
                            ExchangeRate = decCurrencyRate,
                            BookCode = GLFormat?.BookCode ?? "",
                            MyDescription = GLProcess.GetGLDesc(GLFormat?.GLDescription, strPersonCode, strDescription)
                        };

                        toSaveDoc.DocLines = new List<GLDocLineItem>();

                        // Only condition 16 sets these, and conditions 22 and 23 read them, so
                        // those lines get a value only when a condition 16 line comes earlier in
                        // the format; both start again at zero for each invoice.
                        var decROSumAmount = new decimal(0.0);
                        var decRNOSumAmount = new decimal(0.0);
                        //Loop posting format
                        isPostGL = false;
                        foreach (var lnFormat in GLFormatLines)
                        {
                            // Written to the outer variable so that an exception's log entry names
                            // this condition.
                            condition = lnFormat.Condition;
                            var iIsDebit = lnFormat.IsDebit;
                            // Starts as the format line's account; condition 8 clears it and
                            // condition 10 replaces it, and an empty account stops the generic
                            // line after the switch.
                            var tmpAccount = lnFormat.Account ?? "";
                            var intFormatGroup = GLFormat?.FormatGroup ?? 0;
                            var decAmount = new decimal(0.0);
                            var decFilebalAmount = new decimal(0.0);
                            var decFileCrAmount = new decimal(0.0);

                            var tmpCurrency = new decimal(0.0);
                            var tmpCostAmount = new decimal(0.0);

                            // Each case sets decAmount, and a positive amount with an account
                            // becomes one line after the switch. Conditions 8, 15, 30 and 32 add
                            // helper-made lines directly and leave the amount zero or the account
                            // empty, so no generic line is added for them.
                            switch (condition)
                            {
                                // Condition 1 posts the total cost worked out above.
                                case 1:
                                    if (intFormatGroup == 29)
                                        decAmount = Math.Round(decTotalCost, CompanyProfile.CostPoint);
                                    else if (intFormatGroup == 39 ||
                                             intFormatGroup == 30)
                                        decAmount = decTotalCost;
                                    else
                                        decAmount = Math.Round(decTotalCost, CompanyProfile.CostPoint);
                                    break;
                                case 2:
                                    // Condition 2 posts tax: zero for tax type 0 in format group
                                    // 29, the average tax when that is in use and positive, and
                                    // TaxAmount otherwise.
                                    if (intTaxType == 0 && intFormatGroup == 29)
                                        decAmount = new decimal(0.0);
                                    else if (decAVTaxAmount > 0 && CompanyProfile.IsUseAvgTax)
                                        decAmount = decAVTaxAmount;
                                    else
                                        decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "TaxAmount");
                                    break;
                                case 3://WithholdingTax
                                    decAmount = new decimal(0.0);
                                    // Inside the foreach, continue skips this format line
                                    // entirely, so SumOfWTax posts under condition 3 only for
                                    // partner type 0 and under condition 4 only for partner type
                                    // 1.
                                    if (intPersonType != 0) continue;

                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfWTax");
                                    break;
                                case 4:
                                    decAmount = new decimal(0.0);
                                    if (intPersonType != 1) continue;

                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfWTax");
                                    break;
                                case 5:
                                    // Condition 5 posts SumOfDeposit2 whatever the tax type.
                                    if (intTaxType == 0)
                                    {
                                        decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit2");
                                    }
                                    else
                                    {
                                        decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit2");
                                        if (string.IsNullOrEmpty(strTaxNo)) decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit2");
                                    }
                                    break;
                                case 6:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumCashAmount");
                                    break;
                                case 7:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumChqAmount");
                                    break;
                                case 8:
                                    // The account is cleared so no generic line is made; when
                                    // SumBankAmount is positive, the lines from
                                    // PostBankTransferSub are given the invoice's department,
                                    // project and allocation codes and appended.
                                    tmpAccount = "";
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumBankAmount");
                                    if (decAmount > 0)
                                    {
                                        var lstTransferLines = PostBankTransferSub(strDocNo, 1, 1, iIsDebit);
                                        if (lstTransferLines != null)
                                            lstTransferLines.ForEach(lineItem =>
                                            {
                                                var lstLines = toSaveDoc.DocLines;
                                                if (lstLines == null) return;

                                                var docLine = lineItem;
                                                docLine.DepartCode = strDepartCode;
                                                docLine.ProjectCode = strProjectCode;
                                                docLine.AllocateCode = strAllocateCode;
                                                lstLines.Add(docLine);
                                            });
                                    }

                                    break;
                                case 9:
                                case 10:

                                    // Conditions 9 and 10 start from NetDebtAmount; group 29 uses
                                    // SumOfItemAmount plus the exempt amount instead. Condition 10
                                    // posts to the AP partner's account rather than the format's.
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "NetDebtAmount");
                                    if (intFormatGroup == 29)
                                    {
                                        decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfItemAmount");
                                        decAmount += decExceptTaxAmount;
                                    }
                                    // Tax type 0 in group 39 uses items minus discount plus exempt
                                    // plus tax minus SumOfDeposit2, e.g. 1000 − 50 + 0 + 66.5 −
                                    // 100 = 916.5.
                                    if (intTaxType == 0
                                        && intFormatGroup == 39)
                                    {
                                        var decDiscountAmount =
                                            QXDBRow.GetFieldValueDecimal(ref dr, "discountamount");
                                        var sumOfDeposit2 =
                                            QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit2");
                                        decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfItemAmount");
                                        decAmount -= decDiscountAmount;
                                        decAmount += decExceptTaxAmount + decTaxAmount - sumOfDeposit2;
                                    }

                                    if (condition == 10) tmpAccount = apPartner.AccountCode;
                                    break;
                                case 11:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "ExcessAmount1");
                                    break;
                                case 12:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "ExcessAmount2");
                                    break;
                                case 13:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "OtherIncome");
                                    break;
                                case 14:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "OtherExpense");
                                    break;
                                case 15:
                                    decAmount = new decimal(0.0);
                                    // PostAPInvoiceSub builds item-account lines for the chosen
                                    // sub-type; they are appended as returned, without the
                                    // header's department codes.
                                    var lnDBInventory =
                                        await PostAPInvoiceSub(strDocNo,
                                            (PurchaseInvoiceDocType)DocProcessParameter.SubDocType,
                                            GLProductAccGroupType.ItemAccount, 0, iIsDebit).ConfigureAwait(false);
                                    lnDBInventory.ForEach(lineItem => toSaveDoc.DocLines?.Add(lineItem));
                                    break;
                                case 16:

                                    var decAmountSection4 = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfItemAmount");
                                    var sumOfDeposit2Section4 = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit2");

                                    // Because && binds tighter than ||, this reads as (tax type 1,
                                    // with a tax number, and sub-type not Invoice) or sub-type
                                    // Reimbursement. The included tax is amount × rate / (rate +
                                    // 100): 1070 at 7 gives 70.00, leaving 1000; this branch keeps
                                    // the 70 for condition 22, the Invoice branch below keeps it
                                    // for condition 23.
                                    if (intTaxType == 1 && !string.IsNullOrEmpty(strTaxNo) &&
                                        DocProcessParameter.SubDocType != (int)PurchaseInvoiceDocType.Invoice ||
                                        DocProcessParameter.SubDocType == (int)PurchaseInvoiceDocType.Reimbursement)
                                    {
                                        decROSumAmount = decAmountSection4;
                                        decROSumAmount = decAmountSection4 * decTaxRate / (decTaxRate + 100);
                                        decROSumAmount = Math.Round(decROSumAmount, CompanyProfile.AmountPoint);
                                        decAmountSection4 -= decROSumAmount;
                                    }
                                    else if (intTaxType == 1 &&
                                             !string.IsNullOrEmpty(strTaxNo) &&
                                             DocProcessParameter.SubDocType == (int)PurchaseInvoiceDocType.Invoice)
                                    {
                                        if (!string.IsNullOrEmpty(strTaxNo))
                                        {
                                            decRNOSumAmount = decAmountSection4;
                                            decRNOSumAmount = decAmountSection4 * decTaxRate / (decTaxRate + 100);
                                            decRNOSumAmount = Math.Round(decRNOSumAmount, CompanyProfile.AmountPoint);
                                            decAmountSection4 -= decRNOSumAmount;
                                        }
                                        else if (sumOfDeposit2Section4 > 0)
                                        {
                                            var decReceiptOrderAmount1 = decAmountSection4;
                                            decReceiptOrderAmount1 = decAmountSection4 * decTaxRate /
                                                                     (decTaxRate + 100);
                                            decReceiptOrderAmount1 =
                                                Math.Round(decReceiptOrderAmount1, CompanyProfile.AmountPoint);
                                            decAmountSection4 -= decReceiptOrderAmount1;
                                        }
                                    }


                                    if (!CompanyProfile.IsZeroTaxRate) decZeroTaxAmount = 0;
                                    if (!CompanyProfile.IsExceptTax) decExceptTaxAmount = 0;

                                    // Posts the item amount left after taking out the tax, plus
                                    // the exempt amount, which is zero when the profile disables
                                    // exempt tax.
                                    decAmount = decAmountSection4 + decExceptTaxAmount;
                                    break;
                                case 17:
                                    // For tax type 1 with a tax number, the discount is posted
                                    // without its included tax: 107 at 7 leaves 100.
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "DiscountAmount");
                                    if (intTaxType == 1
                                        && !string.IsNullOrEmpty(strTaxNo))
                                    {
                                        var decDA = decAmount;
                                        decDA = decAmount * decTaxRate / (decTaxRate + 100);
                                        decDA = Math.Round(decDA, CompanyProfile.AmountPoint);
                                        decAmount = decAmount - decDA;
                                    }

                                    break;
                                case 18:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "PettyCashAmount");
                                    break;
                                case 19: //ExchangeProfit
                                    // The signed ExchangeProfit is split across two conditions: a
                                    // positive value posts under 19, and a negative one posts its
                                    // absolute value under 20, e.g. -12.5 gives 0 here and 12.5
                                    // below.
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeProfit");
                                    decAmount = decAmount < 0 ? 0 : decAmount;
                                    break;
                                case 20: //ExchangeLoss
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeProfit");
                                    decAmount = decAmount >= 0 ? 0 : -decAmount;
                                    break;
                                case 21:
                                    decAmount = QXDBRow.GetFieldValueDecimal(ref dr, "sumofdeposit2");
                                    break;

                                case 22:
                                    // Conditions 22 and 23 post the tax portions that condition 16
                                    // took out, for the non-Invoice or Reimbursement case and for
                                    // the Invoice case.
                                    decAmount = decROSumAmount;
                                    break;
                                case 23:
                                    var decRNAmount = decRNOSumAmount;

                                    decAmount = decRNAmount;
                                    break;
                                case 30: //item account with department

                                    decAmount = new decimal(0.0);
                                    // Conditions 30 and 32 pass the format account and the Invoice
                                    // type to the project item helpers and append the lines they
                                    // return as they are.
                                    var ItemLines = await
                                            PostAPProjectItemAsync(strDocNo, (PurchaseInvoiceDocType)DocProcessParameter.SubDocType, tmpAccount, 0, iIsDebit,
                                                (int)PurchaseInvoiceDocType.Invoice)
                                        .ConfigureAwait(false);
                                    ItemLines.ForEach(lineItem => toSaveDoc.DocLines?.Add(lineItem));
                                    break;
                                case 32: //pr product with Project
                                    decAmount = new decimal(0.0);

                                    var ItemLines3 = await
                                            PostAPProjectItem2Async(strDocNo, (PurchaseInvoiceDocType)DocProcessParameter.SubDocType, tmpAccount, 0, iIsDebit, (int)PurchaseInvoiceDocType.Invoice)
                                        .ConfigureAwait(false);
                                    ItemLines3.ForEach(lineItem => toSaveDoc.DocLines?.Add(lineItem));
                                    break;
                                case 80: //For debit or credit cost
                                    // At most one of the two balances is nonzero, and zero amounts
                                    // are dropped after the switch, so only one of conditions 80
                                    // and 81 produces a line per invoice.
                                    decAmount = decCreditBalance;

                                    break;
                                case 81: //For debit or credit cost
                                    decAmount = decDebitBalance;

                                    break;
                                case 82: //Total Cost
                                    decAmount = decCost;
                                    break;
                                case 90: //Plug Number -
                                    // Conditions 90 and 91 post nothing themselves; they only ask
                                    // for the rounding-difference line after the loop.
                                    isPostGL = true;
                                    decAmount = new decimal(0.0);
                                    break;
                                case 91:
                                    isPostGL = true;
                                    decAmount = new decimal(0.0);
                                    break;
                                default:
                                    break;
                            }

                            // Zero or negative amounts and empty accounts are dropped. IsDebit 0
                            // puts the converted amount in Debit and the foreign amount in FDebit,
                            // any other value uses Credit and FCredit; e.g. 100 at rate 1.5 with
                            // IsDebit 0 gives Debit 150, FDebit 100.
                            if (decAmount > 0 && !string.IsNullOrEmpty(tmpAccount))
                            {
                                if (iIsDebit == 0)
                                {
                                    decFilebalAmount = decAmount * toSaveDoc.DocItem.ExchangeRate;
                                    decFileCrAmount = 0;
                                    tmpCurrency = decAmount;
                                    tmpCostAmount = 0;
                                }
                                else
                                {
                                    decFilebalAmount = 0;
                                    decFileCrAmount = decAmount * toSaveDoc.DocItem.ExchangeRate;
                                    tmpCurrency = 0;
                                    tmpCostAmount = decAmount;
                                }

                                var lstDocLines = toSaveDoc.DocLines;
                                if (lstDocLines == null) continue;
                                // JobCode is filled from jobno only when the profile keeps jobs
                                // separate, and is empty otherwise.
                                lstDocLines.Add(new GLDocLineItem
                                {
                                    AccountCode = tmpAccount,
                                    Debit = decFilebalAmount,
                                    Credit = decFileCrAmount,
                                    FDebit = tmpCurrency,
                                    FCredit = tmpCostAmount,
                                    IsDebit = iIsDebit,
                                    DepartCode = strDepartCode,
                                    ProjectCode = strProjectCode,
                                    AllocateCode = strAllocateCode,
                                    JobCode = !CompanyProfile.IsJobSeparate
                                        ? ""
                                        : QXDBRow.GetFieldValueString(ref dr, "jobno") ?? ""
                                });
                            }
                        }


                        // Invoices that produced no lines are not saved.
                        if (toSaveDoc.DocLines != null && toSaveDoc.DocLines.Any())
                        {
                            //RoundingDiff
                            if (isPostGL)
                                if (TryGetRoundingDiffLine(toSaveDoc.DocLines, out var rndLine))
                                {
                                    // The rounding line gets the invoice's codes like the other
                                    // lines; it is added only when a 90 or 91 format line was
                                    // present and TryGetRoundingDiffLine returned one.
                                    rndLine.DepartCode = strDepartCode;
                                    rndLine.ProjectCode = strProjectCode;
                                    rndLine.AllocateCode = strAllocateCode;
                                    toSaveDoc.DocLines.Add(rndLine);
                                }

                            lstDocItem?.Add(toSaveDoc);
                        }
                    }

                // The reader is closed before the deletes run on the same connection.
                dr?.Close();

                // Reuses strExtFilter and cmdParameter so the deletes hit exactly the invoices
                // read above, limited to rows of this source. They run whether or not any voucher
                // was built, so earlier rows for invoices now skipped are removed too.
                var strSubFilter =
                    $@"where source = {GLSource} and docno in (select docno
                from {SourceTableName} where gltransdata=0 and iscancel = 0 {strExtFilter})";

                var tmpQuery = $"delete from bctrans {strSubFilter}";
                await dbGL.ExeSQLCommandAsync(tmpQuery, cmdParameter).ConfigureAwait(false);

                tmpQuery = $"delete from bctranssub {strSubFilter}";
                await dbGL.ExeSQLCommandAsync(tmpQuery, cmdParameter).ConfigureAwait(false);

                tmpQuery = $"delete from bcglchq {strSubFilter}";
                await dbGL.ExeSQLCommandAsync(tmpQuery, cmdParameter).ConfigureAwait(false);
            }


            // Saving happens only after the deletes and on its own connection, so the old rows for
            // these documents are already gone.
            if (lstDocItem != null && lstDocItem.Any())
            {
                await SaveDocAsync(lstDocItem);
            }

            // Flags the same set of invoices as posted; an error here is rolled back and logged
            // but not rethrown, so vouchers already saved stay in place.
            if (CompanyProfile.AutoPostGL)
            {
                var strSubFilter =
                    $@"where docno in (select docno from {SourceTableName}
                    where gltransdata=0 and iscancel = 0 {strExtFilter})";
                var tmpQuery = $"update {SourceTableName} set ispostgl = 1 {strSubFilter}";

                using (var dbGL = new QXDB(ConnectionString, DBServerType))
                {
                    try
                    {
                        dbGL.BeginTransaction();
                        await dbGL.ExeSQLCommandAsync(tmpQuery, cmdParameter);
                        dbGL.Commit();
                    }
                    catch (Exception lnErr)
                    {
                        dbGL.Rollback();
                        await QXLog.AddErrLogAsync(
                            $@"GLProcessGroup1_PurchaseInvoiceGoods::ProcessAsync() [{condition}]=> Error ... {lnErr.Message}");
                    }
                }
            }
        }
        catch (Exception lnErr)
        {
            // Logs the active condition and rethrows, so the caller still sees failures from
            // reading, deleting or saving.
            await QXLog.AddErrLogAsync(
                $@"GLProcessGroup1_PurchaseInvoiceGoods::ProcessAsync() [{condition}]=> Error ... {lnErr.Message}");
            throw;
        }
    }
}
