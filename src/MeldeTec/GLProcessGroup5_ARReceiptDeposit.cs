/*
 * Turns AR receipt deposit rows into journal documents. It reads unposted, uncancelled rows from
 * one of two source tables, ordered by GL format, and builds one document per row from that
 * format's lines, where each line's condition code selects which amount column to post. It then
 * clears earlier generated rows for the same filtered documents from bctrans, bctranssub and
 * bcglchq, and saves the new documents. When auto-post is on, it marks those source rows posted.
 * The GL format fields, SourceTableName and DataId are shared instance state, and they are set in
 * this method before they are used.
 */
using QXLib;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace MeldeTec
{
    public partial class GLProcessGroup5_ARReceiptDeposit : GLProcessWorker
    {
        /// <summary>
        /// -1 in Source means no source was supplied, so it defaults to 5. The value is written
        /// back so later reads of DocProcessParameter.Source see the same number that is returned.
        /// </summary>
        public override int InitialGLSource()
        {
            if (DocProcessParameter.Source == -1)
                DocProcessParameter.Source = 5;
            return DocProcessParameter.Source;
        }

        public override int InitialGLTransType() => 0;

        /// <summary>
        /// Source 38 selects the special data id; any other value, including the default 5, uses
        /// the plain one.
        /// </summary>
        public override void InitialGLDataId()
        {
            string dataId = "ARReceiptDeposit";
            if (DocProcessParameter.Source == 38)
                dataId = "ARReceiptDepositSpecial";
            DataId = dataId;
        }

        public override async Task ProcessAsync()
        {
            try
            {
                SourceTableName = "bcardeposit";
                // GLSource 38 switches both the table that is read and the data id, so the special
                // variant is handled by this same loop.
                if (GLSource == 38)
                {
                    SourceTableName = "bcardepositspecial";
                    DataId = "ARReceiptDepositSpecial";
                }

                bool hasSpecialForeigner = false;

                // The helpers append SQL fragments to whereString and the matching named values to
                // paras by ref. The same paras list is later bound to the select, the three
                // deletes and the update, because they all embed the same whereCmd.
                List<(string, object)> paras = [];
                List<string> whereString = [];
                TryAddDocDateParameter(ref whereString, ref paras, "docdate");
                TryAddDocNoParameter(ref whereString, ref paras, "docno");
                TryAddExtFilterParameter(ref whereString);
                // Without auto-post, rows that are already marked posted are left out. With
                // auto-post, this condition is not added, and the update further down sets the
                // flag instead.
                if (!CompanyProfile.AutoPostGL)
                    whereString.Add("ispostgl=0");

                List<ProcessGLDocItem> toSave = [];
                string whereCmd = "";
                using (QXDB gltransDB = new(ConnectionString, DBServerType))
                {
                    // Extra clauses follow the fixed conditions. For example, two clauses a and b
                    // give " and a and b", and with none the select keeps only gltransdata = 0 and
                    // iscancel = 0.
                    if (whereString.Any())
                        whereCmd = " and " + string.Join(" and ", whereString);

                    // Ordering by glformat keeps rows of the same format together, which lets the
                    // loop below look up the format only when it changes.
                    string sqlCmd = $"select * from {SourceTableName} with (nolock) where gltransdata = 0 and iscancel = 0 {whereCmd} order by glformat,docno";

                    var drDoc = await gltransDB.GetDataReaderAsync(sqlCmd, paras).ConfigureAwait(false);
                    string docNoFormat = "";
                    // HasRows is rechecked on every pass, and the loop ends when ReadAsync returns
                    // false.
                    while (drDoc != null && drDoc.HasRows)
                    {
                        if (!await drDoc.ReadAsync())
                            break;
                        string docFormat = drDoc.GetFieldValueString("glformat") ?? "";
                        string strDocNo = drDoc.GetFieldValueString("docno") ?? "";
                        // A row without a format code or a document number cannot be matched to
                        // format lines or keyed, so it is skipped.
                        if (String.IsNullOrEmpty(docFormat) || String.IsNullOrEmpty(strDocNo))
                            continue;
                        // The lookup runs only when the format differs from the previous row's,
                        // compared case-insensitively. Rows with formats A, a, B cause two
                        // lookups, not three.
                        if (String.Compare(docFormat, docNoFormat, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            GLFormatLines = FindGLFormatLine(docFormat);
                            GLFormat = FindGLFormat(docFormat);
                            docNoFormat = docFormat;
                        }
                        // If either lookup returned null, the row produces no document.
                        if (GLFormat != null && GLFormatLines != null)
                        {
                            string strDepartCode = drDoc.GetFieldValueString("departcode");
                            string strProjectCode = drDoc.GetFieldValueString("projectcode");
                            string strAllocateCode = drDoc.GetFieldValueString("allocatecode");
                            string strDescription = drDoc.GetFieldValueString("MyDescription") ?? "";
                            string customerCode = drDoc.GetFieldValueString("ARCode");
                            var itemCustomer = await BCProcess.GetArPartner(customerCode);
                            var personType = itemCustomer.PersonType;
                            decimal exchangeRate = drDoc.GetFieldValueDecimal("ExchangeRate");
                            // The stored rate is used only in multi-currency mode and only when it
                            // is positive. With MultiCurrency on and a rate of 35.5 the rate stays
                            // 35.5; a rate of 0, or MultiCurrency off, gives 1, so local amounts
                            // equal the foreign amounts.
                            exchangeRate = CompanyProfile.MultiCurrency && exchangeRate > decimal.Zero ? exchangeRate : decimal.One;

                            ProcessGLDocItem toSaveDoc = new()
                            {
                                DocNo = strDocNo,
                                GLFormatCode = docFormat,
                                DocItem = new GLDocItem()
                                {
                                    DocNo = strDocNo,
                                    DocDate = drDoc.GetFieldValueDateNull("docdate"),
                                    CurrencyCode = drDoc.GetFieldValueString("currencycode"),
                                    ExchangeRate = exchangeRate,
                                    BookCode = GLFormat?.BookCode ?? "",
                                    MyDescription = GLProcess.GetGLDesc(GLFormat?.GLDescription, customerCode, strDescription),
                                },
                                DocLines = [],
                            };

                            // The flag is reset for each document, so a special-foreign line in
                            // one row does not trigger rounding for the next.
                            hasSpecialForeigner = false;
                            foreach (var itemLine in GLFormatLines)
                            {
                                // Each condition code picks the amount source for one format line.
                                // Codes not listed here leave the amount at 0, so no line is
                                // written for them.
                                int condition = itemLine.Condition;
                                int isDebit = itemLine.IsDebit;
                                string itemAccount = itemLine.Account ?? "";

                                decimal amount = 0;
                                switch (condition)
                                {
                                    case 1:
                                        amount = drDoc.GetFieldValueDecimal("BeforeTaxAmount");
                                        break;
                                    case 2: //vat
                                        amount = drDoc.GetFieldValueDecimal("TaxAmount");
                                        break;
                                    case 3: //wht
                                        amount = drDoc.GetFieldValueDecimal("SumOfWTax");
                                        break;
                                    case 4: //cash
                                        amount = drDoc.GetFieldValueDecimal("SumCashAmount");
                                        break;
                                    case 5: //creditcard
                                        amount =
                                            drDoc.GetFieldValueDecimal("SumCreditAmount");
                                        // The credit card line includes the charge. For example,
                                        // 1000 credit plus 30 charge posts 1030.
                                        amount += drDoc.GetFieldValueDecimal("ChargeAmount");
                                        break;
                                    case 6: //cheque
                                        amount = drDoc.GetFieldValueDecimal("SumChqAmount");
                                        break;
                                    case 7: //bank
                                        // Clearing the account stops the generic posting below,
                                        // because bank lines come from PostBankTransferSub
                                        // instead.
                                        itemAccount = "";
                                        amount = drDoc.GetFieldValueDecimal("SumBankAmount");
                                        if (amount > decimal.Zero)
                                        {
                                            int isBankCharge = 0;
                                            // Group 40 passes 8 instead of 0 as the bank-charge
                                            // argument.
                                            if (DocProcessParameter.GLGroup == 40)
                                                isBankCharge = 8;

                                            itemAccount = "";
                                            var postBankTransfer = PostBankTransferSub(strDocNo, 0, isBankCharge, isDebit);
                                            // The returned lines keep their own accounts, amounts
                                            // and job code, but take the department, project and
                                            // allocation codes of this deposit row.
                                            postBankTransfer?.ForEach(lineItem =>
                                            {
                                                toSaveDoc.DocLines?.Add(new GLDocLineItem()
                                                {
                                                    AccountCode = lineItem.AccountCode,
                                                    Debit = lineItem.Debit,
                                                    Credit = lineItem.Credit,
                                                    FDebit = lineItem.FDebit,
                                                    FCredit = lineItem.FCredit,
                                                    IsDebit = lineItem.IsDebit,
                                                    DepartCode = strDepartCode,
                                                    ProjectCode = strProjectCode,
                                                    AllocateCode = strAllocateCode,
                                                    JobCode = lineItem.JobCode,
                                                });
                                            });
                                        }
                                        break;
                                    case 8:
                                        amount = drDoc.GetFieldValueDecimal("ChargeAmount");
                                        break;
                                    case 9:
                                        amount = drDoc.GetFieldValueDecimal("ExcessAmount2");
                                        break;
                                    case 10:
                                        amount = drDoc.GetFieldValueDecimal("ExcessAmount1");
                                        break;
                                    case 14:
                                        amount = drDoc.GetFieldValueDecimal("OtherIncome");
                                        break;
                                    case 15:
                                        amount = drDoc.GetFieldValueDecimal("OtherExpense");
                                        break;
                                    case 83: //Debit Customer Account
                                        amount = drDoc.GetFieldValueDecimal("sumcurrentacc");
                                        // The account for this line is looked up per document
                                        // rather than taken from the format line.
                                        itemAccount = await GetCurrentAccountCodeAsync(strDocNo).ConfigureAwait(false);
                                        break;
                                    case 31: //Add Member Credit
                                        int isUsed = 0;
                                        // The amount stays 0 so the generic block is skipped. The
                                        // wallet lines are added exactly as returned, without the
                                        // row's dimension codes.
                                        amount = 0;
                                        var retWallet = await PostWalletPaymentAsync(strDocNo, isUsed, isDebit).ConfigureAwait(false);
                                        retWallet?.ForEach(lineItem =>
                                        {
                                            toSaveDoc.DocLines?.Add(lineItem);
                                        });
                                        break;
                                    case 90: //special foreign
                                        // Neither special-foreign code posts a line itself; each
                                        // only sets the flag that enables the rounding correction
                                        // after the loop.
                                        hasSpecialForeigner = true;
                                        amount = 0;
                                        break;
                                    case 91: //special foreign - difference
                                        hasSpecialForeigner = true;
                                        amount = 0;
                                        break;
                                    default:
                                        break;
                                }

                                // A line is written only for a positive amount with a non-empty
                                // account, so zero or negative columns and cleared accounts
                                // produce nothing.
                                if (amount > decimal.Zero && !String.IsNullOrEmpty(itemAccount))
                                {
                                    decimal debitLocal = 0;
                                    decimal creditLocal = 0;
                                    decimal debitForeign = 0;
                                    decimal creditForeign = 0;
                                    // IsDebit 0 posts to the debit side. With amount 100 and rate
                                    // 35.5, Debit is 3550 and FDebit is 100, and both credit
                                    // fields are 0. Any other IsDebit value mirrors this onto the
                                    // credit fields.
                                    if (isDebit == 0)
                                    {
                                        debitLocal = amount * toSaveDoc.DocItem.ExchangeRate;
                                        creditLocal = 0;
                                        debitForeign = amount;
                                        creditForeign = 0;
                                    }
                                    else
                                    {
                                        creditLocal = amount * toSaveDoc.DocItem.ExchangeRate;
                                        debitLocal = 0;
                                        creditForeign = amount;
                                        debitForeign = 0;
                                    }
                                    var docLines = toSaveDoc.DocLines;
                                    if (docLines == null)
                                        continue;
                                    docLines.Add(new GLDocLineItem()
                                    {
                                        AccountCode = itemAccount,
                                        Debit = debitLocal,
                                        Credit = creditLocal,
                                        FDebit = debitForeign,
                                        FCredit = creditForeign,
                                        IsDebit = isDebit,
                                        DepartCode = strDepartCode,
                                        ProjectCode = strProjectCode,
                                        AllocateCode = strAllocateCode,
                                        JobCode = CompanyProfile.IsJobSeparate ? drDoc.GetFieldValueString("jobno") ?? "" : "",
                                    });
                                }
                                itemAccount = "";
                            }
                            
                            // A document with no lines is not saved.
                            if (toSaveDoc.DocLines != null && toSaveDoc.DocLines.Any())
                            {
                                if (hasSpecialForeigner)
                                {
                                    //correct rounding for special foreigner
                                    if (TryGetRoundingDiffLine(toSaveDoc.DocLines, out var line))
                                    {
                                        // The rounding line found from the existing lines is
                                        // copied in with this row's department, project and
                                        // allocation codes.
                                        toSaveDoc.DocLines.Add(new GLDocLineItem()
                                        {
                                            AccountCode = line.AccountCode,
                                            Debit = line.Debit,
                                            Credit = line.Credit,
                                            FDebit = line.FDebit,
                                            FCredit = line.FCredit,
                                            IsDebit = line.IsDebit,
                                            DepartCode = strDepartCode,
                                            ProjectCode = strProjectCode,
                                            AllocateCode = strAllocateCode,
                                            JobCode = line.JobCode,
                                        });
                                    }
                                }
                                toSave?.Add(toSaveDoc);
                            }
                        }
                    }
                    drDoc?.Close();

                    // The delete filter repeats the select's conditions as a subquery, so it
                    // removes earlier generated rows for every document the filter matches under
                    // this source, including documents that produced no lines this time.
                    string? whereSource = $"where source = {GLSource} and docno in (select docno\n                from {SourceTableName} where gltransdata=0 and iscancel = 0 {whereCmd})";
                    var sql = "delete from bctrans " + whereSource;
                    await gltransDB.ExeSQLCommandAsync(sql, paras).ConfigureAwait(false);

                    sql = "delete from bctranssub " + whereSource;
                    await gltransDB.ExeSQLCommandAsync(sql, paras).ConfigureAwait(false);

                    sql = "delete from bcglchq " + whereSource;
                    await gltransDB.ExeSQLCommandAsync(sql, paras).ConfigureAwait(false);
                }


                // Saving happens after the deletes and after the reader connection is disposed, so
                // the new rows replace the removed ones.
                if (toSave != null && toSave.Any())
                    await SaveDocAsync(toSave);

                if (CompanyProfile.AutoPostGL)
                {
                    // The same filter selects the rows to mark as posted. They still have
                    // gltransdata = 0 and iscancel = 0, so they are the rows that were read above.
                    string sqlUpdate = $"where docno in (select docno from {SourceTableName}\n                    where gltransdata=0 and iscancel = 0 {whereCmd})";
                    string sqlUpdateFull = $"update {SourceTableName} set ispostgl = 1 {sqlUpdate}";
                    using QXDB db = new(ConnectionString, DBServerType);

                    int err = 0;
                    Exception? updateError = null;
                    try
                    {
                        // The flag update runs in its own transaction on a new connection. On
                        // failure it is rolled back, and the error is logged but not rethrown, so
                        // the saved documents stay in place.
                        db.BeginTransaction();
                        await db.ExeSQLCommandAsync(sqlUpdateFull, paras);
                        db.Commit();
                    }
                    catch (Exception ex)
                    {
                        updateError = ex;
                        err = 1;
                    }
                    if (err == 1)
                    {
                        db.Rollback();
                        await QXLog.AddErrLogAsync("GLProcessGroup5_ARReceiptDeposit::ProcessAsync() => Error ... " + updateError?.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the method name and then rethrown unchanged to
                // the caller.
                await QXLog.AddErrLogAsync("GLProcessGroup5_ARReceiptDeposit::ProcessAsync() => Error ... " + ex.Message);
                throw;
            }
        }
    }
}
