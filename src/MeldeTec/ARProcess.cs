/*
 * Recomputes accounts-receivable balances per customer code from a start date forward, and writes
 * them to the period state table, the debt table and the customer row in bcar. ProcessAsync drives
 * the run. It resolves the start period and a code filter, loads each customer's last saved ending
 * balance before that period, and builds ProcessItems with flags for which kinds of documents
 * exist. It also snapshots existing period-state and debt-table rows so that later writes can
 * choose update or insert. Each customer then runs in its own transaction: Calc totals each period
 * into PeriodStates, chaining begin balances, the rows are upserted, and bcar's debt, card,
 * cheque, advance and limit columns are refreshed. A failure rolls back and logs only that
 * customer, and the loop moves on.
 */
using QXLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QXLib.Extensions;

namespace MeldeTec
{
    /// <summary>
    /// Process worker whose three fields carry state between the steps of one ProcessAsync run.
    /// EndBalanceList is filled once before the customer loop and ProcessItems once per run.
    /// PeriodStates is reset for every customer.
    /// </summary>
    public class ARProcess : BCProcessWorker
    {


        /// <summary>
        /// ใช้กำหนดชื่อ Service หรือ Process ให้ตรงกับ Enum
        /// </summary>
        public override void InitialProcessName()
        {
            // Identifies this worker as the AR process and runs it in the normal data processing
            // mode.
            this.ProcessName = BCProcessName.ARProcess;
            ProcessParameter.ProcessMode = BCDataProcessMode.Normal;
        }
        /// <summary>
        /// Computed period rows for the customer being processed, in ascending period order. It is
        /// cleared at the start of each customer's transaction, so begin balances chain only within
        /// one customer.
        /// </summary>
        List<ARPeriodStateItem> PeriodStates = new List<ARPeriodStateItem>();
        /// <summary>
        /// For each selected customer, the saved ending balance of its latest period at or before
        /// the one preceding the start period. LoadPrevPeriodStatesAsync fills it, and Calc uses it
        /// when no earlier computed row exists.
        /// </summary>
        List<AREndBalanceItem> EndBalanceList = new List<AREndBalanceItem>();
        /// <summary>
        /// Customers to process, with their document-presence flags. Each entry is replaced by a
        /// copy marked processed once its transaction ends, whether it committed or rolled back.
        /// </summary>
        QXImmutableList<ARProcessItem> ProcessItems = new QXImmutableList<ARProcessItem>();
        /// <summary>
        /// Snapshots existing bcarperiodstate rows from startPeriod onward for the selected
        /// customers. The save loop uses it to choose an update by roworder or an insert without
        /// querying per row. It returns an empty list when the reader is null or has no rows.
        /// </summary>
        private List<PeriodStateItem> GetPeriodStateItemList(int startPeriod)
        {
            List<PeriodStateItem> items = new List<PeriodStateItem>();
            // Ensure single condition is included in ConditionList if it exists
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count == 0
                && !string.IsNullOrEmpty(ProcessParameter.Condition))
            {
                // Side effect: when the shared ConditionList is empty, a single Condition is
                // appended to it, so this filter and later ones treat it as a one-code list.
                ProcessParameter.ConditionList.Add(ProcessParameter.Condition);
            }

            // The arcode filter is chosen by priority: an explicit code list first, else an
            // inclusive StartCondition to StopCondition range, else no filter at all.
            string conditionSQLar = "1=1";
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                conditionSQLar = ProcessParameter.ConditionList.MakeInOrEqSQL("arcode");
            }
            else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
            {
                // Single quotes in the bounds are doubled before being placed in the SQL text. For
                // example, bounds A001 and A999 give arcode between 'A001' and 'A999'.
                conditionSQLar = $" arcode between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
            }

            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                // Only periods at or after startPeriod are read, matching the periods the process
                // will rewrite. Callers search the list by code and period, so its order is not
                // relied on.
                var sql = $"select roworder,arcode,periodno from bcarperiodstate with (nolock)\n            where periodno >= @startPeriodNo and " + conditionSQLar + " order by periodno,roworder";
                var dbr = qxdb.GetDataReader(sql, [("@startPeriodNo", startPeriod)]);

                if (dbr != null && dbr.HasRows)
                {
                    while (dbr.Read())
                    {
                        items.Add(new PeriodStateItem
                        {
                            RowOrder = QXDBRow.GetFieldValueInt(ref dbr, "roworder"),
                            Code = QXDBRow.GetFieldValueString(ref dbr, "arcode"),
                            PeriodNo = QXDBRow.GetFieldValueInt(ref dbr, "periodno")
                        });
                    }
                }
                dbr?.Close();
            }
            return items;
        }
        /// <summary>
        /// Same snapshot as GetPeriodStateItemList, but for bcardebttable. It also carries
        /// currencycode, because debt rows are matched per customer, period and currency. It does
        /// not fold a single Condition into ConditionList; ProcessAsync has already done that
        /// before calling it.
        /// </summary>
        private List<PeriodDebtItem> GetDebtTableItemList(int startPeriod)
        {
            List<PeriodDebtItem> items = new List<PeriodDebtItem>();

            string conditionSQLar = "1=1";
            // Builds the arcode filter with the same priority and quote doubling as
            // GetPeriodStateItemList.
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                conditionSQLar = ProcessParameter.ConditionList.MakeInOrEqSQL("arcode");
            }
            else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
            {
                conditionSQLar = $" arcode between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
            }

            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var sql = $"select roworder,arcode,periodno,currencycode from bcardebttable with (nolock)\n            where periodno >= @startPeriodNo and " + conditionSQLar + " order by periodno,roworder";
                var dbr = qxdb.GetDataReader(sql, [("@startPeriodNo", startPeriod)]);

                if (dbr != null && dbr.HasRows)
                {
                    while (dbr.Read())
                    {
                        items.Add(new PeriodDebtItem
                        {
                            RowOrder = QXDBRow.GetFieldValueInt(ref dbr, "roworder"),
                            Code = QXDBRow.GetFieldValueString(ref dbr, "arcode"),
                            PeriodNo = QXDBRow.GetFieldValueInt(ref dbr, "periodno"),
                            CurrencyCode = QXDBRow.GetFieldValueString(ref dbr, "currencycode"),
                        });
                    }
                }
                dbr?.Close();
            }
            return items;
        }
        /// <summary>
        /// Entry point, and the order of its steps matters. DataRangeConditionSQL must be built
        /// before PrepareARProcessAsync reads it. Both row snapshots are taken once, before the
        /// customer loop, so rows inserted during this run are not in them.
        /// </summary>
        public override async Task ProcessAsync()
        {
            // Both checks throw ArgumentNullException before any database work starts.
            ArgumentNullException.ThrowIfNull(ConnectionString, "Connection string is not configured.");
            
            // ตรวจสอบตัวแปร StartDate ก่อน (ไม่อ่าน Invoice เดิม)
            ArgumentNullException.ThrowIfNull(ProcessParameter.StartDate, "Start date is not set.");

            // อ่่าน Start Period no
            var optionPeriod = CompanyProfile.GetPeriodByDate(ProcessParameter.StartDate.Value);
            // When no company period contains StartDate, StartPeriodNo keeps whatever value it
            // already had.
            if (optionPeriod.HasValue) StartPeriodNo = optionPeriod.Value.PeriodNo;

            // Ensure single condition is included in ConditionList if it exists
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count == 0
                && !string.IsNullOrEmpty(ProcessParameter.Condition))
            {
                // Replaces the empty list with a one-element list holding Condition, so the list
                // branch below is taken.
                ProcessParameter.ConditionList = [ProcessParameter.Condition];
            }

            // This filter targets the bcar column code, unlike the arcode filters the helpers
            // build for the period tables. Range bounds get the same quote doubling.
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                this.DataRangeConditionSQL = ProcessParameter.ConditionList.MakeInOrEqSQL("code");
            }
            else if (!string.IsNullOrEmpty(this.ProcessParameter.StartCondition) && !string.IsNullOrEmpty(this.ProcessParameter.StopCondition))
            {
                this.DataRangeConditionSQL = $" code between '{this.ProcessParameter.StartCondition.Replace("'", "''")}' and '{this.ProcessParameter.StopCondition.Replace("'", "''")}'";
            }

            //--------------------------------------------------
            List<PeriodItem> periods = CompanyProfile.Periods.Where(p => p.PeriodNo >= StartPeriodNo).OrderBy(p => p.PeriodNo).ToList();

            // 1) Load previous Period
            await LoadPrevPeriodStatesAsync();

            // 2) Prepare var and Items
            await PrepareARProcessAsync();

            // 3) เพิ่มการอ่าน bcar ที่ต้องประมวลผล

            PeriodItem lastPeriod = periods.Last();
            // By this point, periods holds every company period from StartPeriodNo onward in
            // ascending order, EndBalanceList is loaded and ProcessItems is built. At least one
            // such period must exist, since Last throws on an empty list. lastPeriod's StopDate
            // caps the cheque totals read below.
            var periodStateItems = GetPeriodStateItemList(StartPeriodNo);
            var debtTableItems = GetDebtTableItemList(StartPeriodNo);
            // 3) Process each Item

            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                // One connection serves every customer, and each customer gets its own transaction
                // on it.
                foreach (var item in ProcessItems.Values)
                {
                    await QXLog.AddLogAsync($"Processing : {item.ArCode} [{StartPeriodNo}]");
                    // Parameter list reused by the credit-card update below.
                    var arParameters = new List<(string, object?)> { ("@arcode", item.ArCode) };
                    try // Prepare table transaction
                    {
                        // Column builders for the two tables, reused for every period by clearing
                        // them between rows.
                        QXMakeSQL periodStateTb = qxdb.GetMakeSQL("bcarperiodstate");
                        QXMakeSQL debtTableTb = qxdb.GetMakeSQL("bcardebttable");
                        // Everything from here to Commit is one unit for this customer. An
                        // exception anywhere rolls back all of its period rows and bcar updates.
                        qxdb.BeginTransaction();
                        // Clearing here keeps the previous customer's rows out of the
                        // begin-balance lookup in Calc.
                        PeriodStates.Clear(); // สำหรับค่าที่คำนวณ
                        ARPeriodStateItem? lastPeriodState = null;
                        // Phase 1: Period Balance

                        if (item.IsExistTransaction)
                        {
                            // สำหรับการยกยอด
                            foreach (var period in periods)
                            {
                                // 1.1 อ่่าน +/- และ Upsert ตามตำแหน่ง
                                await Calc(qxdb, item.ArCode, period);

                            }

                            // save Phase 1: 
                            foreach (ARPeriodStateItem result in PeriodStates)
                            {
                                // Each computed period becomes one bcarperiodstate row. Clear
                                // drops the columns added for the previous row.
                                periodStateTb.Clear();
                                periodStateTb.Add("arcode", result.ArCode, QXDBType.String);
                                periodStateTb.Add("periodno", result.PeriodNo, QXDBType.Int32);
                                periodStateTb.Add("beginamount", result.BeginAmount, QXDBType.Decimal);
                                periodStateTb.Add("endamount", result.EndAmount, QXDBType.Decimal);
                                
                                periodStateTb.Add("debtamount", result.DebtAmount, QXDBType.Decimal);

                                periodStateTb.Add("debitamount", result.DebitNoteAmt, QXDBType.Decimal);
                                periodStateTb.Add("cnamount", result.CNAmt, QXDBType.Decimal);
                                periodStateTb.Add("receiptamount", result.ReceiptAmount, QXDBType.Decimal);

                                periodStateTb.Add("advanceamt", result.AdvanceAmt, QXDBType.Decimal);
                                periodStateTb.Add("advanceretamt", result.AdvanceRetAmt, QXDBType.Decimal);
                                periodStateTb.Add("advanceuseamt", result.AdvanceUseAmt, QXDBType.Decimal);

                                // ตรวจสอบว่า Record มีอยู่แล้วหรือไม่ ถ้ามีให้ Update แต่ถ้าไม่มีให้ Insert
                                var findPeriodState = periodStateItems.FirstOrDefault(p => p.Code == result.ArCode
                                                                        && p.PeriodNo == result.PeriodNo);
                                // An existing row is matched by exact, case-sensitive code and
                                // period number and updated by its roworder. Otherwise a new row
                                // is inserted.
                                if (findPeriodState != null)
                                {
                                    await periodStateTb.ExecUpdateAsync($"roworder = {findPeriodState.RowOrder}").ConfigureAwait(false);
                                }
                                else
                                {
                                    await periodStateTb.ExecInsertAsync().ConfigureAwait(false);
                                }

                                // save Phase 2/3 
                                debtTableTb.Clear();
                                // The debt-table row mirrors the period's ending balance in the
                                // home currency. Its cheque-on-hand, credit-on-hand and
                                // cheque-return columns are written as zero.
                                debtTableTb.Add("arcode", result.ArCode, QXDBType.String);
                                debtTableTb.Add("periodno", result.PeriodNo, QXDBType.Int32);
                                debtTableTb.Add("debtamount", result.EndAmount, QXDBType.Decimal);
                                debtTableTb.Add("chqonhand", 0.0M, QXDBType.Decimal);
                                debtTableTb.Add("creditonhand", 0.0M, QXDBType.Decimal);
                                debtTableTb.Add("chqreturn", 0.0M, QXDBType.Decimal);
                                debtTableTb.Add("currencycode", CompanyProfile.HCurrencyCode, QXDBType.String);

                                // ตรวจสอบว่า Record มีอยู่แล้วหรือไม่ ถ้ามีให้ Update แต่ถ้าไม่มีให้ Insert
                                var findPeriodDebtTable = debtTableItems.FirstOrDefault(p => string.Equals(p.Code, result.ArCode, StringComparison.OrdinalIgnoreCase)
                                                                        && p.PeriodNo == result.PeriodNo
                                                                        && string.Equals(p.CurrencyCode, CompanyProfile.HCurrencyCode, StringComparison.OrdinalIgnoreCase));
                                // Unlike the period-state match, this one ignores case in both
                                // code and currency, and only rows in the home currency count.
                                if (findPeriodDebtTable != null)
                                {
                                    await debtTableTb.ExecUpdateAsync($"roworder = {findPeriodDebtTable.RowOrder}").ConfigureAwait(false);
                                }
                                else
                                {
                                    await debtTableTb.ExecInsertAsync().ConfigureAwait(false);
                                }

                            }

                            if (PeriodStates.Any())
                            {
                                // PeriodStates is in period order, so the last entry is the latest
                                // non-empty period, and its EndAmount becomes the customer's
                                // current debt. The where clause skips the write when the value
                                // already matches. When no period produced a row, bcar.debtamount
                                // is left unchanged.
                                lastPeriodState = PeriodStates.Last();
                                await qxdb.ExeSQLCommandAsync("update bcar set debtamount = @endamount where code = @arcode and debtamount<> @endamount",
                                    [("@endamount", lastPeriodState.EndAmount), ("@arcode", item.ArCode)]).ConfigureAwait(false);
                            }
                        }

                        // อ่าน Credit Card
                        if (item.IsExistCreditCard)
                        {
                            // Sets creditonhand to total card receipts minus passed and cancelled
                            // amounts, each converted by its exchange rate. Pass and cancel lines
                            // count only when not cancelled and transstate is 0, and isnull turns
                            // a missing sum into 0. For example, receipts 5,000, passed 3,000 and
                            // cancelled 500 leave 1,500. Runs only when a card receipt exists
                            // since the start period's start date.
                            var creditCardSql = "update bcar set creditonhand = cr.creditReceiptAmt-(cr.creditPassAmt+cr.creditCancelAmt)\n                        from (select xar.roworder,xar.code\n                        ,isnull((select sum(amount*exchangerate) from bccreditcard with (nolock) where arcode=xar.code ),0) as creditReceiptAmt\n                        ,isnull((select sum((creditamount)*bccreditpasssub.exchangerate) from bccreditpasssub with (nolock),bccreditcard with (nolock) where bccreditcard.roworder=bccreditpasssub.creditroworder and bccreditpasssub.iscancel=0 and transstate=0 and bccreditcard.arcode=xar.code),0) as creditPassAmt\n                        ,isnull((select sum((creditamount)*bccreditcancelsub.exchangerate) from bccreditcancelsub with (nolock),bccreditcard with (nolock) where bccreditcard.roworder=bccreditcancelsub.creditroworder and bccreditcancelsub.iscancel=0 and transstate=0 and bccreditcard.arcode=xar.code),0) as creditCancelAmt\n                        from bcar xar where xar.code = @arcode) as cr\n                        where bcar.code = @arcode and bcar.roworder=cr.roworder";
                            await qxdb.ExeSQLCommandAsync(creditCardSql, arParameters).ConfigureAwait(false);
                        }
                        // retCode collects the SET clauses for the final bcar update. The totals
                        // below stay zero unless the cheque/advance query runs and returns a row.
                        string retCode = "";
                        decimal chqInAmt = 0;
                        decimal chqInDeposit = 0;
                        decimal chqInDeposit2 = 0;
                        decimal chqInPass = 0;
                        decimal chqInCancel = 0;
                        decimal chqInReturn = 0;
                        decimal chqInSale = 0;
                        decimal chqInCancelRet = 0;

                        // Advance Variables
                        decimal advanceAmt = 0;
                        decimal advanceRetAmt = 0;
                        decimal advanceUseAmt = 0;

                        decimal chqBalance = 0;
                        // Cheque totals are cumulative up to the last period's stop date, not
                        // limited to the processed periods. Advance totals sum every
                        // bcarperiodstate row of the customer with no period filter, including
                        // rows written earlier in this same transaction.
                        if (item.IsExistChq || item.IsExistAdvance)
                        {
                            // อ่านค่าวงเงินอีกครั้ง
                            var dbrChq = await qxdb.GetDataReaderAsync("select debtlimit1\n                        ,isnull((select sum(amount) from bcchqin with (nolock) where bcchqin.receivedate <= @stopperiodate and arcode = xar.code),0) as chqinamt\n                        ,isnull((select sum(chqamount) from bcchqindepossub with (nolock) where bcchqindepossub.docdate <= @stopperiodate and arcode = xar.code),0) as chqindepos\n                        ,isnull((select sum(chqamount) from bcchqindepo2sub with (nolock) where bcchqindepo2sub.docdate <= @stopperiodate and arcode = xar.code),0) as chqindepos2\n                        ,isnull((select sum(chqamount) from bcchqinpasssub with (nolock) where bcchqinpasssub.docdate <= @stopperiodate and arcode = xar.code),0) as chqinpass\n                        ,isnull((select sum(chqamount) from bcchqincancelsub with (nolock) where bcchqincancelsub.docdate <= @stopperiodate and arcode = xar.code and (CancelStatus = 0 OR CancelStatus = 2)),0) as chqincancel\n                        ,isnull((select sum(chqamount) from bcchqincancelsub with (nolock) where bcchqincancelsub.docdate <= @stopperiodate and arcode = xar.code and (CancelStatus = 4)),0) as chqincancelret\n                        ,isnull((select sum(chqamount) from bcchqinretsub with (nolock) where bcchqinretsub.docdate <= @stopperiodate and arcode = xar.code),0) as chqinret\n                        ,isnull((select sum(chqamount) from bcchqinsalesub with (nolock) where bcchqinsalesub.docdate <= @stopperiodate and arcode = xar.code),0) as chqinsale\n                        ,isnull((select sum(advanceamt) from BCARPERIODSTATE with (nolock) where arcode = xar.code),0) as advanceAmt\n                        ,isnull((select sum(advanceretamt) from BCARPERIODSTATE with (nolock) where arcode = xar.code),0) as advanceRetAmt\n                        ,isnull((select sum(advanceuseamt) from BCARPERIODSTATE with (nolock) where arcode = xar.code),0) as advanceUseAmt\n                        from bcar xar where xar.code = @arcode",
                                [("@arcode", item.ArCode),
                                   ("@stopperiodate", lastPeriod.StopDate)]).ConfigureAwait(false);

                            if (dbrChq != null && dbrChq.HasRows)
                            {
                                if (await dbrChq.ReadAsync())
                                {
                                    chqInAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqinamt");
                                    chqInDeposit = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqindepos");
                                    chqInDeposit2 = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqindepos2");
                                    chqInPass = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqinpass");
                                    chqInCancel = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqincancel");
                                    chqInReturn = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqinret");
                                    chqInSale = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqinsale");
                                    chqInCancelRet = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqincancelret");

                                    // Retrieve Advance Values
                                    advanceAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "advanceAmt");
                                    advanceRetAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "advanceRetAmt");
                                    advanceUseAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "advanceUseAmt");
                                }
                                // Net cheque exposure, used only by the credit-limit formula when
                                // CreditLimitFlag is 1. For example, received 1,000, passed 300,
                                // cancelled 100, returned 50, second deposit 20, sold 0 and
                                // cancel-returned 10 gives 1000-300-100+50-20-0+10 = 640. It stays
                                // 0 when the query returns no row.
                                chqBalance = chqInAmt - chqInPass - chqInCancel + chqInReturn - chqInDeposit2 - chqInSale + chqInCancelRet;
                            }
                            dbrChq?.Close();

                            // Cheque on hand leaves out returned cheques. Those go to chqreturn,
                            // net of second deposits and cancelled returns. earnestamount is
                            // advances received minus those returned and used. With the numbers
                            // above, chqonhand is 600 and chqreturn is 20.
                            retCode = "chqonhand = @chqinamt-@chqinpass-@chqincancel-@chqinsale\n                            , chqreturn = @chqinret-@chqindepos2-@chqincancelret\n                            , earnestamount = @advanceamt-(@advanceretamt+@advanceuseamt)";
                        }

                        // อ่าน วงเงิน
                        if (item.IsExistCreditLimit || item.IsExistCreditLimit)
                        {
                            // Only customers with a positive debtlimit1 get a remaining limit;
                            // with CreditLimitFlag 1, outstanding cheques also use it up. For
                            // example, limit 10,000, debt 4,000 and chqBalance 640 give 5,360, or
                            // 6,000 without the cheque term.
                            if (CompanyProfile.CreditLimitFlag == 1)
                            {
                                // A comma is needed only when cheque clauses were already added.
                                if (!string.IsNullOrEmpty(retCode)) retCode = retCode + ",";
                                retCode = retCode + $"debtlimitbal = debtlimit1-(debtamount+@chqBalance)";
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(retCode)) retCode = retCode + ",";
                                retCode = retCode + $"debtlimitbal = debtlimit1-debtamount";
                            }
                        }
                        else
                        {
                            // Customers without a positive limit get a remaining limit of zero.
                            // Because one of these branches always appends, retCode is never
                            // empty, and the update below always has a SET clause.
                            if (!string.IsNullOrEmpty(retCode)) retCode = retCode + ",";
                            retCode = retCode + $"debtlimitbal = 0";
                        }

                        if (lastPeriodState == null)
                        {
                            lastPeriodState = new ARPeriodStateItem
                            {
                                ArCode = item.ArCode,
                                PeriodNo = lastPeriod.PeriodNo,
                                EndAmount = 0.00m,
                                AdvanceAmt = 0.00m,
                                AdvanceRetAmt = 0.00m,
                                AdvanceUseAmt = 0.00m,
                            };
                        }

                        // debtamount in the limit formula reads the value that the earlier debt
                        // update in this transaction wrote. Every parameter is passed even when
                        // retCode does not reference it.
                        await qxdb.ExeSQLCommandAsync($"update bcar set {retCode} where code = @arcode"
                        , [("@arcode", item.ArCode)
                           , ("@chqinamt", chqInAmt)
                           , ("@chqinpass", chqInPass)
                           , ("@chqBalance", chqBalance)
                           , ("@chqincancel", chqInCancel)
                           , ("@chqinsale", chqInSale)
                           , ("@chqinret", chqInReturn)
                           , ("@chqindepos2", chqInDeposit2)
                           , ("@chqincancelret", chqInCancelRet)
                           , ("@advanceamt", advanceAmt)
                           , ("@advanceretamt", advanceRetAmt)
                           , ("@advanceuseamt", advanceUseAmt)
                        ]).ConfigureAwait(false);


                        // Commits only after all writes for this customer have succeeded.
                        qxdb.Commit();
                        lastPeriodState = null;
                    }
                    catch (Exception ex)
                    {
                        // Rolls back this customer's writes and logs the message. The exception is
                        // not rethrown, so the loop continues with the next customer.
                        qxdb.Rollback();
                        await QXLog.AddLogAsync("Error during AR processing " + item.ArCode + ": " + ex.Message);
                    }
                    // Reached on both success and failure, so an item that rolled back is still
                    // marked processed.
                    ProcessItems.Replace(item, item with { IsProcessed = true });

                }
            }
        }
        /// <summary>
        /// Computes one period's movements for one customer and appends a row to PeriodStates when
        /// the period has activity. It must be called in ascending period order, because each row's
        /// begin balance comes from the nearest earlier row already in PeriodStates.
        /// </summary>
        private async Task Calc(QXDB qxdb, string arcode, PeriodItem period)
        {
            // Each subquery sums one document type dated within the period, using the document's
            // exchange rate (1 when null). Each line is rounded to AmountPoint decimals before
            // summing. Only an active customer returns a row, so an inactive one adds nothing to
            // PeriodStates.
            string sqlTransaction = $"select roworder,code,debtamount\n            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from bcarinvbalance with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and  bcarinvbalance.arcode = bcar.code group by arcode) as forwardBal\n            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from bcarinvoice with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and  (billtype=1 or billtype=3) and posstatus =0 and bcarinvoice.arcode = bcar.code group by arcode) as creditsale\n            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from bcarotherdebt with (nolock) where docdate between @startDate and @stopDate and iscancel=0  and bcarotherdebt.arcode = bcar.code group by arcode) as otherdebtamt\n            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from BCDebitNote1 with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and BCDebitNote1.arcode = bcar.code group by arcode) as dnamt\n            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from bccreditnote with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and bccreditnote.arcode = bcar.code and ispos = 0 and returnmoney = 0 group by arcode) as cnamt\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from bcreceiptsub3 with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and bcreceiptsub3.billtype <> 2 and bcreceiptsub3.arcode = bcar.code group by arcode) as writeoffamt\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from bcreceiptsub3 with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and bcreceiptsub3.billtype = 2 and  bcreceiptsub3.arcode = bcar.code group by arcode) as writeoffamtcn\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from bcreceiptsub1 with (nolock) where docdate between @startDate and @stopDate and (billtype<> 2 and billtype<> 8) and iscancel=0 and bcreceiptsub1.arcode = bcar.code group by arcode) as receiptamtinc\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from bcreceiptsub1 with (nolock) where docdate between @startDate and @stopDate and billtype = 2 and iscancel=0 and bcreceiptsub1.arcode = bcar.code group by arcode) as receiptamtdec\n            ,(select sum(round(netamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint}))     from bcardepositspecial with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and bcardepositspecial.arcode = bcar.code group by arcode) as advanceamt\n            ,(select sum(round(netamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint}))     from bcreturndepspecial with (nolock) where docdate between @startDate and @stopDate and iscancel=0 and bcreturndepspecial.arcode = bcar.code group by arcode) as advanceretamt\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from bcreceiptsub1 with (nolock) where docdate between @startDate and @stopDate and (billtype= 8 OR billtype= 66) and iscancel=0 and bcreceiptsub1.arcode = bcar.code group by arcode) as advanceuseamt\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from BCRecMultiArSub with (nolock) where docdate between @startDate and @stopDate and (billtype<> 2 and billtype<> 8 and billtype <> 66) and iscancel=0 and BCRecMultiArSub.arcode = bcar.code group by arcode) as receiptamtinc2\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from BCRecMultiArSub with (nolock) where docdate between @startDate and @stopDate and billtype = 2 and iscancel=0 and BCRecMultiArSub.arcode = bcar.code group by arcode) as receiptamtdec2\n            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint}))  from BCRecMultiArSub with (nolock) where docdate between @startDate and @stopDate and (billtype= 8 OR billtype= 66) and iscancel=0 and BCRecMultiArSub.arcode = bcar.code group by arcode) as advanceuseamt2\n            from bcar where activestatus =1 and code=@arCode order by code ";

            var dbr = await qxdb.GetDataReaderAsync(sqlTransaction, [("@startDate", period.StartDate)
                , ("@stopDate", period.StopDate), ("@arCode", arcode)
                ]).ConfigureAwait(false);

            if (dbr != null && dbr.HasRows)
            {
                while (await dbr.ReadAsync())
                {
                    // In bcreceiptsub1, billtype 2 feeds receiptamtdec, types other than 2 and 8
                    // feed receiptamtinc, and 8 or 66 feed advanceuseamt. BCRecMultiArSub also
                    // leaves 66 out of its Inc amount. Write-offs split on billtype 2 into
                    // writeoffamtcn and writeoffamt.
                    var reportItem = new ARPeriodStateItem
                    {
                        ArCode = QXDBRow.GetFieldValueString(ref dbr, "Code"),
                        PeriodNo = period.PeriodNo,
                        ForwardBal = QXDBRow.GetFieldValueDecimal(ref dbr, "forwardBal"),
                        CreditSale = QXDBRow.GetFieldValueDecimal(ref dbr, "creditsale"),
                        OtherAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "otherdebtamt"),
                        DebitNoteAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "dnamt"),
                        CNAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "cnamt"),
                        WriteoffAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "writeoffamt"),
                        WriteoffAmtCN = QXDBRow.GetFieldValueDecimal(ref dbr, "writeoffamtcn"),
                        ReceiptAmtInc = QXDBRow.GetFieldValueDecimal(ref dbr, "receiptamtinc"),
                        ReceiptAmtInc2 = QXDBRow.GetFieldValueDecimal(ref dbr, "receiptamtinc2"),
                        ReceiptAmtDec = QXDBRow.GetFieldValueDecimal(ref dbr, "receiptamtdec"),
                        ReceiptAmtDec2 = QXDBRow.GetFieldValueDecimal(ref dbr, "receiptamtdec2"),
                        AdvanceAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "advanceamt"),
                        AdvanceRetAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "advanceretamt"),
                        AdvanceUseAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "advanceuseamt"),
                        AdvanceUseAmt2 = QXDBRow.GetFieldValueDecimal(ref dbr, "advanceuseamt2"),
                    };

                    // Multi-customer receipt amounts are folded into the single-receipt totals, so
                    // the balance formula uses one figure for each.
                    reportItem.ReceiptAmtInc += reportItem.ReceiptAmtInc2;
                    reportItem.ReceiptAmtDec += reportItem.ReceiptAmtDec2;
                    reportItem.AdvanceUseAmt += reportItem.AdvanceUseAmt2;

                    // Periods that IsEmptyPeriod reports as empty add no row, so PeriodStates can
                    // skip periods.
                    if (!reportItem.IsEmptyPeriod())
                    {                        
                        // The begin balance is the end of the latest computed row at or before the
                        // previous period, even if periods in between were skipped. Only the first
                        // non-empty period falls back to the balance loaded before the start
                        // period.
                        if (this.TryGetPeriodStateItem(reportItem.ArCode, period.PeriodNo - 1, out var PrevPeriod) && PrevPeriod != null)
                        {
                            reportItem.BeginAmount = PrevPeriod.EndAmount;
                        }
                        else
                        {
                            reportItem.BeginAmount = GetEndPeriodBal(reportItem.ArCode, period.PeriodNo, -1);
                        }

                        // Debts raise the balance. Credit notes, write-offs and ordinary receipts
                        // lower it, while billtype-2 receipts and billtype-2 write-offs add back.
                        // Advance amounts are stored but do not change it. For example, begin
                        // 1,000, credit sale 500, credit note 50 and receipts 300 give 1,150.
                        reportItem.EndAmount = reportItem.BeginAmount
                                 + (reportItem.ForwardBal + reportItem.CreditSale + reportItem.DebitNoteAmt
                                    + reportItem.OtherAmt)
                                 + (reportItem.ReceiptAmtDec + reportItem.WriteoffAmtCN)
                                 - (reportItem.CNAmt + reportItem.WriteoffAmt + reportItem.ReceiptAmtInc);

                        // Start Advanced Update A/R StartPeriod 
                        PeriodStates.Add(reportItem);

                        // End Advanced Update A/R StartPeriod
                    }
                }
            }
            dbr?.Close();
        }

        /// <summary>
        /// Helper to find the latest calculated row up to the given period, or return null.
        /// </summary>
        /// <param name="arCode"></param>
        /// <param name="periodNo"></param>
        /// <returns></returns>
        private bool TryGetPeriodStateItem(string arCode, int periodNo, out ARPeriodStateItem? item)
        {
            item = null;
            // No computed rows means the caller falls back to the balance loaded before the start
            // period.
            if (PeriodStates == null || PeriodStates.Count == 0) return false;

            // Returns the row with the highest PeriodNo not above periodNo, comparing only
            // PeriodNo. For example, with rows for periods 3 and 5, asking for 6 returns 5, asking
            // for 4 returns 3, and asking for 2 returns false.
            var q = PeriodStates.OrderByDescending(p => p.PeriodNo).ToList();
            if (q.Any(p => p.PeriodNo <= periodNo))
            {
                item = q.FirstOrDefault(p => p.PeriodNo <= periodNo);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the ending balance of the first EndBalanceList row for the customer, code
        /// compared ignoring case, whose period is at or before periodNo plus offset. It returns 0
        /// when no such row exists or the list is empty.
        /// </summary>
        private decimal GetEndPeriodBal(string arCode, int periodNo, int offset)
        {
            if (EndBalanceList == null || EndBalanceList.Count == 0) return 0.00m;

            // Calc passes offset -1, so periodNo 8 gives target 7. Loaded rows all lie at or
            // before the period before the start, so any row for the customer qualifies for
            // periods from the start onward.
            int targetPeriodNo = periodNo + offset;

            // Must contain the logic: if e.PeriodNo <= targetPeriodNo
            var res = EndBalanceList
                .FirstOrDefault(e => string.Compare(e.ArCode, arCode, StringComparison.OrdinalIgnoreCase) == 0
                                  && e.PeriodNo <= targetPeriodNo);

            if (res != null)
            {
                return res.EndAmount;
            }
            return 0.00m;
        }

        /// <summary>
        /// Read A/R Outstanding for calculating StartPeriod
        /// </summary>
        /// <returns></returns>
        private async Task PrepareARProcessAsync()
        {
            // Rebuilds the customer list from scratch on each run.
            ProcessItems.Clear();
            /* -----------------------------
               กำหนดช่วงวันที่
               -----------------------------*/
            DateTime? startDate = DateTime.MinValue;

            var optionPeriod = CompanyProfile.GetPeriodByDate(ProcessParameter.StartDate.Value);
            // The document lookback starts at the first day of the start date's period. If no
            // period matches, DateTime.MinValue makes every dated document count.
            if (optionPeriod.HasValue) startDate = optionPeriod.Value.StartDate;

            // Falls back to no filter when ProcessAsync built no code condition.
            string dataRangeCondition = DataRangeConditionSQL ?? "1=1";

            // SQL แบบ Exists
            var sql = "select roworder as id, code,debtlimit1\n        ,(select 1 where exists(select 1 from BCCREDITCARD where BCCREDITCARD.arcode = bcar.code and ReceiveDate >= @startDate)) as IsExistCreditCard\n        ,(select 1 where exists(select 1 from BCCHQIN where BCCHQIN.arcode = bcar.code and ReceiveDate >= @startDate)) as IsExistChq\n        ,(select 1 where exists(select 1 from BCARINVOICE where iscancel=0 and BCARINVOICE.arcode = bcar.code and posstatus = 0 and docdate >= @startDate)) as IsExistSaleInvoice\n        ,(select 1 where exists(select 1 from BCARINVBALANCE where iscancel=0 and BCARINVBALANCE.arcode = bcar.code and docdate >= @startDate)) as IsExistInvBalance\n        ,(select 1 where exists(select 1 from BCAROTHERDEBT where iscancel=0 and BCAROTHERDEBT.arcode = bcar.code and docdate >= @startDate)) as IsExistOtherDebt\n        ,(select 1 where exists(select 1 from BCDEBITNOTE1 where iscancel=0 and BCDEBITNOTE1.arcode = bcar.code and docdate >= @startDate)) as IsExistDebitNote\n        ,(select 1 where exists(select 1 from BCCREDITNOTE where iscancel=0 and BCCREDITNOTE.arcode = bcar.code and ispos = 0 and returnmoney = 0 and docdate >= @startDate)) as IsExistCreditNote\n        ,(select 1 where exists(select 1 from BCRECEIPTSUB3 where iscancel=0 and BCRECEIPTSUB3.arcode = bcar.code and docdate >= @startDate)) as IsExistWriteOff\n        ,(select 1 where exists(select 1 from BCRECEIPTSUB1 where iscancel=0 and BCRECEIPTSUB1.arcode = bcar.code and docdate >= @startDate)) as IsExistReceipt\n        ,(select 1 where exists(select 1 from BCRECMULTIARSUB where iscancel=0 and BCRECMULTIARSUB.arcode = bcar.code and docdate >= @startDate)) as IsExistMultiReceipt\n\t\t,(select 1 where exists(select 1 from BCARPERIODSTATE where arcode = bcar.code and advanceamt <> 0)) as IsExistAdvance\n\t\t,(select 1 where exists(select 1 from BCARPERIODSTATE where arcode = bcar.code and advanceretamt <> 0)) as IsExistAdvanceRetAmt\n\t\t,(select 1 where exists(select 1 from BCARPERIODSTATE where arcode = bcar.code and advanceuseamt <> 0)) as IsExistAdvanceUseAmt\n        from bcar where " + dataRangeCondition + " order by code";

            /* -----------------------------
               Execute Query
               -----------------------------*/
            using var qxdb = new QXDB(ConnectionString, DBServerType);
            // Each exists subquery yields 1 or null, and only a value of 1 sets a flag. The
            // document and card/cheque flags look only from startDate on. The advance flags look
            // at any bcarperiodstate row with a nonzero advance column, whatever its period.
            var dbr = await qxdb.GetDataReaderAsync(sql, [("@startDate", startDate)]).ConfigureAwait(false);
            if (dbr != null && dbr.HasRows)
            {
                while (await dbr.ReadAsync())
                {
                    // Any of these eight document checks triggers the per-period recalculation in
                    // ProcessAsync. Credit cards and cheques have their own flags.
                    bool isExistTransaction =
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistSaleInvoice") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistInvBalance") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistOtherDebt") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistDebitNote") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistCreditNote") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistWriteOff") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistReceipt") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistMultiReceipt") == 1;

                    // Any nonzero advance, advance-return or advance-use amount makes ProcessAsync
                    // read the cheque/advance totals and write earnestamount.
                    bool isExistAdvance =
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistAdvance") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistAdvanceRetAmt") == 1 ||
                        QXDBRow.GetFieldValueInt(ref dbr, "IsExistAdvanceUseAmt") == 1;

                    // IsExistCreditLimit is true only when debtlimit1 is above zero. That decides
                    // whether ProcessAsync computes a remaining limit or writes zero.
                    ProcessItems.Add(new ARProcessItem
                    {
                        Id = QXDBRow.GetFieldValueInt(ref dbr, "id"),
                        ArCode = QXDBRow.GetFieldValueString(ref dbr, "code"),

                        IsExistCreditCard = QXDBRow.GetFieldValueInt(ref dbr, "IsExistCreditCard") == 1,
                        IsExistChq = QXDBRow.GetFieldValueInt(ref dbr, "IsExistChq") == 1,
                        IsProcessed = false,
                        IsExistTransaction = isExistTransaction,
                        IsExistAdvance = isExistAdvance,
                        IsExistCreditLimit = QXDBRow.GetFieldValueDecimal(ref dbr, "debtlimit1") > decimal.Zero,
                    });
                }
            }
            dbr?.Close();
        }
        /// <summary>
        /// Fills EndBalanceList with the saved balance of each selected customer's latest period at
        /// or before the one preceding the start period. The list stays empty when StartDate falls
        /// in no period or the start period has no predecessor. In that case every opening balance
        /// is 0.
        /// </summary>
        private async Task LoadPrevPeriodStatesAsync()
        {
            EndBalanceList.Clear();

            // StartDate.Value relies on ProcessAsync having already checked StartDate for null.
            var optionPeriod = CompanyProfile.GetPeriodByDate(ProcessParameter.StartDate.Value);
            if (optionPeriod is null) return;

            string conditionSQLar = "1=1";

            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                conditionSQLar = ProcessParameter.ConditionList.MakeInOrEqSQL("arcode");
            }
            else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
            {
                conditionSQLar = $" arcode between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
            }

            // The predecessor is looked up by period number minus one.
            var OptionPrevPeriod = CompanyProfile.GetPeriodByNo(optionPeriod.Value.PeriodNo - 1);

            /* ----------------- 
               อ่าน Prev Period
               -----------------*/
            if (OptionPrevPeriod is not null)
            {
                using (var qxdb = new QXDB(ConnectionString, DBServerType))
                {
                    // The correlated max picks each customer's latest row up to the previous
                    // period, so a customer idle for several periods still carries a balance
                    // forward. For example, with rows for periods 2 and 5 and previous period 7,
                    // the period 5 row is loaded.
                    var sql = $"select arcode,periodno,endamount from bcarperiodstate where {conditionSQLar} and\n\t\t\t     periodno = (select max(c1.periodno) from bcarperiodstate c1 where c1.arcode = bcarperiodstate.arcode and c1.periodno <= {OptionPrevPeriod.Value.PeriodNo} )\n                 order by arcode,periodno desc";

                    var dbr = await qxdb.GetDataReaderAsync(sql);

                    if (dbr != null && dbr.HasRows)
                    {
                        while (await dbr.ReadAsync())
                        {
                            EndBalanceList.Add(new AREndBalanceItem
                            {
                                ArCode = QXDBRow.GetFieldValueString(ref dbr, "arcode"),
                                PeriodNo = QXDBRow.GetFieldValueInt(ref dbr, "periodno"),
                                EndAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "endamount")
                            });
                        }
                    }

                    dbr?.Close();
                }
            }
        }
    }
}
