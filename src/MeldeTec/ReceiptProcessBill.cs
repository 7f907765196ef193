/*
 * Applies posted receipt lines to the receivables data, one line at a time. The run selects
 * non-cancelled BCReceiptSub1 rows in the requested document range and signs each payment by its
 * transaction state. For each line it builds a batch of UPDATE/INSERT statements: the bill's
 * balance, the referenced BCReceipt2 or BCPaybillSub, the customer's BCARDebtTable and BCAR rows.
 * It runs that batch in its own transaction, so a failing line is rolled back and logged while the
 * others still commit. Pay bills touched by lines are queued and their status is recalculated in
 * groups of up to ten inside later line transactions.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using QXLib;
using QXLib.Extensions;


namespace MeldeTec
{
    public class ReceiptProcessBill : BCProcessWorker
    {

        public override void InitialProcessName()
        {
            this.ProcessName = BCProcessName.ReceiptProcessBill;
        }

        public override async Task ProcessAsync()
        {
            // A missing connection string stops the run before any range is built or any query is
            // made.
            ArgumentNullException.ThrowIfNull(this.ConnectionString, "Connection string is not configured.");


            // Build the document range condition
            String rangeCondition = "";
            // Stays null unless a start/stop range is given, so the list-based condition runs
            // without parameters.
            List<(string, object)>? rangeParams = null;
            // Prefer the condition list; otherwise wrap the plain Condition into ConditionList.
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count == 0 && !string.IsNullOrEmpty(ProcessParameter.Condition))
            {
                ProcessParameter.ConditionList = new List<string> { ProcessParameter.Condition };
            }
            if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
            {
                // Generate SQL condition from ConditionList using QXSQLHelper
                this.DataRangeConditionSQL = ProcessParameter.ConditionList.MakeInOrEqSQL("docno");
                // The same generated clause serves both as the stored DataRangeConditionSQL and as
                // the query filter below.
                rangeCondition = ProcessParameter.ConditionList.MakeInOrEqSQL("docno");
            }
			else if (!string.IsNullOrEmpty(ProcessParameter.StartCondition) && !string.IsNullOrEmpty(ProcessParameter.StopCondition))
			{
				// DataRangeConditionSQL keeps a literal form with single quotes doubled, so a
				// start value A'1 becomes 'A''1'.
				this.DataRangeConditionSQL = $" docno between '{ProcessParameter.StartCondition.Replace("'", "''")}' and '{ProcessParameter.StopCondition.Replace("'", "''")}'";
				// The receipt query itself uses the parameterized form, bound through rangeParams
				// on the next line.
				rangeCondition = " docno between @startcondition and @stopcondition";
				rangeParams = [("@startcondition", ProcessParameter.StartCondition), ("@stopcondition", ProcessParameter.StopCondition)];
            }
            if (!String.IsNullOrEmpty(rangeCondition))
            {
                // The query already has "where iscancel = 0", so the range is appended with "and";
                // with no range, every non-cancelled line is read.
                rangeCondition = " and " + rangeCondition;
            }
            // The comparison ignores case, so "Champ" or "CHAMP" also selects this mode; a missing
            // config value compares as unequal and gives false.
            bool isChamp =  String.Compare(BCProcessParamters.GetConfigValue("RunningMode"), "champ", true) == 0;

            using QXDB qxdb = new QXDB(this.ConnectionString, this.DBServerType);
            await QXLog.AddLog($"Starting {ProcessName} process...");
            // Query receipt payment details from BCReceiptSub1
            List<ReceiptLineItem> receiptLines = [];
            // Ordering by roworder makes lines, and their pay bill queue entries, follow entry
            // order.
            DbDataReader? dbr1 = await qxdb.GetDataReaderAsync(@"select invoiceno,docno,docdate,arcode,payamount,transstate,billtype,debtlimitreturn,refno,reftype
                    ,homeamount1,homeamount2,exchangeprofit,invcurrency,invexchangerate
                    from bcreceiptsub1 with (nolock) where iscancel = 0 " + rangeCondition + " order by roworder", rangeParams).ConfigureAwait(false);
            // A null reader or an empty result leaves receiptLines empty, and the loop below does
            // nothing.
            if (dbr1 != null && dbr1.HasRows)
                {
                    while (await dbr1.ReadAsync())
                    {
receiptLines.Add(new ReceiptLineItem
                    {
                        InvoiceNo = QXDBRow.GetFieldValueString(ref dbr1, "invoiceno"),
                        DocNo = QXDBRow.GetFieldValueString(ref dbr1, "docno"),
                        DocDate = QXDBRow.GetFieldValueDateNull(ref dbr1, "docdate"),
                        ARCode = QXDBRow.GetFieldValueString(ref dbr1, "arcode"),
                        PayAmount = QXDBRow.GetFieldValueDecimal(ref dbr1, "payamount"),
                        TransState = QXDBRow.GetFieldValueInt(ref dbr1, "transstate"),
                        BillType = QXDBRow.GetFieldValueInt(ref dbr1, "billtype"),
                        DebtLimitReturn = QXDBRow.GetFieldValueDecimal(ref dbr1, "DebtLimitReturn"),
                        RefNo = QXDBRow.GetFieldValueString(ref dbr1, "RefNo"),
                        RefType = QXDBRow.GetFieldValueInt(ref dbr1, "RefType"),
                        HomeAmount1 = QXDBRow.GetFieldValueDecimal(ref dbr1, "homeamount1"),
                        HomeAmount2 = QXDBRow.GetFieldValueDecimal(ref dbr1, "homeamount2"),
                        ExchangeProfit = QXDBRow.GetFieldValueDecimal(ref dbr1, "exchangeprofit"),
                        InvCurrency = QXDBRow.GetFieldValueString(ref dbr1, "invcurrency"),
                        InvExchangeRate = QXDBRow.GetFieldValueDecimal(ref dbr1, "invexchangerate"),
							});
						}
					}

				// The reader is closed before the loop issues further commands on the same QXDB
				// connection.
				dbr1?.Close();
				// Distinct RefNo values of RefType 0 lines whose BCPaybill status still needs
				// recalculating; drained ten per line transaction.
				List<string> toProcessPayBillList = new List<string>();
            foreach (ReceiptLineItem receiptItem in receiptLines)
            {
                // TransState 0 gives -1; any other value, null included, gives +1. A 500 payment
                // with state 0 adds -500 to the bill balance.
                int addSign = receiptItem.TransState == 0 ? -1 : 1;
                decimal payAmount = receiptItem.PayAmount ?? 0;
                decimal homeAmount1 = receiptItem.HomeAmount1 ?? 0;
                // Reverse mode forces +1, adding the amount back instead of taking it off.
                if (ProcessParameter.ProcessMode == BCDataProcessMode.Reverse)
                {
                    addSign = 1;
                }
                payAmount = payAmount * addSign;
                homeAmount1 = homeAmount1 * addSign;


                // DocDate must be set: the null-forgiving access throws for a null date, and this
                // step runs outside the per-line try. A date with no matching period gives a null
                // @periodno.
                PeriodItem? period = CompanyProfile.GetPeriodByDate(receiptItem.DocDate!.Value);

                List<string> sqlList = new List<string>();
                // One parameter list is shared by every statement in this line's batch, whether or
                // not a statement uses each name.
                List<(string, object)> sqlParams = [
                    ("@invoiceno", receiptItem.InvoiceNo),
                    ("@refno", receiptItem.RefNo),
                    ("@reftype", receiptItem.RefType),
                    ("@billtype", receiptItem.BillType),
                    ("@arcode", receiptItem.ARCode),
                    ("@payamount", payAmount),
                    ("@homeamount1", homeAmount1),
                    ("@currency", CompanyProfile.HCurrencyCode),
                    ("@periodno", period?.PeriodNo)
                    ];

                // Both branches add the same statement for each BillType. A BillType outside 0–4,
                // or null, adds no bill balance update.
                if (isChamp)
			    {
					if (receiptItem.BillType == 0) // Invoice
					{
						// The BillBalance <> BillBalance + @payamount test makes a zero amount
						// match no row.
						sqlList.Add("UPDATE BCARInvoice SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 1) // InvBalance
					{
						sqlList.Add("UPDATE BCARInvBalance SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 2) // CreditNote
					{
						sqlList.Add("UPDATE BCCreditNote SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 3) // DebitNote
					{
						sqlList.Add("UPDATE BCDebitNote1 SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 4) // OtherDebt
					{
						sqlList.Add("UPDATE BCAROtherDebt SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
				}
				else
				{
					if (receiptItem.BillType == 0) // Invoice
					{
						sqlList.Add("UPDATE BCARInvoice SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 1) // InvBalance
					{
						sqlList.Add("UPDATE BCARInvBalance SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 2) // CreditNote
					{
						sqlList.Add("UPDATE BCCreditNote SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 3) // DebitNote
					{
						sqlList.Add("UPDATE BCDebitNote1 SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
					else if (receiptItem.BillType == 4) // OtherDebt
					{
						sqlList.Add("UPDATE BCAROtherDebt SET BillBalance = BillBalance + @payamount WHERE DocNo = @invoiceno and BillBalance <> (BillBalance + @payamount)");
					}
				}

                    // Update the referenced document according to RefType
                    if (!String.IsNullOrEmpty(receiptItem.RefNo))
                    {
                        // For RefType 1, the document is first reopened (status 0) and its invoice
                        // balance adjusted. It is then closed again if the non-cancelled state-0
                        // payments now cover TotalAmount. This order makes the status reflect the
                        // new totals.
                        if (receiptItem.RefType == 1)
                        {
                            sqlList.Add("UPDATE BCReceipt2 SET BillStatus = 0 WHERE DocNo = @refno");
					    sqlList.Add(@"UPDATE BCReceiptSub2 SET InvBalance = InvBalance + @payamount
                                WHERE DocNo = @refno AND InvoiceNo = @invoiceno AND BillType = @billtype");

                        sqlList.Add(@"UPDATE BCReceipt2 SET BillStatus = 1 WHERE DocNo = @refno
                                AND TotalAmount <= IsNull((SELECT Sum(PayAmount) FROM BCReceiptSub1 WHERE RefNo = BCReceipt2.DocNo
                                AND InvoiceNo = @invoiceno and  RefType = @reftype  AND TransState = 0 AND IsCancel = 0),0.0)");
                    }
                        else if (receiptItem.RefType == 0)
                        {

                            // Each pay bill is queued once, however many lines point to it.
                            if (!toProcessPayBillList.Any(x => x == receiptItem.RefNo))
                            {
                                // Add to BCPayBill list for later status update
                                toProcessPayBillList.Add(receiptItem.RefNo);
						}


					    // The pay bill's per-invoice balance moves by the same signed amount as
					    // the bill itself.
					    sqlList.Add(@"UPDATE BCPaybillSub SET PayBalance = PayBalance + @payamount
                                WHERE DocNo = @refno AND InvoiceNo = @invoiceno AND BillType = @billtype");

					}
				}


				// The existence check reads outside this line's transaction, keyed by customer,
				// home currency and period.
				bool isExistArDebtHomeRow = false;
				//Check exists home row whether exists for new insert choose
				using (var dbr2 = await qxdb.GetDataReaderAsync(@"select 1 where exists(select 1 from BCARDebtTable with (nolock) where ArCode=@arcode
                            and CurrencyCode=@currency
                            and PeriodNo=@periodno)", [
                     ("@arcode", receiptItem.ARCode),
                     ("@currency", CompanyProfile.HCurrencyCode),
                     ("@periodno", period?.PeriodNo)
                     ]).ConfigureAwait(false))
				{ 
                    if (dbr2 != null && dbr2.HasRows)
                    {
                        isExistArDebtHomeRow = true;
                    }
                } 


                // Check if the BCARDebtTable row exists, if exists update, otherwise insert
                if (isExistArDebtHomeRow)
				{
					// An existing home-currency row for the period is adjusted by the signed home
					// amount.
					sqlList.Add("UPDATE BCARDebtTable SET DebtAmount = DebtAmount + @homeamount1 WHERE ArCode = @arcode AND CurrencyCode = @currency AND PeriodNo = @periodno");

				}
				else
				{

					// With no row yet, the signed home amount becomes the opening DebtAmount.
					sqlList.Add("INSERT INTO BCARDebtTable(ArCode,CurrencyCode,DebtAmount,PeriodNo) VALUES (@arcode, @currency, @homeamount1, @periodno)");
				}

                // Update BCAR last contact and payment dates
                if (receiptItem.BillType != 8)
                {
		            // The date is passed as yyyy-MM-dd text; a null DocDate would fall back to the
		            // current time.
		            string strLastSaleDate = CYTEVIO.QXDate.FormatDateForSQL((DateTime)(receiptItem.DocDate != null ? receiptItem.DocDate : DateTime.Now));
                    // @lastdate is added only here, since only the BCAR statements in this block
                    // use it.
                    sqlParams.Add(("@lastdate", strLastSaleDate));
                    if (isChamp)
			        {
	                    // In champ mode only the contact and pay dates change; BCAR.DebtAmount is
	                    // left alone.
	                    sqlList.Add("UPDATE BCAR SET LastContactDate = @lastdate WHERE Code = @arcode and LastContactDate <> @lastdate");
	                    sqlList.Add("UPDATE BCAR SET LastPayDate = @lastdate WHERE Code = @arcode and LastPayDate <> @lastdate");
                    }
                    else
                    {
	                    // Debt and dates change together. Because of the DebtAmount <> DebtAmount
	                    // + @payamount test, a zero amount leaves the dates unchanged too.
	                    sqlList.Add("UPDATE BCAR SET DebtAmount = DebtAmount + @payamount, LastContactDate = @lastdate, LastPayDate = @lastdate WHERE Code = @arcode and DebtAmount <> DebtAmount + @payamount");
                    }

				}

				// Each line gets its own transaction. A failure rolls back that line only, and the
				// loop goes on with the next one.
				try
					{
						qxdb.BeginTransaction();
						// Statements run in the order they were added, so the BCReceipt2 reopen
						// precedes its re-close.
						foreach (string? sql in sqlList)
						{
							await qxdb.ExeSQLCommandAsync(sql, sqlParams);
						}

						//Update PayBill status
						var processPayBillList = toProcessPayBillList.Take(10).ToList();
						// Up to ten queued pay bills get their status recalculated in this line's
						// transaction, along with this line's own updates.
						if (processPayBillList.Count > 0)
						{
							string payBillsCondition = processPayBillList.MakeInOrEqSQL("docno");
							// Status 1 when the sub rows' PayBalance sums to zero. With no sub
							// rows the isnull default of 1 prevents this. Otherwise status 2 if
							// any sub row has PayBalance 0, else status 0.
							await qxdb.ExeSQLCommandAsync($@"UPDATE BCPaybill SET billstatus = case
                                when isnull((select sum(s.PayBalance) from BCPaybillSub s where s.docno=BCPaybill.docno), 1) = 0 then 1
                                when exists(select 1 from BCPaybillSub s where s.docno=BCPaybill.docno and s.PayBalance = 0) then 2
                                else 0
                                end
                                WHERE {payBillsCondition}");
						}
						// The processed ten are dropped here. A failure earlier in the try skips
						// this step and leaves them queued for the next line.
						toProcessPayBillList = toProcessPayBillList.Skip(10).ToList();

						qxdb.Commit();
						await QXLog.AddLog($"Process [{receiptItem.DocNo}] [{ProcessName}] processed");
					}
					catch (Exception ex)
					{
						// Rollback discards this line's statements; the error is logged with the
						// document number, not rethrown.
						qxdb.Rollback();
						await QXLog.AddLog($"Error in {ProcessName} [{receiptItem.DocNo}] process: {ex.Message}");

					}

				///End Lines cycle



			}
		}

		/// <summary>
		/// Holds one BCReceiptSub1 row as read above. Every column is nullable except RefType, so
		/// callers default amounts with ?? 0 before signing them.
		/// </summary>
		private record struct ReceiptLineItem
		{
			public string? InvoiceNo { get; set; }
			public string? DocNo { get; set; }
			public DateTime? DocDate { get; set; }
			public string? ARCode { get; set; }
			public decimal? PayAmount { get; set; }
			public int? TransState { get; set; }
			public int? BillType { get; set; }
			public decimal? DebtLimitReturn { get; set; }
			public string? RefNo { get; set; }
			public int RefType { get; set; }
			public decimal? HomeAmount1 { get; set; }
			public decimal? HomeAmount2 { get; set; }
			public decimal? ExchangeProfit { get; set; }
			public string? InvCurrency { get; set; }
			public decimal? InvExchangeRate { get; set; }
		}
	}
}
