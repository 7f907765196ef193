/*
 * Builds general-ledger documents from rows of the bcapdeposit table and hands them to the base
 * worker for saving. ProcessAsync collects filter clauses and parameters, reads the matching rows,
 * and for each row turns the lines of its GL format into debit or credit entries converted by the
 * row's exchange rate. After reading, it deletes existing bctrans, bctranssub and bcglchq rows for
 * the matched documents, saves the new documents, and, when auto-posting is on, marks the source
 * rows as posted. The filter list and parameter list built at the start are passed to the read,
 * the deletes and the posting update alike.
 */
using QXLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldeTec;

public class GLProcessGroup_Template : GLProcessWorker
{
    public override int InitialGLSource()
    {
        return 1;
    }

    public override int InitialGLTransType()
    {
        return 1;
    }

    public override void InitialGLDataId()
    {
        DataId = "Template";
    }

    public override async Task ProcessAsync()
    {
        try
        {
            SourceTableName = "bcapdeposit";

            bool isMultiGL = false;
            var lstParameters = new List<(string key, object value)>();

            var wheres = new List<string>();
            // The helpers receive both lists by reference, so any condition they append and the
            // parameters it uses travel together into the read, the deletes and the posting
            // update.
            TryAddDocDateParameter(ref wheres, ref lstParameters, "docdate");
            TryAddDocNoParameter(ref wheres, ref lstParameters, "docno");
            TryAddExtFilterParameter(ref wheres);

            // Without auto-posting, only rows not yet posted are picked up; with auto-posting,
            // every matching row is taken and later flagged with ispostgl = 1.
            if (!CompanyProfile.AutoPostGL) wheres.Add($"ispostgl=0");

            var lstProcessDocs = new List<ProcessGLDocItem>();

            string wherecond = "";

            using (var DB = new QXDB(ConnectionString, DBServerType))
            {
                // wherecond starts with " and " so it can follow the fixed conditions in the
                // delete and update subqueries; with no filters it stays empty.
                if (wheres.Any()) wherecond = " and " + string.Join(" and ", wheres);
                var sql = "";
                var dataReader = await DB.GetDataReaderAsync(sql, lstParameters).ConfigureAwait(false);
                string glFormat = "";
                if (dataReader != null && dataReader.HasRows)
                {
                    while (await dataReader.ReadAsync())
                    {
                        string gltxnFormat = QXDBRow.GetFieldValueString(ref dataReader, "glformat") ?? "";
                        string gltxnNo = QXDBRow.GetFieldValueString(ref dataReader, "docno");
                        if (string.IsNullOrEmpty(gltxnFormat) || string.IsNullOrEmpty(gltxnNo)) continue;

                        // The format and its lines are looked up only when the row's format
                        // differs, ignoring case, from the previous row's, so consecutive rows
                        // sharing a format reuse the loaded GLFormat and GLFormatLines.
                        if (string.Compare(gltxnFormat, glFormat, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            GLFormatLines = FindGLFormatLine(gltxnFormat);
                            GLFormat = FindGLFormat(gltxnFormat);
                            glFormat = gltxnFormat;
                        }

                        // Rows whose format or format lines are not found produce no document.
                        if (GLFormat is not null && GLFormatLines is not null)
                        {
                            string departCode = QXDBRow.GetFieldValueString(ref dataReader, "departcode");
                            string projectCode = QXDBRow.GetFieldValueString(ref dataReader, "projectcode");
                            string allocateCode = QXDBRow.GetFieldValueString(ref dataReader, "allocatecode");

                            string desc = QXDBRow.GetFieldValueString(ref dataReader, "MyDescription") ?? "";
                            string partnerCode = QXDBRow.GetFieldValueString(ref dataReader, "ApCode") ?? "";
                            PartnerItem partner = await BCProcess.GetApPartner(partnerCode);
                            int personType = partner.PersonType;
                            decimal exchangeRate = QXDBRow.GetFieldValueDecimal(ref dataReader, "ExchangeRate");
                            // A stored rate is used only with multi-currency enabled and a
                            // positive value; otherwise the rate is 1, so local amounts equal
                            // foreign ones. Example: with multi-currency on and a stored rate of
                            // 0, the rate becomes 1.
                            exchangeRate = CompanyProfile.MultiCurrency && exchangeRate > 0 ? exchangeRate : 1;

                            var glDocment = new ProcessGLDocItem
                            {
                                DocNo = gltxnNo,
                                GLFormatCode = gltxnFormat,
                                DocItem = new GLDocItem
                                {
                                    DocNo = gltxnNo,
                                    DocDate = QXDBRow.GetFieldValueDateNull(ref dataReader, "docdate"),
                                    CurrencyCode = QXDBRow.GetFieldValueString(ref dataReader, "currencycode"),
                                    ExchangeRate = exchangeRate,
                                    BookCode = GLFormat?.BookCode ?? "",
                                    MyDescription = GLProcess.GetGLDesc(GLFormat?.GLDescription, partnerCode, desc)
                                },
                                DocLines = new List<GLDocLineItem>()
                            };

                            // Reset for each row, so a rounding line is added only to documents
                            // whose own format contains condition 90 or 91.
                            isMultiGL = false;
                            foreach (var line in GLFormatLines)
                            {
                                var condition = line.Condition;
                                var isDebit = line.IsDebit;
                                var account = line.Account ?? "";

                                decimal amount = 0, debit = 0, credit = 0, fdebit = 0, fcredit = 0;
                                // Condition 0 takes Amount, condition 1 multiplies UnitPrice by
                                // Quantity (12.5 x 4 = 50), and conditions 90 and 91 only flag a
                                // rounding line; any other condition leaves the amount at 0, so
                                // that format line produces no entry.
                                switch (condition)
                                {
                                    case 0:
                                        amount = QXDBRow.GetFieldValueDecimal(ref dataReader, "Amount");
                                        break;
                                    case 1:
                                        {
                                            var amt = QXDBRow.GetFieldValueDecimal(ref dataReader, "UnitPrice");
                                            var qty = QXDBRow.GetFieldValueDecimal(ref dataReader, "Quantity");
                                            amount = amt * qty;
                                            break;
                                        }
                                    case 90: // Diff rounding
                                        isMultiGL = true;
                                        amount = 0;
                                        break;
                                    case 91: // Diff rounding LCF
                                        isMultiGL = true;
                                        amount = 0;
                                        break;
                                }

                                // Only positive amounts with an account produce an entry, so zero
                                // amounts, negative amounts and rounding-flag lines are dropped
                                // here.
                                if (amount > 0 && !string.IsNullOrEmpty(account))
                                {
                                    // An IsDebit value of 0 puts the amount on the debit side and
                                    // any other value on the credit side; the local figure is the
                                    // amount times the rate, and the foreign figure is the raw
                                    // amount. Example: amount 100 at rate 35 gives Debit 3500 and
                                    // FDebit 100.
                                    if (isDebit == 0)
                                    {
                                        debit = amount * glDocment.DocItem.ExchangeRate;
                                        credit = 0;
                                        fdebit = amount;
                                        fcredit = 0;
                                    }
                                    else
                                    {
                                        credit = amount * glDocment.DocItem.ExchangeRate;
                                        debit = 0;
                                        fcredit = amount;
                                        fdebit = 0;
                                    }

                                    // Each entry carries the row's department, project and
                                    // allocate codes; the job code is read from jobno only when
                                    // jobs are kept separate, and is empty otherwise.
                                    glDocment.DocLines?.Add(new GLDocLineItem
                                    {
                                        AccountCode = account,
                                        Debit = debit,
                                        Credit = credit,
                                        FDebit = fdebit,
                                        FCredit = fcredit,
                                        IsDebit = isDebit,
                                        DepartCode = departCode,
                                        ProjectCode = projectCode,
                                        AllocateCode = allocateCode,
                                        JobCode = CompanyProfile.IsJobSeparate
                                                    ? (QXDBRow.GetFieldValueString(ref dataReader, "jobno") ?? "")
                                                    : ""
                                    });
                                }
                            }
                            // Documents with no entries are not saved.
                            if (glDocment.DocLines is not null && glDocment.DocLines.Any())
                            {
                                // The rounding line is requested only after all regular entries
                                // are in place, so TryGetRoundingDiffLine receives the complete
                                // line list; the returned line is then tagged with the row's
                                // analysis codes before it is appended.
                                if (isMultiGL && TryGetRoundingDiffLine(glDocment.DocLines, out GLDocLineItem diffLine))
                                {
                                    var roundingLine = diffLine;
                                    roundingLine.DepartCode = departCode;
                                    roundingLine.ProjectCode = projectCode;
                                    roundingLine.AllocateCode = allocateCode;
                                    glDocment.DocLines.Add(roundingLine);
                                }
                                lstProcessDocs?.Add(glDocment);
                            }
                        }

                    }
                }
                // The reader is closed before the deletes run on the same connection.
                dataReader?.Close();
                // The deletes target this worker's GLSource documents whose source rows are
                // uncancelled, have gltransdata = 0 and meet the same filters, so old ledger rows
                // for those documents are cleared before SaveDocAsync writes new ones; they run
                // even when no document was built.
                string deleteWhere = $"where source = {GLSource} and docno in (select docno\n                from {SourceTableName} where gltransdata=0 and iscancel = 0 {wherecond})";
                sql = $"delete from bctrans {deleteWhere}";
                await DB.ExeSQLCommandAsync(sql, lstParameters).ConfigureAwait(false);
                sql = $"delete from bctranssub {deleteWhere}";
                await DB.ExeSQLCommandAsync(sql, lstParameters).ConfigureAwait(false);
                sql = $"delete from bcglchq {deleteWhere}";
                await DB.ExeSQLCommandAsync(sql, lstParameters).ConfigureAwait(false);
                dataReader = null;
                glFormat = null;
                deleteWhere = null;
            }
            if (lstProcessDocs?.Any() == true)
            {
                await SaveDocAsync(lstProcessDocs);
            }
            // The posting flag is set in its own transaction after saving; a failure rolls back
            // only this update, is logged and is not rethrown, so ProcessAsync still completes
            // normally.
            if (CompanyProfile.AutoPostGL)
            {
                string postWhere = $"where docno in (select docno from {SourceTableName}\n                    where gltransdata=0 and iscancel = 0 {wherecond})";
                var sql = $"update {SourceTableName} set ispostgl = 1 {postWhere}";
                using (var DB = new QXDB(ConnectionString, DBServerType))
                {
                    try
                    {
                        DB.BeginTransaction();
                        await DB.ExeSQLCommandAsync(sql, lstParameters);
                        DB.Commit();
                    }
                    catch (Exception ex)
                    {
                        DB.Rollback();
                        await QXLog.AddErrLogAsync($"GLProcessGroup_Template::ProcessAsync() => Error ... {ex.Message}");
                    }
                }
            }
            lstParameters = null;
            lstProcessDocs = null;
            wherecond = null;
        }
        catch (Exception ex)
        {
            // Rethrowing after logging lets the caller see failures from the read, the deletes or
            // the save.
            await QXLog.AddErrLogAsync($"GLProcessGroup_Template::ProcessAsync() => Error ... {ex.Message}");
            throw;
        }

    }
}
