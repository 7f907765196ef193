/*
 * Turns unposted, uncancelled sale invoices from bcarinvoice into general-ledger documents.
 * ProcessAsync reads the filtered invoices ordered by GL format. For each invoice it walks that
 * format's lines: each line's condition picks an amount from the invoice row, often with tax taken
 * out, or pulls ready-made lines from helper postings, and its debit flag picks the side. Invoices
 * that gain at least one line are collected. After the reader closes, earlier bctrans, bctranssub
 * and bcglchq rows for the same invoices are deleted, the new documents are saved, and, with
 * auto-posting on, the invoices are flagged as posted. One filter string and one parameter list
 * drive the read, the deletes and the flag update, so all three touch the same invoices.
 */
using QXLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldeTec;
/// <summary>
/// Worker for sale invoices: the overrides below give its GL source, transaction type and data id,
/// and ProcessAsync does all the building and saving.
/// </summary>
public class GLProcessGroup6_SaleInvoice : GLProcessWorker
{
   // handles the following formats
   //                  Normal Sale                   loghistory.label
   //                  Discount Sale
   //                  Sales Return
   //                  Cash Sale
   //                  Visa Credit
   //                  Cheque Sale                   Sale Cheque
   //                  POS Terminal                  Sale POS
   //                  Credit Card Sale              Sale Card
   //                  COGS/Stock
   //                  Bank Interest Income
   //                  Bank Charges
   //                  Transport Allowance           Normal Sale/Sale Transport Part ?


   public override int InitialGLSource() => 6;
   /// <summary>
   /// Fixed transaction type returned to the base worker for every document built here.
   /// </summary>
   public override int InitialGLTransType() => 0;
   /// <summary>
   /// Sets the data id that names this worker's data set for the base class.
   /// </summary>
   public override void InitialGLDataId() => DataId = "SaleInvoice";

   /// <summary>
   /// Runs the whole pass in one call. Any exception from the read, build, delete or save steps is
   /// logged and rethrown, while a failure in the final post-flag update is only logged.
   /// </summary>
   public override async Task ProcessAsync()
   {
      try
      {
         // Must be set before the query text is built, because the select, the deletes and the
         // post-flag update all put this table name into their SQL.
         SourceTableName = "bcarinvoice";

         bool isPositiveRoundingDiff = false;

         var lstParams = new List<(string Name, object Value)>();
         var filters = new List<string>();

         // Each helper may add a condition to filters and its value to lstParams. Both lists are
         // passed to every later query so the placeholders always have values.
         TryAddDocDateParameter(ref filters, ref lstParams, "docdate");
         TryAddDocNoParameter(ref filters, ref lstParams, "docno");
         TryAddExtFilterParameter(ref filters);

         // Without auto-posting, only invoices not yet flagged as posted are picked up. With
         // auto-posting, already-posted invoices are read again and their GL rows rebuilt.
         if (!CompanyProfile.AutoPostGL)
            filters.Add($"ispostgl=0");
         filters.Add($"posstatus=0"); // do not post GL for invoice saved on POS mode

         // Collect all transaction documents to be updated to GL module in a transaction (after all raw glposting transaction items are retrieved from CDB)
         var lstUpdateGLDocs = new List<ProcessGLDocItem>();

         // Kept outside the using block because the post-flag update after the save reuses the
         // same extra conditions.
         var strExtFilter = "";
         using (var QX = new QXDB(this.ConnectionString, this.DBServerType))
         {
            if (filters.Any())
               strExtFilter = $" and {string.Join(" and ", filters)}";
            // Ordering by glformat puts invoices of one format next to each other, so the format
            // cache below looks each format up only once per run of rows.
            var sqlText = $@"Select * from {SourceTableName} where gltransdata = 0 and iscancel = 0 {strExtFilter} order by glformat,docno";
            var dbr = await QX.GetDataReaderAsync(sqlText, lstParams).ConfigureAwait(false);

            var strFormatPrev = "";
            // A null reader or an empty result skips the loop, but the deletes below still run for
            // the filtered set.
            while (dbr != null && dbr.HasRows && await dbr.ReadAsync())
            {
               // Check if GL format code has a valid GLPosting format


               var strGLFormatCode = QXDBRow.GetFieldValueString(ref dbr, "glformat") ?? "";
               var strDocNo = QXDBRow.GetFieldValueString(ref dbr, "docno");
               // Rows with no format code or no document number are skipped without being logged.
               if (string.IsNullOrEmpty(strGLFormatCode) || string.IsNullOrEmpty(strDocNo))
                  continue;

               // The case-insensitive compare means "ABC" and "abc" share one lookup.
               // strFormatPrev is updated even when the lookup fails, so later rows with the same
               // unknown code are skipped without another lookup.
               if (string.Compare(strGLFormatCode, strFormatPrev, StringComparison.OrdinalIgnoreCase) != 0)
               {
                  GLFormatLines = FindGLFormatLine(strGLFormatCode);
                  GLFormat = FindGLFormat(strGLFormatCode);

                  strFormatPrev = strGLFormatCode;
               }

               // An invoice whose format or format lines cannot be found yields no document. Its
               // old GL rows are still removed by the deletes after the loop.
               if (GLFormat == null || GLFormatLines == null)
                  continue;

               var strDepartCode = QXDBRow.GetFieldValueString(ref dbr, "departcode");
               var strProjectCode = QXDBRow.GetFieldValueString(ref dbr, "projectcode");
               var strAllocateCode = QXDBRow.GetFieldValueString(ref dbr, "allocatecode");
               var strArCode = QXDBRow.GetFieldValueString(ref dbr, "ArCode") ?? "";

               // 0 NIL(ForSales), 1 Tax(OpenTax), 2 ZeroTax, 3 Exempted
               var intTaxType = QXDBRow.GetFieldValueInt(ref dbr, "Taxtype");
               // Bill Type 1 = Normal Bill, 2 = Discount Item Bill, 3 = Return Bill
               var intBillType = QXDBRow.GetFieldValueInt(ref dbr, "billtype");

               var decTaxRate = QXDBRow.GetFieldValueDecimal(ref dbr, "TaxRate");
               var strTaxNo = QXDBRow.GetFieldValueString(ref dbr, "TaxNo");

               var strMyDescription = QXDBRow.GetFieldValueString(ref dbr, "MyDescription") ?? "";

               var objPartner = await BCProcess.GetArPartner(strArCode);

               var decExchangeRate = QXDBRow.GetFieldValueDecimal(ref dbr, "ExchangeRate");
               // Outside multi-currency mode, or when the stored rate is zero or negative, the
               // rate is forced to 1, so local and foreign amounts come out equal.
               decExchangeRate = (!CompanyProfile.MultiCurrency || (decExchangeRate <= 0)) ? 1 : decExchangeRate;
               // One GL document per invoice. The book code comes from the format, and the
               // description is built from the format's description template, the AR code and the
               // invoice's own description.
               var toSaveDoc = new ProcessGLDocItem
               {
                  DocNo = strDocNo,
                  GLFormatCode = strGLFormatCode,
                  DocItem = new GLDocItem()
                  {
                     DocNo = strDocNo,
                     DocDate = QXDBRow.GetFieldValueDateNull(ref dbr, "docdate"),
                     CurrencyCode = QXDBRow.GetFieldValueString(ref dbr, "currencycode"),
                     ExchangeRate = decExchangeRate,
                     BookCode = GLFormat?.BookCode ?? "",
                     MyDescription = GLProcess.GetGLDesc(GLFormat?.GLDescription, strArCode, strMyDescription),
                  },
                  DocLines = new List<GLDocLineItem>()
               };

               // Reset for each invoice, so a rounding-line request from one invoice does not
               // carry over to the next.
               isPositiveRoundingDiff = false;
               // Each format line is one posting rule. Its condition picks where the amount comes
               // from, IsDebit picks the side, and Account is the default account, which some
               // conditions replace or blank out.
               foreach (var formatLine in GLFormatLines)
               {
                  var intCondition = formatLine.Condition;
                  var intIsDebit = formatLine.IsDebit;
                  var strAccount = formatLine.Account ?? "";
                  var decMoney = 0.0m;
                  var NetMoney = 0.0m;
                  var Gmoney = 0.0m;
                  var FDMoney = 0.0m;
                  var FCMoney = 0.0m;

                  switch (intCondition)
                  {
                     // Net sales amount: before-tax + exempt + zero-rated + deposit1, rounded,
                     // minus transport net of tax. Example: before-tax 1000, exempt 0, zero-rated
                     // 0, deposit 0, transport 107 at a rate of 7 gives 1000 − 100 = 900.
                     case (int)enGLCondition.NetTotal_Inc_Tax_ExceptTaxAmt_ZeroTaxAmt_DepositIncTax:
                        var decBeforeTaxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "BeforeTaxAmount");
                        var decExceptTaxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "ExceptTaxAmount");
                        var decZeroTaxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "ZeroTaxAmount");
                        var sumOfDeposit1 = QXDBRow.GetFieldValueDecimal(ref dbr, "SumOfDeposit1");
                        var decTransportAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");

                        // Tax is taken out of the transport only for tax type 1 with a tax number.
                        // Example: 107 × 7 / 107 = 7, leaving 100.
                        if (intTaxType == 1 && !string.IsNullOrEmpty(strTaxNo))
                        {
                           var decTranspotTaxAmt = 0.0m;
                           decTranspotTaxAmt = decTransportAmt * decTaxRate / (decTaxRate + 100);
                           decTranspotTaxAmt = Math.Round(decTranspotTaxAmt, CompanyProfile.AmountPoint);
                           decTransportAmt -= decTranspotTaxAmt;
                        }

                        // 自动发货单转销售单 计数错误修补
                        if (QXDBRow.GetFieldValueInt(ref dbr, "DepositIncTax") == 0)
                           sumOfDeposit1 = 0.0m; //无税

                        // Zero-rated and exempt amounts count only when the company profile
                        // enables them. Otherwise they are zeroed so they cannot inflate the net
                        // total.
                        if (!CompanyProfile.IsZeroTaxRate)
                           decZeroTaxAmount = 0.0m;

                        if (!CompanyProfile.IsExceptTax)
                           decExceptTaxAmount = 0.0m;

                        // The sum is rounded before the already-rounded net transport is
                        // subtracted, so the result has at most AmountPoint decimals.
                        decMoney = Math.Round(decBeforeTaxAmount + decExceptTaxAmount + decZeroTaxAmount + sumOfDeposit1, CompanyProfile.AmountPoint) - decTransportAmt;
                        break;
                     case (int)enGLCondition.TotalTaxAmount:
                        // Without a tax number decMoney stays 0, and the check below then posts no
                        // tax line.
                        if (string.IsNullOrEmpty(strTaxNo))
                           break;
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "TaxAmount");
                        break;
                     case (int)enGLCondition.SumOfTaxDeduct:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "SumOfWTax");
                        break;
                     case (int)enGLCondition.PersonalTaxAmount:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "sumofpincometax");
                        break;
                     case (int)enGLCondition.SumOfDeposit2:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "SumOfDeposit2");
                        // SumOfDeposit2 is kept unless the invoice has no tax number and tax type
                        // 0; in that case SumOfDeposit1 replaces it.
                        if (!string.IsNullOrEmpty(strTaxNo) || intTaxType != 0)
                           break;
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "SumOfDeposit1");
                        break;
                     case (int)enGLCondition.SumOfCashDeposit:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "SumCashAmount");
                        break;
                     case (int)enGLCondition.SumOfCreditAmount:
                        var ChargeAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "ChargeAmount");
                        var sumCreditAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "SumCreditAmount");
                        // The credit line covers the credit-card amount plus the charge on it.
                        // Example: 500 + 10 = 510.
                        decMoney = sumCreditAmount + ChargeAmount;
                        break;
                     case (int)enGLCondition.SumOfChequeDeposit:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "SumChqAmount");
                        break;
                     case (int)enGLCondition.SumOfBankInAmount:
                        // The account is blanked so the generic line below is never added. Bank-in
                        // amounts reach the document only through the lines returned by
                        // PostBankTransferSub, and only when SumBankAmount is positive.
                        strAccount = "";
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "SumBankAmount");
                        if (decMoney > 0.0m)
                        {
                           var lstGLLines = PostBankTransferSub(strDocNo, 0, 1, intIsDebit);
                           if (lstGLLines != null)
                              lstGLLines.ForEach(lineItem =>
                              {
                                 toSaveDoc.DocLines?.Add(lineItem);
                              });
                        }
                        break;
                     case (int)enGLCondition.NetDebtAmount:
                     case (int)enGLCondition.NetDebtAmountAccount:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "NetDebtAmount");
                        if (intCondition == (int)enGLCondition.NetDebtAmountAccount)
                        {
                           // The account comes from the AR partner's AccountCode. If that code is
                           // null the account is blank and the line is dropped.
                           var PartInfo = await BCProcess.GetArPartner(strArCode);
                           strAccount = PartInfo.AccountCode ?? "";
                        }
                        break;
                     case (int)enGLCondition.ChargeAmount:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "ChargeAmount");
                        break;
                     case (int)enGLCondition.SumOfExcessAmount1:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "ExcessAmount1");
                        break;
                     case (int)enGLCondition.SumOfExcessAmount2:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "ExcessAmount2");
                        break;
                     case (int)enGLCondition.SumOfOtherIncome:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "OtherIncome");
                        break;
                     case (int)enGLCondition.SumOfOtherExpense:
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "OtherExpense");
                        break;
                     case (int)enGLCondition.TotalAmount://货物金额总计
                        // Starts from the gross item total. Transport is taken out of the item
                        // total in full, while the transport figure itself is reduced to its net
                        // of tax for the branches that subtract it later.
                        var SumOfItemAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "SumOfItemAmount");
                        var decExceptTaxAmount1 = QXDBRow.GetFieldValueDecimal(ref dbr, "ExceptTaxAmount");
                        var decTransportAmt1 = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");
                        if (decTransportAmt1 != 0.0m)
                        {
                           SumOfItemAmount -= decTransportAmt1;
                           if (intTaxType == 1 && !string.IsNullOrEmpty(strTaxNo))
                           {
                              // 税计算问题 真实数据库 38153
                              decimal decTaxAmount = 0.0m;
                              decTaxAmount = decTransportAmt1 * decTaxRate / (decTaxRate + 100);
                              decTaxAmount = Math.Round(decTaxAmount, CompanyProfile.AmountPoint);
                              decTransportAmt1 -= decTaxAmount;
                           }
                        }

                        var netDebtAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "netdebtamount");
                        var decSumOfDeposit1 = QXDBRow.GetFieldValueDecimal(ref dbr, "sumofdeposit1");
                        var decSumOfDeposit2 = QXDBRow.GetFieldValueDecimal(ref dbr, "sumofdeposit2");

                        if (!CompanyProfile.IsExceptTax)
                           decExceptTaxAmount1 = 0.0m;

                        var decTaxAmount1 = QXDBRow.GetFieldValueDecimal(ref dbr, "TaxAmount");
                        var decDiscountAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "DiscountAmount");

                        // The branches below are tried in order and the first match sets the
                        // amount. This first one needs tax type 1, a tax number, and non-zero net
                        // debt, deposit1 and deposit2. It takes tax out of the item total; for
                        // example 214 at a rate of 7 gives 214 − 14 = 200, plus exempt.
                        if (intTaxType == 1 && !string.IsNullOrEmpty(strTaxNo) && netDebtAmount != 0.0m && decSumOfDeposit1 != 0.0m && decSumOfDeposit2 != 0.0m) //按金，发票指定
                        {
                           decimal decTaxAmount2 = SumOfItemAmount * decTaxRate / (decTaxRate + 100);
                           decTaxAmount2 = Math.Round(decTaxAmount2, CompanyProfile.AmountPoint);
                           if (intTaxType == 1)
                              SumOfItemAmount -= decTaxAmount2;

                           decMoney = SumOfItemAmount + decExceptTaxAmount1;
                           break;
                        }

                        // Taxable invoice with no net debt and unequal deposits: the amount is
                        // deposit2 + exempt − net transport.
                        if (intTaxType == 1 && netDebtAmount == 0.0m && decSumOfDeposit1 != decSumOfDeposit2) //按金,发票无指定
                        {
                           decMoney = decSumOfDeposit2 + decExceptTaxAmount1 - decTransportAmt1;
                           break;
                        }

                        // Taxable discount or return bill with a discount. With a tax number: net
                        // debt − tax + discount net of its tax. Without one, decMoney is still 0,
                        // so after subtracting transport it is not positive and no line is posted.
                        if (intTaxType == 1 && intBillType > 1 && decDiscountAmount != 0.0m)
                        {
                           if (!string.IsNullOrEmpty(strTaxNo))
                           {
                              decMoney = netDebtAmount - decTaxAmount1;

                              var decDiscTaxAmount = decDiscountAmount;
                              decDiscTaxAmount = decDiscountAmount * decTaxRate / (decTaxRate + 100);
                              decDiscTaxAmount = Math.Round(decDiscTaxAmount, CompanyProfile.AmountPoint);
                              decDiscountAmount -= decDiscTaxAmount;
                              decMoney += decDiscountAmount;
                           }

                           decMoney -= decTransportAmt1;
                           break;
                        }

                        // Taxable invoice with a discount: item total + exempt. With a tax number
                        // the item total is first reduced to its pre-tax value; for example 107 ×
                        // 100 / 107 = 100.
                        if (intTaxType == 1 && decDiscountAmount != 0.0m)
                        {
                           decMoney = SumOfItemAmount + decExceptTaxAmount1;
                           if (string.IsNullOrEmpty(strTaxNo))
                              break;

                           // discount amount is deducted onto net debt amount (after GST amount)
                           decMoney = SumOfItemAmount * 100 / (decTaxRate + 100) + decExceptTaxAmount1;
                           decMoney = Math.Round(decMoney, CompanyProfile.AmountPoint);
                           break;
                        }

                        // Default case: item total + exempt. For tax type 1 with a tax number, the
                        // stored TaxAmount is taken out of the item total first.
                        decMoney = SumOfItemAmount + decExceptTaxAmount1;
                        if (intTaxType != 1 || string.IsNullOrEmpty(strTaxNo))
                           break;

                        decMoney = SumOfItemAmount - decTaxAmount1;
                        decMoney += decExceptTaxAmount1;
                        break;
                     case (int)enGLCondition.ARCurrentAccount:
                        decMoney = 0.0m;
                        // decMoney stays 0, so no generic line is added. The document gets the
                        // item-account lines that PostARInvoiceSub builds for this invoice.
                        foreach (GLDocLineItem lineItem in await PostARInvoiceSub(strDocNo, GLProductAccGroupType.ItemAccount, 0, intIsDebit).ConfigureAwait(false))
                           toSaveDoc.DocLines?.Add(lineItem);
                        break;
                     case (int)enGLCondition.DepositOnly:
                        // Posts the discount amount. Its tax part is taken out for tax type 1 when
                        // there is a tax number or the bill type is above 1. Example: 53.50 at a
                        // rate of 7 gives 53.50 − 3.50 = 50.
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "DiscountAmount");

                        if (((intTaxType == 1) && !string.IsNullOrEmpty(strTaxNo)) || ((intTaxType == 1) && (intBillType > 1)))
                        {
                           // 折扣后计税问题 0041134-24090701
                           if (decMoney != 0.0m)
                           {
                              // 40827 计算税金错误->入账金额不对(四舍五入)
                              decimal decDiscTaxAmt = decMoney;
                              decDiscTaxAmt = decMoney * decTaxRate / (decTaxRate + 100);
                              decDiscTaxAmt = Math.Round(decDiscTaxAmt, CompanyProfile.AmountPoint);

                              decMoney -= decDiscTaxAmt;
                           }
                        }

                        break;
                     case (int)enGLCondition.TransportAllowance:
                        // Transport is posted net of tax for tax type 1 with a tax number, and as
                        // stored in every other case.
                        if (intTaxType == 1 && !string.IsNullOrEmpty(strTaxNo))
                        {
                           decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");

                           decimal TaxAmt = 0.0m;
                           TaxAmt = decMoney * decTaxRate / (decTaxRate + 100);
                           TaxAmt = Math.Round(TaxAmt, CompanyProfile.AmountPoint);
                           decMoney -= TaxAmt;
                           break;
                        }

                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");
                        break;
                     case (int)enGLCondition.SumOfProjectAmount:
                        // The project lines come ready-made from the helper and are appended as
                        // they are. The format line's account is passed on to the helper.
                        decMoney = 0.0m;
                        foreach (GLDocLineItem lineItem in await PostARProjectItemAsync(strDocNo, strAccount, 0, 0, 0).ConfigureAwait(false))
                           toSaveDoc.DocLines?.Add(lineItem);
                        break;
                     case (int)enGLCondition.SumOfWalletPayment:
                        // The wallet-payment lines come from the helper. decMoney stays 0 so
                        // nothing else is posted for this rule.
                        decMoney = 0.0m;
                        foreach (GLDocLineItem lineItem in await PostWalletPaymentAsync(strDocNo, 1, intIsDebit).ConfigureAwait(false))
                           toSaveDoc.DocLines?.Add(lineItem);
                        break;
                     case (int)enGLCondition.SumOfProjectAmount2:
                        decMoney = 0.0m;
                        foreach (GLDocLineItem lineItem in await PostARProjectItem2Async(strDocNo, strAccount, 1, 0, 0).ConfigureAwait(false))
                           toSaveDoc.DocLines?.Add(lineItem);
                        break;
                     // Same arithmetic as the net-total rule, but it uses SumOfDeposit2 and reads
                     // transport in both branches.
                     case (int)enGLCondition.DepositMinusTransport:
                        var decTransportAmt2 = 0.0m;
                        if (intTaxType == 1 && !string.IsNullOrEmpty(strTaxNo))
                        {
                           decTransportAmt2 = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");

                           var decTranspotTaxAmt = 0.0m;
                           decTranspotTaxAmt = decTransportAmt2 * decTaxRate / (decTaxRate + 100);
                           decTranspotTaxAmt = Math.Round(decTranspotTaxAmt, CompanyProfile.AmountPoint);
                           decTransportAmt2 -= decTranspotTaxAmt;
                        }
                        else
                        {
                           decTransportAmt2 = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");
                        }

                        var decBeforeTaxAmount2 = QXDBRow.GetFieldValueDecimal(ref dbr, "BeforeTaxAmount");
                        var decExceptTaxAmount3 = QXDBRow.GetFieldValueDecimal(ref dbr, "ExceptTaxAmount");
                        var decZeroTaxAmount3 = QXDBRow.GetFieldValueDecimal(ref dbr, "ZeroTaxAmount");
                        var sumOfDeposit2 = QXDBRow.GetFieldValueDecimal(ref dbr, "SumOfDeposit2");

                        // 自动发货单转销售单 计数错误修补
                        if (QXDBRow.GetFieldValueInt(ref dbr, "DepositIncTax") == 0)
                           sumOfDeposit2 = 0.0m; //无税

                        if (!CompanyProfile.IsZeroTaxRate)
                           decZeroTaxAmount3 = 0.0m;

                        if (!CompanyProfile.IsExceptTax)
                           decExceptTaxAmount3 = 0.0m;

                        decMoney = Math.Round(decBeforeTaxAmount2 + decExceptTaxAmount3 + decZeroTaxAmount3 + sumOfDeposit2, CompanyProfile.AmountPoint);
                        decMoney -= decTransportAmt2;
                        break;
                     // Same as the rule above, but it starts from the after-discount amount
                     // instead of the before-tax amount.
                     case (int)enGLCondition.DepositMinusTransport2:
                        var decTransportAmt3 = 0.0m;
                        if (intTaxType == 1 && !string.IsNullOrEmpty(strTaxNo))
                        {
                           decTransportAmt3 = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");

                           var decTranspotTaxAmt = 0.0m;
                           decTranspotTaxAmt = decTransportAmt3 * decTaxRate / (decTaxRate + 100);
                           decTranspotTaxAmt = Math.Round(decTranspotTaxAmt, CompanyProfile.AmountPoint);
                           decTransportAmt3 -= decTranspotTaxAmt;
                        }
                        else
                        {
                           decTransportAmt3 = QXDBRow.GetFieldValueDecimal(ref dbr, "TotalTransport");
                        }

                        decimal decAferDiscountAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "AfterDiscount");
                        decimal decExceptTaxAmount2 = QXDBRow.GetFieldValueDecimal(ref dbr, "ExceptTaxAmount");
                        decimal decZeroTaxAmount2 = QXDBRow.GetFieldValueDecimal(ref dbr, "ZeroTaxAmount");
                        decimal decDeposit2Amount = QXDBRow.GetFieldValueDecimal(ref dbr, "SumOfDeposit2");

                        // 自动发货单转销售单 计数错误修补
                        if (QXDBRow.GetFieldValueInt(ref dbr, "DepositIncTax") == 0)
                           decDeposit2Amount = 0.0m; //无税

                        if (!CompanyProfile.IsZeroTaxRate)
                           decZeroTaxAmount2 = 0.0m;

                        if (!CompanyProfile.IsExceptTax)
                           decExceptTaxAmount2 = 0.0m;

                        decMoney = Math.Round(decAferDiscountAmt + decExceptTaxAmount2 + decZeroTaxAmount2 + decDeposit2Amount, CompanyProfile.AmountPoint);
                        decMoney -= decTransportAmt3;
                        break;
                     case (int)enGLCondition.CurrentAccount:
                        // The account is looked up per invoice and replaces the format line's
                        // account. If the lookup returns an empty value, no line is posted.
                        decMoney = QXDBRow.GetFieldValueDecimal(ref dbr, "sumcurrentacc");

                        strAccount = await GetCurrentAccountCodeAsync(strDocNo).ConfigureAwait(false);
                        break;
                     case (int)enGLCondition.DynamicAccount:
                        // Posts nothing itself. It only asks for a rounding-difference line to be
                        // added once all format lines have run.
                        isPositiveRoundingDiff = true;
                        decMoney = 0.0m;
                        break;
                     case (int)enGLCondition.SumOfProjectAmount3:
                        isPositiveRoundingDiff = true;
                        decMoney = 0.0m;
                        break;
                  }

                  // Only a positive amount with a non-empty account becomes a line. A zero or
                  // negative amount from any rule is silently dropped.
                  if ((decMoney > 0.0m) && !string.IsNullOrEmpty(strAccount))
                  {
                     // IsDebit 0 puts the amount on the debit side, anything else on the credit
                     // side. Example: 100 at a rate of 3.5 on a debit rule gives Debit 350 and
                     // FDebit 100.
                     if (intIsDebit == 0)
                     {
                        NetMoney = (decMoney * toSaveDoc.DocItem.ExchangeRate);
                        Gmoney = (0.0m);
                        FDMoney = (decMoney);
                        FCMoney = (0.0m);
                     }
                     else
                     {
                        Gmoney = (decMoney * toSaveDoc.DocItem.ExchangeRate);
                        NetMoney = (0.0m);
                        FCMoney = (decMoney);
                        FDMoney = (0.0m);
                     }

                     if (toSaveDoc.DocLines == null)
                        continue;

                     var newDetail = new GLDocLineItem()
                     {
                        AccountCode = strAccount,
                        Debit = NetMoney,
                        Credit = Gmoney,
                        FDebit = FDMoney,
                        FCredit = FCMoney,
                        IsDebit = intIsDebit,
                        DepartCode = strDepartCode,
                        ProjectCode = strProjectCode,
                        AllocateCode = strAllocateCode,
                        JobCode = CompanyProfile.IsJobSeparate ? (QXDBRow.GetFieldValueString(ref dbr, "jobno") ?? "") : ""
                     };

                     toSaveDoc.DocLines.Add(newDetail);
                  }
               }
               // end of foreach formatLine

               if (toSaveDoc.DocLines != null && toSaveDoc.DocLines.Any())
               {
                  // The rounding line is requested only if a DynamicAccount or SumOfProjectAmount3
                  // rule ran for this invoice. It gets the invoice's department, project and
                  // allocation codes before being appended.
                  if (isPositiveRoundingDiff && TryGetRoundingDiffLine(toSaveDoc.DocLines, out var dynamicLine))
                  {
                     dynamicLine.DepartCode = strDepartCode;
                     dynamicLine.ProjectCode = strProjectCode;
                     dynamicLine.AllocateCode = strAllocateCode;
                     toSaveDoc.DocLines.Add(dynamicLine);
                  }

                  // Only invoices that ended up with at least one line are queued for saving.
                  lstUpdateGLDocs?.Add(toSaveDoc);
               }
            }

            // Closing the reader first lets the same connection run the delete commands.
            dbr?.Close();
            // The subquery repeats the read filter with the same parameters. Old rows for this GL
            // source are removed for every matching invoice, including ones that produced no new
            // document.
            var sqlDelCond = $"where source = {GLSource} and docno in (select docno\n                    from {SourceTableName} where gltransdata=0 and iscancel = 0 {strExtFilter})";
            string cmdText = $"delete from bctrans " + sqlDelCond;
            await QX.ExeSQLCommandAsync(cmdText, lstParams).ConfigureAwait(false);
            cmdText = $"delete from bctranssub " + sqlDelCond;
            await QX.ExeSQLCommandAsync(cmdText, lstParams).ConfigureAwait(false);
            cmdText = $"delete from bcglchq " + sqlDelCond;
            await QX.ExeSQLCommandAsync(cmdText, lstParams).ConfigureAwait(false);
         } // end of using

         if (lstUpdateGLDocs != null && lstUpdateGLDocs.Any())
         {
            // Saving runs after the using block and the deletes, so the new documents replace the
            // rows removed above.
            await SaveDocAsync(lstUpdateGLDocs);
         }

         if (CompanyProfile.AutoPostGL)
         {
            // Marks the same filtered invoice set as posted, using the extra conditions and
            // parameters kept from the read.
            var sqlCond = $"where docno in (select docno from {SourceTableName}\n                    where gltransdata=0 and iscancel = 0 {strExtFilter})";
            var strUpdSQL = $"update {SourceTableName} set ispostgl = 1 " + sqlCond;
            using (var QX = new QXDB(this.ConnectionString, this.DBServerType))
            {
               try
               {
                  QX.BeginTransaction();
                  await QX.ExeSQLCommandAsync(strUpdSQL, lstParams);
                  QX.Commit();
               }
               catch (Exception ex)
               {
                  // A failed flag update is rolled back and logged but not rethrown, so the GL
                  // documents already saved stay in place.
                  QX.Rollback();
                  await QXLib.QXLog.AddErrLogAsync($"GLProcessGroup6_SaleInvoice::ProcessAsync() => Error updating post flag for AR Deposit documents: {ex.Message}");
               }
            }
         }
      }
      catch (Exception ex)
      {
         // Logs the failure and rethrows it so the caller still sees the original exception.
         await QXLib.QXLog.AddErrLogAsync($"GLProcessGroup6_SaleInvoice::ProcessAsync() => Error processing AR Deposit GL transactions: {ex.Message}");
         throw;
      }
   }
}
