/*
 * Turns each uncancelled, not-yet-transferred row of bcpayment into a GL document and saves them
 * as one batch. Rows are read in glformat then docno order, and each row's GL format lines decide
 * its entries. Each line's Condition picks the amount source and the account; the line's IsDebit
 * value picks the side, and the home amount is the foreign amount times the exchange rate. Once
 * reading ends, existing bctrans, bctranssub and bcglchq rows for this source and the same
 * document filter are deleted, and then the built documents go to SaveDocAsync. When AutoPostGL is
 * on, the source rows are then flagged ispostgl = 1, and TryGetSumAPDeposit supplies the amount
 * for condition 22.
 */
using QXLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldeTec;

/// <summary>
/// Fixes the source (9), transaction type (1) and DataId ("APPayment") that the base worker uses,
/// and implements ProcessAsync.
/// </summary>
public class GLProcessGroup9_APPayment : GLProcessWorker
{
    public override int InitialGLSource() => 9;

    public override int InitialGLTransType() => 1;

    public override void InitialGLDataId()
    {
        // DataId is a field of the base worker, set here instead of being returned like the two
        // values above.
        DataId = "APPayment";
    }

    public override async Task ProcessAsync()
    {
        try
        {
            // Must be set before the delete and update statements are built, since they put this
            // table name into their subqueries.
            SourceTableName = "bcpayment";

            var isSumRoundAccount = false;
            // One parameter list serves the select, the three deletes and the auto-post update,
            // because each of them embeds the same whereClause text that refers to these
            // parameters.
            var sqlpar = new List<(string parName, object parVal)>();

            var subSQL = new List<string>();

            // Each TryAdd helper may add a condition to subSQL and its values to sqlpar; a filter
            // that is not supplied adds nothing.
            TryAddDocDateParameter(ref subSQL, ref sqlpar, "docdate");

            TryAddDocNoParameter(ref subSQL, ref sqlpar, "docno");

            TryAddExtFilterParameter(ref subSQL);

            // With auto-post off, only rows not yet posted are picked. With auto-post on there is
            // no such filter, and the rows are flagged posted at the end.
            if (!CompanyProfile.AutoPostGL)
            {
                subSQL.Add("ispostgl=0");
            }

            var toSaveDocs = new List<ProcessGLDocItem>();

            var whereClause = "";

            using (var qxDB = new QXDB(ConnectionString, DBServerType))
            {
                if (subSQL.Any())
                {
                    // The leading " and " lets the clause follow the fixed conditions. For
                    // example, subSQL ["ispostgl=0"] gives " and ispostgl=0", and an empty list
                    // leaves whereClause as "".
                    whereClause = " and " + string.Join(" and ", subSQL);
                }

                // Ordering by glformat puts rows with the same format next to each other, so the
                // format cache below reloads only when the code changes.
                var sql = "select * from bcpayment with (nolock) where gltransdata = 0 and iscancel = 0 " + whereClause + " order by glformat,docno";

                var dr = await qxDB.GetDataReaderAsync(sql, sqlpar).ConfigureAwait(false);
                // Starts empty so the first row with a non-empty glformat always triggers a
                // lookup.
                var lastGLName = "";
                if (dr != null && dr.HasRows)
                {
                    while (await dr.ReadAsync())
                    {
                        ProcessGLDocItem toSaveDoc;

                        var GLFormatCode = QXDBRow.GetFieldValueString(ref dr, "glformat") ?? "";
                        var DocNo = QXDBRow.GetFieldValueString(ref dr, "docno");

                        // Rows without a format code or docno get no document, but their docno
                        // still falls under the later delete filter.
                        if (string.IsNullOrEmpty(GLFormatCode) || string.IsNullOrEmpty(DocNo))
                        {
                            continue;
                        }

                        // GLFormat and GLFormatLines are instance fields that keep their values
                        // between rows; the compare ignores case, so "AP1" and "ap1" share one
                        // lookup.
                        if (string.Compare(GLFormatCode, lastGLName, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            GLFormatLines = FindGLFormatLine(GLFormatCode);
                            GLFormat = FindGLFormat(GLFormatCode);
                            lastGLName = GLFormatCode;
                        }

                        // lastGLName is already updated, so a format that was not found is not
                        // looked up again, and every following row with that code is skipped.
                        if (GLFormat == null || GLFormatLines == null)
                        {
                            continue;
                        }

                        var strDepartCode = QXDBRow.GetFieldValueString(ref dr, "departcode");
                        var strProjectCode = QXDBRow.GetFieldValueString(ref dr, "projectcode");
                        var strAllocateCode = QXDBRow.GetFieldValueString(ref dr, "allocatecode");

                        var MyDescription = QXDBRow.GetFieldValueString(ref dr, "MyDescription") ?? "";
                        var APCode = QXDBRow.GetFieldValueString(ref dr, "ApCode") ?? "";

                        // The partner is fetched once per row; its PersonType decides whether
                        // condition 3 or condition 4 posts the withholding tax.
                        var toPartner = await BCProcess.GetApPartner(APCode);
                        var personType = toPartner.PersonType;

                        var ExchangeRate = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeRate");
                        // The rate is used only when multi-currency is on and the stored rate is
                        // positive; otherwise it is 1, so home amounts equal foreign amounts.
                        ExchangeRate = (CompanyProfile.MultiCurrency && ExchangeRate > 0) ? ExchangeRate : 1;

                        toSaveDoc = new ProcessGLDocItem()
                        {
                            DocNo = DocNo,
                            GLFormatCode = GLFormatCode,
                            DocItem = new GLDocItem()
                            {
                                DocNo = DocNo,
                                DocDate = QXDBRow.GetFieldValueDateNull(ref dr, "docdate"),
                                CurrencyCode = QXDBRow.GetFieldValueString(ref dr, "currencycode"),
                                ExchangeRate = ExchangeRate,
                                BookCode = GLFormat?.BookCode ?? "",
                                MyDescription = GLProcess.GetGLDesc(GLFormat?.GLDescription, APCode, MyDescription)

                            },
                            DocLines = []
                        };

                        // Reset for each document so a 90/91 line from an earlier row does not add
                        // a rounding line here.
                        isSumRoundAccount = false;
                        foreach (var fmtCondition in GLFormatLines)
                        {
                            // A Condition not listed in the switch leaves amt at 0, so that format
                            // line produces nothing.
                            var iCondition = fmtCondition.Condition;
                            var iIsDebit = fmtCondition.IsDebit;
                            var acct = fmtCondition.Account ?? "";

                            decimal amt = 0;

                            switch (iCondition)
                            {
                                case 1:
                                case 2:
                                    // Conditions 1 and 2 start from SumHomeAmount1. With average
                                    // tax on, amt 1000, TaxAmount 70 and avgtaxamount 50 give 1000
                                    // + (70 - 50) = 1020, and any earnest and deposit amounts are
                                    // then added.
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "SumHomeAmount1");
                                    var avgtaxamt = 0M;
                                    if (CompanyProfile.IsUseAvgTax)
                                    {
                                        avgtaxamt = QXDBRow.GetFieldValueDecimal(ref dr, "avgtaxamount");
                                        if (avgtaxamt > 0)
                                        {
                                            var taxamt = QXDBRow.GetFieldValueDecimal(ref dr, "TaxAmount");

                                            amt = amt + (taxamt - avgtaxamt);

                                        }
                                    }

                                    var depamt = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfDeposit2");
                                    var earnestamt = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfEarnest");

                                    if (earnestamt != 0)
                                    {
                                        amt += earnestamt;
                                    }

                                    if (depamt != 0)
                                    {
                                        amt += depamt;
                                    }

                                    // Condition 2 replaces the format line's account with the
                                    // partner's account code, while condition 1 keeps the format's
                                    // account.
                                    if (iCondition == 2)
                                    {
                                        acct = toPartner.AccountCode ?? "";
                                    }
                                    break;
                                case 3:
                                    // Conditions 3 and 4 read the same SumOfWTax column; only the
                                    // branch matching the partner's PersonType (0 or 1) gets a
                                    // value, and the other stays 0 and is skipped.
                                    amt = 0.0M;
                                    if (personType != 0)
                                    {
                                        break;
                                    }

                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfWTax");
                                    break;
                                case 4:
                                    amt = 0.0M;
                                    if (personType != 1)
                                    {
                                        break;
                                    }

                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "SumOfWTax");
                                    break;
                                case 5:
                                    var avgtaxamt2 = QXDBRow.GetFieldValueDecimal(ref dr, "avgtaxamount");
                                    // The average tax amount replaces TaxAmount only when it is
                                    // positive and average tax is enabled.
                                    if (avgtaxamt2 > 0 && CompanyProfile.IsUseAvgTax)
                                    {
                                        amt = avgtaxamt2;
                                    }
                                    else
                                    {
                                        amt = QXDBRow.GetFieldValueDecimal(ref dr, "TaxAmount");
                                    }

                                    break;
                                case 6:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "DiscountAmount");
                                    // A negative discount is turned positive only for lines with
                                    // IsDebit 0; on other lines it stays negative and the amt <= 0
                                    // check drops it.
                                    if (amt < 0 && iIsDebit == 0)
                                    {
                                        amt *= -1;
                                    }

                                    break;
                                case 7:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "SumCashAmount");
                                    break;
                                case 8:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "SumChqAmount");
                                    break;
                                case 9:
                                    // Clearing acct means this format line adds no line of its
                                    // own. Its lines come from PostBankTransferSub, which is
                                    // called only when SumBankAmount is positive.
                                    acct = "";
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "SumBankAmount");
                                    var toTrans = amt > 0 ? PostBankTransferSub(DocNo, 1, 2, iIsDebit) : null;
                                    toTrans?.ForEach(lineItem =>
                                    {
                                        var usub = toSaveDoc.DocLines;
                                        if (usub == null)
                                        {
                                            return;
                                        }
                                        // The with expression makes a copy of each returned line
                                        // carrying this row's department, project and allocate
                                        // codes.
                                        var newItem = lineItem with { DepartCode = strDepartCode, ProjectCode = strProjectCode, AllocateCode = strAllocateCode };
                                        usub.Add(newItem);
                                    });
                                    break;
                                case 10:
                                    // Conditions 10 to 14 and 21 each post one column of the row
                                    // as it is.
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "ExcessAmount1");
                                    break;
                                case 11:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "ExcessAmount2");
                                    break;
                                case 12:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "OtherIncome");
                                    break;
                                case 13:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "OtherExpense");
                                    break;
                                case 14:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "PettyCashAmount");
                                    break;
                                case 15:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeProfit");
                                    // Condition 15 keeps only a positive ExchangeProfit. Condition
                                    // 16 keeps only a negative one and flips its sign, so -25
                                    // posts 25 and +25 posts nothing.
                                    if (amt <= 0)
                                    {
                                        // debit side
                                        amt = 0;
                                    }
                                    break;
                                case 16:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "ExchangeProfit");
                                    if (amt >= 0)
                                    {
                                        // credit side
                                        amt = 0;
                                    }
                                    amt *= -1;
                                    break;
                                case 20:
                                    amt = 0;
                                    // As with condition 9, the format line adds no line itself.
                                    // The lines returned by PostAPByInvoice are added unchanged,
                                    // without this row's dimension codes.
                                    var advAcctCode = await PostAPByInvoice(DocNo, acct, 0, iIsDebit).ConfigureAwait(false);
                                    advAcctCode.ForEach(item =>
                                    {
                                        var usub = toSaveDoc.DocLines;
                                        usub?.Add(item);
                                    });
                                    break;
                                case 21:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "sumofdeposit2");
                                    break;
                                case 22:
                                    // The amount stays 0, and the line is skipped, when the
                                    // deposit sum is zero.
                                    if (TryGetSumAPDeposit(DocNo, out var sumOfAPDeposit))
                                    {
                                        amt = sumOfAPDeposit;
                                    }
                                    break;
                                case 83:
                                    amt = QXDBRow.GetFieldValueDecimal(ref dr, "sumcurrentacc");
                                    // The account comes from the helper, not the format line, so
                                    // an empty result skips the line even when sumcurrentacc is
                                    // positive.
                                    acct = await GetCurrentAccountCodeAsync(DocNo).ConfigureAwait(false);
                                    break;
                                case 90:
                                case 91:
                                    // These conditions post nothing directly; they only ask for a
                                    // rounding difference line after all format lines are done.
                                    isSumRoundAccount = true;
                                    amt = 0;
                                    break;
                            }

                            // don't post zero amount
                            if (amt <= 0 || string.IsNullOrEmpty(acct))
                            {
                                continue;
                            }

                            // Reached only with a positive amount and a non-empty account.
                            decimal homeDebitAmt, homeCreditAmt, foreignDebitAmt, foreignCreditAmt;

                            // IsDebit 0 fills the Debit side. For example, amt 100 at rate 1.5
                            // gives Debit 150 and FDebit 100, with both credits 0; any other value
                            // fills the credit fields the same way.
                            if (iIsDebit == 0)
                            {
                                homeDebitAmt = amt * toSaveDoc.DocItem.ExchangeRate;
                                homeCreditAmt = 0.0M;
                                foreignDebitAmt = amt;
                                foreignCreditAmt = 0.0M;
                            }
                            else
                            {
                                homeCreditAmt = amt * toSaveDoc.DocItem.ExchangeRate;
                                homeDebitAmt = 0.0M;
                                foreignCreditAmt = amt;
                                foreignDebitAmt = 0.0M;
                            }

                            // DocLines is created as an empty list above, so this check only
                            // guards against it being null.
                            var usub = toSaveDoc.DocLines;
                            if (usub == null)
                            {
                                continue;
                            }

                            // JobCode is read from jobno only when the company keeps jobs
                            // separate; otherwise it is an empty string.
                            usub.Add(new GLDocLineItem()
                            {
                                AccountCode = acct,
                                Debit = homeDebitAmt,
                                Credit = homeCreditAmt,
                                FDebit = foreignDebitAmt,
                                FCredit = foreignCreditAmt,
                                IsDebit = iIsDebit,
                                DepartCode = strDepartCode,
                                ProjectCode = strProjectCode,
                                AllocateCode = strAllocateCode,
                                JobCode = CompanyProfile.IsJobSeparate ? (QXDBRow.GetFieldValueString(ref dr, "jobno") ?? "") : ""
                            });


                        } // End foreach - Find GL Format

                        // A document with no lines, for example when every amount was zero, is not
                        // saved.
                        if (toSaveDoc.DocLines != null && toSaveDoc.DocLines.Any())
                        {
                            // This runs after the loop because the rounding line is derived from
                            // all lines gathered so far; it gets the row's dimension codes like
                            // the bank lines.
                            if (isSumRoundAccount && TryGetRoundingDiffLine(toSaveDoc.DocLines, out var roundingDiffLine))
                            {
                                var usub = toSaveDoc.DocLines;
                                var newItem = roundingDiffLine with { DepartCode = strDepartCode, ProjectCode = strProjectCode, AllocateCode = strAllocateCode };
                                usub.Add(newItem);
                            }
                            toSaveDocs?.Add(toSaveDoc);
                        }
                    } // End while (await dr.ReadAsync()) 

                } // End if dr.HasRows

                // The reader is closed before the delete commands run on the same connection.
                dr?.Close();

                // The subquery repeats the select's filter without the glformat/docno checks, so
                // it matches every selected document, including those that produced no lines.
                var sqlWhere = $"where source = {GLSource} and docno in (select docno\n                from {SourceTableName} where gltransdata=0 and iscancel = 0 {whereClause})";

                // The three deletes run one after another without a transaction, and they run
                // before SaveDocAsync, so newly saved entries are not removed.
                string sql2 = $"delete from bctrans " + sqlWhere;
                await qxDB.ExeSQLCommandAsync(sql2, sqlpar).ConfigureAwait(false);

                var sql3 = $"delete from bctranssub " + sqlWhere;
                await qxDB.ExeSQLCommandAsync(sql3, sqlpar).ConfigureAwait(false);

                var sql4 = $"delete from bcglchq " + sqlWhere;
                await qxDB.ExeSQLCommandAsync(sql4, sqlpar).ConfigureAwait(false);

            } // End using qxDB

            if (toSaveDocs != null && toSaveDocs.Any())
            {
                // Saving happens after the reading connection is disposed and only when at least
                // one document was built.
                await SaveDocAsync(toSaveDocs);
            }

            #region Auto Post after create Transction
            // When auto-post is on, the rows matching the same filter are flagged ispostgl = 1
            // after saving.
            if (CompanyProfile.AutoPostGL)
            {
                var sWhere = $"where docno in (select docno from {this.SourceTableName}\n                    where gltransdata=0 and iscancel = 0 {whereClause})";

                var sql5 = "update " + this.SourceTableName + " set ispostgl = 1 " + sWhere;

                using (var qxDB = new QXDB(ConnectionString, DBServerType))
                {
                    try
                    {
                        // A failed update is rolled back and logged but not rethrown, so
                        // ProcessAsync still completes normally.
                        qxDB.BeginTransaction();
                        await qxDB.ExeSQLCommandAsync(sql5, sqlpar);
                        qxDB.Commit();
                    }
                    catch (Exception e)
                    {
                        qxDB.Rollback();
                        await QXLog.AddErrLogAsync("GLProcessGroup9_APPayment::ProcessAsync() => Error ... " + e.Message);
                    }
                }
            }
            #endregion

        }
        catch (Exception e)
        {
            // Any other failure is logged and then rethrown to the caller.
            await QXLog.AddErrLogAsync("GLProcessGroup9_APPayment::ProcessAsync() => Error ... " + e.Message);
            throw;
        }
    }


    /// <summary>
    /// Sums homeamount2 of the document's bcpaymentsub rows with transstate 0, iscancel 0 and
    /// billtype 8, using its own connection and a blocking reader. It returns true only when the
    /// sum is non-zero; a negative sum also returns true and is later dropped by the amt &lt;= 0
    /// check.
    /// </summary>
    bool TryGetSumAPDeposit(string docNo, out decimal dAmount)
    {
        // Set first so the out value is 0 when the reader is null, returns no row or cannot read.
        dAmount = 0.0M;
        using (var qxDB = new QXDB(ConnectionString, DBServerType))
        {
            var sql = "select sum(homeamount2) as xdeposit " +
            " from bcpaymentsub with (nolock)" +
            " where transstate=0 and iscancel=0 and billtype=8 and docno=@docNo";

            var parms = new List<(string parName, object parVal)>
            {
                ("@docNo", docNo)
            };

            var dr = qxDB.GetDataReader(sql, parms);
            if (dr != null && dr.HasRows && dr.Read()) {
                dAmount = QXDBRow.GetFieldValueDecimal(ref dr, "xdeposit");
            }
            dr?.Close();
        }
        return (dAmount != 0M);
    }

}
