/*
 * Turns unposted, uncancelled AP deposit rows (or special deposit returns when the GL group is 41)
 * into general-ledger documents, then replaces their earlier ledger rows and saves the new
 * entries. Filter clauses and parameters are built once and reused by the select, the three
 * deletes and the final post-flag update, so all of these act on the same set of document numbers.
 * Each row is mapped through the lines of its GL posting format, and each line picks an amount by
 * its condition code. The format is reloaded only when the format code changes. Rows are read
 * first, old ledger rows are deleted next, and new documents are saved last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QXLib;

namespace MeldeTec
{
    /// <summary>
    /// GL worker for AP pay deposits; the Initial overrides below supply the source, transaction
    /// type and data id for this document kind.
    /// </summary>
    public class GLProcessGroup0_APPayDeposit : GLProcessWorker
    {
        public override async Task ProcessAsync()
        {
            try
            {
                // The same table name is used later in the delete and update subqueries, so it
                // must match the table the select reads.
                SourceTableName = "bcapdeposit";

                // Group 41 switches the whole run to the special deposit-return table, both for
                // reading and for the later deletes and update.
                if (DocProcessParameter.GLGroup==41)
                {
                    SourceTableName = "bcreturndepspecial";
                }

                //settle using using deposit
                bool containDepAmt = false;

                // The parameter list is shared by the select, the deletes and the update, because
                // all of them append the same sqlWheres text that refers to these parameters.
                List<(string, Object?)> parms = new List<(string, Object?)>();
                List<string> wheresList = new List<string>();

                // Each helper may append a clause to wheresList and, for the first two, matching
                // parameters to parms; when a filter is not set, nothing is added.
                TryAddDocDateParameter(ref wheresList, ref parms);
                TryAddDocNoParameter(ref wheresList, ref parms);
                TryAddExtFilterParameter(ref wheresList);

                // Without auto-post, documents already flagged as posted are excluded. With
                // auto-post, no such filter applies, and the flag is set at the end of the run.
                if (!CompanyProfile.AutoPostGL)
                {
                    wheresList.Add("ispostgl=0");
                }

                var toSaveDocs = new List<ProcessGLDocItem>();
                string sqlWheres = "";
                // The base queries already end in "iscancel = 0", so the clauses are joined with a
                // leading " and "; for example, clauses a and b give " and a and b", and no
                // clauses give an empty string.
                if (wheresList.Any())
                {
                    sqlWheres = " and " + string.Join(" and ", wheresList);
                }

                using (QXDB db = new QXDB(ConnectionString, DBServerType))
                {
                    string sql = "";
                    if (DocProcessParameter.GLGroup==41) 
                    {
                        // ArCode is aliased as ApCode, and the name comes from BCAr, so the later
                        // "ApCode" read works the same for both source tables.
                        sql = $@"Select *,ArCode AS ApCode,(select Name1 from BCAr where Code = BCReturnDepSpecial.ArCode) AS ApName
                    from BCReturnDepSpecial where gltransdata = 0 and iscancel = 0 {sqlWheres} order by glformat,docno";
                    }
                    else{
                        sql = $@"Select *,(select Name1 from BCAp where Code = BCAPDeposit.ApCode) AS ApName
                    from BCAPDeposit where gltransdata = 0 and iscancel = 0 {sqlWheres} order by glformat,docno";
                    }

                    // The reader may come back null, so it is checked before reading and closed
                    // with a null-conditional call.
                    var reader = await db.GetDataReaderAsync(sql, parms).ConfigureAwait(false);

                    // Starts empty, so the first row with a non-empty format always triggers a
                    // format load.
                    string glFormatPrevious = "";
                    if (reader != null && reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            string strDepartCode = QXDBRow.GetFieldValueString(ref reader, "departcode");
                            string strProjectCode = QXDBRow.GetFieldValueString(ref reader, "projectcode");
                            string strAllocateCode = QXDBRow.GetFieldValueString(ref reader, "allocatecode");

                            string glFormatCode = QXDBRow.GetFieldValueString(ref reader, "glformat")??"";
                            string docno = QXDBRow.GetFieldValueString(ref reader, "docno");

                            // Rows without a format or document number add no entries, yet their
                            // old ledger rows are still deleted later, because the deletes filter
                            // on the source table and not on the rows read here.
                            if (string.IsNullOrEmpty(glFormatCode) || string.IsNullOrEmpty(docno))
                            {
                                continue;
                            }

                            // The query orders by glformat, so consecutive rows share a format and
                            // the lookup runs once per run of equal codes; the comparison ignores
                            // case.
                            if (string.Compare(glFormatCode, glFormatPrevious, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                GLFormatLines = FindGLFormatLine(glFormatCode);
                                GLFormat = FindGLFormat(glFormatCode);

                                glFormatPrevious = glFormatCode;
                            }

                            // When a lookup returns null, every following row with the same format
                            // code is skipped too, because the null fields are kept until the code
                            // changes.
                            if (GLFormat == null || GLFormatLines == null)
                            {
                                continue;
                            }

                            var apCode = QXDBRow.GetFieldValueString(ref reader, "ApCode") ?? "";
                            // PersonType decides which withholding-tax condition applies below: 0
                            // uses condition 3 and 1 uses condition 4.
                            var partner = await BCProcess.GetApPartner(apCode);
                            int personType = partner.PersonType;

                            // Only the AP deposit table has the three extra description columns;
                            // the joined text is then cut to 1500 characters, so 1600 characters
                            // become the first 1500.
                            string description = QXDBRow.GetFieldValueString(ref reader, "MyDescription") ?? "";
                            if (SourceTableName.Equals("bcapdeposit", StringComparison.OrdinalIgnoreCase))
                            {
                                description += QXDBRow.GetFieldValueString(ref reader, "MyDescription1");
                                description += QXDBRow.GetFieldValueString(ref reader, "MyDescription2");
                                description += QXDBRow.GetFieldValueString(ref reader, "MyDescription3");
                            }

                            if (description.Length >= 1500)
                            {
                                description = description.Substring(0, 1500);
                            }

                            decimal exchangeRate = QXDBRow.GetFieldValueDecimal(ref reader, "ExchangeRate");
                            // The rate falls back to 1 when multi-currency is off or the stored
                            // rate is not positive; for example, 0 becomes 1, and 35.5 stays 35.5
                            // with multi-currency on.
                            exchangeRate = CompanyProfile.MultiCurrency && exchangeRate > 0 ? exchangeRate : 1;


                            var toSaveDoc = new ProcessGLDocItem
                            {
                                DocNo = docno,
                                GLFormatCode = glFormatCode,
                                DocItem = new GLDocItem
                                {
                                    DocNo = docno,
                                    DocDate = QXDBRow.GetFieldValueDateNull(ref reader, "docdate"),
                                    CurrencyCode = QXDBRow.GetFieldValueString(ref reader, "currencycode"),
                                    ExchangeRate = exchangeRate,
                                    BookCode = GLFormat.Value.BookCode ?? "",
                                    MyDescription = GLProcess.GetGLDesc(GLFormat.Value.GLDescription, apCode, description)
                                },
                                DocLines = new List<GLDocLineItem>()
                            };

                            // Reset for each document, so a rounding-difference line is only
                            // sought for documents whose format contains an OCash or TAX line.
                            containDepAmt = false;
                            var lines = GLFormatLines.GetEnumerator();
                            while (lines.MoveNext())
                            {
                                var add = lines.Current;
                                int condition = add.Condition;
                                int isDebit = add.IsDebit;
                                string accCode = add.Account ?? "";

                                // Conditions with no matching case leave this at zero, and zero
                                // amounts are never posted.
                                decimal inAmount = 0;

                                switch (condition)
                                {
                                    // Group 41 takes netamount instead of beforetaxamount. With
                                    // average tax enabled and a positive avgtaxamount, the amount
                                    // becomes beforetaxamount plus (taxamount minus avgtaxamount),
                                    // which also replaces the group 41 netamount; for example,
                                    // 1000 + (70 − 20) = 1050.
                                    case (int)GLPostingFormatLineCondition.BeforeTaxAmount: //1
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "beforetaxamount");
                                        decimal beforeTaxAmount = inAmount;

                                        //2025-01-18 fix , netamount = beforetaxamount if ret. dep special
                                        if (DocProcessParameter.GLGroup == 41)
                                        {
                                            inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "netamount");
                                        }

                                        if (CompanyProfile.IsUseAvgTax)
                                        {
                                            decimal avgTax = QXDBRow.GetFieldValueDecimal(ref reader, "avgtaxamount");
                                            if (avgTax > 0)
                                            {
                                                decimal fullTaxAmount = QXDBRow.GetFieldValueDecimal(ref reader, "taxamount");
                                                inAmount = beforeTaxAmount + (fullTaxAmount - avgTax);
                                            }
                                        }

                                        break;
                                    // Pairs with the case above: with average tax enabled and
                                    // positive, only the average part (20 in that example) is
                                    // posted as tax, and the other 50 goes into the base amount.
                                    // Otherwise the full taxamount is used.
                                    case (int)GLPostingFormatLineCondition.TaxAmount: //2
                                        decimal avgTaxAmount = QXDBRow.GetFieldValueDecimal(ref reader, "avgtaxamount");
                                        if (avgTaxAmount > 0 && CompanyProfile.IsUseAvgTax)
                                        {
                                            inAmount = avgTaxAmount;
                                        }
                                        else
                                        {
                                            inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "taxamount");
                                        }
                                        break;
                                    // Posts withholding tax only for partners with PersonType 0;
                                    // for others the amount stays zero and no line is made.
                                    case (int)GLPostingFormatLineCondition.SumOfWTax: //3 AP only
                                        inAmount = 0;

                                        if (personType == 0)
                                        {
                                            inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "sumofwtax");
                                        }
                                        break;
                                    // Same column as condition 3, but posted only for PersonType
                                    // 1, so a document never gets both lines.
                                    case (int)GLPostingFormatLineCondition.SumOfWTaxRecv: //4 AR Only
                                        inAmount = 0;

                                        if (personType == 1)
                                        {
                                            inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "sumofwtax");
                                        }
                                        break;
                                    case (int)GLPostingFormatLineCondition.SumCashAmount: //5
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "sumcashamount");
                                        break;
                                    case (int)GLPostingFormatLineCondition.SumChqAmount: //6
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "sumchqamount");
                                        break;
                                    // The account is cleared so the general posting below skips
                                    // this line. Instead, when the bank amount is positive, the
                                    // lines returned by PostBankTransferSub are added directly,
                                    // taking only this row's department, project and allocation
                                    // codes and no exchange-rate conversion here.
                                    case (int)GLPostingFormatLineCondition.SumBankAmount: //7
                                        accCode = "";
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "sumbankamount");

                                        if (inAmount>0)
                                        {
                                            var bcData = PostBankTransferSub(docno, (int)BCRefType.bkpy, 0, isDebit);
                                            if (bcData != null)
                                            {
                                                bcData.ForEach(lineItem =>
                                                {
                                                    // A return inside the lambda only skips the current
                                                    // item; it does not leave the loop over format
                                                    // lines.
                                                    var dtlDocLines = toSaveDoc.DocLines;
                                                    if (dtlDocLines == null)
                                                    {
                                                        return;
                                                    }
                                                    lineItem.DepartCode = strDepartCode;
                                                    lineItem.ProjectCode = strProjectCode;
                                                    lineItem.AllocateCode = strAllocateCode;
                                                    dtlDocLines.Add(lineItem);
                                                });
                                            }
                                        }                                       
                                        break;
                                    case (int)GLPostingFormatLineCondition.ExcessAmount2: //8
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "excessamount2");
                                        break;
                                    case (int)GLPostingFormatLineCondition.PCAmount: //9
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "pettycashamount");
                                        break;
                                    case (int)GLPostingFormatLineCondition.ExcessAmount1: //10
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "excessamount1");
                                        break;
                                    case (int)GLPostingFormatLineCondition.Other1: //14
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "otherincome");
                                        break;
                                    case (int)GLPostingFormatLineCondition.Other2: //15
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "otherexpense");
                                        break;
                                    // The account comes from GetCurrentAccountCodeAsync for this
                                    // document and replaces the format line's account; an empty
                                    // result means no line is posted.
                                    case (int)GLPostingFormatLineCondition.SumCurrentAcc: //83
                                        inAmount = QXDBRow.GetFieldValueDecimal(ref reader, "sumcurrentacc");
                                        accCode = await GetCurrentAccountCodeAsync(docNo: docno).ConfigureAwait(false);
                                        break;
                                    // OCash and TAX post no amount themselves; they only mark the
                                    // document so a rounding-difference line is tried after all
                                    // format lines.
                                    case (int)GLPostingFormatLineCondition.OCash: //90
                                        containDepAmt = true;
                                        inAmount = 0;
                                        break;
                                    case (int)GLPostingFormatLineCondition.TAX: //91
                                        containDepAmt = true;
                                        inAmount = 0;
                                        break;
                                    default:
                                        break;
                                }

                                // Only positive amounts with an account become lines, so negative
                                // amounts are dropped silently.
                                if (inAmount > 0 && !string.IsNullOrEmpty(accCode))
                                {
                                    decimal debitAmount = 0;
                                    decimal creditAmount = 0;
                                    decimal fDebitAmount = 0;
                                    decimal fCreditAmount = 0;

                                    // IsDebit 0 means debit, and any other value means credit. The
                                    // local amount is the foreign amount times the rate; for
                                    // example, 100 at 35 gives Debit 3500 and FDebit 100.
                                    if (isDebit==0)
                                    {
                                        debitAmount = inAmount * toSaveDoc.DocItem.ExchangeRate;
                                        creditAmount = 0;

                                        fDebitAmount = inAmount;
                                        fCreditAmount = 0;
                                    }
                                    else
                                    {
                                        creditAmount = inAmount * toSaveDoc.DocItem.ExchangeRate;
                                        debitAmount = 0;

                                        fDebitAmount = 0;
                                        fCreditAmount = inAmount;
                                    }

                                    // Continue moves on to the next format line; it does not stop
                                    // the document.
                                    var dtlDocLines = toSaveDoc.DocLines;
                                    if (dtlDocLines == null)
                                    {
                                        continue;
                                    }
                                    // JobCode is filled from jobno only when the company keeps
                                    // jobs separate; otherwise it is empty.
                                    var glDocDtl = new GLDocLineItem
                                    {
                                        AccountCode = accCode,
                                        Debit = debitAmount,
                                        Credit = creditAmount,
                                        FDebit = fDebitAmount,
                                        FCredit = fCreditAmount,

                                        IsDebit = isDebit,//dr, cr indicator for col E for import purpose

                                        DepartCode = strDepartCode,
                                        ProjectCode = strProjectCode,// add imports columns
                                        AllocateCode = strAllocateCode,
                                        JobCode = (CompanyProfile.IsJobSeparate?QXDBRow.GetFieldValueString(ref reader, "jobno") : "") ?? "",
                                    };

                                    dtlDocLines.Add(glDocDtl);
                                }
                            }

                            // Documents that produced no lines are not saved, though their earlier
                            // ledger rows are still deleted.
                            if (toSaveDoc.DocLines!=null && toSaveDoc.DocLines.Any())
                            {
                                // Only when the document is marked and TryGetRoundingDiffLine
                                // yields a line is that line stamped with the row's dimension
                                // codes and appended.
                                if (containDepAmt && TryGetRoundingDiffLine(toSaveDoc.DocLines, out var diffLine))
                                {
                                    diffLine.DepartCode = strDepartCode;
                                    diffLine.ProjectCode = strProjectCode;
                                    diffLine.AllocateCode = strAllocateCode;
                                    toSaveDoc.DocLines.Add(diffLine);
                                }

                                toSaveDocs?.Add(toSaveDoc);
                            }
                        }
                    }

                    // The reader is closed before the deletes run on the same connection.
                    reader?.Close();

                    //delete previous
                    string sqlWhere = "where source = " + GLSource.ToString() + "  and docno in (select docno " +
                                      "from " + SourceTableName + " where gltransdata=0 and iscancel = 0 " + sqlWheres + ")";

                    // These deletes cover ledger rows with this worker's GLSource for every
                    // document matching the selection filter, in bctrans, bctranssub and bcglchq,
                    // using the same parameters as the select.
                    var sbSql = "delete from bctrans " + sqlWhere;
                    await db.ExeSQLCommandAsync(sbSql, parms).ConfigureAwait(false);

                    sbSql = "delete from bctranssub " + sqlWhere;
                    await db.ExeSQLCommandAsync(sbSql, parms).ConfigureAwait(false);

                    sbSql = "delete from bcglchq " + sqlWhere;
                    await db.ExeSQLCommandAsync(sbSql, parms).ConfigureAwait(false);
                }

                // Saving happens after the read connection is disposed, so old rows are already
                // gone when the new documents are written.
                if (toSaveDocs!=null && toSaveDocs.Any())
                {
                    await SaveDocAsync(toSaveDocs);
                }

                // The update reuses sqlWheres and parms, so it flags the same documents the select
                // matched, including those skipped for having no format or no lines.
                if (CompanyProfile.AutoPostGL)
                {
                    string sqlWhere = "where docno in (select docno from " + SourceTableName +
                                      "\r\n                    where gltransdata=0 and iscancel = 0 " + sqlWheres + ")";

                    //set post flag of the processed documents
                    var sbSql = "update " + SourceTableName + " set ispostgl = 1 " + sqlWhere;

                    using (QXDB db = new QXDB(ConnectionString, DBServerType))
                    {
                        try
                        {
                            // The flag update runs in its own transaction. On failure it is rolled
                            // back and logged but not rethrown, so the saved ledger entries stay
                            // while the flags remain unset.
                            db.BeginTransaction();

                            await db.ExeSQLCommandAsync(sbSql, parms);

                            db.Commit();
                        }
                        catch (Exception ex)
                        {
                            db.Rollback();
                            await QXLog.AddErrLogAsync("GLProcessGroup0_ARDeposit::ProcessAsync() => Error updating post flag for AR Deposit documents: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from reading, deleting or saving are logged and then rethrown, so the
                // caller still sees the failure.
                await QXLog.AddErrLogAsync("GLProcessGroup0_ARDeposit::ProcessAsync() => Error processing AR Deposit GL transactions: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the AP deposit source code that the base worker uses for this document kind.
        /// </summary>
        public override int InitialGLSource()
        {
            return (int)BCGLSource.GLSourceAPDeposit;
        }

        /// <summary>
        /// Returns the AP deposit transaction type for the entries this worker creates.
        /// </summary>
        public override int InitialGLTransType()
        {
            return (int)BCGLTransType.GLTransTypeAPDeposit;
        }

        /// <summary>
        /// Sets the data id string that names this worker's document kind.
        /// </summary>
        public override void InitialGLDataId()
        {
            DataId = "APPayDeposit";
        }
    }
}
