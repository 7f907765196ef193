/*
 * Turns purchase invoice rows into accounting voucher documents. ProcessAsync builds one shared
 * filter, as SQL fragments plus parameter values, and reads every uncancelled, not-yet-transferred
 * invoice that matches it. For each invoice it loads the voucher format header and lines, reusing
 * them while consecutive rows share a format code. It then computes the foreign-currency total and
 * a rounding difference against the summed cost, and walks the format lines by condition code to
 * produce debit and credit lines. Earlier bctrans, bctranssub and bcglchq rows for the same
 * document set are deleted, the new documents are saved, and in auto-post mode the invoices are
 * flagged as posted.
 */
using QXLib;

namespace MeldeTec
{
    /// <summary>
    /// 會計分錄:採購帳款
    /// </summary>
    public class GLProcessGroup2_PurchaseInvoiceService : GLProcessWorker
    {
        /// <summary>
        /// 初始化:GLSource
        /// </summary>
        /// <returns>GLSource編號</returns>
        public override int InitialGLSource()
        {
            // A constant with no inputs: every call returns 2.
            return 2;
        }

        /// <summary>
        /// 初始化:GLTransType
        /// </summary>
        /// <returns>GLTransType編號</returns>
        public override int InitialGLTransType()
        {
            // A constant with no inputs: every call returns 1.
            return 1;
        }

        /// <summary>
        /// 初始化:GL DataId
        /// </summary>
        public override void InitialGLDataId()
        {
            // Sets the fixed data identifier for this worker on every call.
            DataId = "PurchaseInvoice";
        }

        /// <summary>
        /// 過帳分錄
        /// </summary>
        public async override Task ProcessAsync()
        {
            try
            {
                // Set first because the delete and update statements after the read loop take the
                // table name from this property, not from a literal.
                SourceTableName = "bcapinvoice";
                bool isCustomRule = false;
                // sqlWhereList holds parameter name and value pairs, and extWhereList holds SQL
                // fragments. The select, the three deletes and the update all reuse both, so they
                // all target the same invoices.
                var sqlWhereList = new List<(string, object)>();
                List<string> extWhereList = new List<string>();
                // Each helper receives both lists by ref, so a fragment and the parameter value it
                // refers to can be added together.
                TryAddDocDateParameter(ref extWhereList, ref sqlWhereList, "docdate");
                TryAddDocNoParameter(ref extWhereList, ref sqlWhereList, "docno");
                TryAddExtFilterParameter(ref extWhereList);
                // With manual posting, only invoices whose ispostgl flag is still 0 are picked up.
                if (!CompanyProfile.AutoPostGL)
                {
                    extWhereList.Add($"ispostgl=0");//手動過帳
                }

                // A SubDocType of -1 is rewritten to 0 on the shared parameter object itself, so
                // the grirbillstatus filter and the cast passed to PostAPInvoiceSub in condition 2
                // both see 0.
                if (DocProcessParameter.SubDocType == -1)
                {
                    DocProcessParameter.SubDocType = 0;//現金
                }

                // The status condition is added only when the caller's ExtFilter does not already
                // mention grirbillstatus, in any letter case. For example, an ExtFilter of
                // "GRIRBillStatus=1" gets no second, conflicting clause.
                if (string.IsNullOrEmpty(DocProcessParameter.ExtFilter) ||
                    !DocProcessParameter.ExtFilter.Contains("grirbillstatus", StringComparison.OrdinalIgnoreCase))
                {
                    extWhereList.Add($"grirbillstatus={DocProcessParameter.SubDocType}");
                }

                List<ProcessGLDocItem> toSaveDocList = new List<ProcessGLDocItem>();
                string sqlWhere = "";
                // With no conditions, sqlWhere stays empty. Otherwise it starts with " and " so it
                // can be appended after the fixed conditions in every statement below.
                if (extWhereList.Any())
                {
                    sqlWhere = " and " + string.Join(" and ", extWhereList);
                }

                string sql = $"select * from bcapinvoice where gltransdata = 0 and iscancel = 0 {sqlWhere}";
                using (QXDB db = new QXDB(ConnectionString, DBServerType))
                {
                    // The reader may be null, and the loop condition checks for that, so a null
                    // reader produces no documents but the deletes still run.
                    var reader = await db.GetDataReaderAsync(sql, sqlWhereList).ConfigureAwait(false);
                    string glFormatID = "";
                    while (reader != null && await reader.ReadAsync())
                    {

                        //分錄結轉表
                        string glFormat = QXDBRow.GetFieldValueString(ref reader, "glformat") ?? "";
                        string docno = QXDBRow.GetFieldValueString(ref reader, "docno");
                        string strDepartCode, strProjectCode, strAllocateCode;
                        // Rows without a format code or document number are skipped and produce no
                        // voucher.
                        if (string.IsNullOrEmpty(glFormat) || string.IsNullOrEmpty(docno))
                        {
                            continue;
                        }

                        // The format is looked up again only when the code differs from the
                        // previous row's, compared without regard to case. Consecutive invoices
                        // with the same format reuse GLFormat and GLFormatLines.
                        if (string.Compare(glFormat, glFormatID, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            GLFormatLines = FindGLFormatLine(glFormat);
                            GLFormat = FindGLFormat(glFormat);
                            glFormatID = glFormat;
                        }

                        // glFormatID has already been updated, so later rows with a format code
                        // that failed to load are skipped here without another lookup.
                        if (GLFormat == null || GLFormatLines == null)
                        {
                            continue;
                        }

                        strDepartCode = QXDBRow.GetFieldValueString(ref reader, "departcode");
                        strProjectCode = QXDBRow.GetFieldValueString(ref reader, "projectcode");
                        strAllocateCode = QXDBRow.GetFieldValueString(ref reader, "allocatecode");
                        int iTaxType = QXDBRow.GetFieldValueInt(ref reader, "Taxtype");
                        int iBillType = QXDBRow.GetFieldValueInt(ref reader, "billtype");
                        decimal decTaxRate = QXDBRow.GetFieldValueDecimal(ref reader, "TaxRate");
                        String strTaxNo = QXDBRow.GetFieldValueString(ref reader, "TaxNo");
                        String strMyDescription = QXDBRow.GetFieldValueString(ref reader, "MyDescription") ?? "";
                        String strApCode = QXDBRow.GetFieldValueString(ref reader, "ApCode") ?? "";
                        // The partner supplies PersonType, which selects between conditions 4 and
                        // 5, and AccountCode, which condition 11 uses.
                        PartnerItem apPartner = await BCProcess.GetApPartner(strApCode);
                        int iPersonType = apPartner.PersonType;

                        decimal decExchangeRate = QXDBRow.GetFieldValueDecimal(ref reader, "ExchangeRate");
                        // The rate is forced to 1 when the company is not multi-currency or the
                        // stored rate is zero or negative. This keeps the division in condition 1
                        // and the local-amount multiplication well defined.
                        if (!CompanyProfile.MultiCurrency || decExchangeRate <= 0.0m)
                            decExchangeRate = 1.0m;

                        decimal decBeforeTaxAmount = QXDBRow.GetFieldValueDecimal(ref reader, "BeforeTaxAmount");
                        decimal decExceptTaxAmount = QXDBRow.GetFieldValueDecimal(ref reader, "ExceptTaxAmount");
                        decimal decZeroTaxAmount = QXDBRow.GetFieldValueDecimal(ref reader, "ZeroTaxAmount");
                        // The deposit amount comes from SumOfDeposit1, except for tax type 1,
                        // which reads SumOfDeposit2 instead.
                        decimal decDepositAddTax = QXDBRow.GetFieldValueDecimal(ref reader, "SumOfDeposit1");
                        if (iTaxType == 1)
                            decDepositAddTax = QXDBRow.GetFieldValueDecimal(ref reader, "SumOfDeposit2");

                        //格式1合計成本金額
                        decimal decSumCostAmount = await GetSummaryCostAPInvoiceSubAsync(docno).ConfigureAwait(false);
                        decimal decTotalAmount;

                        decTotalAmount = 0.0m;

                        // With average tax in use and a positive avgtaxamount, the before-tax
                        // amount is shifted by the gap between the actual and the average tax. For
                        // example, 1000 with TaxAmount 50 and avgtaxamount 48 becomes 1002.
                        if (CompanyProfile.IsUseAvgTax)
                        {
                            decimal decAvgTaxAmount = QXDBRow.GetFieldValueDecimal(ref reader, "avgtaxamount");
                            if (decAvgTaxAmount > 0.0m)
                            {
                                decimal decOldTaxAmount;
                                decOldTaxAmount = QXDBRow.GetFieldValueDecimal(ref reader, "TaxAmount");

                                //還原實際稅嶺
                                decBeforeTaxAmount = decBeforeTaxAmount + (decOldTaxAmount - decAvgTaxAmount);
                            }
                        }

                        // DepositIncTax 0 zeroes the deposit, so it adds nothing to the total.
                        if (QXDBRow.GetFieldValueInt(ref reader, "DepositIncTax") == 0)
                            decDepositAddTax = 0.0m; //訂金不含稅者,代表當初訂單已扣抵無訂金科目,所以傳票也要是0
                        // Zero-rate and tax-exempt amounts count toward the total only when the
                        // company enables those features.
                        if (!CompanyProfile.IsZeroTaxRate)
                            decZeroTaxAmount = 0.0m;
                        if (!CompanyProfile.IsExceptTax)
                            decExceptTaxAmount = 0.0m;

                        decimal decTotalFCAmt = 0.0m;
                        // For tax type 2, the before-tax amount is left out of the foreign total.
                        // Every other tax type includes it. The sum is rounded to CostPoint.
                        if (iTaxType == 2)
                        {
                            decTotalFCAmt = Math.Round(decExceptTaxAmount + decZeroTaxAmount + decDepositAddTax, CompanyProfile.CostPoint);
                        }
                        else
                        {
                            decTotalFCAmt = Math.Round(decBeforeTaxAmount + decExceptTaxAmount + decZeroTaxAmount + decDepositAddTax,
                                CompanyProfile.CostPoint);
                        }

                        decimal decRoundingDiffDebitAmount = 0.0m;
                        decimal decRoundingDiffCreditAmount = 0.0m;
                        // The local total is rounded to AmountPoint, the summed cost is
                        // subtracted, and the result is rounded to CostPoint. For example, 100.00
                        // at rate 30.5 gives 3050.00; minus a cost of 3049.70 that leaves 0.30, a
                        // debit difference. A negative result is stored, sign flipped, as a credit
                        // difference, so at most one of the two is nonzero.
                        decimal decCurrencyDebto = Math.Round(Math.Round(decTotalFCAmt * decExchangeRate, CompanyProfile.AmountPoint) - decSumCostAmount, CompanyProfile.CostPoint);
                        if (decCurrencyDebto != 0.0000m)
                        {
                            if (decCurrencyDebto < 0.00m)
                            {
                                decRoundingDiffCreditAmount = decCurrencyDebto * -1;
                            }
                            else
                            {
                                decRoundingDiffDebitAmount = decCurrencyDebto;
                            }
                        }

                        // The header takes its book code and description from the current format.
                        // Lines are added to DocLines below, directly or through the two local
                        // helpers.
                        var toSaveDoc = new ProcessGLDocItem()
                        {
                            DocNo = docno,
                            GLFormatCode = glFormat,
                            DocItem = new GLDocItem
                            {
                                DocNo = docno,
                                DocDate = QXDBRow.GetFieldValueDateNull(ref reader, "docdate"),
                                CurrencyCode = QXDBRow.GetFieldValueString(ref reader, "currencycode"),
                                ExchangeRate = decExchangeRate,
                                BookCode = GLFormat?.BookCode ?? "",
                                MyDescription = GLProcess.GetGLDesc(GLFormat?.GLDescription, strApCode, strMyDescription)
                            },
                            DocLines = new List<GLDocLineItem>(),
                        };

                        // AddLineItem1 adds detail lines as they are returned. AddLineItem2 first
                        // overwrites their department, project and allocation codes with the
                        // invoice's own. Both do nothing when DocLines is null.
                        void AddLineItem1(GLDocLineItem lineItem) => toSaveDoc.DocLines?.Add(lineItem);
                        void AddLineItem2(GLDocLineItem lineItem)
                        {
                            var lines = toSaveDoc.DocLines;
                            if (lines == null) return;
                            lineItem.DepartCode = strDepartCode;
                            lineItem.ProjectCode = strProjectCode;
                            lineItem.AllocateCode = strAllocateCode;
                            toSaveDoc.DocLines?.Add(lineItem);
                        }

                        // Reset for each invoice. Conditions 90 and 91 set it, and only then is a
                        // rounding-difference line requested after the loop.
                        isCustomRule = false;
                        foreach (var glFormatLine in GLFormatLines)
                        {
                            int condition = glFormatLine.Condition;
                            int isDebit = glFormatLine.IsDebit;
                            string strAccountCode = glFormatLine.Account ?? "";
                            // All amounts start at zero for each format line, so a condition that
                            // sets nothing yields no line.
                            decimal decTransAmt = 0.0m,
                                decDebit = 0.0m,
                                decCredit = 0.0m,
                                decFDebit = 0.0m,
                                decFCredit = 0.0m;
                            switch (condition)
                            {
                                case 1://應付帳款
                                    // The payable is the foreign total plus the rounding
                                    // difference converted back to foreign currency. Continuing
                                    // the 0.30 example at rate 30.5: 100 + 0.30 / 30.5 = 100.0098,
                                    // which rounds to 100.01 at two cost decimals.
                                    decTransAmt = Math.Round(decTotalFCAmt + (decRoundingDiffCreditAmount + decRoundingDiffDebitAmount) / decExchangeRate, CompanyProfile.CostPoint);
                                    break;
                                case 2: //餘額科目
                                    // Leaves no summary amount. Detail lines come from
                                    // PostAPInvoiceSub, using this format line's debit side, and
                                    // are added unchanged.
                                    decTransAmt = 0;
                                    //明細
                                    var lines = (await PostAPInvoiceSub(docno, (PurchaseInvoiceDocType)DocProcessParameter.SubDocType, GLProductAccGroupType.ItemAccount, 0, isDebit).ConfigureAwait(false));
                                    lines.ForEach(AddLineItem1);
                                    break;
                                case 3: //預付稅額
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "TaxAmount");
                                    break;
                                case 4: //代徵所得稅科目
                                    decTransAmt = 0.0m;
                                    // Conditions 4 and 5 both read SumOfWTax but apply to person
                                    // types 0 and 1 respectively, so a partner gets at most one of
                                    // these lines.
                                    if (iPersonType == 0)  //0:個人
                                        decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "SumOfWTax");
                                    break;
                                case 5: //代徵補充保費科目
                                    decTransAmt = 0.0m;
                                    if (iPersonType == 1)
                                        decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "SumOfWTax");
                                    break;
                                case 6: //付訂
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "SumOfDeposit2");
                                    break;
                                case 7: //現金科目
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "SumCashAmount");
                                    break;
                                case 8: //支票科目
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "SumChqAmount");
                                    break;
                                case 9: //銀行科目
                                    // Clearing the account stops the summary line from being
                                    // written later. Bank lines come only from
                                    // PostBankTransferSub, and only when SumBankAmount is
                                    // positive; they carry the invoice's department, project and
                                    // allocation codes.
                                    strAccountCode = "";
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "SumBankAmount");
                                    if (decTransAmt > 0.0m)
                                    {
                                        var lines9 = PostBankTransferSub(docno, 1, 1, isDebit);
                                        if (lines9 != null)
                                        {
                                            lines9.ForEach(AddLineItem2);

                                        }
                                    }

                                    break;
                                case 10:   //淨額(年度作業前)
                                case 11:   //淨額(年度作業後)
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "NetDebtAmount");
                                    // Condition 11 replaces the format line's account with the
                                    // partner's. If that account is empty, no line is written.
                                    if (condition == 11)
                                        strAccountCode = apPartner.AccountCode;
                                    break;
                                case 12:
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "ExcessAmount1");
                                    break;
                                case 13:
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "ExcessAmount2");
                                    break;
                                case 14:
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "OtherIncome");
                                    break;
                                case 15:
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "OtherExpense");
                                    break;
                                case 16:
                                    // Starts from SumOfItemAmount and removes included tax for tax
                                    // type 1 with a tax number and bill type 0 or 1, or with bill
                                    // type 2 or 3. For example, 1050 at rate 5 gives 1050 × 5 /
                                    // 105 = 50, leaving 1000.
                                    decTotalAmount = QXDBRow.GetFieldValueDecimal(ref reader, "SumOfItemAmount");
                                    //判斷內含稅金額
                                    if ((iTaxType == 1 && !string.IsNullOrEmpty(strTaxNo) &&
                                         (iBillType == 0 || iBillType == 1))
                                        || (iTaxType == 1 &&
                                            (iBillType == 2 || iBillType == 3))) //已稅內含進貨(零稅率/一般稅率)
                                    {
                                        decimal decIncTaxAmt = decTotalAmount;
                                        //內含稅計算(gl,erp需求)
                                        decIncTaxAmt = decTotalAmount * decTaxRate / (decTaxRate + 100);
                                        decIncTaxAmt = Math.Round(decIncTaxAmt, CompanyProfile.AmountPoint);
                                        //銷貨稅額需內含稅額取出
                                        decTotalAmount = decTotalAmount - decIncTaxAmt;
                                    }
                                    if (CompanyProfile.IsZeroTaxRate)
                                        decZeroTaxAmount = 0.0m;
                                    if (CompanyProfile.IsExceptTax)
                                        decExceptTaxAmount = 0.0m;
                                    decTransAmt = decTotalAmount + decExceptTaxAmount;
                                    break;
                                case 17:   //折讓單科目(內憐,內免,應税總金額)
                                    // The discount amount loses its included tax only for tax type
                                    // 1 with a tax number, using the same rate formula and
                                    // AmountPoint rounding as condition 16.
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "DiscountAmount");
                                    //內含稅計算(gl,erp需求)
                                    if (iTaxType == 1 && !string.IsNullOrEmpty(strTaxNo))
                                    {
                                        decimal decIncTaxAmt = decTransAmt;
                                        decIncTaxAmt = decTransAmt * decTaxRate / (decTaxRate + 100);
                                        decIncTaxAmt = Math.Round(decIncTaxAmt, CompanyProfile.AmountPoint);
                                        decTransAmt = decTransAmt - decIncTaxAmt;
                                    }
                                    break;
                                case 18:  //零用金科目
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "PettyCashAmount");
                                    break;
                                // Conditions 19 and 20 split ExchangeProfit by sign. A positive
                                // value goes to 19. A negative value goes to 20 with its sign
                                // flipped, so -25 yields 0 for 19 and 25 for 20.
                                case 19:   //匯率損益科目-借方
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "ExchangeProfit");
                                    if (decTransAmt <= 0.0m)
                                        decTransAmt = 0;
                                    break;
                                case 20:   //匯率損益科目-貸方
                                    decTransAmt = QXDBRow.GetFieldValueDecimal(ref reader, "ExchangeProfit");
                                    if (decTransAmt >= 0.0m)
                                        decTransAmt = 0;
                                    decTransAmt *= -1.0m;
                                    break;
                                // Conditions 80 and 81 carry the rounding difference computed
                                // before the loop, at most one of them nonzero.
                                case 80: //分錄尾差借方
                                    decTransAmt = decRoundingDiffDebitAmount;
                                    break;
                                case 81: //分錄尾差貸方
                                    decTransAmt = decRoundingDiffCreditAmount;
                                    break;
                                case 90: //自訂規則
                                    // Conditions 90 and 91 add no line themselves. They only set
                                    // the flag that enables the rounding-difference line after the
                                    // loop.
                                    isCustomRule = true;
                                    decTransAmt = 0.0m;
                                    break;
                                case 91:  //傳票分錄明細帳
                                    isCustomRule = true;
                                    decTransAmt = 0.0m;
                                    break;
                                default:
                                    break;
                            }

                            // A line is written only for a positive amount and a nonempty account.
                            // isDebit 0 puts it on the debit side. The local amount is the foreign
                            // amount times the header rate, unrounded: 100 at 30.5 gives Debit
                            // 3050 and FDebit 100.
                            if (decTransAmt > 0.0m && !string.IsNullOrEmpty(strAccountCode))
                            {
                                if (isDebit == 0)
                                {
                                    decDebit = decTransAmt * toSaveDoc.DocItem.ExchangeRate;
                                    decCredit = 0;
                                    decFDebit = decTransAmt;
                                    decFCredit = 0;
                                }
                                else
                                {
                                    decCredit = decTransAmt * toSaveDoc.DocItem.ExchangeRate;
                                    decDebit = 0;
                                    decFCredit = decTransAmt;
                                    decFDebit = 0;
                                }

                                var linesIns = toSaveDoc.DocLines;
                                // Skips to the next format line. Skipping the reset below is
                                // harmless because the account is reassigned at the top of each
                                // pass.
                                if (linesIns == null) continue;
                                var lineItem = new GLDocLineItem()
                                {
                                    AccountCode = strAccountCode,
                                    Debit = decDebit,
                                    Credit = decCredit,
                                    FDebit = decFDebit,
                                    FCredit = decFCredit,
                                    IsDebit = isDebit,
                                    DepartCode = strDepartCode,
                                    ProjectCode = strProjectCode,
                                    AllocateCode = strAllocateCode,
                                    JobCode = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref reader, "jobno") ?? "" : "",
                                };

                                linesIns.Add(lineItem);
                            }
                            strAccountCode = null;
                        }

                        // Only invoices that produced at least one line are queued for saving.
                        if (toSaveDoc.DocLines != null && toSaveDoc.DocLines.Any())
                        {
                            //分錄尾差
                            if (isCustomRule && TryGetRoundingDiffLine(toSaveDoc.DocLines, out var roundingLine))
                            {
                                // The rounding line from TryGetRoundingDiffLine gets the invoice's
                                // department, project and allocation codes before it is appended.
                                roundingLine.DepartCode = strDepartCode;
                                roundingLine.ProjectCode = strProjectCode;
                                roundingLine.AllocateCode = strAllocateCode;
                                toSaveDoc.DocLines.Add(roundingLine);
                            }
                            toSaveDocList?.Add(toSaveDoc);
                        }
                    }  //end while
                    // The reader is closed before the delete commands run on the same connection.
                    reader?.Close();

                    // Same filter as the select, further limited to this worker's GLSource, so the
                    // deletes target the vouchers previously generated for this run's invoices
                    // before the new ones are saved.
                    string strDocNoWhere =
                        $"where source = {GLSource} and docno in (select docno\n" +
                        $"                from {SourceTableName} where gltransdata=0 and iscancel = 0 {sqlWhere})";

                    string sql2 = "delete from bctrans " + strDocNoWhere;
                    await db.ExeSQLCommandAsync(sql2, sqlWhereList).ConfigureAwait(false);

                    sql2 = "delete from bctranssub " + strDocNoWhere;
                    await db.ExeSQLCommandAsync(sql2, sqlWhereList).ConfigureAwait(false);

                    sql2 = "delete from bcglchq " + strDocNoWhere;
                    await db.ExeSQLCommandAsync(sql2, sqlWhereList).ConfigureAwait(false);
                }   //end using DB

                //Save
                if (toSaveDocList is { Count: > 0 })
                {
                    // Saving happens after the reading connection has been disposed.
                    await SaveDocAsync(toSaveDocList);
                }

                //更新已計算會計分錄
                if (CompanyProfile.AutoPostGL)
                {
                    // Only in auto-post mode are the matching invoices flagged with ispostgl = 1,
                    // using the same filter and parameters.
                    string strDocNoWhere = $"where docno in (select docno from {SourceTableName}\n" +
                                           $"                    where gltransdata=0 and iscancel = 0 {sqlWhere})";
                    string sql2 =
                        $"update {SourceTableName} set ispostgl = 1 " +
                        $"{strDocNoWhere}";

                    using (QXDB db = new QXDB(ConnectionString, DBServerType))
                    {
                        try
                        {
                            // The update runs in its own connection and transaction. On failure it
                            // is rolled back and logged but not rethrown, so the saved vouchers
                            // remain.
                            db.BeginTransaction();
                            await db.ExeSQLCommandAsync(sql2, sqlWhereList);

                            db.Commit();
                        }
                        catch (Exception ex1)
                        {
                            db.Rollback();
                            await QXLog.AddErrLogAsync($"GLProcessGroup2_PurchaseInvoiceService::ProcessAsync() => Error ... {ex1.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Other errors are logged and then rethrown with their original stack trace.
                await QXLog.AddErrLogAsync($"GLProcessGroup2_PurchaseInvoiceService::ProcessAsync() => Error ... {ex.Message}");
                throw;
            }
        }
    }
}
