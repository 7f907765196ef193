/*
 * Builds GL documents from AR receipt rows in bcreceipt1. It reads each row that is not yet
 * transferred and not cancelled, narrowed by the optional date, number and extra filters, and
 * loads the GL posting format named by its glformat. Each format line picks an amount and an
 * account by its condition code and becomes a debit or credit line in both home and foreign
 * currency. After reading, existing bctrans, bctranssub and bcglchq rows for this source and the
 * same documents are deleted, and the new documents are saved. When auto-posting is on, the source
 * rows are then flagged as posted inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using QXLib;

namespace MeldeTec
{
    /// <summary>
    /// Converts AR Receipt documents to GL transactions
    /// </summary>
    public class GLProcessGroup10_ARReceipt : GLProcessWorker
    {
        public override int InitialGLSource()
        {
            return 10;
        }

        public override int InitialGLTransType()
        {
            return 0;
        }

        public override void InitialGLDataId()
        {
            DataId = "ARReceipt";
        }

        public override async Task ProcessAsync()
        {
            try
            {
                DbDataReader? dr;
                string myGLFormat;
                // rdSQL holds the joined filter conditions with a leading " and ", or stays empty
                // when there are none. The same text is reused in the read query, the delete
                // subqueries and the auto-post update, so all three address the same set of
                // documents.
                string rdSQL = "";

                SourceTableName = "bcreceipt1";
                bool isRounding = false;

                // Build query parameters
                List<(string Name, object Value)> dbParameters = new List<(string, object)>();
                List<string> rdWhere = new List<string>();
                // These helpers append conditions to rdWhere and values to dbParameters by ref.
                // The parameter list is passed to every later command so the placeholders carried
                // in rdSQL always resolve.
                TryAddDocDateParameter(ref rdWhere, ref dbParameters, "docdate");
                TryAddDocNoParameter(ref rdWhere, ref dbParameters, "docno");
                TryAddExtFilterParameter(ref rdWhere);

                // With auto-posting on, no ispostgl condition is added, so rows already flagged as
                // posted are read again as long as gltransdata is still 0.
                if (!CompanyProfile.AutoPostGL)
                    rdWhere.Add("ispostgl=0");

                List<ProcessGLDocItem>? toSaveDocs = new List<ProcessGLDocItem>();

                using (QXDB myDB = new QXDB(ConnectionString!, DBServerType))
                {
                    if (rdWhere.Any())
                    { rdSQL = " and " + string.Join(" and ", rdWhere); }

                    // Ordering by glformat and then docno groups rows by format, so the loop
                    // reloads the format only when the code changes.
                    dr = await myDB.GetDataReaderAsync($"select * from bcreceipt1 with (nolock) where gltransdata = 0 and iscancel = 0 {rdSQL} order by glformat,docno", dbParameters).ConfigureAwait(false);
                    // myGLFormat caches the last loaded format code. Starting it empty forces a
                    // lookup on the first row that has a format.
                    myGLFormat = "";

                    if ((dr != null) && dr.HasRows)
                    {
                        while (await dr.ReadAsync())
                        {
                            string strDepartCode = "";
                            string strProjectCode = "";
                            string strAllocateCode = "";

                            string strGLFormat = QXDBRow.GetFieldValueString(ref dr, "glformat") ?? "";
                            string strDocNo = QXDBRow.GetFieldValueString(ref dr, "docno")!;
                            // Rows without a format code or a document number produce no document.
                            if ((strGLFormat == "") || (strDocNo == "") || (strDocNo == null)) { continue; }

                            // The comparison ignores case, so "rc01" following "RC01" reuses the
                            // loaded format without a new lookup.
                            if (String.Compare(strGLFormat, myGLFormat, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                GLFormatLines = FindGLFormatLine(strGLFormat);
                                GLFormat = FindGLFormat(strGLFormat);
                                myGLFormat = strGLFormat;
                            }
                            // myGLFormat has already been updated, so later rows with the same
                            // missing format are skipped without another lookup.
                            if ((GLFormat == null) || (GLFormatLines == null)) { continue; }

                            strDepartCode =  QXDBRow.GetFieldValueString(ref dr, "departcode");
                            strProjectCode =  QXDBRow.GetFieldValueString(ref dr, "projectcode");
                            strAllocateCode =  QXDBRow.GetFieldValueString(ref dr, "allocatecode");

                            string myDesc = QXDBRow.GetFieldValueString(ref dr, "MyDescription") ?? "";
                            string myCode = QXDBRow.GetFieldValueString(ref dr, "ArCode") ?? "";
                            // The partner is looked up for every row, but its account is used only
                            // by condition 2.
                            PartnerItem partnerItemSource = await BCProcess.GetArPartner(myCode);

                            decimal myExchangeRate = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeRate");
                            // If multi-currency is off, or the stored rate is 0 or negative, the
                            // rate becomes 1, so home and foreign amounts are equal.
                            myExchangeRate = ((CompanyProfile.MultiCurrency == false) || (myExchangeRate <= 0)) ? 1 : myExchangeRate;

                            ProcessGLDocItem toSaveDoc = new ProcessGLDocItem
                            {
                                DocNo = strDocNo,
                                GLFormatCode = strGLFormat,
                                DocItem = new GLDocItem
                                {
                                    DocNo = strDocNo,
                                    DocDate = QXDBRow.GetFieldValueDateNull(ref dr, "docdate"),
                                    CurrencyCode = QXDBRow.GetFieldValueString(ref dr, "currencycode"),
                                    ExchangeRate = myExchangeRate,
                                    BookCode = GLFormat?.BookCode ?? "",
                                    MyDescription = GLProcess.GetGLDesc(GLFormat?.GLDescription, myCode, myDesc)
                                },
                                DocLines = new List<GLDocLineItem>()
                            };

                            // Prepare document lines here
                            isRounding = false;
                            // Each format line sets aSum, account and the debit/credit flag dc.
                            // Some conditions also add ready-made lines themselves and leave aSum
                            // at 0 so no generic line is added for them.
                            foreach (GLPostingFormatLine aLine in GLFormatLines)
                            {
                                int conditionCode = aLine.Condition;
                                int dc = aLine.IsDebit;
                                string account = aLine.Account ?? "";
                                decimal aSum = 0;

                                switch (conditionCode)
                                {
                                    // Conditions 1 and 2 take SumHomeAmount1 plus any deposit
                                    // total, for example 1,000 + 200 = 1,200. Condition 2 also
                                    // replaces the format's account with the customer's account.
                                    case 1:
                                    case 2:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "SumHomeAmount1");
                                        if (TryGetSumARDeposit(strDocNo!, out decimal xdeposit))
                                        {
                                            aSum += xdeposit;
                                        }
                                        if (conditionCode == 2)
                                        {
                                            account = partnerItemSource.AccountCode ?? "";
                                        }

                                        break;
                                    case 3:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfWTax");
                                        break;
                                    case 4:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "TaxAmount");
                                        break;
                                    case 5:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "DiscountAmount");
                                        // On the credit side a negative discount is made positive,
                                        // for example -50 becomes 50. On the debit side a negative
                                        // value stays negative and is dropped by the
                                        // positive-amount check.
                                        if ((aSum < 0) && (dc == 1))
                                        { aSum = -1 * aSum; }
                                        break;
                                    case 6:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "SumCashAmount");
                                        break;
                                    case 7:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "SumChqAmount");
                                        break;
                                    case 8:
                                        // The account is cleared so no generic line is added. The
                                        // bank transfer lines come from PostBankTransferSub with
                                        // this dc and receive the row's department, project and
                                        // allocation codes.
                                        account = "";
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "SumBankAmount");
                                        if (aSum > 0)
                                        {
                                            List<GLDocLineItem>? bankTransLines = PostBankTransferSub(strDocNo!, (int)TRANS_RECEIPT_TYPE.AR_BANK_CHARGE, (int)BANK_ENTRY_SOURCE_OPTION.AR_RECEIPT, dc);
                                            bankTransLines?.ForEach(lineItem =>
                                            {
                                                lineItem.DepartCode = strDepartCode;
                                                lineItem.ProjectCode = strProjectCode;
                                                lineItem.AllocateCode = strAllocateCode;
                                                toSaveDoc.DocLines?.Add(lineItem);
                                            });
                                        }
                                        break;
                                    case 9:
                                        decimal chargeAmount = QXDBRow.GetFieldValueDecimal(ref dr, "ChargeAmount");
                                        decimal sumCreditAmount = QXDBRow.GetFieldValueDecimal(ref dr, "SumCreditAmount");
                                        // For example, a credit amount of 500 plus a charge of 20
                                        // gives 520.
                                        aSum = sumCreditAmount + chargeAmount;
                                        break;
                                    case 10:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "ChargeAmount");
                                        break;
                                    case 11:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "ExcessAmount1");
                                        break;
                                    case 12:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "ExcessAmount2");

                                        break;
                                    case 13:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "OtherIncome");

                                        break;
                                    case 14:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "OtherExpense");

                                        break;
                                    case 15:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeProfit");
                                        // Condition 15 keeps only an exchange profit, and
                                        // condition 16 only a loss, turned positive. For example,
                                        // -30 gives 0 under 15 and 30 under 16.
                                        if (aSum <= 0)
                                        {
                                            aSum = 0;
                                        }

                                        break;
                                    case 16:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeProfit");
                                        if (aSum >= 0)
                                        { aSum = 0; }
                                        aSum *= -1;

                                        break;
                                    case 22:
                                        // Condition 22 posts only the deposit total and stays 0
                                        // when there is none. With conditions 1 or 2 in the same
                                        // format, the deposit query runs again for each of them.
                                        if (TryGetSumARDeposit(strDocNo!, out decimal deposit))
                                        {
                                            aSum = deposit;
                                        }
                                        break;
                                    case 23:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfPIncomeTax");
                                        break;
                                    case 30:
                                        // Product and service lines (conditions 30 and 32) come
                                        // from helper methods using the format line's account.
                                        // Unlike the bank lines, their department, project and
                                        // allocation codes are not set here.
                                        aSum = 0.0m;
                                        List<GLDocLineItem> productLines = await PostARProjectItemAsync(strDocNo!, account, 0, 1, (int)YES_NO_VALUE.NO).ConfigureAwait(false);
                                        productLines.ForEach(lineItem =>
                                        {
                                            toSaveDoc.DocLines?.Add(lineItem);
                                        });
                                        break;
                                    case 32:
                                        aSum = 0.0m;
                                        List<GLDocLineItem> serviceLines = await PostARProjectItem2Async(strDocNo!, account, 0, (int)YES_NO_VALUE.NO, 1).ConfigureAwait(false);
                                        serviceLines.ForEach(lineItem =>
                                        {
                                            toSaveDoc.DocLines?.Add(lineItem);
                                        });
                                        break;
                                    case 83:
                                        aSum = QXDBRow.GetFieldValueDecimal(ref dr, "sumcurrentacc");
                                        // The account comes from a per-document lookup instead of
                                        // the format line.
                                        account = await GetCurrentAccountCodeAsync(strDocNo!).ConfigureAwait(false);
                                        break;
                                    case 90:
                                        // Conditions 90 and 91 only request a balancing line,
                                        // which is built after all format lines have been handled.
                                        isRounding = true;
                                        aSum = 0.0m;
                                        break;
                                    case 91:
                                        isRounding = true;
                                        aSum = 0.0m;
                                        break;
                                    // Unlisted condition codes leave aSum at 0 and add nothing.
                                    default:
                                        break;
                                }

                                // Only positive amounts with a non-empty account become lines, so
                                // zero and negative values are dropped.
                                if (aSum > 0 && !(String.IsNullOrEmpty(account)))
                                {
                                    decimal lineDebit = 0;
                                    decimal lineCredit = 0;
                                    decimal lineFDebit = 0;
                                    decimal lineFCredit = 0;

                                    // dc 0 means debit. The home amount uses the adjusted rate
                                    // stored on the document; for example, aSum 100 at rate 35
                                    // gives Debit 3,500 and FDebit 100.
                                    if (dc == 0)
                                    {
                                        lineDebit = aSum * toSaveDoc.DocItem.ExchangeRate;
                                        lineCredit = 0;
                                        lineFDebit = aSum;
                                        lineFCredit = 0;
                                    }
                                    else
                                    {
                                        lineCredit = aSum * toSaveDoc.DocItem.ExchangeRate;
                                        lineDebit = 0;
                                        lineFDebit = 0;
                                        lineFCredit = aSum;
                                    }

                                    // JobCode is filled from the row's jobno only when the company
                                    // keeps jobs separate; otherwise it is empty.
                                    toSaveDoc.DocLines?.Add(new GLDocLineItem
                                    {
                                        AccountCode = account,
                                        Debit = lineDebit,
                                        Credit = lineCredit,
                                        FDebit = lineFDebit,
                                        FCredit = lineFCredit,
                                        IsDebit = dc,
                                        DepartCode = strDepartCode,
                                        ProjectCode = strProjectCode,
                                        AllocateCode = strAllocateCode,
                                        JobCode = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dr, "jobno") ?? "" : ""
                                    });
                                }
                            }

                            // process here
                            if (toSaveDoc.DocLines != null && toSaveDoc.DocLines.Any())
                            {
                                // The rounding line is derived from the lines collected so far and
                                // then tagged with the row's codes. A document that ends with no
                                // lines at all is not saved.
                                if (isRounding && TryGetRoundingDiffLine(toSaveDoc.DocLines, out GLDocLineItem roundingLine))
                                {
                                    GLDocLineItem roundingItem = roundingLine;
                                    roundingItem.DepartCode = strDepartCode;
                                    roundingItem.ProjectCode = strProjectCode;
                                    roundingItem.AllocateCode = strAllocateCode;
                                    toSaveDoc.DocLines.Add(roundingItem);
                                }

                                toSaveDocs?.Add(toSaveDoc);
                            }
                        }
                    }
                    // The reader is closed before the delete commands run on the same connection.
                    dr?.Close();

                    // Delete old transactions
                    string whereTemp = $"where source = {GLSource} and docno in (select docno\n                from {SourceTableName} where gltransdata=0 and iscancel = 0 {rdSQL})";
                    // The three deletes are separate commands with no transaction around them.
                    await myDB.ExeSQLCommandAsync($"delete from bctrans {whereTemp}", dbParameters).ConfigureAwait(false);

                    await myDB.ExeSQLCommandAsync($"delete from bctranssub {whereTemp}", dbParameters).ConfigureAwait(false);

                    await myDB.ExeSQLCommandAsync($"delete from bcglchq {whereTemp}", dbParameters).ConfigureAwait(false);
                }

                // Save all documents
                if (toSaveDocs != null && toSaveDocs.Any())
                {
                    // Saving happens after the reading connection is disposed and only when at
                    // least one document has lines.
                    await SaveDocAsync(toSaveDocs);
                }

                // Auto-post if enabled
                if (CompanyProfile.AutoPostGL)
                {
                    // The same document set is flagged as posted. A failure is rolled back and
                    // logged but not rethrown, so the GL documents saved above remain.
                    string rdW = $"where docno in (select docno from {SourceTableName}\n                    where gltransdata=0 and iscancel = 0 {rdSQL})";
                    string sqlStr = "update " + SourceTableName + " set ispostgl = 1 " + rdW;
                    using QXDB db = new QXDB(ConnectionString!, DBServerType);
                    try
                    {
                        db.BeginTransaction();
                        await db.ExeSQLCommandAsync(sqlStr, dbParameters);
                        db.Commit();
                    }
                    catch (Exception ex)
                    {
                        db.Rollback();
                        await QXLog.AddErrLogAsync($"{nameof(GLProcessGroup10_ARReceipt)}::{nameof(ProcessAsync)}() => Error ... {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown to the caller.
                await QXLog.AddErrLogAsync($"{nameof(GLProcessGroup10_ARReceipt)}::{nameof(ProcessAsync)}() => Error ... {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sums homeamount1 of the active, uncancelled receipt sub-lines with bill type 8 for one
        /// document. It opens its own connection and reads synchronously on each call.
        /// </summary>
        private bool TryGetSumARDeposit(string docNo, out decimal dAmount)
        {
            dAmount = 0.00m;
            using QXDB myDB = new QXDB(ConnectionString!, DBServerType);
            {
                string aText = "select sum(homeamount1) as xdeposit " +
                " from bcreceiptsub1 with (nolock) where transstate=0 and iscancel=0 and billtype=8 and docno=@docNo";
                DbDataReader? dr = myDB.GetDataReader(aText, new List<(string Name, object Value)> { ("@docNo", docNo) });
                if (dr != null && dr.HasRows && dr.Read())
                {
                    dAmount = QXDBRow.GetFieldValueDecimal(ref dr, "xdeposit");
                }
                dr?.Close();
            }
            // The result is true for any non-zero total, negative totals included, and the out
            // value is 0 when no row is read.
            return (dAmount != 0.00m);
        }
    }
}
