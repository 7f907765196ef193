/*
 * Recalculates accounts-payable balances period by period for each selected AP code and writes the
 * results to bcapperiodstate, bcapdebttable and bcap. ProcessAsync builds the code filter and
 * loads the closing balances from before the start period into EndBalances. It then builds the
 * list of codes with activity flags in ProcessItems and snapshots the existing period and debt
 * rows. Each code then gets its own transaction, in which Calc runs once per period in ascending
 * order and appends to the shared PeriodStates list. Each period's begin amount chains from the
 * previous entry in that list, or from EndBalances. After the period rows are written, cheque and
 * advance totals update the bcap row. A failure rolls back only that code's work and processing
 * moves on to the next code.
 */
using QXLib.Extensions;
using QXLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
namespace MeldeTec
{
    public class APProcess : BCProcessWorker
    {
        /// <summary>
        /// Results for the AP code currently being processed, in ascending period order. The list
        /// is cleared at the start of each code and filled only by Calc, so chaining lookups never
        /// see another code's periods.
        /// </summary>
        List<APPeriodStateItem> PeriodStates = new List<APPeriodStateItem>();
        /// <summary>
        /// Closing balances from before the start period, at most one row per code and period from
        /// the load query. Filled by LoadPrevPeriodStatesAsync and read by GetEndPeriodBal, so the
        /// load must run before any Calc.
        /// </summary>
        List<APEndBalanceItem> EndBalances = new List<APEndBalanceItem>();
        /// <summary>
        /// Codes to process, filled by PrepareAPProcessAsync. After each code is handled, whether
        /// it succeeded or failed, its entry is replaced by a copy with IsProcessed set to true.
        /// </summary>
        QXImmutableList<APProcessItem> ProcessItems = new QXImmutableList<APProcessItem>();
        public override void InitialProcessName()
        {
            ProcessName = BCProcessName.APProcess;
            ProcessParameter.ProcessMode = BCDataProcessMode.Normal;
        }
        /// <summary>
        /// Returns the existing bcapperiodstate rows from startPeriod onward, limited by the same
        /// code filter as the run. ProcessAsync matches each computed period against these rows by
        /// code and period number, then either updates the matching row by RowOrder or inserts a
        /// new one.
        /// </summary>
        List<PeriodStateItem> GetPeriodStateItemList(int startPeriod)
        {
            var result = new List<PeriodStateItem>();
            // A single Condition value is folded into an empty ConditionList so that the list
            // branch below handles it. Once the list has an entry, later calls add nothing, so the
            // fold happens only once per run.
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count == 0 && !string.IsNullOrEmpty(ProcessParameter.Condition))
            {
                ProcessParameter.ConditionList.Add(ProcessParameter.Condition);
            }
            // Without a filter the where clause still needs a valid predicate, so "1=1" keeps the
            // appended "and" well formed and selects every code.
            string condLocal = "1=1";
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                // An explicit code list takes precedence over the start/stop range, and the range
                // applies only when both ends are set.
                condLocal = ProcessParameter.ConditionList.MakeInOrEqSQL("apcode", true);
            }
            else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
            {
                // Quotes in the range values are doubled so each value stays inside its SQL
                // literal. For example, A'B becomes 'A''B'.
                condLocal = $" apcode between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
            }
            using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
            {
                string sql = @"select roworder,apcode,periodno from bcapperiodstate with (nolock)
            where periodno >= @startPeriodNo and " + condLocal + " order by periodno,roworder";
                System.Data.Common.DbDataReader dbrRow = qxdb.GetDataReader(sql, new List<ValueTuple<string, object?>> { ("@startPeriodNo", startPeriod) });
                // When the reader is null or has no rows, the empty list is returned, and every
                // computed period is then inserted rather than updated.
                if (dbrRow != null && dbrRow.HasRows)
                {
                    while (dbrRow.Read())
                    {
                        result.Add(new PeriodStateItem
                        {
                            RowOrder = QXDBRow.GetFieldValueInt(ref dbrRow, "roworder"),
                            Code = QXDBRow.GetFieldValueString(ref dbrRow, "apcode")!,
                            PeriodNo = QXDBRow.GetFieldValueInt(ref dbrRow, "periodno")
                        });
                    }
                }
                // The reader is closed explicitly before the using block disposes the connection.
                if (dbrRow != null)
                {
                    dbrRow.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Same snapshot as GetPeriodStateItemList, but from bcapdebttable and with the currency
        /// code, because ProcessAsync matches debt rows on currency as well. It does not fold
        /// Condition itself, so it relies on the earlier fold in ProcessAsync.
        /// </summary>
        List<PeriodDebtItem> GetDebtTableItemList(int startPeriod)
        {
            var result = new List<PeriodDebtItem>();
            string condLocal = "1=1";
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                // DataRangeConditionSQL is set again here in the same "code" form that
                // ProcessAsync already built, while the local filter uses the "apcode" column of
                // the debt table.
                this.DataRangeConditionSQL = ProcessParameter.ConditionList.MakeInOrEqSQL("code", true);
                condLocal = ProcessParameter.ConditionList.MakeInOrEqSQL("apcode", true);
            }
            else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
            {
                this.DataRangeConditionSQL = $" code between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
                condLocal = $" apcode between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
            }
            using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
            {
                string sql = @"select roworder,apcode,periodno,currencycode from bcapdebttable with (nolock)
            where periodno >= @startPeriodNo and " + condLocal + " order by periodno,roworder";
                System.Data.Common.DbDataReader dbrRow = qxdb.GetDataReader(sql, new List<ValueTuple<string, object?>> { ("@startPeriodNo", startPeriod) });
                if (dbrRow != null && dbrRow.HasRows)
                {
                    while (dbrRow.Read())
                    {
                        result.Add(new PeriodDebtItem
                        {
                            RowOrder = QXDBRow.GetFieldValueInt(ref dbrRow, "roworder"),
                            Code = QXDBRow.GetFieldValueString(ref dbrRow, "apcode")!,
                            PeriodNo = QXDBRow.GetFieldValueInt(ref dbrRow, "periodno"),
                            CurrencyCode = QXDBRow.GetFieldValueString(ref dbrRow, "currencycode")!
                        });
                    }
                }
                if (dbrRow != null)
                {
                    dbrRow.Close();
                }
            }
            return result;
        }

        public override async Task ProcessAsync()
        {
            // The connection string and start date are required. Everything below derives the
            // start period and every date range from StartDate.
            ArgumentNullException.ThrowIfNull(ConnectionString, "Connection string is not configured.");
            ArgumentNullException.ThrowIfNull(ProcessParameter.StartDate, "Start date is not set.");
            // When no company period contains StartDate, StartPeriodNo keeps whatever value it
            // already had.
            var period = CompanyProfile.GetPeriodByDate(ProcessParameter.StartDate.Value);
            if (period != null)
            {
                this.StartPeriodNo = period.Value.PeriodNo;
            }
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count == 0 && !string.IsNullOrEmpty(ProcessParameter.Condition))
            {
                ProcessParameter.ConditionList.Add(ProcessParameter.Condition);
            }
            // The bcap table keys on "code", so this filter form is used by PrepareAPProcessAsync.
            // The period-state and debt-table queries build their own "apcode" form.
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                this.DataRangeConditionSQL = ProcessParameter.ConditionList.MakeInOrEqSQL("code", true);
            }
            else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
            {
                this.DataRangeConditionSQL = $" code between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
            }
            // Periods must be in ascending order, because Calc finds each period's begin amount
            // from results already computed for earlier periods.
            var periods = CompanyProfile.Periods.Where(p => p.PeriodNo >= StartPeriodNo).OrderBy(p => p.PeriodNo).ToList();
            // This must run before any Calc call, because GetEndPeriodBal reads the EndBalances it
            // fills when a code has no earlier computed period.
            await LoadPrevPeriodStatesAsync();
            await PrepareAPProcessAsync();
            // At least one company period must exist at or after StartPeriodNo. Otherwise Last()
            // throws before any code is processed.
            var lastPeriod = periods.Last();
            // Both snapshots are taken once, before any writes. Each code and period pair is
            // written only once per run, so an inserted row never needs to be found again.
            List<PeriodStateItem> periodStateItems = GetPeriodStateItemList(this.StartPeriodNo);
            List<PeriodDebtItem> debtTableItems = GetDebtTableItemList(this.StartPeriodNo);
            // One connection serves all codes, with a separate transaction per code. A failure for
            // one code therefore leaves the codes already committed untouched.
            using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
            {
                foreach (var item in ProcessItems.Values)
                {
                    await QXLog.AddLogAsync("Processing : " + item.ApCode + " ");
                    try
                    {
                        var periodStateTb = qxdb.GetMakeSQL("bcapperiodstate");
                        var debtTableTb = qxdb.GetMakeSQL("bcapdebttable");
                        qxdb.BeginTransaction();
                        // The list is cleared before each code, so begin amounts chain only within
                        // that code's own periods.
                        PeriodStates.Clear();
                        APPeriodStateItem? lastPeriodState = null;
                        // Codes with no documents since the start period skip recalculation, so
                        // their existing period and debt rows stay as they are. Only the cheque
                        // and advance step can still touch them.
                        if (item.IsExistTransaction)
                        {
                            foreach (var periodItem in periods)
                            {
                                // Each Calc call is awaited in turn, because each period reads the
                                // PeriodStates entries that earlier periods added.
                                await Calc(qxdb, item.ApCode, periodItem);
                            }
                            // Only periods that Calc kept, meaning non-empty ones, appear here. A
                            // period with no activity therefore gets no row written or updated.
                            foreach (var result in PeriodStates)
                            {
                                periodStateTb.Clear();
                                periodStateTb.Add("apcode", result.ApCode);
                                periodStateTb.Add("periodno", result.PeriodNo);
                                periodStateTb.Add("beginamount", result.BeginAmount);
                                periodStateTb.Add("endamount", result.EndAmount);
                                periodStateTb.Add("debtamount", result.DebtAmount);
                                periodStateTb.Add("debitamount", result.DebitNoteAmt);
                                periodStateTb.Add("cnamount", result.CNAmt);
                                periodStateTb.Add("paymentamount", result.PaymentAmount);
                                periodStateTb.Add("advanceamt", result.AdvanceAmt);
                                periodStateTb.Add("advanceretamt", result.AdvanceRetAmt);
                                periodStateTb.Add("advanceuseamt", result.AdvanceUseAmt);
                                // Existing rows are matched case-insensitively on code and exactly
                                // on period number. A match is updated in place through its
                                // roworder, and otherwise a new row is inserted.
                                var existingPeriodState = periodStateItems.FirstOrDefault(p => string.Equals(p.Code, result.ApCode, StringComparison.OrdinalIgnoreCase) && p.PeriodNo == result.PeriodNo);
                                if (existingPeriodState != null)
                                {
                                    await periodStateTb.ExecUpdateAsync($"roworder = {existingPeriodState.RowOrder}").ConfigureAwait(false);
                                }
                                else
                                {
                                    await periodStateTb.ExecInsertAsync().ConfigureAwait(false);
                                }
                                // The debt table stores the period's end amount as the debt, with
                                // both cheque columns reset to zero, always in the company's home
                                // currency.
                                debtTableTb.Clear();
                                debtTableTb.Add("apcode", result.ApCode);
                                debtTableTb.Add("periodno", result.PeriodNo);
                                debtTableTb.Add("debtamount", result.EndAmount);
                                debtTableTb.Add("chqonhand", 0.0m);
                                debtTableTb.Add("chqreturn", 0.0m);
                                debtTableTb.Add("currencycode", CompanyProfile.HCurrencyCode);
                                // The currency also has to match. If a row for the same code and
                                // period exists only in another currency, it is left alone and a
                                // home-currency row is inserted.
                                var existingDebtTableItem = debtTableItems.FirstOrDefault(p => string.Equals(p.Code, result.ApCode, StringComparison.OrdinalIgnoreCase) && p.PeriodNo == result.PeriodNo && string.Equals(p.CurrencyCode, CompanyProfile.HCurrencyCode, StringComparison.OrdinalIgnoreCase));
                                if (existingDebtTableItem != null)
                                {
                                    await debtTableTb.ExecUpdateAsync($"roworder = {existingDebtTableItem.RowOrder}").ConfigureAwait(false);
                                }
                                else
                                {
                                    await debtTableTb.ExecInsertAsync().ConfigureAwait(false);
                                }
                            }
                            // bcap.debtamount takes the end amount of the last non-empty period
                            // computed. The "debtamount <> @endamount" condition skips the write
                            // when the value is already equal.
                            if (PeriodStates.Any())
                            {
                                lastPeriodState = PeriodStates.Last();
                                await qxdb.ExeSQLCommandAsync("update bcap set debtamount = @endamount where code = @apcode and debtamount<> @endamount",
                                new List<(string key, dynamic? value)>
                                {
                                    ("@endamount", lastPeriodState.EndAmount),
                                    ("@apcode", item.ApCode)
                                }).ConfigureAwait(false);
                            }
                        }
                        // updateClause stays empty unless the code has cheques or advances, and
                        // the bcap update below runs only when it is set.
                        var updateClause = "";
                        decimal chqInAmt = 0m;
                        decimal chqInPass = 0m;
                        decimal chqInCancel = 0m;
                        decimal advanceAmt = 0m;
                        decimal advanceRetAmt = 0m;
                        decimal advanceUseAmt = 0m;
                        if (item.IsExistChq || item.IsExistAdvance)
                        {
                            // Cheque totals count documents dated up to the stop date of the last
                            // period. Advance totals add up bcapperiodstate rows across every
                            // period for the code. Each subquery is wrapped in isnull so that no
                            // activity reads as 0.
                            var dbrChq = await qxdb.GetDataReaderAsync(@"select
                         isnull((select sum(amount) from bcchqout with (nolock) where bcchqout.paymentdate <= @stopperiodate and apcode = a.code),0) as chqinamt
                        ,isnull((select sum(chqamount) from bcchqoutpasssub with (nolock) where bcchqoutpasssub.docdate <= @stopperiodate and apcode = a.code),0) as chqinpass
                        ,isnull((select sum(chqamount) from bcchqoutcancelsub with (nolock) where bcchqoutcancelsub.docdate <= @stopperiodate and apcode = a.code and CancelStatus = 0),0) as chqincancel
                        ,isnull((select sum(advanceamt) from BCAPPERIODSTATE with (nolock) where apcode = a.code),0) as advanceAmt
                        ,isnull((select sum(advanceretamt) from BCAPPERIODSTATE with (nolock) where apcode = a.code),0) as advanceRetAmt
                        ,isnull((select sum(advanceuseamt) from BCAPPERIODSTATE with (nolock) where apcode = a.code),0) as advanceUseAmt
                        from bcap a where a.code = @apcode", new List<(string key, dynamic? value)> { ("@apcode", item.ApCode), ("@stopperiodate", lastPeriod.StopDate) }).ConfigureAwait(false);
                            if (dbrChq != null && dbrChq.HasRows)
                            {
                                if (await dbrChq.ReadAsync())
                                {
                                    chqInAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqinamt");
                                    chqInPass = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqinpass");
                                    chqInCancel = QXDBRow.GetFieldValueDecimal(ref dbrChq, "chqincancel");
                                    advanceAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "advanceAmt");
                                    advanceRetAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "advanceRetAmt");
                                    advanceUseAmt = QXDBRow.GetFieldValueDecimal(ref dbrChq, "advanceUseAmt");
                                }
                            }
                            if (dbrChq != null)
                            {
                                dbrChq.Close();
                            }
                            // Cheques on hand are issued minus passed minus cancelled, and
                            // returned cheques are the cancelled ones. For example, issued 1000,
                            // passed 600 and cancelled 100 give chqonhand 300 and chqreturn 100.
                            // Earnest is advances minus returned and used: 500 - (100 + 150) =
                            // 250.
                            updateClause = @"chqonhand = @chqinamt-@chqinpass-@chqincancel
                            , chqreturn = @chqincancel
                            , earnestamount = @advanceamt-(@advanceretamt+@advanceuseamt)";
                        }
                        if (lastPeriodState == null)
                        {
                            lastPeriodState = new APPeriodStateItem
                            {
                                ApCode = item.ApCode,
                                PeriodNo = lastPeriod.PeriodNo,
                                EndAmount = 0,
                                AdvanceAmt = 0m,
                                AdvanceRetAmt = 0m,
                                AdvanceUseAmt = 0m
                            };
                        }
                        if (!string.IsNullOrEmpty(updateClause))
                        {
                            await qxdb.ExeSQLCommandAsync($@"update bcap set {updateClause} where code = @apcode",
                            new List<(string key, dynamic? value)>
                            {
                                ("@apcode", item.ApCode),
                                ("@chqinamt",chqInAmt),
                                ("@chqinpass",chqInPass),
                                ("@chqincancel",chqInCancel),
                                ("@advanceamt",advanceAmt),
                                ("@advanceretamt",advanceRetAmt),
                                ("@advanceuseamt",advanceUseAmt),
                            }).ConfigureAwait(false);
                        }
                        // Commit makes this code's period rows, debt rows and bcap updates durable
                        // together.
                        qxdb.Commit();
                        lastPeriodState = null;
                    }
                    catch (Exception ex)
                    {
                        // Rollback discards only this code's writes. The error is logged and the
                        // loop continues with the next code.
                        qxdb.Rollback();
                        await QXLog.AddLogAsync("Error during AP processing " + item.ApCode + ": " + ex.Message);
                    }
                    // The replacement copy marks the item as processed even when its transaction
                    // was rolled back.
                    ProcessItems.Replace(item, item with { IsProcessed = true });
                }
            }
        }
        /// <summary>
        /// Computes one code's figures for one period and appends them to PeriodStates unless the
        /// period is empty. Document amounts are converted to home currency and rounded before
        /// being summed. The begin amount comes from the latest earlier computed period, or else
        /// from the pre-start balances.
        /// </summary>
        async Task Calc(QXDB qxdb, string apcode, PeriodItem period)
        {
            // Each subquery sums round(amount × exchange rate, AmountPoint), with a missing rate
            // treated as 1.0. For example, 100.004 at rate 1.0 with AmountPoint 2 adds 100.00.
            // bcpaymentsub rows are split by billtype: 2 goes to paymentamtdec, 8 to
            // advanceuseamt, and any type other than 2, 5 or 8 goes to paymentamtinc. Only active
            // codes (activestatus = 1) return a row.
            string sql = $@"select roworder,code,debtamount
            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from BCAPInvbalance with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and  BCAPInvbalance.apcode = bcap.code group by apcode) as forwardBal
            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from BCAPinvoice  with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and  (billtype=1 or billtype=3) and grirbillstatus <> 1 and bcapinvoice.apcode = bcap.code group by apcode) as creditpurchase
            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from BCAPOtherDebt with (nolock) where  docdate between @startDate and @stopDate and iscancel=0  and BCAPOtherDebt.apcode = bcap.code group by apcode) as otherdebtamt
            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from BCDebitNote2 with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and BCDebitNote2.apcode = bcap.code group by apcode) as dnamt
            ,(select sum(round(netdebtamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from BCStkRefund with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and BCStkRefund.apcode = bcap.code and billtype<>2 and returnmoney = 0 group by apcode) as cnamt

            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint})) from bcpaymentsub2 with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and bcpaymentsub2.billtype <> 2 and bcpaymentsub2.apcode = bcap.code group by apcode) as writeoffamt
            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint})) from bcpaymentsub2 with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and bcpaymentsub2.billtype = 2 and  bcpaymentsub2.apcode = bcap.code group by apcode) as writeoffamtcn

            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint})) from bcpaymentsub with (nolock) where  docdate between @startDate and @stopDate and (billtype<> 2 and billtype<> 8 and billtype<>5) and iscancel=0 and bcpaymentsub.apcode = bcap.code group by apcode) as paymentamtinc
            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint})) from bcpaymentsub with (nolock) where  docdate between @startDate and @stopDate and billtype = 2 and iscancel=0 and bcpaymentsub.apcode = bcap.code group by apcode) as paymentamtdec

            ,(select sum(round(netamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint}))from bcapdepositspecial with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and bcapdepositspecial.apcode = bcap.code group by apcode) as advanceamt
            ,(select sum(round(netamount*isnull(Exchangerate,1.0),{CompanyProfile.AmountPoint})) from bcapreturndepspecial with (nolock) where  docdate between @startDate and @stopDate and iscancel=0 and bcapreturndepspecial.apcode = bcap.code group by apcode) as advanceretamt
            ,(select sum(round(payamount*isnull(invExchangerate,1.0),{CompanyProfile.AmountPoint})) from bcpaymentsub with (nolock) where  docdate between @startDate and @stopDate and (billtype= 8) and iscancel=0 and bcpaymentsub.apcode = bcap.code group by apcode) as advanceuseamt
            from bcap where activestatus =1 and code=@apCode order by code ";

            var dbr = await qxdb.GetDataReaderAsync(sql, new List<ValueTuple<string, object?>> {
                 ("@startDate", period.StartDate)
                ,("@stopDate", period.StopDate)
                ,("@apCode", apcode) }).ConfigureAwait(false);
            if (dbr != null && dbr.HasRows)
            {
                while (await dbr.ReadAsync())
                {
                    var result = new APPeriodStateItem
                    {
                        ApCode = QXDBRow.GetFieldValueString(ref dbr, "Code")!,
                        PeriodNo = period.PeriodNo,
                        ForwardBal = QXDBRow.GetFieldValueDecimal(ref dbr, "forwardBal"),
                        CreditPurchase = QXDBRow.GetFieldValueDecimal(ref dbr, "creditpurchase"),
                        OtherAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "otherdebtamt"),
                        DebitNoteAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "dnamt"),
                        CNAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "cnamt"),
                        WriteoffAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "writeoffamt"),
                        WriteoffAmtCN = QXDBRow.GetFieldValueDecimal(ref dbr, "writeoffamtcn"),
                        PaymentAmtInc = QXDBRow.GetFieldValueDecimal(ref dbr, "paymentamtinc"),
                        PaymentAmtDec = QXDBRow.GetFieldValueDecimal(ref dbr, "paymentamtdec"),
                        AdvanceAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "advanceamt"),
                        AdvanceRetAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "advanceretamt"),
                        AdvanceUseAmt = QXDBRow.GetFieldValueDecimal(ref dbr, "advanceuseamt"),
                    };
                    // Only a period that IsEmptyPeriod rejects is kept. A later period then chains
                    // across the gap from the latest non-empty period before it.
                    if (!result.IsEmptyPeriod())
                    {
                        // This looks for a computed period at or before the previous period
                        // number, so a gap is bridged. For example, with entries for periods 3 and
                        // 5, period 7 begins from period 5's end amount.
                        if (TryGetPeriodStateItem(result.ApCode, period.PeriodNo - 1, out var prevPeriodState) && prevPeriodState != null)
                        {
                            result.BeginAmount = prevPeriodState.EndAmount;
                        }
                        else
                        {
                            // With no earlier period computed in this run, the balance comes from
                            // EndBalances as of the period before, or 0 when none is loaded.
                            result.BeginAmount = GetEndPeriodBal(result.ApCode, period.PeriodNo, -1);
                        }
                        // Example: begin 1000, forward 0, purchase 500, debit note 50, other 0,
                        // payment decrease 20, write-off CN 0, credit note 30, write-off 10 and
                        // payment 400 give 1000 + 550 + 20 - 440 = 1130.
                        result.EndAmount = result.BeginAmount + (result.ForwardBal + result.CreditPurchase + result.DebitNoteAmt + result.OtherAmt) + (result.PaymentAmtDec + result.WriteoffAmtCN) - (result.CNAmt + result.WriteoffAmt + result.PaymentAmtInc);
                        PeriodStates.Add(result);
                    }
                }
            }
            if (dbr != null)
            {
                dbr.Close();
            }
        }

        /// <summary>
        /// Returns true with the last PeriodStates entry for the code whose period is at or before
        /// periodNo. Calc appends in ascending order, so that entry is the latest qualifying
        /// period. The comparison on code ignores case.
        /// </summary>
        bool TryGetPeriodStateItem(string apCode, int periodNo, out APPeriodStateItem? item)
        {
            item = null;
            if (PeriodStates == null || PeriodStates.Count == 0)
            {
                return false;
            }
            var anyItem = PeriodStates.Any(p => string.Compare(p.ApCode, apCode, StringComparison.OrdinalIgnoreCase) == 0 && p.PeriodNo <= periodNo);
            if (anyItem)
            {
                item = PeriodStates.LastOrDefault(p => string.Compare(p.ApCode, apCode, StringComparison.OrdinalIgnoreCase) == 0 && p.PeriodNo <= periodNo);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds offset to periodNo to get the target period, so period 7 with offset -1 looks at
        /// period 6. It returns the first EndBalances entry for the code at or before that target,
        /// or 0 when none exists or the list is empty.
        /// </summary>
        decimal GetEndPeriodBal(string apCode, int periodNo, int offset)
        {
            if (EndBalances == null || EndBalances.Count == 0)
            {
                return 0;
            }
            int targetPeriodNo = periodNo + offset;
            var endBalanceItem = EndBalances.FirstOrDefault(e => string.Compare(e.ApCode, apCode, StringComparison.OrdinalIgnoreCase) == 0 && e.PeriodNo <= targetPeriodNo);
            if (endBalanceItem != null)
            {
                return endBalanceItem.EndAmount;
            }
            return 0;
        }
        /// <summary>
        /// Rebuilds ProcessItems with one entry per bcap code that passes DataRangeConditionSQL, in
        /// code order. Each entry carries flags saying whether the code has documents, cheques or
        /// advances, and these flags decide which steps ProcessAsync runs for it.
        /// </summary>
        async Task PrepareAPProcessAsync()
        {
            ProcessItems.Clear();
            // If StartDate falls in no company period, DateTime.MinValue stays as the start date,
            // so every document date counts toward the flags.
            DateTime? startDate = DateTime.MinValue;
            var period = CompanyProfile.GetPeriodByDate(ProcessParameter.StartDate!.Value);
            if (period != null)
            {
                startDate = period.Value.StartDate;
            }
            // DataRangeConditionSQL is expected to have been set by ProcessAsync beforehand. When
            // it is null, every bcap code is listed.
            var condLocal = this.DataRangeConditionSQL ?? "1=1";
            // Each flag column is 1 when at least one matching row exists, and NULL otherwise. The
            // advance flags look at period-state rows of any period, not just those after the
            // start date.
            string sql = @$"select roworder as id, code
        ,0 as IsExistCreditCard
        ,(select 1 where exists(select 1 from BCCHQOUT where BCCHQOUT.apcode = bcap.code and PaymentDate >= @startDate)) as IsExistChq
        ,(select 1 where exists(select 1 from BCAPINVOICE where iscancel=0 and BCAPINVOICE.apcode = bcap.code and docdate >= @startDate)) as IsExistPurchaseInvoice
        ,(select 1 where exists(select 1 from BCAPINVBALANCE where iscancel=0 and BCAPINVBALANCE.apcode = bcap.code and docdate >= @startDate )) as IsExistInvBalance
        ,(select 1 where exists(select 1 from BCAPOTHERDEBT where iscancel=0 and BCAPOTHERDEBT.apcode = bcap.code and docdate >= @startDate)) as IsExistOtherDebt
        ,(select 1 where exists(select 1 from BCDEBITNOTE2 where iscancel=0 and BCDEBITNOTE2.apcode = bcap.code and docdate >= @startDate)) as IsExistDebitNote
        ,(select 1 where exists(select 1 from BCSTKREFUND where iscancel=0 and BCSTKREFUND.apcode = bcap.code and docdate >= @startDate)) as IsExistCreditNote
        ,(select 1 where exists(select 1 from BCPAYMENTSUB2 where iscancel=0 and BCPAYMENTSUB2.apcode = bcap.code and docdate >= @startDate)) as IsExistWriteOff
        ,(select 1 where exists(select 1 from BCPAYMENTSUB where iscancel=0 and BCPAYMENTSUB.apcode = bcap.code and docdate >= @startDate )) as IsExistPayment
        ,(select 1 where exists(select 1 from BCAPPERIODSTATE where apcode = bcap.code and advanceamt <> 0)) as IsExistAdvance
        ,(select 1 where exists(select 1 from BCAPPERIODSTATE where apcode = bcap.code and advanceretamt <> 0)) as IsExistAdvanceRetAmt
        ,(select 1 where exists(select 1 from BCAPPERIODSTATE where apcode = bcap.code and advanceuseamt <> 0)) as IsExistAdvanceUseAmt
        from bcap where  " + condLocal + " order by code";
            using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
            {
                System.Data.Common.DbDataReader dbr = await qxdb.GetDataReaderAsync(sql, new List<ValueTuple<string, object?>> {
                ("@startDate", startDate),
                }).ConfigureAwait(false);
                if (dbr != null && dbr.HasRows)
                {
                    while (await dbr.ReadAsync())
                    {
                        // A document of any of these seven kinds dated on or after the start date
                        // makes the code eligible for period recalculation.
                        var existTransaction = (QXDBRow.GetFieldValueInt(ref dbr, "IsExistPurchaseInvoice") == 1
                            || QXDBRow.GetFieldValueInt(ref dbr, "IsExistInvBalance") == 1
                            || QXDBRow.GetFieldValueInt(ref dbr, "IsExistOtherDebt") == 1
                            || QXDBRow.GetFieldValueInt(ref dbr, "IsExistDebitNote") == 1
                            || QXDBRow.GetFieldValueInt(ref dbr, "IsExistCreditNote") == 1
                            || QXDBRow.GetFieldValueInt(ref dbr, "IsExistWriteOff") == 1
                            || QXDBRow.GetFieldValueInt(ref dbr, "IsExistPayment") == 1);
                        // Advances given, returned or used in any stored period trigger the
                        // earnest-amount update, together with the cheque flag.
                        var existAdvance = (QXDBRow.GetFieldValueInt(ref dbr, "IsExistAdvance") == 1
                             || QXDBRow.GetFieldValueInt(ref dbr, "IsExistAdvanceRetAmt") == 1
                             || QXDBRow.GetFieldValueInt(ref dbr, "IsExistAdvanceUseAmt") == 1);
                        var item = new APProcessItem
                        {
                            Id = QXDBRow.GetFieldValueInt(ref dbr, "id"),
                            ApCode = QXDBRow.GetFieldValueString(ref dbr, "code")!,
                            IsExistChq = QXDBRow.GetFieldValueInt(ref dbr, "IsExistChq") == 1,
                            IsProcessed = false,
                            IsExistTransaction = existTransaction,
                            IsExistAdvance = existAdvance
                        };
                        ProcessItems.Add(item);
                    }
                }
                if (dbr != null)
                {
                    dbr.Close();
                }
            }
        }
        /// <summary>
        /// Fills EndBalances with each filtered code's stored row at the latest period at or before
        /// the one before the start period. Calc falls back on these amounts when a code has no
        /// earlier computed period.
        /// </summary>
        async Task LoadPrevPeriodStatesAsync()
        {
            EndBalances.Clear();
            var period = CompanyProfile.GetPeriodByDate(ProcessParameter.StartDate!.Value);
            // When StartDate lies in no company period, nothing is loaded, and fallback begin
            // amounts become 0.
            if (period == null)
            {
                return;
            }
            string filterApCodeSQL = "1=1";
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                filterApCodeSQL = ProcessParameter.ConditionList.MakeInOrEqSQL("apcode", true);
            }
            else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
            {
                filterApCodeSQL = $" apcode between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
            }
            // When the start period is the first company period, there is no previous period, so
            // EndBalances stays empty and begin amounts start at 0.
            var prevPeriod = CompanyProfile.GetPeriodByNo(period.Value.PeriodNo - 1);
            if (prevPeriod != null)
            {
                using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
                {
                    // The correlated max(periodno) keeps, for each code, only the row at its
                    // latest period up to the previous period number. A code whose last stored
                    // period is 3, with a previous period of 6, gets period 3's end amount.
                    var sql = $@"select apcode,periodno,endamount from bcapperiodstate where {filterApCodeSQL} and
			     periodno = (select max(c1.periodno) from bcapperiodstate c1 where c1.apcode = bcapperiodstate.apcode and c1.periodno <= {prevPeriod.Value.PeriodNo} )";
                    System.Data.Common.DbDataReader dbr = await qxdb.GetDataReaderAsync(sql);
                    if (dbr != null && dbr.HasRows)
                    {
                        while (await dbr.ReadAsync())
                        {
                            EndBalances.Add(new APEndBalanceItem
                            {
                                ApCode = QXDBRow.GetFieldValueString(ref dbr, "apcode")!,
                                PeriodNo = QXDBRow.GetFieldValueInt(ref dbr, "periodno"),
                                EndAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "endamount")
                            });
                        }
                    }
                    if (dbr != null)
                    {
                        dbr.Close();
                    }
                }
            }
        }
    }
}
