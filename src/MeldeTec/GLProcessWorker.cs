/*
 * Base class for workers that turn source documents into general-ledger postings. A derived class
 * supplies the source and transaction-type codes and its own ProcessAsync, and this class provides
 * the shared helpers. StartProcessAsync reads configuration, checks the derived codes and the
 * cached posting formats, then hands control to ProcessAsync. The Post* helpers query source
 * tables by document number and return GLDocLineItem lists whose debit or credit side follows an
 * isDebit flag. TryGetRoundingDiffLine can add a small balancing line, and SaveDocAsync writes
 * each document to bctrans and bctranssub in its own transaction, while LocalCache holds formats,
 * account groups, the chart of accounts and bank-book accounts.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Runtime.CompilerServices;
using QXLib;
using QXLib.Extensions;

namespace MeldeTec
{
    /// <summary>
    /// Derived classes must return codes other than -1 from InitialGLSource and InitialGLTransType,
    /// because -1 is both the property default and the value StartProcessAsync rejects. One
    /// instance carries per-run state such as counts, parameters and connection settings. Every
    /// helper that reads the database opens its own QXDB from ConnectionString, so those helpers
    /// need StartProcessAsync to have loaded it first.
    /// </summary>
    public abstract class GLProcessWorker
    {
        /// <summary>
        /// -1 means unset. The value is written into the Source column of every header and line row
        /// that SaveHeaderAsync and SaveLineAsync insert, so it must be valid before any save.
        /// </summary>
        internal int GLSource { get; set; } = -1;
        /// <summary>
        /// Uses the same -1 sentinel as GLSource. It is written only into the header TransType
        /// column, never into line rows.
        /// </summary>
        internal int GLTransType { get; set; } = -1;
        internal string DataId { get; set; }
        /// <summary>
        /// Read by TryGetRoundingDiffLine, which searches it for the lines with Condition 90 and
        /// 91. Nothing in this class assigns it, so a derived class must fill it before that call.
        /// </summary>
        internal List<GLPostingFormatLine> GLFormatLines { get; set; }
        internal GLPostingFormat? GLFormat { get; set; }
        internal string SourceTableName { get; set; }
        /// <summary>
        /// Filled by StartProcessAsync from configuration. Every query helper below builds its
        /// connection from this value.
        /// </summary>
        internal string ConnectionString { get; set; }
        /// <summary>
        /// Defaults to SQL Server, but StartProcessAsync replaces it with the configured value
        /// before any query runs.
        /// </summary>
        internal QXDBServer DBServerType = QXDBServer.SQLServer;
        /// <summary>
        /// Set only at the end of SaveDocAsync and replaced rather than added to, so after several
        /// calls it reflects only the last batch. If SaveDocAsync fails outside its per-document
        /// block, both counts keep their earlier values.
        /// </summary>
        public int CompleteCount { get; private set; } = 0;
        public int FailedCount { get; private set; } = 0;
        /// <summary>
        /// Holds the run's filters: dates, document numbers and an extra condition. The
        /// TryAdd*Parameter helpers turn these into SQL conditions, and TryAddDocNoParameter can
        /// also add DocNo into its DocumentList.
        /// </summary>
        public GLDocProcessParameter DocProcessParameter { get; set; } = new GLDocProcessParameter();
        /// <summary>
        /// Must return a real source code, because a result of -1 makes StartProcessAsync throw
        /// before any processing.
        /// </summary>
        public abstract int InitialGLSource();
        public abstract int InitialGLTransType();
        public abstract void InitialGLDataId();
        /// <summary>
        /// The order of steps matters. The derived codes are taken first, then the connection
        /// settings are read, then every check runs, and ProcessAsync is awaited only after all
        /// checks pass. The posting-format cache must already have been filled by an earlier
        /// initialization call, or the run stops with InvalidOperationException.
        /// </summary>
        public async Task StartProcessAsync()
        {
            // Resetting to -1 first means that if InitialGLSource throws, the property is left at
            // the sentinel instead of a value from an earlier run.
            GLSource = -1;
            GLSource = InitialGLSource();
            GLTransType = -1;
            GLTransType = InitialGLTransType();
            // The null-coalescing throw stops the run before any query when no connection string
            // is configured. Every helper below depends on this value.
            ConnectionString = GLProcessParamters.GetConfigValue<string>("ConnectionString") ?? throw new InvalidOperationException("Connection string is not configured.");
            DBServerType = GLProcessParamters.GetConfigValue<QXDBServer>("DBServerType");
            if (GLSource == -1)
            {
                throw new InvalidOperationException("GLSource is not set correctly in the derived class implementation.");
            }
            if (GLTransType == -1)
            {
                throw new InvalidOperationException("GLTransType is not set correctly in the derived class implementation.");
            }
            // Only the GLFormat cache entry is checked here. FindGLFormatLine reads the separate
            // GLFormatSub entry and returns null, rather than throwing, when that entry is absent.
            if (!LocalCache.ContainsKey(LocalCacheName.GLFormat))
            {
                throw new InvalidOperationException("GLFormat is not loaded in LocalCache, please call GLProcess.IntitailAsync() before starting the process.");
            }

            await ProcessAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Derived classes do their actual reading, line building and saving here, typically
        /// through the helpers below.
        /// </summary>
        public abstract Task ProcessAsync();

        /// <summary>
        /// Finds the GL posting format lines for a specific format code.
        /// </summary>
        /// <param name="formatCode">The format code to find.</param>
        /// <returns>A list of GLPostingFormatLine objects or null if not found.</returns>
        public List<GLPostingFormatLine> FindGLFormatLine(string formatCode)
        {
            // The cache maps a format code to a list that may contain null entries. Nulls are
            // filtered out and the rest are copied into a new list, so a caller can change the
            // result without touching the cache. Null is returned when the cache entry, the
            // dictionary, the code or its list is missing, rather than an empty list.
            if (LocalCache.TryGetValue(LocalCacheName.GLFormatSub, out ConcurrentDictionary<string, List<GLPostingFormatLine?>?>? gLFormatSubs))
            {
                if (gLFormatSubs == null)
                {
                    return null;
                }
                if (gLFormatSubs.TryGetValue(formatCode, out List<GLPostingFormatLine?>? lines))
                {
                    if (lines == null)
                    {
                        return null;
                    }
                    // For a stored list [A, null, B] this returns [A, B]. A list holding only
                    // nulls gives an empty list, not null.
                    return [.. lines.Where(f => f.HasValue).Select(f => f!.Value)];
                }
            }
            return null;
        }
        /// <summary>
        /// Finds the GL posting format for a specific format code.
        /// </summary>
        /// <param name="formatCode">The format code to find.</param>
        /// <returns>A GLPostingFormat object or null if not found.</returns>
        public GLPostingFormat? FindGLFormat(string formatCode)
        {
            // Uses the same lookup shape as FindGLFormatLine, but against the GLFormat entry, and
            // keeps only the first non-null format stored for the code.
            if (LocalCache.TryGetValue(LocalCacheName.GLFormat, out ConcurrentDictionary<string, List<GLPostingFormat?>?>? gLFormats))
            {
                if (gLFormats == null)
                {
                    return null;
                }
                if (gLFormats.TryGetValue(formatCode, out List<GLPostingFormat?>? lines))
                {
                    if (lines == null)
                    {
                        return null;
                    }
                    // Select yields non-nullable structs, so when the list exists but holds only
                    // nulls, FirstOrDefault gives a default-valued GLPostingFormat. That value is
                    // returned as a non-null result rather than null.
                    return lines.Where(f => f.HasValue).Select(f => f!.Value).FirstOrDefault();
                }
            }
            return null;
        }
        /// <summary>
        /// Adds the extended filter condition when one is set.
        /// </summary>
        /// <param name="conditionList"></param>
        /// <returns></returns>
        public bool TryAddExtFilterParameter(ref List<string> conditionList)
        {
            // The extra filter is appended word for word as condition text, with no parameters. A
            // null or empty filter leaves the list unchanged and returns false.
            if (!string.IsNullOrEmpty(DocProcessParameter.ExtFilter))
            {
                conditionList.Add(DocProcessParameter.ExtFilter);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Adds a condition for document date based on start and/or stop dates.
        /// </summary>
        /// <param name="conditionList"></param>
        /// <param name="parameters"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public bool TryAddDocDateParameter(ref List<string> conditionList, ref List<(string Name, object Value)> parameters, string columnName = "docdate")
        {
            // There are three outcomes, checked in order. Both dates set gives a BETWEEN range;
            // only a start date gives equality on it; only a stop date gives equality on that. A
            // null date and DateTime.MinValue both count as unset. For example, start S and stop E
            // add "docdate between @StartDate and @StopDate" with two parameters.
            if (DocProcessParameter.StartDocDate is not null)
            {
                if (DocProcessParameter.StartDocDate.Value != DateTime.MinValue)
                {
                    if (DocProcessParameter.StopDocDate is not null)
                    {
                        if (DocProcessParameter.StopDocDate.Value != DateTime.MinValue)
                        {
                            // BETWEEN includes both ends of the range. The nullable properties
                            // themselves are added as parameter values, and columnName is placed
                            // into the SQL text as given.
                            conditionList.Add($"{columnName} between @StartDate and @StopDate");
                            parameters.Add(("StartDate", DocProcessParameter.StartDocDate));
                            parameters.Add(("StopDate", DocProcessParameter.StopDocDate));
                            return true;
                        }
                    }
                }
            }
            if (DocProcessParameter.StartDocDate is not null)
            {
                if (DocProcessParameter.StartDocDate.Value != DateTime.MinValue)
                {
                    // Reached when the stop date is null or MinValue. The start date is then
                    // matched exactly rather than used as an open-ended range: start S with stop
                    // MinValue adds "docdate = @StartDate".
                    conditionList.Add($"{columnName} = @StartDate");
                    parameters.Add(("StartDate", DocProcessParameter.StartDocDate));
                    return true;
                }
            }
            if (DocProcessParameter.StopDocDate is not null)
            {
                if (DocProcessParameter.StopDocDate.Value != DateTime.MinValue)
                {
                    // Reached only when the start date is unset. The stop date alone also becomes
                    // an exact match, not an upper bound.
                    conditionList.Add($"{columnName} = @StopDate");
                    parameters.Add(("StopDate", DocProcessParameter.StopDocDate));
                    return true;
                }
            }
            // False, with nothing added, means these parameters put no date restriction on the
            // caller's query.
            return false;
        }
        /// <summary>
        /// Adds a condition for document number based on document list, start, and/or stop document numbers.
        /// </summary>
        /// <param name="conditionList"></param>
        /// <param name="parameters"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public bool TryAddDocNoParameter(ref List<string> conditionList, ref List<(string Name, object Value)> parameters, string columnName = "docno")
        {
            // An explicit document list takes priority over a range. When the list exists but is
            // empty and a single DocNo is set, DocNo is added to that list, which also changes
            // DocProcessParameter for later calls. A null list is never created here, so a lone
            // DocNo with a null list and no StopDocNo adds no condition.
            if (DocProcessParameter.DocumentList != null)
            {
                if (DocProcessParameter.DocumentList.Count == 0)
                {
                    if (!string.IsNullOrEmpty(DocProcessParameter.DocNo))
                    {
                        DocProcessParameter.DocumentList.Add(DocProcessParameter.DocNo);
                    }
                }
            }
            if (DocProcessParameter.DocumentList != null && DocProcessParameter.DocumentList.Count > 0)
            {
                // The condition text is built by the MakeInOrEqSQL extension from the list values
                // and the column name. Nothing is added to parameters on this path.
                string condition = DocProcessParameter.DocumentList.MakeInOrEqSQL(columnName, true);
                conditionList.Add(condition);
                return true;
            }
            else if (!string.IsNullOrEmpty(DocProcessParameter.StopDocNo))
            {
                conditionList.Add($"{columnName} between @StartDocNo and @StopDocNo");
                parameters.Add(("StartDocNo", DocProcessParameter.StartDocNo));
                parameters.Add(("StopDocNo", DocProcessParameter.StopDocNo));
                return true;
            }
            return false;
        }
        /// <summary>
        /// Saves the generated GL document items to the database.
        /// </summary>
        /// <param name="docItems"></param>
        /// <returns></returns>
        public async Task<int> SaveDocAsync(List<ProcessGLDocItem> docItems)
        {
            // All documents share one connection, but each is saved in its own transaction: header
            // first, then lines, then commit. A failure in one document rolls back only that
            // document, is logged with its number, and the loop continues. The result is the
            // number saved, or -1 when setup or anything else outside the per-document block
            // fails.
            int savedCount = 0;
            int failedCount = 0;
            try
            {
                using QXDB qxdb = new(ConnectionString, DBServerType);
                // The two builders are reused for every document. SaveHeaderAsync and
                // SaveLineAsync clear them before each row, so values from the previous row do not
                // carry over.
                QXMakeSQL tb = qxdb.GetMakeSQL("bctrans");
                QXMakeSQL tbSub = qxdb.GetMakeSQL("bctranssub");
                // Declared outside the loop so the catch block can name the document that failed.
                // It becomes an empty string when the item has no DocNo.
                string currentDocNo = "";
                foreach (var docItem in docItems)
                {
                    try
                    {
                        currentDocNo = docItem.DocNo ?? "";
                        // The header totals are the sums of the lines' home and foreign debits.
                        // For example, lines debiting 100 and 7 give Amount 107; credit-side lines
                        // add 0 because their Debit is 0.
                        decimal? sumDebit = docItem.DocLines.Sum(l => l.Debit);
                        decimal sumFDebit = docItem.DocLines.Sum(l => l.FDebit);
                        // The transaction begins after the sums are computed, so it covers only
                        // the inserts.
                        qxdb.BeginTransaction();
                        // 1. Save Header
                        await SaveHeaderAsync(qxdb, tb, docItem with { DocItem = docItem.DocItem with { Summary = sumDebit ?? 0, FSummary = sumFDebit } }).ConfigureAwait(false);
                        // 2. Save Lines
                        await SaveLineAsync(qxdb, tbSub, docItem).ConfigureAwait(false);
                        // Commit happens only after the header and all lines are inserted. An
                        // exception in either step skips both the commit and the saved count.
                        qxdb.Commit();

                        savedCount++;
                    }
                    catch (Exception exInner)
                    {
                        // Rolls back only the current document's inserts. Documents committed
                        // earlier in the loop stay saved.
                        qxdb.Rollback();
                        _ = await QXLog.AddErrLogAsync("GLProcess::SaveDocAsync() => " + currentDocNo + ": " + exInner.Message);
                        failedCount++;
                    }
                }
                // Both counts are written only when the loop finishes, and each call replaces the
                // previous values.
                CompleteCount = savedCount;
                FailedCount = failedCount;
                return savedCount;
            }
            catch (Exception ex)
            {
                _ = await QXLog.AddErrLogAsync("GLProcess::SaveDocAsync() => Error saving GL document: " + ex.Message);
            }
            // Reached only through the outer catch. Callers can tell this -1 apart from 0, which
            // means an empty or fully failed batch.
            return -1;
        }
        /// <summary>
        /// Builds one balancing line when line debits and credits differ by less than 1.00 in home
        /// amounts. For balanced input, and for a gap of 1.00 or more, it returns false with an
        /// empty line. The account and side come from the posting format line with Condition 90
        /// when debits are larger, or Condition 91 when credits are larger.
        /// </summary>
        public bool TryGetRoundingDiffLine(List<GLDocLineItem> lineItems, out GLDocLineItem diffLine)
        {
            diffLine = new GLDocLineItem();

            // Only home Debit and Credit decide whether a line is needed. Foreign amounts play no
            // part, although the result copies the same amount into FDebit and FCredit.
            decimal sumDebit = lineItems.Sum(l => l.Debit);
            decimal sumCredit = lineItems.Sum(l => l.Credit);

            if (sumDebit == sumCredit)
            {
                return false;
            }

            // The sign chooses the format line: a positive value means debits exceed credits. For
            // example, debits of 1000.00 against credits of 999.99 give diff 0.01 and absDiff
            // 0.01.
            decimal diff = sumDebit - sumCredit;
            decimal absDiff = Math.Abs(diff);

            // Both sides start at the full difference, and the branch below sets one of them to
            // zero so that the line carries the amount on a single side.
            decimal debitAmount = absDiff;
            decimal creditAmount = absDiff;
            // A difference of exactly 1.00 already counts as too large; 0.99 still produces a
            // line.
            if (absDiff >= 1.0m)
            {
                return false;
            }
            // These format lines are structs, so FirstOrDefault returns a default line, not null,
            // when no line has the condition. GLFormatLines itself must be assigned before this
            // call.
            var drLine = GLFormatLines.FirstOrDefault(line => line.Condition == 90); // DR
            var crLine = GLFormatLines.FirstOrDefault(line => line.Condition == 91); // CR
            string accountCode = diff > 0 ? drLine.Account : crLine.Account;
            int isDebit = diff > 0 ? drLine.IsDebit : crLine.IsDebit;

            // The format line's IsDebit flag decides the side. Continuing the 0.01 example: if the
            // Condition 90 line has IsDebit 0, the debit is set to zero and the line credits 0.01;
            // any other IsDebit value zeroes the credit, and the line debits 0.01.
            if (diff > 0)
            {
                if (drLine.IsDebit == 0)
                {
                    debitAmount = 0.0m;
                }
                else
                {
                    creditAmount = 0.0m;
                }
            }
            else
            {
                // Here credits exceed debits, and the Condition 91 line's IsDebit flag picks the
                // side in the same way.
                if (crLine.IsDebit == 0)
                {
                    debitAmount = 0.0m;
                }
                else
                {
                    creditAmount = 0.0m;
                }
            }

            // FDebit and FCredit copy the home amounts, so the foreign columns of the balancing
            // line carry the same figures as the home columns.
            diffLine = new GLDocLineItem
            {
                AccountCode = accountCode,
                Debit = debitAmount,
                Credit = creditAmount,
                FDebit = debitAmount,
                FCredit = creditAmount,
                IsDebit = isDebit
            };
            return true;
        }
        /// <summary>
        /// Saves the header information of a GL document item to the database.
        /// </summary>
        /// <param name="qxdb"></param>
        /// <param name="tb"></param>
        /// <param name="docItem"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task SaveHeaderAsync(QXDB qxdb, QXMakeSQL tb, ProcessGLDocItem docItem)
        {
            // Writes one bctrans row for the document. SaveDocAsync calls it inside its
            // per-document transaction and before SaveLineAsync, so header and lines are committed
            // or rolled back together. Only qxdb is checked for null; tb is expected to be a
            // builder from that same connection.
            if (qxdb == null)
            {
                throw new ArgumentNullException(nameof(qxdb));
            }
            // Clearing first is needed because SaveDocAsync reuses this builder for every
            // document.
            tb.Clear();
            tb.Add("DocNo", docItem.DocNo, QXDBType.nvarchar);
            tb.Add("BookCode", docItem.DocItem.BookCode, QXDBType.nvarchar);
            tb.Add("DocDate", docItem.DocItem.DocDate, QXDBType.nvarchar);
            tb.Add("MyDescription", docItem.DocItem.MyDescription, QXDBType.nvarchar);
            tb.Add("MyDescription1", docItem.DocItem.MyDescription1, QXDBType.nvarchar);
            tb.Add("MyDescription2", docItem.DocItem.MyDescription2, QXDBType.nvarchar);
            tb.Add("MyDescription3", docItem.DocItem.MyDescription3, QXDBType.nvarchar);
            tb.Add("FCurrency", docItem.DocItem.CurrencyCode, QXDBType.nvarchar);
            // Summary and FSummary are filled by SaveDocAsync from the line totals. Calling this
            // method directly writes whatever those fields already hold.
            tb.Add("Amount", docItem.DocItem.Summary, QXDBType.nvarchar);
            tb.Add("FAmount", docItem.DocItem.FSummary, QXDBType.nvarchar);
            tb.Add("FExchangeRate", docItem.DocItem.ExchangeRate, QXDBType.nvarchar);
            // Source and TransType come from the worker, not from the item, so one worker saves
            // all its documents under the same codes.
            tb.Add("Source", GLSource, QXDBType.nvarchar);
            tb.Add("TransType", GLTransType, QXDBType.nvarchar);
            // The creation time is the local clock of the machine running the worker, read at
            // insert time.
            tb.Add("CreateDateTime", DateTime.Now, QXDBType.nvarchar);
            // The returned value is discarded. Only an exception from the insert makes
            // SaveDocAsync roll the document back.
            _ = await tb.ExecInsertAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Saves the line items of a GL document item to the database.
        /// </summary>
        /// <param name="qxdb"></param>
        /// <param name="tb"></param>
        /// <param name="docItem"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task SaveLineAsync(QXDB qxdb, QXMakeSQL tb, ProcessGLDocItem docItem)
        {
            // Inserts one bctranssub row per document line, numbering rows from 0 in list order. A
            // null DocLines list inserts nothing and does not throw, so a header can be saved with
            // no lines.
            if (qxdb == null)
            {
                throw new ArgumentNullException(nameof(qxdb));
            }
            // Line numbers start at zero and increase after each use, so the first line gets 0 and
            // the third gets 2.
            int lineNumber = 0;
            foreach (var line in docItem.DocLines ?? [])
            {
                // Cleared for each line because the same builder serves every row of every
                // document.
                tb.Clear();
                tb.Add("DocNo", docItem.DocNo, QXDBType.nvarchar);
                tb.Add("DocNo", docItem.DocNo, QXDBType.nvarchar);
                tb.Add("BookCode", docItem.DocItem.BookCode, QXDBType.nvarchar);
                tb.Add("DocDate", docItem.DocItem.DocDate, QXDBType.nvarchar);
                // Only Source is copied to the line rows; TransType stays on the header.
                tb.Add("Source", GLSource, QXDBType.nvarchar);
                tb.Add("LineNumber", lineNumber++, QXDBType.nvarchar);
                tb.Add("AccountCode", line.AccountCode, QXDBType.nvarchar);
                tb.Add("Debit", line.Debit, QXDBType.nvarchar);
                tb.Add("Credit", line.Credit, QXDBType.nvarchar);
                tb.Add("FDebit", line.FDebit, QXDBType.nvarchar);
                tb.Add("FCredit", line.FCredit, QXDBType.nvarchar);
                tb.Add("DepartCode", line.DepartCode, QXDBType.nvarchar);
                tb.Add("ProjectCode", line.ProjectCode, QXDBType.nvarchar);
                tb.Add("AllocateCode", line.AllocateCode, QXDBType.nvarchar);
                tb.Add("PartCode", line.PartCode, QXDBType.nvarchar);
                tb.Add("SideCode", line.SideCode, QXDBType.nvarchar);
                tb.Add("JobCode", line.JobCode, QXDBType.nvarchar);
                tb.Add("BranchCode", line.BranchCode, QXDBType.nvarchar);
                tb.Add("Participant", line.Participant, QXDBType.nvarchar);
                tb.Add("ParticipantName", line.ParticipantName, QXDBType.nvarchar);
                _ = await tb.ExecInsertAsync().ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Gets the GL items for a bank transfer document.
        /// </summary>
        /// <param name="docNo"></param>
        /// <param name="mode">0: Receipt 1: Payment 2: Petty Cash</param>
        /// <param name="saveFrom">0: Receipt 1: Payment 2: Petty Cash</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <returns></returns>
        public List<GLDocLineItem> PostBankTransferSub(string docNo, int mode, int saveFrom, int isDebit)
        {
            // mode: 0: Receipt 1: Payment 2: Petty Cash
            // saveform: 0: Receipt 1: Payment 2: Petty Cash
            string sql;
            // Modes 0 and 2 read bcrecmoney; any other mode reads bcpaymoney. saveFrom 9 switches
            // which name table, BCAR or BCAP, supplies the owner name, and the switch goes the
            // opposite way for receipts and payments. Every variant keeps only rows with
            // paymenttype 3 for the given saveFrom and document.
            if (mode == 0 || mode == 2)
            {
                if (saveFrom == 9)  // Credit Note Receipt
                {
                    // This branch lists its columns explicitly, while the others select * plus
                    // aliases. Every variant still yields the refno, PayAmount, ExchangeRate,
                    // OwenerCode and OwenerName columns that the loop below reads.
                    sql = @"select docno,
                refno,
                bookcode,
                docdate,
                paymenttype,
                customercode,
                customername,
                isdebit,
                PayAmount,
                HomeAmount,
                ExchangeRate,
                savefrom,
                transtype,
                ArCode AS OwenerCode
                ,(select Name1 from BCAP where Code = bcrecmoney.ArCode) AS OwenerName
                from bcrecmoney where paymenttype = 3 and  savefrom=@saveFrom and docno=@docNo";
                }
                else
                {
                    sql = @"select refno,*,ArCode AS OwenerCode
                ,(select Name1 from BCAR where Code = bcrecmoney.ArCode) AS OwenerName
                from bcrecmoney where paymenttype = 3 and savefrom=@saveFrom and docno=@docNo";
                }
            }
            else
            {
                if (saveFrom == 9) // Debit Note Payment
                {
                    sql = @"select refno,*,ApCode AS OwenerCode
                ,(select Name1 from BCAR where Code = bcpaymoney.ApCode) AS OwenerName
                from bcpaymoney where paymenttype = 3 and savefrom=@saveFrom and docno=@docNo";
                }
                else
                {
                    sql = @"select refno,*,ApCode AS OwenerCode
                ,(select Name1 from BCAP where Code = bcpaymoney.ApCode) AS OwenerName
                from bcpaymoney where paymenttype = 3 and savefrom=@saveFrom and docno=@docNo";
                }
            }
            // Each matching row gives one line, all on the side chosen by isDebit. A row whose
            // bank book has no account is skipped rather than failing the whole document.
            var lineItems = new List<GLDocLineItem>();
            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                // The reader is synchronous, and the method itself is synchronous, so the caller
                // waits for the query and for every account lookup.
                var dbr = qxdb.GetDataReader(sql, [("@docNo", docNo), ("@saveFrom", saveFrom)]);
                if (dbr is not null && dbr.HasRows)
                {
                    while (dbr.Read())
                    {
                        string bookNo = QXDBRow.GetFieldValueString(ref dbr, "refno");
                        var payAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "PayAmount");
                        var homeAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "HomeAmount");
                        var exchangeRate = QXDBRow.GetFieldValueDecimal(ref dbr, "ExchangeRate");
                        // Without multi-currency, or when the stored rate is 0, the rate becomes 1
                        // so that the home amount equals the pay amount.
                        exchangeRate = (!CompanyProfile.MultiCurrency || exchangeRate == 0) ? 1.0M : exchangeRate;
                        // The home amount is recalculated instead of taken from the HomeAmount
                        // column. For example, pay 100 at rate 35.5 gives home 3550, which goes to
                        // Debit or Credit, while 100 goes to the matching foreign column.
                        homeAmount = payAmount * exchangeRate;
                        // This waits synchronously for the async lookup through Result. The first
                        // miss may load and cache every active bank book; later lookups are
                        // answered from LocalCache.
                        string saveFromBank = GetBookAccountCodeAsync(bookNo).ContinueWith(t => t.Result).Result;
                        if (string.IsNullOrEmpty(saveFromBank))
                        {
                            // The log call is not awaited. The row is dropped and the loop moves
                            // on to the next row.
                            _ = QXLog.AddErrLogAsync($"Bank book {bookNo} does not have an account code configured.");
                            continue;
                        }
                        string ownerCode = QXDBRow.GetFieldValueString(ref dbr, "OwenerCode");
                        string ownerName = QXDBRow.GetFieldValueString(ref dbr, "OwenerName");
                        var lineItem = new GLDocLineItem
                        {
                            AccountCode = saveFromBank,
                            FDebit = isDebit == 0 ? payAmount : 0,
                            FCredit = isDebit != 0 ? payAmount : 0,
                            Debit = isDebit == 0 ? homeAmount : 0,
                            Credit = isDebit != 0 ? homeAmount : 0,
                            Participant = ownerCode,
                            ParticipantName = ownerName,
                            IsDebit = isDebit
                        };
                        lineItems.Add(lineItem);
                    }
                    // The reader is closed only when rows were found. The using block disposes the
                    // QXDB instance in every case.
                    dbr.Close();
                }
            }
            return lineItems;
        }
        /// <summary>
        /// Gets the current account code for a bank transfer document by its document number.
        /// </summary>
        /// <param name="docNo"></param>
        /// <returns></returns>
        public async Task<string> GetCurrentAccountCodeAsync(string docNo)
        {
            // Follows the document's paymenttype 9 row in bcrecmoney to its currentaccbranch, then
            // returns that branch's account code from bcsalebranch. The result is an empty string
            // when either lookup finds nothing. The nolock hints let the reads see uncommitted
            // rows.
            string accountCode = "";
            using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
            {
                // The subquery is compared with '=', so the document is expected to have at most
                // one paymenttype 9 row; SQL Server rejects a subquery that returns more than one
                // value.
                var dbr = qxdb.GetDataReader(@"select accountcode from bcsalebranch with (nolock) where code =
                (select currentaccbranch from bcrecmoney with (nolock) where paymenttype = 9 and docno=@docno)", [("@docno", docNo)]);
                if (dbr is not null && dbr.HasRows)
                {
                    if (await dbr.ReadAsync())
                    {
                        accountCode = QXDBRow.GetFieldValueString(ref dbr, "accountcode");
                    }
                    dbr.Close();
                }
            }
            return accountCode;
        }
        /// <summary>
        /// Gets the account code of a bank book by its book number.
        /// </summary>
        /// <param name="bookNo"></param>
        /// <returns></returns>
        public async Task<string> GetBookAccountCodeAsync(string bookNo)
        {
            // Spaces and hyphens are removed so that "K-001 2" and "K0012" refer to the same book.
            // The same normalization is applied to database values before comparing.
            bookNo = bookNo.Replace(" ", "").Replace("-", "");
            string accountCode = "";
            // A cache hit returns at once. A cached empty string counts as a miss and triggers a
            // reload.
            LocalCache.TryGetValue(LocalCacheName.BuildCacheName(LocalCacheName.BankAccountCode, bookNo), out accountCode);
            if (!string.IsNullOrEmpty(accountCode))
            {
                return accountCode;
            }
            // On a miss, every non-cancelled book is read and cached for one hour, so a single
            // lookup fills the cache for all books.
            using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var dbr = qxdb.GetDataReader(@"select accountcode,bookno from bcbankbook with (nolock) where iscancel = 0", null);
                if (dbr is not null && dbr.HasRows)
                {
                    while (await dbr.ReadAsync())
                    {
                        string code = QXDBRow.GetFieldValueString(ref dbr, "bookno");
                        string accCode = QXDBRow.GetFieldValueString(ref dbr, "accountcode");
                        code = code.Replace(" ", "").Replace("-", "");
                        // The comparison ignores case. If several books normalize to the same
                        // code, the last one read sets both the return value and the cache entry.
                        if (code.Equals(bookNo, StringComparison.OrdinalIgnoreCase))
                        {
                            accountCode = accCode;
                        }
                        // Every book is cached, whether or not it matches, with its account code
                        // exactly as read, which may be empty.
                        LocalCache.Set(LocalCacheName.BuildCacheName(LocalCacheName.BankAccountCode, code), accCode, TimeSpan.FromHours(1));
                    }
                    dbr.Close();
                }
            }
            // An empty string here means no active book matched the normalized number.
            return accountCode;
        }
        /// <summary>
        /// Gets the summary cost from a specified stock issue document and its line items.
        /// </summary>
        /// <param name="strDocNo">
        /// The document number associated with the specific stock issue transaction.
        /// </param>
        /// <param name="strTableSub">
        /// The mapped sub-table name to retrieve source data.
        /// </param>
        /// <returns>The cost value</returns>
        public async Task<decimal> GetSummaryCostStkIssueSubAsync(string strDocNo, string strTableSub)
        {
            // Returns the total cost of the document's lines with transstate 0. bcfinishgoodssub
            // and bcreturngoodssub sum amount from that table; bcstkissretsub sums sumofcost from
            // itself; any other name falls back to bcstkissuesub. The result is 0 when no row is
            // read.
            decimal dValue = 0.0M;
            string sql;
            // The table name is put into the SQL text only after it has matched one of these two
            // fixed names, ignoring case.
            if (strTableSub.Equals("bcfinishgoodssub", StringComparison.OrdinalIgnoreCase)
                || strTableSub.Equals("bcreturngoodssub", StringComparison.OrdinalIgnoreCase))
            {
                sql = "select sum(amount) as sumcost from "
                + strTableSub + " where transstate=0 and docno = @docNo";
            }
            else
            {
                // The join to bcitem leaves out lines whose item code has no bcitem row, so their
                // cost is not counted.
                sql = "select sum(sumofcost) as sumcost from bcstkissuesub,bcitem where bcitem.code = bcstkissuesub.itemcode  and transstate=0 and bcstkissuesub.docno = @docNo";
                if (strTableSub.Equals("bcstkissretsub", StringComparison.OrdinalIgnoreCase))
                {
                    sql = "select sum(sumofcost) as sumcost from bcstkissretsub,bcitem where bcitem.code = bcstkissretsub.itemcode and transstate=0 and bcstkissretsub.docno = @docNo";
                }
            }

            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var dbr = await qxdb.GetDataReaderAsync(sql, [("docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null)
                {
                    if (dbr.HasRows)
                    {
                        if (await dbr.ReadAsync())
                        {
                            dValue = QXDBRow.GetFieldValueDecimal(ref dbr, "sumcost");
                        }
                    }
                    dbr.Close();
                }
            }
            return dValue;
        }
        /// <summary>
        /// Gets the summary cost of a specified AR invoice document and its line items.
        /// </summary>
        /// <param name="strDocNo"></param>
        /// <returns></returns>
        public async Task<decimal> GetSummaryCostARInvoiceSubAsync(string strDocNo)
        {
            // Sums sumofcost over the document's bcarinvoicesub lines that are not cancelled and
            // have transstate 0. The result is 0 when nothing is read.
            decimal dValue = 0.0M;
            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var dbr = await qxdb.GetDataReaderAsync("select sum(sumofcost) as sumcost from bcarinvoicesub where iscancel = 0 and  transstate=0 and docno = @docNo", [("docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null)
                {
                    if (dbr.HasRows)
                    {
                        if (await dbr.ReadAsync())
                        {
                            dValue = QXDBRow.GetFieldValueDecimal(ref dbr, "sumcost");
                        }
                    }
                    dbr.Close();
                }
            }
            return dValue;
        }
        /// <summary>
        /// Gets the summary cost of a specified AP invoice document and its line items.
        /// </summary>
        /// <param name="strDocNo"></param>
        /// <returns></returns>
        public async Task<decimal> GetSummaryCostAPInvoiceSubAsync(string strDocNo)
        {
            // Applies the same rule to bcapinvoicesub, read with nolock.
            decimal dValue = 0.0M;
            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var dbr = await qxdb.GetDataReaderAsync("select sum(sumofcost) as sumcost from bcapinvoicesub with (nolock) where iscancel = 0 and  transstate=0 and docno = @docNo", [("docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    if (await dbr.ReadAsync())
                    {
                        dValue = QXDBRow.GetFieldValueDecimal(ref dbr, "sumcost");
                    }
                }
                // The null-conditional close handles a null reader, which the AR version guards
                // with an explicit check instead.
                dbr?.Close();
            }
            return dValue;
        }
        /// <summary>
        /// Gets the summary cost of a specified credit note document and its line items.
        /// </summary>
        /// <param name="strDocNo"></param>
        /// <returns></returns>
        public async Task<decimal> GetSummaryCostCreditNoteSubAsync(string strDocNo)
        {
            // Sums the cost of live, uncancelled lines in bccreditnotesub for the document.
            decimal dValue = 0.0M;
            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {

                var dbr = await qxdb.GetDataReaderAsync(@"select sum(sumofcost) as sumcost from bccreditnotesub with (nolock) where
                    iscancel = 0 and transstate=0 and docno = @docNo", [("@docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    if (await dbr.ReadAsync())
                    {
                        dValue = QXDBRow.GetFieldValueDecimal(ref dbr, "sumcost");
                    }
                }
                dbr?.Close();
            }
            return dValue;
        }
        /// <summary>
        /// Gets the summary cost of a specified debit note document and its line items.
        /// </summary>
        /// <param name="strDocNo"></param>
        /// <returns></returns>
        public async Task<decimal> GetSummaryCostDebitNote1SubAsync(string strDocNo)
        {
            // Applies the same live, uncancelled cost rule to bcdebitnotesub1.
            decimal dValue = 0.0M;
            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var dbr = await qxdb.GetDataReaderAsync(@"select sum(sumofcost) as sumcost from bcdebitnotesub1 with (nolock) where
                iscancel = 0 and transstate=0 and docno = @docNo", [("docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    if (await dbr.ReadAsync())
                    {
                        dValue = QXDBRow.GetFieldValueDecimal(ref dbr, "sumcost");
                    }
                }
                dbr?.Close();
            }
            return dValue;
        }
        /// <summary>
        /// Tries to get the accounting group details for a specific account group code.
        /// </summary>
        /// <param name="accGroupCode">
        /// The account group code to look up accounting information for.
        /// </param>
        /// <param name="result">
        /// When this method returns, contains the GLAccGroupItem associated with the specified account group code if found; otherwise, null.
        /// </param>
        /// <returns>
        /// True if the account group item was found; otherwise, false.
        /// </returns>
        private bool TryGetAccGroup<T>(string accGroupCode, out T? result)
        {
            // Checks the cache first and the database second. A cache hit is returned without
            // checking its type; a miss reads bcitemaccgroup by code. The columns read and the
            // type built depend on whether T is GLAccGroupExItem. Found items are cached without
            // the one-hour expiry used for bank books. Misses are not cached, so an unknown code
            // queries the database on every call.
            result = default;
            bool found = false;
            if (LocalCache.TryGetValue<T>(LocalCacheName.BuildCacheName(LocalCacheName.GLAccGroupItem, accGroupCode), out T? cachedResult))
            {
                result = cachedResult;
                return true;
            }
            // The typeof comparison is exact, so T must be GLAccGroupExItem itself for the
            // extended columns. The callers in this class pass GLAccGroupItem? and so get the
            // three-account form.
            bool isExItem = typeof(T) == typeof(GLAccGroupExItem);
            string columns = isExItem ? "itemaccount, revenueaccount, costaccount, premiumaccount, advertisingaccount, rewardaccount, brokenaccount, inaccount, outaccount, revenuegroup" : "itemaccount, revenueaccount, costaccount";
            using (QXDB qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var dbr = qxdb.GetDataReader("select " + columns + " from bcitemaccgroup where code = @code", [("@code", accGroupCode)]);
                if (dbr is not null && dbr.HasRows)
                {
                    if (dbr.Read())
                    {
                        if (isExItem)
                        {
                            // Casting through object lets the concrete item be returned as the
                            // generic T. The cast throws InvalidCastException when T is not
                            // compatible with the type built.
                            result = (T?)(object?)new GLAccGroupExItem
                            {
                                AccGroupCode = accGroupCode,
                                ItemAccount = QXDBRow.GetFieldValueString(ref dbr, "itemaccount"),
                                RevenueAccount = QXDBRow.GetFieldValueString(ref dbr, "revenueaccount"),
                                CostAccount = QXDBRow.GetFieldValueString(ref dbr, "costaccount"),
                                PremiumAccount = QXDBRow.GetFieldValueString(ref dbr, "premiumaccount"),
                                AdvertisingAccount = QXDBRow.GetFieldValueString(ref dbr, "advertisingaccount"),
                                RewardAccount = QXDBRow.GetFieldValueString(ref dbr, "rewardaccount"),
                                BrokenAccount = QXDBRow.GetFieldValueString(ref dbr, "brokenaccount"),
                                InAccount = QXDBRow.GetFieldValueString(ref dbr, "inaccount"),
                                OutAccount = QXDBRow.GetFieldValueString(ref dbr, "outaccount"),
                            };
                        }
                        else
                        {
                            result = (T?)(object?)new GLAccGroupItem
                            {
                                AccGroupCode = accGroupCode,
                                ItemAccount = QXDBRow.GetFieldValueString(ref dbr, "itemaccount"),
                                RevenueAccount = QXDBRow.GetFieldValueString(ref dbr, "revenueaccount"),
                                CostAccount = QXDBRow.GetFieldValueString(ref dbr, "costaccount"),
                            };
                        }

                        // Only a row that was actually read sets found. A query with no row leaves
                        // result at default and caches nothing.
                        found = true;
                    }
                    dbr.Close();
                }
            }
            if (found && result != null)
            {
                LocalCache.Set(LocalCacheName.BuildCacheName(LocalCacheName.GLAccGroupItem, accGroupCode), result);
            }
            return found;
        }
        /// <summary>
        /// Attempts to retrieve the chart of account data for a specific account code.
        /// </summary>
        /// <param name="accountCode">The account code to look up. Cannot be null.</param>
        /// <param name="result">
        /// When this method returns, contains the chart of account object for the specified account code if found; otherwise, null.
        /// </param>
        /// <returns>
        /// True if the account code is found ; otherwise, false.
        /// </returns>
        private bool TryGetChartOfAccount(string accountCode, out GLChartOfAccountItem? result)
        {
            // Looks only in the cached chart-of-accounts list, with no database fallback. If the
            // list is not cached, every lookup fails; callers then either post with blank
            // dimension codes or drop the row, depending on the method.
            result = null;
            if (LocalCache.TryGetValue<List<GLChartOfAccountItem>>(LocalCacheName.GLChartOfAccounts, out var items))
            {
                // Casting to the nullable type makes FirstOrDefault return null when no account
                // matches, instead of a default struct that would look like a match. Account codes
                // are compared ignoring case.
                result = items.Cast<GLChartOfAccountItem?>().FirstOrDefault(item => string.Compare(item!.Value.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase) == 0);
                return result.HasValue;
            }
            return false;
        }
        /// <summary>
        /// Posts AP invoice subs.
        /// </summary>
        /// <param name="strDocNo"></param>
        /// <param name="docType"></param>
        /// <param name="accGroupType">0: ItemAccount, 1: RevenueGroup, 2: CostGroup</param>
        /// <param name="valueMode">0: use home amount, otherwise net amount</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostAPInvoiceSub(string strDocNo, PurchaseInvoiceDocType docType, GLProductAccGroupType accGroupType, int valueMode, int isDebit)
        {
            // Builds one line per account-group bucket of an AP document. The header supplies bill
            // type, tax type, rate, tax number and average-tax figures. The detail query groups
            // lines by allocation, project, department, account group, ExceptTax and, when jobs
            // are separate, job. Each bucket may be reduced to ex-tax amounts and adjusted for
            // average tax, then posted to the account that accGroupType picks from its item
            // account group.
            var lineItems = new List<GLDocLineItem>();
            int billType = 0;
            int taxType = 0;
            decimal taxRate = 0;
            decimal avgTaxAmount = 0;
            decimal taxAmount = 0;
            string taxNo = "";
            // ดึงข้อมูลจาก table ชื่อ " BCAPInvoice" เพื่อดูค่าของ field " BillType" และ " TaxType"
            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                // The header is read in a while loop, so if several rows matched, the last row's
                // values are kept.
                var dbr = await qxdb.GetDataReaderAsync("select billtype,taxtype,taxrate,taxno,avgtaxamount,taxamount from bcapinvoice with (nolock) where docno = @docNo", [("@docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    while (await dbr.ReadAsync())
                    {
                        billType = QXDBRow.GetFieldValueInt(ref dbr, "billtype");
                        taxType = QXDBRow.GetFieldValueInt(ref dbr, "taxtype");
                        taxRate = QXDBRow.GetFieldValueDecimal(ref dbr, "taxrate");
                        taxNo = QXDBRow.GetFieldValueString(ref dbr, "TaxNo");
                        avgTaxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "avgtaxamount");
                        taxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "taxamount");
                    }
                }
                // The same QXDB instance is reused for the detail query, so the header reader is
                // closed first.
                dbr?.Close();
                // Define SQL Statement for AP Invoice Sub
                // GR: Goods Receipt, IV: Invoice Receipt, AP: AP Invoice
                string sql = "";
                // Invoice receipts read bcirsub; goods receipts and every other type read
                // bcapinvoicesub. For goods receipts, sum_net is taken from amount rather than
                // netamount.
                if (docType == PurchaseInvoiceDocType.InvoiceReceipt)
                {
                    sql = "select bcirsub.allocatecode,bcirsub.projectcode,bcirsub.departcode,bcirsub.ExceptTax,sum(bcirsub.netamount) as sum_net,\r\n"
                        + "sum(bcirsub.amount) as sum_amt, sum(bcirsub.amount*isnull(bcirsub.exchangerate,1.0)) as sum_home2,\r\n"
                        + "sum(bcirsub.homeamount) as sum_home, bcitemaccgroup.code as accgroup from bcirsub,bcitem,bcitemaccgroup\r\n"
                        + "where bcirsub.transstate=0 and bcirsub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code\r\n"
                        + "and bcirsub.docno=@docNo group by bcirsub.allocatecode,bcirsub.projectcode,bcirsub.departcode,\r\n"
                        + "bcitemaccgroup.code,bcirsub.ExceptTax order by bcitemaccgroup.code ";
                }
                else if (docType == PurchaseInvoiceDocType.GoodsReceipt)
                {
                    sql = "select bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,bcapinvoicesub.jobno,bcapinvoicesub.ExceptTax,sum(bcapinvoicesub.amount) as sum_net,\r\n"
                        + "sum(bcapinvoicesub.amount) as sum_amt, sum(bcapinvoicesub.amount*isnull(bcapinvoicesub.exchangerate,1.0)) as sum_home2,\r\n"
                        + "sum(bcapinvoicesub.homeamount) as sum_home, bcitemaccgroup.code as accgroup from bcapinvoicesub,bcitem,bcitemaccgroup\r\n"
                        + "where bcapinvoicesub.transstate=0 and bcapinvoicesub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code\r\n"
                        + "and bcapinvoicesub.docno=@docNo group by bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,bcapinvoicesub.jobno,\r\n"
                        + "bcitemaccgroup.code,bcapinvoicesub.ExceptTax order by bcitemaccgroup.code ";
                }
                else
                {
                    sql = "select bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,bcapinvoicesub.ExceptTax,sum(bcapinvoicesub.netamount) as sum_net,\r\n"
                        + "sum(bcapinvoicesub.amount) as sum_amt, sum(bcapinvoicesub.amount*isnull(bcapinvoicesub.exchangerate,1.0)) as sum_home2,\r\n"
                        + "sum(bcapinvoicesub.homeamount) as sum_home, bcitemaccgroup.code as accgroup from bcapinvoicesub,bcitem,bcitemaccgroup\r\n"
                        + "where bcapinvoicesub.transstate=0 and bcapinvoicesub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code\r\n"
                        + "and bcapinvoicesub.docno=@docNo group by bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,\r\n"
                        + "bcitemaccgroup.code,bcapinvoicesub.ExceptTax order by bcitemaccgroup.code ";
                }
                // When jobs are tracked separately, the statement is replaced by a variant that
                // selects and groups by jobno. The JobNo column is read below only under the same
                // flag.
                if (CompanyProfile.IsJobSeparate)
                {
                    if (docType == PurchaseInvoiceDocType.InvoiceReceipt)
                    {
                        sql = "select bcirsub.allocatecode,bcirsub.projectcode,bcirsub.departcode,bcirsub.jobno,bcirsub.ExceptTax,sum(bcirsub.netamount) as sum_net,\r\n"
                        + "sum(bcirsub.amount) as sum_amt, sum(bcirsub.amount*isnull(bcirsub.exchangerate,1.0)) as sum_home2,\r\n"
                        + "sum(bcirsub.homeamount) as sum_home, bcitemaccgroup.code as accgroup from bcirsub,bcitem,bcitemaccgroup\r\n"
                        + "where bcirsub.transstate=0 and bcirsub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code\r\n"
                        + "and bcirsub.docno=@docNo group by bcirsub.allocatecode,bcirsub.projectcode,bcirsub.departcode,bcirsub.jobno,\r\n"
                        + "bcitemaccgroup.code,bcirsub.ExceptTax order by bcitemaccgroup.code ";
                    }
                    else if (docType == PurchaseInvoiceDocType.GoodsReceipt)
                    {
                        sql = "select bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,bcapinvoicesub.jobno,bcapinvoicesub.ExceptTax,sum(bcapinvoicesub.amount) as sum_net,\r\n"
                        + "sum(bcapinvoicesub.amount) as sum_amt, sum(bcapinvoicesub.amount*isnull(bcapinvoicesub.exchangerate,1.0)) as sum_home2,\r\n"
                        + "sum(bcapinvoicesub.homeamount) as sum_home, bcitemaccgroup.code as accgroup from bcapinvoicesub,bcitem,bcitemaccgroup\r\n"
                        + "where bcapinvoicesub.transstate=0 and bcapinvoicesub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code\r\n"
                        + "and bcapinvoicesub.docno=@docNo group by bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,bcapinvoicesub.jobno,\r\n"
                        + "bcitemaccgroup.code,bcapinvoicesub.ExceptTax order by bcitemaccgroup.code ";
                    }
                    else
                    {
                        sql = "select bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,bcapinvoicesub.jobno,bcapinvoicesub.ExceptTax,sum(bcapinvoicesub.netamount) as sum_net,\r\n"
                        + "sum(bcapinvoicesub.amount) as sum_amt, sum(bcapinvoicesub.amount*isnull(bcapinvoicesub.exchangerate,1.0)) as sum_home2,\r\n"
                        + "sum(bcapinvoicesub.homeamount) as sum_home, bcitemaccgroup.code as accgroup from bcapinvoicesub,bcitem,bcitemaccgroup\r\n"
                        + "where bcapinvoicesub.transstate=0 and bcapinvoicesub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code\r\n"
                        + "and bcapinvoicesub.docno=@docNo group by bcapinvoicesub.allocatecode,bcapinvoicesub.projectcode,bcapinvoicesub.departcode,bcapinvoicesub.jobno,\r\n"
                        + "bcitemaccgroup.code,bcapinvoicesub.ExceptTax order by bcitemaccgroup.code ";
                    }
                }
                // The detail reader replaces the closed header reader on the same connection.
                dbr = await qxdb.GetDataReaderAsync(sql, [("@docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    while (await dbr.ReadAsync())
                    {
                        // ExceptTax is a grouping column, so taxable and tax-exempt items in the
                        // same account group form separate buckets and are handled separately
                        // below.
                        int exceptTax = QXDBRow.GetFieldValueInt(ref dbr, "ExceptTax");
                        string accGroup = QXDBRow.GetFieldValueString(ref dbr, "accgroup");
                        // By default, SUM_HOME feeds the home side and SUM_NET the foreign side;
                        // the tax branch below can replace both.
                        decimal sumHome = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_HOME");
                        decimal sumNet = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_NET");
                        // 1. หากลุ่มสินค้าเป็น 2: ใบกำกับภาษี 3: ใบกำกับภาษีแบบย่อ หรือ TaxNo ไม่ว่าง encode SumHome = BCAPInvoiceSub.Amount
                        // 2. หากเป็นกลุ่มสินค้าใบรับเข้า ให้ตรวจสอบ TaxType และ ListPrice ของ BCAPInvoiceSub
                        // หาก TaxType = 1 และ ExceptTax = 0 SumHome = BCAPInvoiceSub.Homeamount - SumHome / (1 + ListPrice/100)
                        if (billType == 2 || billType == 3 || !string.IsNullOrEmpty(taxNo))
                        {
                            // This applies to tax invoices (bill type 2 or 3) or documents with a
                            // tax number, when the header tax type is 1 and the bucket is not
                            // ExceptTax 1. Prices then include tax, so tax is removed from the
                            // gross sums. For example, SUM_AMT 107 at rate 7 gives tax 107×7/107 =
                            // 7 and sumNet 100; SUM_HOME2 is reduced the same way.
                            if (taxType == 1 && exceptTax != 1)
                            {
                                sumNet = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_AMT");
                                sumHome = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_HOME2");
                                if (taxRate > 0)
                                {
                                    decimal taxAmt = sumNet * taxRate / (100 + taxRate);
                                    // Each tax figure is rounded to CompanyProfile.AmountPoint
                                    // decimals before it is subtracted, separately for the foreign
                                    // and home sides. Math.Round's default rounds halves to even,
                                    // so 0.125 at two decimals becomes 0.12.
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumNet = sumNet - taxAmt;
                                    taxAmt = sumHome * taxRate / (100 + taxRate);
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumHome = sumHome - taxAmt;
                                }

                            }
                        }
                        // ถ้าบริษัทกำหนมให้ใช้ค่าเฉลี่ยภาษี
                        if (CompanyProfile.IsUseAvgTax)
                        {
                            // หักค่าเฉลี่ยภาษีออก
                            if (avgTaxAmount > 0)
                            {
                                // The header's difference between taxamount and avgtaxamount is
                                // added to this bucket. For example, taxamount 70 with
                                // avgtaxamount 50 adds 20 to both sumNet and sumHome.
                                sumNet += taxAmount - avgTaxAmount;
                                sumHome += taxAmount - avgTaxAmount;
                                avgTaxAmount = 0; // the document's difference goes to one row only
                            }
                        }

                        // ข้อมูลฝ่ายงาน
                        string departcode = QXDBRow.GetFieldValueString(ref dbr, "departcode");
                        string projectCode = QXDBRow.GetFieldValueString(ref dbr, "projectcode");
                        string allocateCode = QXDBRow.GetFieldValueString(ref dbr, "allocatecode");
                        // JobNo is selected only by the job-separate statements, so it is read
                        // only under that flag.
                        string jobNo = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dbr, "JobNo") : "";
                        // ดึงข้อมูลจาก table ชื่อ bcitemaccgroup
                        // ตรวจสอบค่าของ field " LedgerAccount" "IncomeAccount" "Revenue Account" " PremiumAccount" " AdvertisingAccount" " RewardAccount" " BrokenAccount" " InAccount" " OutAccount"
                        string glAccountcode = "";
                        // When the group code is unknown, the account stays empty and the bucket
                        // is skipped below.
                        if (TryGetAccGroup<GLAccGroupItem?>(accGroup, out var accGroupItem))
                        {
                            switch (accGroupType)
                            {
                                case GLProductAccGroupType.ItemAccount:
                                    glAccountcode = accGroupItem?.ItemAccount;
                                    break;
                                case GLProductAccGroupType.RevenueAccount:
                                    glAccountcode = accGroupItem?.RevenueAccount;
                                    break;
                                case GLProductAccGroupType.CostAccount:
                                    glAccountcode = accGroupItem?.CostAccount;
                                    break;
                            }
                        }
                        // ค้นหาข้อมูลใน table ชื่อ " BCChartOfAccount" โดยใช้ค่า " LedgerAccount"
                        TryGetChartOfAccount(glAccountcode, out var glChartOfAccount);
                        // A bucket with no account or a zero foreign amount produces no line. A
                        // zero sumNet drops the bucket even when sumHome is not zero.
                        if (!string.IsNullOrEmpty(glAccountcode) && sumNet != 0)
                        {
                            // valueMode 0 posts the home amount in Debit or Credit; any other
                            // value posts the foreign net amount. FDebit and FCredit always carry
                            // sumNet.
                            decimal debit = (isDebit == 0) ? (valueMode == 0 ? sumHome : sumNet) : 0M;
                            decimal credit = (isDebit != 0) ? (valueMode == 0 ? sumHome : sumNet) : 0M;
                            // Department, project and allocation codes are kept only when the
                            // account's chart entry asks for them, and a missing chart entry
                            // blanks all three. JobCode is copied whenever jobs are separate.
                            var lineItem = new GLDocLineItem
                            {
                                AccountCode = glAccountcode,
                                DepartCode = (glChartOfAccount?.IsDepartSeparate == true) ? departcode : "",
                                ProjectCode = (glChartOfAccount?.IsProjectSeparate == true) ? projectCode : "",
                                AllocateCode = (glChartOfAccount?.IsAllocateSeparate == true) ? allocateCode : "",
                                JobCode = jobNo,
                                Debit = debit,
                                Credit = credit,
                                FCredit = isDebit != 0 ? sumNet : 0,
                                FDebit = isDebit == 0 ? sumNet : 0,
                                IsDebit = isDebit
                            };
                            lineItems.Add(lineItem);
                        }
                    }
                }
                dbr?.Close();
            }
            return lineItems;
        }
        /// <summary>
        /// Posts AR invoice subs.
        /// </summary>
        /// <param name="strDocNo">Document No.</param>
        /// <param name="accGroupType">0: ItemAccount, 1: RevenueGroup, 2: CostGroup</param>
        /// <param name="nValueMode">0: use home amount, otherwise cost</param>
        /// <param name="nIsDebit">0: Debit 1: Credit</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostARInvoiceSub(string strDocNo, GLProductAccGroupType accGroupType, int nValueMode, int nIsDebit)
        {
            // Follows the same steps as PostAPInvoiceSub for an AR document, with three
            // differences. Lines with item code '.' and cancelled lines are excluded. There is no
            // average-tax step. A non-zero valueMode posts cost, the sum of sumofcost, rather than
            // the net amount.
            var lineItems = new List<GLDocLineItem>();
            int nBillType = 0;
            int nTaxType = 0;
            decimal dTaxRate = 0;
            string strTaxNo = "";
            // ดึงข้อมูลจาก table ชื่อ " BCARInvoice" เพื่อดูค่าของ field " BillType" และ " TaxType"
            using (var qxdb = new QXDB(ConnectionString, DBServerType))
            {
                var dbr = await qxdb.GetDataReaderAsync("select billtype,taxtype,taxrate,TaxNo from bcarinvoice with (nolock) where docno = @docNo", [("@docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    // As in the AP version, the last matching header row wins when several exist.
                    while (await dbr.ReadAsync())
                    {
                        nBillType = QXDBRow.GetFieldValueInt(ref dbr, "billtype");
                        nTaxType = QXDBRow.GetFieldValueInt(ref dbr, "taxtype");
                        dTaxRate = QXDBRow.GetFieldValueDecimal(ref dbr, "taxrate");
                        strTaxNo = QXDBRow.GetFieldValueString(ref dbr, "TaxNo");
                    }
                }
                dbr?.Close();

                // open BCARInvoiceSub grouped by item account group
                string sql = "select bcarinvoicesub.allocatecode,bcarinvoicesub.projectcode,bcarinvoicesub.departcode,bcarinvoicesub.ExceptTax,sum(bcarinvoicesub.netamount) as sum_net,\r\n" +
                "sum(bcarinvoicesub.amount) as sum_amt, sum(bcarinvoicesub.amount*isnull(bcarinvoicesub.exchangerate,1.0)) as sum_home2," +
                "sum(bcarinvoicesub.homeamount) as sum_home, sum(bcarinvoicesub.sumofcost) as sum_cost, bcitemaccgroup.code as accgroup" +
                " from bcarinvoicesub,bcitem,bcitemaccgroup where bcarinvoicesub.transstate=0 and bcarinvoicesub.itemcode <> '.' and" +
                " bcarinvoicesub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code  and bcarinvoicesub.docno=@docNo and bcarinvoicesub.iscancel =0" +
                " group by bcarinvoicesub.allocatecode,bcarinvoicesub.projectcode,bcarinvoicesub.departcode,bcitemaccgroup.code,bcarinvoicesub.ExceptTax" +
                " order by bcitemaccgroup.code ";
                // The job-separate statement adds jobno to both the select list and the grouping.
                if (CompanyProfile.IsJobSeparate)
                {
                    sql = "select bcarinvoicesub.allocatecode,bcarinvoicesub.projectcode,bcarinvoicesub.departcode,bcarinvoicesub.jobno,bcarinvoicesub.ExceptTax,sum(bcarinvoicesub.netamount) as sum_net,\r\n" +
                    "sum(bcarinvoicesub.amount) as sum_amt, sum(bcarinvoicesub.amount*isnull(bcarinvoicesub.exchangerate,1.0)) as sum_home2," +
                    "sum(bcarinvoicesub.homeamount) as sum_home, sum(bcarinvoicesub.sumofcost) as sum_cost, bcitemaccgroup.code as accgroup" +
                    " from bcarinvoicesub,bcitem,bcitemaccgroup where bcarinvoicesub.transstate=0 and bcarinvoicesub.itemcode <> '.' and" +
                    " bcarinvoicesub.itemcode=bcitem.code and bcitem.accgroupcode=bcitemaccgroup.code  and bcarinvoicesub.docno=@docNo and bcarinvoicesub.iscancel =0" +
                    " group by bcarinvoicesub.allocatecode,bcarinvoicesub.projectcode,bcarinvoicesub.departcode,bcitemaccgroup.code,bcarinvoicesub.jobno,bcarinvoicesub.ExceptTax" +
                    " order by bcitemaccgroup.code";
                }
                dbr = await qxdb.GetDataReaderAsync(sql, [("@docNo", strDocNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    while (await dbr.ReadAsync())
                    {
                        string accGroup = QXDBRow.GetFieldValueString(ref dbr, "accgroup");
                        _ = QXDBRow.GetFieldValueString(ref dbr, "argroup");
                        // ExceptTax is grouped on here too, so exempt and taxable items of one
                        // group are treated separately.
                        int exceptTax = QXDBRow.GetFieldValueInt(ref dbr, "ExceptTax");
                        decimal sumHome = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_HOME");
                        decimal sumCost = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_COST");
                        decimal sumNet = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_NET");
                        // หากกลุ่มสินค้าการขาย เป็น 2: ใบกำกับภาษี 3: ใบกำกับภาษีแบบย่อ หรือ TaxNo ไม่ว่าง encode SumHome =BCAPInvoiceSub.Amount
                        // หากเป็นกลุ่มสินค้าการขาย ให้ตรวจสอบ TaxType และ ListPrice ของ BCAPInvoiceSub
                        // หาก TaxType = 1 และ ExceptTax = 0 SumHome = BCAPInvoiceSub.Homeamount - SumHome / (1 + ListPrice/100)
                        if (nBillType == 2 || nBillType == 3 || !string.IsNullOrEmpty(strTaxNo))
                        {
                            // Uses the same tax-removal rule as for AP documents. At rate 7,
                            // SUM_AMT 214 becomes 200 after 14 is removed.
                            if (nTaxType == 1 && exceptTax != 1)
                            {
                                sumNet = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_AMT");
                                sumHome = QXDBRow.GetFieldValueDecimal(ref dbr, "SUM_HOME2");
                                if (dTaxRate > 0)
                                {
                                    decimal taxAmt = sumNet * dTaxRate / (100 + dTaxRate);
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumNet -= taxAmt;
                                    taxAmt = sumHome * dTaxRate / (100 + dTaxRate);
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumHome -= taxAmt;
                                }
                            }
                        }

                        // ข้อมูลฝ่ายงาน
                        string departcode = QXDBRow.GetFieldValueString(ref dbr, "departcode");
                        string projectCode = QXDBRow.GetFieldValueString(ref dbr, "projectcode");
                        string allocateCode = QXDBRow.GetFieldValueString(ref dbr, "allocatecode");
                        string jobNo = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dbr, "JobNo") : "";

                        // ดึงข้อมูลจาก table ชื่อ bcitemaccgroup
                        // ตรวจสอบค่าของ field " LedgerAccount" "IncomeAccount" "Revenue Account" " PremiumAccount" " AdvertisingAccount" " RewardAccount" " BrokenAccount" " InAccount" " OutAccount"
                        string glAccount = "";
                        // Null account fields in the group become an empty string, which causes
                        // the bucket to be skipped.
                        if (TryGetAccGroup<GLAccGroupItem?>(accGroup, out var accGroupItem))
                        {
                            switch (accGroupType)
                            {
                                case GLProductAccGroupType.ItemAccount:
                                    glAccount = accGroupItem?.ItemAccount ?? "";
                                    break;
                                case GLProductAccGroupType.RevenueAccount:
                                    glAccount = accGroupItem?.RevenueAccount ?? "";
                                    break;
                                case GLProductAccGroupType.CostAccount:
                                    glAccount = accGroupItem?.CostAccount ?? "";
                                    break;
                            }
                        }

                        // ค้นหาข้อมูลใน table ชื่อ " BCChartOfAccount" โดยใช้ค่า " LedgerAccount"
                        _ = TryGetChartOfAccount(glAccount, out var glChartOfAccount);
                        if (!string.IsNullOrEmpty(glAccount))
                        {
                            // A bucket is kept when either the net amount or the cost is non-zero.
                            // A zero-price bucket with cost therefore still posts its cost when
                            // valueMode is not 0, and posts a zero home amount when valueMode is
                            // 0.
                            if (sumNet != 0 || sumCost != 0)
                            {
                                // Example with isDebit 0 and valueMode 1: sumHome 500, sumCost 320
                                // and sumNet 500 give Debit 320, FDebit 500 and zero on both
                                // credit columns.
                                decimal nDrValue = nIsDebit == 0 ? (nValueMode == 0 ? sumHome : sumCost) : 0.0M;
                                decimal nCrValue = nIsDebit != 0 ? (nValueMode == 0 ? sumHome : sumCost) : 0.0M;
                                decimal fCrValue = nIsDebit != 0 ? sumNet : 0;
                                decimal fDrValue = nIsDebit == 0 ? sumNet : 0;
                                var lineItem = new GLDocLineItem
                                {
                                    AccountCode = glAccount,
                                    DepartCode = (glChartOfAccount?.IsDepartSeparate == true) ? departcode : "",
                                    ProjectCode = (glChartOfAccount?.IsProjectSeparate == true) ? projectCode : "",
                                    AllocateCode = (glChartOfAccount?.IsAllocateSeparate == true) ? allocateCode : "",
                                    JobCode = jobNo,
                                    Debit = nDrValue,
                                    Credit = nCrValue,
                                    FCredit = fCrValue,
                                    FDebit = fDrValue,
                                    IsDebit = nIsDebit
                                };
                                lineItems.Add(lineItem);
                            }
                        }
                    }
                }
                dbr?.Close();
            }
            return lineItems;
        }
        /// <summary>
        /// Posts AR invoice by project item to AR account.
        /// </summary>
        /// <param name="docNo">Document No.</param>
        /// <param name="accountCode">The AR Chart of account code.</param>
        /// <param name="mode">0: BCARInvoice 1: BCRecBillItem</param>
        /// <param name="valueMode">0: use home amount, otherwise cost</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostARProjectItemAsync(string docNo, string accountCode, int valueMode, int isDebit, int mode = 0)
        {
            // Posts every row of an AR document to the single account passed in, keeping each
            // row's dimension codes. Mode 0 reads bcarinvoicesub lines grouped by project,
            // allocation, department, job and item, with tax settings from the invoice header.
            // Other modes read bcrecbillitemsub joined to bcreceiptsub1, grouped per invoice. Rows
            // are posted only when the account is in the cached chart of accounts.
            if (string.IsNullOrWhiteSpace(accountCode))
            {
                return [];
            }

            int billType = 0;
            int taxType = 0;
            decimal? taxRate = 0;
            string taxNo = "";

            // ดึงข้อมูลจาก table ชื่อ " BCARInvoice" เพื่อดูค่าของ field " BillType" และ " TaxType"
            using (QXDB qxdb = new(ConnectionString, DBServerType))
            {
                // The header is read only in mode 0. In other modes the tax variables start at
                // their defaults, and mode 1 overwrites them row by row.
                if (mode == 0)
                {
                    string sql = "select billtype, taxtype, taxrate, TaxNo from bcarinvoice where docno = @docNo";
                    DbDataReader? dbr = await qxdb.GetDataReaderAsync(sql, [("@docNo", docNo)]).ConfigureAwait(false);
                    if (dbr?.HasRows ?? false)
                    {
                        if (await dbr.ReadAsync().ConfigureAwait(false))
                        {
                            billType = QXDBRow.GetFieldValueInt(ref dbr, "billtype");
                            taxType = QXDBRow.GetFieldValueInt(ref dbr, "taxtype");
                            taxRate = QXDBRow.GetFieldValueDecimal(ref dbr, "taxrate");
                            taxNo = QXDBRow.GetFieldValueString(ref dbr, "TaxNo");
                        }
                    }
                    dbr?.Close();
                }

                string sql1 = string.Empty;
                if (mode == 0)
                {
                    sql1 = "select bcarinvoicesub.docno,\r\n" +
                        "bcarinvoicesub.projectcode,\r\n" +
                        "bcarinvoicesub.allocatecode,\r\n" +
                        "bcarinvoicesub.departcode,\r\n" +
                        "bcarinvoicesub.jobno,\r\n" +
                        "bcitem.code,\r\n" +
                        "bcitem.excepttax,\r\n" +
                        "sum(bcarinvoicesub.netamount) as sum_net,\r\n" +
                        "sum(bcarinvoicesub.amount) as sum_amt,\r\n" +
                        "sum(bcarinvoicesub.amount * isnull(bcarinvoicesub.exchangerate, 1.0)) as sum_home2,\r\n" +
                        "sum(bcarinvoicesub.homeamount) as sum_home,\r\n" +
                        "sum(bcarinvoicesub.sumofcost) as sum_cost\r\n" +
                        "from bcarinvoicesub, bcitem\r\n" +
                        "where bcarinvoicesub.transstate = 0\r\n" +
                        "  and bcarinvoicesub.iscancel = 0\r\n" +
                        "  and bcarinvoicesub.itemcode = bcitem.code\r\n" +
                        "  and bcarinvoicesub.docno = @docNo\r\n" +
                        "group by bcarinvoicesub.docno,\r\n" +
                        "    bcarinvoicesub.projectcode,\r\n" +
                        "    bcarinvoicesub.allocatecode,\r\n" +
                        "    bcarinvoicesub.departcode,\r\n" +
                        "    bcarinvoicesub.jobno,\r\n" +
                        "    bcitem.code,\r\n" +
                        "    bcitem.excepttax\r\n" +
                        "order by min(bcarinvoicesub.linenumber)";
                }
                else
                {
                    // Home amounts here use the invoice exchange rate from bcreceiptsub1, with 1.0
                    // when it is null. Cost and ExceptTax are fixed at 0, and the tax rate falls
                    // back to 7.0 when the referenced invoice row is missing.
                    sql1 = "select bcrecbillitemsub.docno,\r\n" +
                        "bcrecbillitemsub.projectcode,\r\n" +
                        "bcrecbillitemsub.allocatecode,\r\n" +
                        "bcrecbillitemsub.departcode,\r\n" +
                        "'' as jobno,\r\n" +
                        "bcrecbillitemsub.invoiceno,\r\n" +
                        "(select billtype from bcarinvoice where docno = bcrecbillitemsub.invoiceno) as billtype,\r\n" +
                        "(select taxtype from bcarinvoice where docno = bcrecbillitemsub.invoiceno) as taxtype,\r\n" +
                        "isnull((select taxrate from bcarinvoice where docno = bcrecbillitemsub.invoiceno), 7.0) as taxrate,\r\n" +
                        "(select taxno from bcarinvoice where docno = bcrecbillitemsub.invoiceno) as taxno,\r\n" +
                        "sum(bcrecbillitemsub.amount) as sum_net,\r\n" +
                        "sum(bcrecbillitemsub.amount) as sum_amt,\r\n" +
                        "sum(bcrecbillitemsub.amount * isnull(bcreceiptsub1.invexchangerate, 1.0)) as sum_home2,\r\n" +
                        "sum(bcrecbillitemsub.amount * isnull(bcreceiptsub1.invexchangerate, 1.0)) as sum_home,\r\n" +
                        "0 as sum_cost,\r\n" +
                        "0 as excepttax\r\n" +
                        "from bcrecbillitemsub, bcreceiptsub1\r\n" +
                        "where bcrecbillitemsub.docno = bcreceiptsub1.docno\r\n" +
                        "  and bcrecbillitemsub.invoiceno = bcreceiptsub1.invoiceno\r\n" +
                        "  and bcrecbillitemsub.docno = @docNo\r\n" +
                        "group by bcrecbillitemsub.docno,\r\n" +
                        "    bcrecbillitemsub.projectcode,\r\n" +
                        "    bcrecbillitemsub.allocatecode,\r\n" +
                        "    bcrecbillitemsub.departcode,\r\n" +
                        "    bcrecbillitemsub.invoiceno\r\n" +
                        "order by bcrecbillitemsub.docno, bcrecbillitemsub.invoiceno";
                }

                // ดึงข้อมูลรายการสินค้า + ต้นทุน
                DbDataReader? dbr1 = await qxdb.GetDataReaderAsync(sql1, [("@docNo", docNo)]).ConfigureAwait(false);
                List<GLDocLineItem> lineItems = [];
                if (dbr1?.HasRows ?? false)
                {
                    while (await dbr1.ReadAsync().ConfigureAwait(false))
                    {
                        // ExceptTax is read only in mode 0; other modes treat every row as
                        // taxable.
                        int exceptTax = mode == 0 ? QXDBRow.GetFieldValueInt(ref dbr1, "ExceptTax") : 0;
                        decimal sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME");
                        decimal sumCost = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_COST");
                        decimal sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_NET");
                        // Each row's tax settings replace the previous ones, so consecutive rows
                        // can carry different invoices' settings.
                        if (mode == 1)
                        {
                            billType = QXDBRow.GetFieldValueInt(ref dbr1, "BillType");
                            taxType = QXDBRow.GetFieldValueInt(ref dbr1, "TaxType");
                            taxRate = QXDBRow.GetFieldValueDecimal(ref dbr1, "TaxRate");
                            taxNo = QXDBRow.GetFieldValueString(ref dbr1, "TaxNo");
                        }

                        // หากเป็น 2: ใบกำกับภาษี 3: ใบกำกับภาษีแบบย่อ หรือ TaxNo ไม่ว่าง encode SumHome = BCARInvoiceSub.Amount
                        // หากเป็น 0: ใบเสนอราคา ให้ตรวจสอบ TaxType และ ListPrice ของ BCARInvoiceSub
                        // หาก TaxType = 1 และ ExceptTax = 0 SumHome = BCARInvoiceSub.Homeamount - SumHome / (1 + ListPrice / 100)
                        if ((billType == 2 || billType == 3 || !string.IsNullOrWhiteSpace(taxNo)) && taxType == 1 && exceptTax != 1)
                        {
                            // Tax-inclusive case, using the same removal as the other helpers: 107
                            // at rate 7 becomes 100 on the foreign side, and SUM_HOME2 is reduced
                            // in the same way.
                            sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_AMT");
                            sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME2");
                            if (taxRate > 0)
                            {
                                decimal taxAmt = sumNet * taxRate.Value / (100 + taxRate.Value);
                                taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                sumNet -= taxAmt;
                                taxAmt = sumHome * taxRate.Value / (100 + taxRate.Value);
                                taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                sumHome -= taxAmt;
                            }
                        }
                        else if (mode == 1)
                        {
                            // Mode 1 only: for tax-exclusive invoices (tax type 0), tax is added
                            // on top. For example, sumNet 100 at rate 7 adds 7 to give 107. The
                            // same 7, computed from the foreign amount, is also added to sumHome.
                            if (billType == 2 || billType == 3 || !string.IsNullOrWhiteSpace(taxNo))
                            {
                                if (taxType == 0 && exceptTax != 1)
                                {
                                    // taxRate is declared nullable but is only ever assigned
                                    // non-null decimals, so .Value does not throw here.
                                    decimal taxAmt = sumNet * taxRate.Value / 100;
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumNet += taxAmt;
                                    sumHome += taxAmt;
                                }
                            }
                        }

                        // ดึงข้อมูลฝ่ายงาน
                        string departcode = QXDBRow.GetFieldValueString(ref dbr1, "departcode");
                        string projectCode = QXDBRow.GetFieldValueString(ref dbr1, "projectcode");
                        string allocateCode = QXDBRow.GetFieldValueString(ref dbr1, "allocatecode");
                        string jobNo = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dbr1, "JobNo") : string.Empty;
                        // When jobs are separate but JobNo is empty, JobCode is tried as the job
                        // value.
                        if (string.IsNullOrWhiteSpace(jobNo) && CompanyProfile.IsJobSeparate)
                        {
                            jobNo = QXDBRow.GetFieldValueString(ref dbr1, "JobCode");
                        }

                        if (!string.IsNullOrWhiteSpace(accountCode))
                        {
                            if (sumNet != 0 || sumCost != 0)
                            {
                                // Unlike PostARInvoiceSub, a missing chart entry drops the row
                                // entirely instead of posting it with blank dimensions.
                                if (TryGetChartOfAccount(accountCode, out var glChartOfAccount))
                                {
                                    // PartCode, SideCode and BranchCode are copied without
                                    // checking any chart flag. JobCode follows the chart's
                                    // IsJobSeparate flag here, not only the company setting.
                                    string partCode = QXDBRow.GetFieldValueString(ref dbr1, "PartCode");
                                    string sideCode = QXDBRow.GetFieldValueString(ref dbr1, "SideCode");
                                    string branchCode = QXDBRow.GetFieldValueString(ref dbr1, "BranchCode");
                                    lineItems.Add(new GLDocLineItem
                                    {
                                        AccountCode = accountCode,
                                        DepartCode = (glChartOfAccount?.IsDepartSeparate == true) ? departcode : string.Empty,
                                        ProjectCode = (glChartOfAccount?.IsProjectSeparate == true) ? projectCode : string.Empty,
                                        AllocateCode = (glChartOfAccount?.IsAllocateSeparate == true) ? allocateCode : string.Empty,
                                        JobCode = (glChartOfAccount?.IsJobSeparate == true) ? jobNo : string.Empty,
                                        PartCode = partCode,
                                        SideCode = sideCode,
                                        BranchCode = branchCode,
                                        Debit = isDebit == 0 ? valueMode == 0 ? sumHome : sumCost : 0.0M,
                                        Credit = isDebit != 0 ? valueMode == 0 ? sumHome : sumCost : 0.0M,
                                        FDebit = isDebit == 0 ? sumNet : 0.0M,
                                        FCredit = isDebit != 0 ? sumNet : 0.0M,
                                        IsDebit = isDebit
                                    });
                                }
                            }
                        }
                    }
                }
                dbr1?.Close();
                return lineItems;
            }
        }
        /// <summary>
        /// Posts AR invoice lines one by one to the AR account.
        /// </summary>
        /// <param name="docNo">Document No.</param>
        /// <param name="accountCode">The AR Chart of account code.</param>
        /// <param name="valueMode">0: use home amount, otherwise cost</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <param name="mode">0: BCARInvoice 1: BCRecBillItem</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostARProjectItem2Async(string docNo, string accountCode, int valueMode, int isDebit, int mode = 0)
        {
            // Uses the same posting rules as PostARProjectItemAsync, with different statements.
            // Mode 0 posts each bcarinvoicesub line separately in LineNumber order, with no
            // grouping. Mode 1 groups bill items per invoice, exchange rate and part, side, job
            // and branch codes. Only modes 0 and 1 assign a statement.
            if (string.IsNullOrEmpty(accountCode))
            {
                return [];
            }

            int billType = 0;
            int taxType = 0;
            decimal taxRate = 0;
            // A null tax number counts as empty in the IsNullOrEmpty checks below.
            string? taxNo = null;
            string sql1 = string.Empty;

            using (QXDB qxdb = new(ConnectionString, DBServerType))
            {
                if (mode == 0)
                {
                    // ดึงข้อมูลจาก table ชื่อ " BCARInvoice" เพื่อดูค่าของ field " BillType" และ " TaxType"
                    DbDataReader? dbr = await qxdb.GetDataReaderAsync("select billtype,taxtype,taxrate,TaxNo from bcarinvoice where docno = @docNo", [("@docNo", docNo)]).ConfigureAwait(false);
                    if (dbr is not null && dbr.HasRows && await dbr.ReadAsync())
                    {
                        billType = QXDBRow.GetFieldValueInt(ref dbr, "billtype");
                        taxType = QXDBRow.GetFieldValueInt(ref dbr, "taxtype");
                        taxRate = QXDBRow.GetFieldValueDecimal(ref dbr, "taxrate");
                        taxNo = QXDBRow.GetFieldValueString(ref dbr, "TaxNo");
                    }
                    dbr?.Close();
                    // The job-separate variant differs only by also selecting JobNo.
                    if (CompanyProfile.IsJobSeparate)
                    {
                        sql1 = @"select BCARInvoiceSub.DocNo,BCARInvoiceSub.ProjectCode,BCARInvoiceSub.AllocateCode,BCARInvoiceSub.DepartCode,
                    BCItem.Code,BCItem.ExceptTax,BCARInvoiceSub.JobNo,BCARInvoiceSub.PartCode,BCARInvoiceSub.SideCode,
                    BCARInvoiceSub.JobCode,BCARInvoiceSub.BranchCode,
                    (BCARInvoiceSub.netamount) as sum_net, (BCARInvoiceSub.amount) as sum_amt,
                    (BCARInvoiceSub.amount*isnull(BCARInvoiceSub.exchangerate,1.0)) as sum_home2,
                    (BCARInvoiceSub.homeamount) as sum_home, (BCARInvoiceSub.sumofcost) as sum_cost
                    from BCARInvoiceSub,BCItem
                    where BCARInvoiceSub.TransState=0 and BCARInvoiceSub.IsCancel = 0
                    and BCARInvoiceSub.ItemCode = BCItem.Code and BCARInvoiceSub.DocNo = @docNo
                    order by BCARInvoiceSub.LineNumber";
                    }
                    else
                    {
                        sql1 = @"select BCARInvoiceSub.DocNo,BCARInvoiceSub.ProjectCode,BCARInvoiceSub.AllocateCode,BCARInvoiceSub.DepartCode,
                    BCItem.Code,BCItem.ExceptTax,BCARInvoiceSub.PartCode,BCARInvoiceSub.SideCode,
                    BCARInvoiceSub.JobCode,BCARInvoiceSub.BranchCode,
                    (BCARInvoiceSub.netamount) as sum_net, (BCARInvoiceSub.amount) as sum_amt,
                    (BCARInvoiceSub.amount*isnull(BCARInvoiceSub.exchangerate,1.0)) as sum_home2,
                    (BCARInvoiceSub.homeamount) as sum_home, (BCARInvoiceSub.sumofcost) as sum_cost
                    from BCARInvoiceSub,BCItem
                    where BCARInvoiceSub.TransState=0 and BCARInvoiceSub.IsCancel = 0
                    and BCARInvoiceSub.ItemCode = BCItem.Code and BCARInvoiceSub.DocNo = @docNo
                    order by BCARInvoiceSub.LineNumber";
                    }
                }
                else if (mode == 1)
                {
                    if (CompanyProfile.IsJobSeparate)
                    {
                        sql1 = @"select BCRecBillItemSub.DocNo,BCRecBillItemSub.ProjectCode,BCRecBillItemSub.AllocateCode,BCRecBillItemSub.DepartCode,
                    '' as JobNo,BCRecBillItemSub.InvoiceNo,BCRecBillItemSub.PartCode,BCRecBillItemSub.SideCode,
                    BCRecBillItemSub.JobCode,BCRecBillItemSub.BranchCode,
                    (select BillType from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo) AS BillType,
                    (select TaxType from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo) AS TaxType,
                    isnull((select TaxRate from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo),7.0) AS TaxRate,
                    (select TaxNo from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo) AS TaxNo,
                    SUM(BCRecBillItemSub.amount) as sum_net, SUM(BCRecBillItemSub.amount) as sum_amt,
                    SUM(BCRecBillItemSub.amount * isnull(BCReceiptSub1.InvExchangeRate,1.0)) as sum_home2,
                    SUM(BCRecBillItemSub.amount * isnull(BCReceiptSub1.InvExchangeRate,1.0)) as sum_home
                    from BCRecBillItemSub,BCReceiptSub1
                    where BCRecBillItemSub.DocNo = BCReceiptSub1.DocNo and BCRecBillItemSub.InvoiceNo = BCReceiptSub1.InvoiceNo
                    and BCRecBillItemSub.DocNo = @docNo
                    GROUP BY BCRecBillItemSub.DocNo,BCRecBillItemSub.InvoiceNo,BCRecBillItemSub.ProjectCode,
                    BCRecBillItemSub.AllocateCode,BCRecBillItemSub.DepartCode,BCReceiptSub1.InvExchangeRate,
                    BCRecBillItemSub.PartCode,BCRecBillItemSub.SideCode,BCRecBillItemSub.JobCode,BCRecBillItemSub.BranchCode
                    order by BCRecBillItemSub.DocNo,BCRecBillItemSub.InvoiceNo,BCRecBillItemSub.PartCode,
                    BCRecBillItemSub.SideCode,BCRecBillItemSub.JobCode,BCRecBillItemSub.BranchCode";
                    }
                    else
                    {
                        sql1 = @"select BCRecBillItemSub.DocNo,BCRecBillItemSub.ProjectCode,BCRecBillItemSub.AllocateCode,BCRecBillItemSub.DepartCode,
                    BCRecBillItemSub.InvoiceNo,BCRecBillItemSub.PartCode,BCRecBillItemSub.SideCode,
                    BCRecBillItemSub.JobCode,BCRecBillItemSub.BranchCode,
                    (select BillType from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo) AS BillType,
                    (select TaxType from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo) AS TaxType,
                    isnull((select TaxRate from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo),7.0) AS TaxRate,
                    (select TaxNo from BCARInvoice where DocNo = BCRecBillItemSub.InvoiceNo) AS TaxNo,
                    SUM(BCRecBillItemSub.amount) as sum_net, SUM(BCRecBillItemSub.amount) as sum_amt,
                    SUM(BCRecBillItemSub.amount * isnull(BCReceiptSub1.InvExchangeRate,1.0)) as sum_home2,
                    SUM(BCRecBillItemSub.amount * isnull(BCReceiptSub1.InvExchangeRate,1.0)) as sum_home
                    from BCRecBillItemSub,BCReceiptSub1
                    where BCRecBillItemSub.DocNo = BCReceiptSub1.DocNo and BCRecBillItemSub.InvoiceNo = BCReceiptSub1.InvoiceNo
                    and BCRecBillItemSub.DocNo = @docNo
                    GROUP BY BCRecBillItemSub.DocNo,BCRecBillItemSub.InvoiceNo,BCRecBillItemSub.ProjectCode,
                    BCRecBillItemSub.AllocateCode,BCRecBillItemSub.DepartCode,BCReceiptSub1.InvExchangeRate,
                    BCRecBillItemSub.PartCode,BCRecBillItemSub.SideCode,BCRecBillItemSub.JobCode,BCRecBillItemSub.BranchCode
                    order by BCRecBillItemSub.DocNo,BCRecBillItemSub.InvoiceNo,BCRecBillItemSub.PartCode,
                    BCRecBillItemSub.SideCode,BCRecBillItemSub.JobCode,BCRecBillItemSub.BranchCode";
                    }
                }

                // ดึงข้อมูลรายการสินค้า
                DbDataReader? dbr1 = await qxdb.GetDataReaderAsync(sql1, [("@docNo", docNo)]).ConfigureAwait(false);
                List<GLDocLineItem> lineItems = [];
                if (dbr1 is not null && dbr1.HasRows)
                {
                    while (await dbr1.ReadAsync())
                    {
                        // Only mode 0 reads ExceptTax from the item; mode 1 rows are always
                        // treated as taxable.
                        int exceptTax = mode == 0 ? QXDBRow.GetFieldValueInt(ref dbr1, "ExceptTax") : 0;
                        decimal sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME");
                        decimal sumCost = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_COST");
                        decimal sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_NET");
                        if (mode == 1)
                        {
                            billType = QXDBRow.GetFieldValueInt(ref dbr1, "BillType");
                            taxType = QXDBRow.GetFieldValueInt(ref dbr1, "TaxType");
                            taxRate = QXDBRow.GetFieldValueDecimal(ref dbr1, "TaxRate");
                            taxNo = QXDBRow.GetFieldValueString(ref dbr1, "TaxNo");
                        }

                        // Same tax-inclusive removal: 53.5 at rate 7 gives tax 3.5 and net 50.
                        if ((billType == 2 || billType == 3 || !string.IsNullOrEmpty(taxNo)) && taxType == 1 && exceptTax != 1)
                        {
                            sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_AMT");
                            sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME2");
                            if (taxRate > 0)
                            {
                                decimal taxAmt = sumNet * taxRate / (100 + taxRate);
                                taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                sumNet -= taxAmt;
                                taxAmt = sumHome * taxRate / (100 + taxRate);
                                taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                sumHome -= taxAmt;
                            }
                        }
                        else if (mode == 1)
                        {
                            if (billType == 2 || billType == 3 || !string.IsNullOrEmpty(taxNo))
                            {
                                if (taxType == 0 && exceptTax != 1)
                                {
                                    // Tax-exclusive invoices in mode 1 get tax added on top, as in
                                    // PostARProjectItemAsync; the tax is computed from the foreign
                                    // amount and added to both sides.
                                    decimal taxAmt = sumNet * taxRate / 100;
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumNet += taxAmt;
                                    sumHome += taxAmt;
                                }
                            }
                        }

                        // ข้อมูลฝ่ายงาน
                        string departcode = QXDBRow.GetFieldValueString(ref dbr1, "departcode");
                        string projectCode = QXDBRow.GetFieldValueString(ref dbr1, "projectcode");
                        string allocateCode = QXDBRow.GetFieldValueString(ref dbr1, "allocatecode");
                        string jobNo = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dbr1, "JobNo") : string.Empty;
                        if (string.IsNullOrEmpty(jobNo) && CompanyProfile.IsJobSeparate)
                        {
                            jobNo = QXDBRow.GetFieldValueString(ref dbr1, "JobCode");
                        }
                        if (!string.IsNullOrEmpty(accountCode))
                        {
                            if (sumNet != 0 || sumCost != 0)
                            {
                                string partCode = QXDBRow.GetFieldValueString(ref dbr1, "PartCode");
                                string sideCode = QXDBRow.GetFieldValueString(ref dbr1, "SideCode");
                                string branchCode = QXDBRow.GetFieldValueString(ref dbr1, "BranchCode");
                                // Rows are posted only when the account is present in the cached
                                // chart of accounts.
                                if (TryGetChartOfAccount(accountCode, out var glChartOfAccount))
                                {
                                    lineItems.Add(new GLDocLineItem
                                    {
                                        AccountCode = accountCode,
                                        DepartCode = (glChartOfAccount?.IsDepartSeparate == true) ? departcode : "",
                                        ProjectCode = (glChartOfAccount?.IsProjectSeparate == true) ? projectCode : "",
                                        AllocateCode = (glChartOfAccount?.IsAllocateSeparate == true) ? allocateCode : "",
                                        JobCode = (glChartOfAccount?.IsJobSeparate == true) ? jobNo : "",
                                        PartCode = partCode,
                                        SideCode = sideCode,
                                        BranchCode = branchCode,
                                        Debit = isDebit == 0 ? (valueMode == 0 ? sumHome : sumCost) : 0.0M,
                                        Credit = isDebit != 0 ? (valueMode == 0 ? sumHome : sumCost) : 0.0M,
                                        FDebit = isDebit == 0 ? sumNet : 0.0M,
                                        FCredit = isDebit != 0 ? sumNet : 0.0M,
                                        IsDebit = isDebit
                                    });
                                }
                            }
                        }
                    }
                }
                dbr1?.Close();
                return lineItems;
            }
        }
        /// <summary>
        /// Posts AP invoice by project item to AP account.
        /// </summary>
        /// <param name="docNo">Document No.</param>
        /// <param name="docType">The purchase document type.</param>
        /// <param name="accountCode">The AP Chart of account code.</param>
        /// <param name="valueMode">0: use home amount, otherwise cost</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <param name="mode">1 = BCRecBillItem</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostAPProjectItemAsync(string docNo, PurchaseInvoiceDocType docType, string accountCode, int valueMode, int isDebit, int mode = 0)
        {
            // Posts an AP document's rows to the given account. There is one line per group of
            // project, allocation, department, item, ExceptTax and part, side, job and branch
            // codes, plus JobNo when jobs are separate. Invoice receipts read BCIRSub; other
            // document types read BCAPInvoiceSub. Tax removal and the average-tax adjustment
            // follow PostAPInvoiceSub, and rows are dropped when the account is missing from the
            // cached chart.
            if (string.IsNullOrEmpty(accountCode))
            {
                return [];
            }


            int billType = 0;
            int taxType = 0;
            decimal taxRate = 0;
            decimal avgTaxAmount = 0;
            decimal taxAmount = 0;
            string taxNo = "";

            // Read BillType and TaxType from BCAPInvoice
            using (QXDB qxdb = new(ConnectionString, DBServerType))
            {
                // Only the first header row is used here, whereas PostAPInvoiceSub keeps the last
                // one.
                string sql = "select billtype,taxtype,taxrate,TaxNo,avgtaxamount,taxamount from bcapinvoice with (nolock) where docno = @docNo";
                DbDataReader? dbr = await qxdb.GetDataReaderAsync(sql, [("@docNo", docNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    if (await dbr.ReadAsync())
                    {
                        billType = QXDBRow.GetFieldValueInt(ref dbr, "billtype");
                        taxType = QXDBRow.GetFieldValueInt(ref dbr, "taxtype");
                        taxRate = QXDBRow.GetFieldValueDecimal(ref dbr, "taxrate");
                        taxNo = QXDBRow.GetFieldValueString(ref dbr, "TaxNo");
                        avgTaxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "avgtaxamount");
                        taxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "taxamount");
                    }
                }
                dbr?.Close();

                // Define SQL Statement for AP Invoice Sub
                string sql1 = @"";
                if (docType == PurchaseInvoiceDocType.InvoiceReceipt)

                {
                    sql1 = @"select BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                    ,Sum(BCIRSub.netamount) as sum_net, Sum(BCIRSub.amount) as sum_amt, Sum(BCIRSub.amount*isnull(BCIRSub.exchangerate,1.0)) as sum_home2
                    ,Sum(BCIRSub.homeamount) as sum_home
                    from BCIRSub,BCItem
                    where BCIRSub.TransState=0 and BCIRSub.IsCancel = 0 and BCIRSub.ItemCode = BCItem.Code AND BCIRSub.DocNo = @docNo
                    group by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                    order by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode,BCItem.Code";
                }
                else
                {
                    // Only the BCAPInvoiceSub statements select sum_cost.
                    sql1 = @"select BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
                    ,Sum(BCAPInvoiceSub.netamount) as sum_net, Sum(BCAPInvoiceSub.amount) as sum_amt, Sum(BCAPInvoiceSub.amount*isnull(BCAPInvoiceSub.exchangerate,1.0)) as sum_home2
                    ,Sum(BCAPInvoiceSub.homeamount) as sum_home, Sum(BCAPInvoiceSub.sumofcost) as sum_cost
                    from BCAPInvoiceSub,BCItem
                    where BCAPInvoiceSub.TransState=0 and BCAPInvoiceSub.IsCancel = 0 and BCAPInvoiceSub.ItemCode = BCItem.Code AND BCAPInvoiceSub.DocNo = @docNo
                    group by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
                    order by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode,BCItem.Code";
                }
                // The job-separate statements add JobNo to the select list and the grouping; the
                // row order is unchanged.
                if (CompanyProfile.IsJobSeparate)
                {
                    if (docType == PurchaseInvoiceDocType.InvoiceReceipt)
                    {
                        sql1 = @"select BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCIRSub.JobNo,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                ,Sum(BCIRSub.netamount) as sum_net, Sum(BCIRSub.amount) as sum_amt, Sum(BCIRSub.amount*isnull(BCIRSub.exchangerate,1.0)) as sum_home2
                ,Sum(BCIRSub.homeamount) as sum_home
                from BCIRSub,BCItem
                where BCIRSub.TransState=0 and BCIRSub.IsCancel = 0 and BCIRSub.ItemCode = BCItem.Code AND BCIRSub.DocNo = @docNo
                group by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCIRSub.JobNo,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                order by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode,BCItem.Code ";
                    }
                    else
                    {
                        sql1 = @"select BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCAPInvoiceSub.JobNo,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
            ,Sum(BCAPInvoiceSub.netamount) as sum_net, Sum(BCAPInvoiceSub.amount) as sum_amt, Sum(BCAPInvoiceSub.amount*isnull(BCAPInvoiceSub.exchangerate,1.0)) as sum_home2
            ,Sum(BCAPInvoiceSub.homeamount) as sum_home, Sum(BCAPInvoiceSub.sumofcost) as sum_cost
            from BCAPInvoiceSub,BCItem
            where BCAPInvoiceSub.TransState=0 and BCAPInvoiceSub.IsCancel = 0 and BCAPInvoiceSub.ItemCode = BCItem.Code AND BCAPInvoiceSub.DocNo = @docNo
            group by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCAPInvoiceSub.JobNo,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
            order by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode,BCItem.Code";
                    }
                }
                // ดึงข้อมูลรายการสินค้า
                DbDataReader? dbr1 = await qxdb.GetDataReaderAsync(sql1, [("@docNo", docNo)]).ConfigureAwait(false);
                List<GLDocLineItem> lineItems = [];
                if (dbr1 is not null && dbr1.HasRows)
                {
                    while (await dbr1.ReadAsync())
                    {
                        int exceptTax = QXDBRow.GetFieldValueInt(ref dbr1, "ExceptTax");
                        decimal sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME");
                        decimal sumCost = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_COST");
                        decimal sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_NET");
                        // หากเป็น 2: ใบกำกับภาษี 3: ใบกำกับภาษีแบบย่อ หรือ TaxNo ไม่ว่าง encode SumHome =BCAPInvoiceSub.Amount
                        // หากเป็น 1: ใบรับสินค้า ให้ตรวจสอบ TaxType และ ListPrice ของ BCAPInvoiceSub
                        // หาก TaxType = 1 และ ExceptTax = 0 SumHome = BCAPInvoiceSub.Homeamount - SumHome / (1+ListPrice/100)
                        if (billType == 2 || billType == 3 || !string.IsNullOrEmpty(taxNo))
                        {
                            // Applies to tax invoices, or documents with a tax number, whose
                            // header tax type is 1 and whose group is not ExceptTax 1. SUM_AMT 107
                            // at rate 7 becomes 100.
                            if (taxType == 1 && exceptTax != 1)
                            {
                                sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_AMT");
                                sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME2");
                                if (taxRate > 0)
                                {
                                    decimal taxAmt = sumNet * taxRate / (100 + taxRate);
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumNet -= taxAmt;
                                    taxAmt = sumHome * taxRate / (100 + taxRate);
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumHome -= taxAmt;
                                }
                            }
                        }
                        // ถ้าบริษัทกำหนมให้ใช้ค่าเฉลี่ยภาษี
                        if (CompanyProfile.IsUseAvgTax)
                        {
                            // หักค่าเฉลี่ยภาษีออก
                            if (avgTaxAmount > 0)
                            {
                                // The first row reached while average tax is on takes the header
                                // difference. For example, taxamount 35 and avgtaxamount 30 add 5
                                // to this row's net and home amounts.
                                sumNet += taxAmount - avgTaxAmount;
                                sumHome += taxAmount - avgTaxAmount;
                                avgTaxAmount = 0; // the document's difference goes to one row only
                            }
                        }

                        // ข้อมูลฝ่ายงาน
                        string departcode = QXDBRow.GetFieldValueString(ref dbr1, "departcode");
                        string projectCode = QXDBRow.GetFieldValueString(ref dbr1, "projectcode");
                        string allocateCode = QXDBRow.GetFieldValueString(ref dbr1, "allocatecode");
                        string jobNo = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dbr1, "JobNo") : string.Empty;
                        if (string.IsNullOrEmpty(jobNo) && CompanyProfile.IsJobSeparate)
                        {
                            jobNo = QXDBRow.GetFieldValueString(ref dbr1, "JobCode");
                        }
                        if (!string.IsNullOrEmpty(accountCode))
                        {
                            // A row is kept when either net or cost is non-zero. valueMode 0 posts
                            // home amounts; other values post cost.
                            if (sumNet != 0 || sumCost != 0)
                            {
                                string partCode = QXDBRow.GetFieldValueString(ref dbr1, "PartCode");
                                string sideCode = QXDBRow.GetFieldValueString(ref dbr1, "SideCode");
                                string branchCode = QXDBRow.GetFieldValueString(ref dbr1, "BranchCode");
                                // ค้นหาข้อมูลใน table ชื่อ " BCChartOfAccount" โดยใช้ค่า " LedgerAccount"
                                if (TryGetChartOfAccount(accountCode, out var glChartOfAccount))
                                {
                                    // Dimension codes follow the chart entry's flags, while part,
                                    // side and branch codes are always copied.
                                    lineItems.Add(new GLDocLineItem
                                    {
                                        AccountCode = accountCode,
                                        DepartCode = (glChartOfAccount?.IsDepartSeparate == true) ? departcode : string.Empty,
                                        ProjectCode = (glChartOfAccount?.IsProjectSeparate == true) ? projectCode : string.Empty,
                                        AllocateCode = (glChartOfAccount?.IsAllocateSeparate == true) ? allocateCode : string.Empty,
                                        JobCode = (glChartOfAccount?.IsJobSeparate == true) ? jobNo : string.Empty,
                                        PartCode = partCode,
                                        SideCode = sideCode,
                                        BranchCode = branchCode,
                                        Debit = isDebit == 0 ? (valueMode == 0 ? sumHome : sumCost) : 0.0M,
                                        Credit = isDebit != 0 ? (valueMode == 0 ? sumHome : sumCost) : 0.0M,
                                        FDebit = isDebit == 0 ? sumNet : 0.0M,
                                        FCredit = isDebit != 0 ? sumNet : 0.0M,
                                        IsDebit = isDebit
                                    });
                                }
                            }
                        }
                    }
                }
                dbr1?.Close();
                return lineItems;
            }
        }
        /// <summary>
        /// Posts AP invoice by project item to AP account (alternate layout).
        /// </summary>
        /// <param name="docNo">Document No.</param>
        /// <param name="docType">The purchase document type.</param>
        /// <param name="accountCode">The AP Chart of account code.</param>
        /// <param name="valueMode">0: use home amount, otherwise cost</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <param name="mode">1 = BCRecBillItem</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostAPProjectItem2Async(string docNo, PurchaseInvoiceDocType docType, string accountCode, int valueMode, int isDebit, int mode = 0)
        {
            // Runs the same header read, statement choice, tax removal, average-tax step and chart
            // check as PostAPProjectItemAsync, with the same grouping per item and dimension
            // codes.
            if (string.IsNullOrEmpty(accountCode))
            {
                return [];
            }

            int billType = 0;
            int taxType = 0;
            decimal taxRate = 0;
            decimal avgTaxAmount = 0;
            decimal taxAmount = 0;
            string taxNo = "";

            // Read BillType and TaxType from BCAPInvoice
            using (QXDB qxdb = new(ConnectionString, DBServerType))
            {
                string sql = "select billtype,taxtype,taxrate,TaxNo,avgtaxamount,taxamount from bcapinvoice with (nolock) where docno = @docNo";
                DbDataReader? dbr = await qxdb.GetDataReaderAsync(sql, [("@docNo", docNo)]).ConfigureAwait(false);
                if (dbr is not null && dbr.HasRows)
                {
                    if (await dbr.ReadAsync())
                    {
                        billType = QXDBRow.GetFieldValueInt(ref dbr, "billtype");
                        taxType = QXDBRow.GetFieldValueInt(ref dbr, "taxtype");
                        taxRate = QXDBRow.GetFieldValueDecimal(ref dbr, "taxrate");
                        taxNo = QXDBRow.GetFieldValueString(ref dbr, "TaxNo");
                        avgTaxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "avgtaxamount");
                        taxAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "taxamount");
                    }
                }
                dbr?.Close();

                // Define SQL Statement for AP Invoice Sub
                string sql1 = string.Empty;
                if (docType == PurchaseInvoiceDocType.InvoiceReceipt)
                {
                    sql1 = @"select BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                    ,Sum(BCIRSub.netamount) as sum_net, Sum(BCIRSub.amount) as sum_amt, Sum(BCIRSub.amount*isnull(BCIRSub.exchangerate,1.0)) as sum_home2
                    ,Sum(BCIRSub.homeamount) as sum_home
                    from BCIRSub,BCItem
                    where BCIRSub.TransState=0 and BCIRSub.IsCancel = 0 and BCIRSub.ItemCode = BCItem.Code AND BCIRSub.DocNo = @docNo
                    group by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                    order by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode,BCItem.Code";
                }
                else
                {
                    sql1 = @"select BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
                    ,Sum(BCAPInvoiceSub.netamount) as sum_net, Sum(BCAPInvoiceSub.amount) as sum_amt, Sum(BCAPInvoiceSub.amount*isnull(BCAPInvoiceSub.exchangerate,1.0)) as sum_home2
                    ,Sum(BCAPInvoiceSub.homeamount) as sum_home, Sum(BCAPInvoiceSub.sumofcost) as sum_cost
                    from BCAPInvoiceSub,BCItem
                    where BCAPInvoiceSub.TransState=0 and BCAPInvoiceSub.IsCancel = 0 and BCAPInvoiceSub.ItemCode = BCItem.Code AND BCAPInvoiceSub.DocNo = @docNo
                    group by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
                    order by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode,BCItem.Code";
                }
                if (CompanyProfile.IsJobSeparate)
                {
                    if (docType == PurchaseInvoiceDocType.InvoiceReceipt)
                    {
                        sql1 = @"select BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCIRSub.JobNo,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                ,Sum(BCIRSub.netamount) as sum_net, Sum(BCIRSub.amount) as sum_amt, Sum(BCIRSub.amount*isnull(BCIRSub.exchangerate,1.0)) as sum_home2
                ,Sum(BCIRSub.homeamount) as sum_home
                from BCIRSub,BCItem
                where BCIRSub.TransState=0 and BCIRSub.IsCancel = 0 and BCIRSub.ItemCode = BCItem.Code AND BCIRSub.DocNo = @docNo
                group by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.AllocateCode,BCIRSub.DepartCode,BCItem.Code,BCIRSub.JobNo,BCItem.ExceptTax,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode
                order by BCIRSub.DocNo,BCIRSub.ProjectCode,BCIRSub.PartCode,BCIRSub.SideCode,BCIRSub.JobCode,BCIRSub.BranchCode,BCItem.Code ";
                    }
                    else
                    {
                        sql1 = @"select BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCAPInvoiceSub.JobNo,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
            ,Sum(BCAPInvoiceSub.netamount) as sum_net, Sum(BCAPInvoiceSub.amount) as sum_amt, Sum(BCAPInvoiceSub.amount*isnull(BCAPInvoiceSub.exchangerate,1.0)) as sum_home2
            ,Sum(BCAPInvoiceSub.homeamount) as sum_home, Sum(BCAPInvoiceSub.sumofcost) as sum_cost
            from BCAPInvoiceSub,BCItem
            where BCAPInvoiceSub.TransState=0 and BCAPInvoiceSub.IsCancel = 0 and BCAPInvoiceSub.ItemCode = BCItem.Code AND BCAPInvoiceSub.DocNo = @docNo
            group by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.AllocateCode,BCAPInvoiceSub.DepartCode,BCItem.Code,BCAPInvoiceSub.JobNo,BCItem.ExceptTax,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode
            order by BCAPInvoiceSub.DocNo,BCAPInvoiceSub.ProjectCode,BCAPInvoiceSub.PartCode,BCAPInvoiceSub.SideCode,BCAPInvoiceSub.JobCode,BCAPInvoiceSub.BranchCode,BCItem.Code";
                    }
                }
                // ดึงข้อมูลรายการสินค้า
                DbDataReader? dbr1 = await qxdb.GetDataReaderAsync(sql1, [("@docNo", docNo)]).ConfigureAwait(false);
                List<GLDocLineItem> lineItems = [];
                if (dbr1 is not null && dbr1.HasRows)
                {
                    while (await dbr1.ReadAsync())
                    {
                        int exceptTax = QXDBRow.GetFieldValueInt(ref dbr1, "ExceptTax");
                        decimal sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME");
                        decimal sumCost = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_COST");
                        decimal sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_NET");
                        // Tax-inclusive groups have their tax removed: 214 at rate 7 becomes 200.
                        if (billType == 2 || billType == 3 || !string.IsNullOrEmpty(taxNo))
                        {
                            if (taxType == 1 && exceptTax != 1)
                            {
                                sumNet = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_AMT");
                                sumHome = QXDBRow.GetFieldValueDecimal(ref dbr1, "SUM_HOME2");
                                if (taxRate > 0)
                                {
                                    decimal taxAmt = sumNet * taxRate / (100 + taxRate);
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumNet -= taxAmt;
                                    taxAmt = sumHome * taxRate / (100 + taxRate);
                                    taxAmt = Math.Round(taxAmt, CompanyProfile.AmountPoint);
                                    sumHome -= taxAmt;
                                }
                            }
                        }
                        // ถ้าบริษัทกำหนมให้ใช้ค่าเฉลี่ยภาษี
                        if (CompanyProfile.IsUseAvgTax)
                        {
                            // หักค่าเฉลี่ยภาษีออก
                            if (avgTaxAmount > 0)
                            {
                                // Only the first row reached while avgTaxAmount is positive takes
                                // the header difference.
                                sumNet += taxAmount - avgTaxAmount;
                                sumHome += taxAmount - avgTaxAmount;
                                avgTaxAmount = 0; // the document's difference goes to one row only
                            }
                        }

                        // ข้อมูลฝ่ายงาน
                        string departcode = QXDBRow.GetFieldValueString(ref dbr1, "departcode");
                        string projectCode = QXDBRow.GetFieldValueString(ref dbr1, "projectcode");
                        string allocateCode = QXDBRow.GetFieldValueString(ref dbr1, "allocatecode");
                        string jobNo = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dbr1, "JobNo") : string.Empty;
                        if (string.IsNullOrEmpty(jobNo) && CompanyProfile.IsJobSeparate)
                        {
                            jobNo = QXDBRow.GetFieldValueString(ref dbr1, "JobCode");
                        }
                        if (!string.IsNullOrEmpty(accountCode))
                        {
                            if (sumNet != 0 || sumCost != 0)
                            {
                                string partCode = QXDBRow.GetFieldValueString(ref dbr1, "PartCode");
                                string sideCode = QXDBRow.GetFieldValueString(ref dbr1, "SideCode");
                                string branchCode = QXDBRow.GetFieldValueString(ref dbr1, "BranchCode");
                                if (TryGetChartOfAccount(accountCode, out var glChartOfAccount))
                                {
                                    lineItems.Add(new GLDocLineItem
                                    {
                                        AccountCode = accountCode,
                                        DepartCode = (glChartOfAccount?.IsDepartSeparate == true) ? departcode : "",
                                        ProjectCode = (glChartOfAccount?.IsProjectSeparate == true) ? projectCode : "",
                                        AllocateCode = (glChartOfAccount?.IsAllocateSeparate == true) ? allocateCode : "",
                                        JobCode = (glChartOfAccount?.IsJobSeparate == true) ? jobNo : "",
                                        PartCode = partCode,
                                        SideCode = sideCode,
                                        BranchCode = branchCode,
                                        Debit = isDebit == 0 ? (valueMode == 0 ? sumHome : sumCost) : 0.0M,
                                        Credit = isDebit != 0 ? (valueMode == 0 ? sumHome : sumCost) : 0.0M,
                                        FDebit = isDebit == 0 ? sumNet : 0.0M,
                                        FCredit = isDebit != 0 ? sumNet : 0.0M,
                                        IsDebit = isDebit
                                    });
                                }
                            }
                        }
                    }
                }
                dbr1?.Close();
                return lineItems;
            }
        }
        /// <summary>
        /// Posts wallet payment.
        /// </summary>
        /// <param name="docNo"></param>
        /// <param name="saveFrom">0: PK Receipt 1: Payment</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostWalletPaymentAsync(string docNo, int saveFrom, int isDebit)
        {
            // Posts wallet amounts grouped by wallet type, taking each group's account from
            // bcwallettype. Any saveFrom other than -1 reads bcrecmoney rows with paymenttype 12
            // for that saveFrom. A saveFrom of -1 reads credit passes joined to bccreditcard with
            // savetype 1. An empty document number returns an empty list without querying.
            if (string.IsNullOrEmpty(docNo))
            {
                return [];
            }
            // saveform: 0: PK Receipt 1: Payment
            string sql;
            if (saveFrom != -1) // Payment
            {
                sql = @"select docno,
                    credittype,
                    departcode,
                    projectcode,
                    (select accountcode from bcwallettype where code = bcrecmoney.credittype) as accountcode,
                    sum(payamount) as sumpayamount,
                    sum(homeamount) as sumhomeamount
                from bcrecmoney
                where paymenttype = 12 and savefrom = @saveFrom and docno = @docNo
                group by docno, credittype, departcode, projectcode";
            }
            else    // Receipt
            {
                // This statement returns an empty projectcode and does not reference @saveFrom,
                // although the parameter is still supplied below.
                sql = @"select bccreditpasssub.docno,
                    isnull((select credittype from bcwallettype where code = bccreditcard.credittype), '') as credittype,
                    departcode,
                    '' as projectcode,
                    (select accountcode from bcwallettype where code = bccreditcard.credittype) as accountcode,
                    sum(bccreditpasssub.netamount) as sumpayamount,
                    sum(bccreditpasssub.homeamount) as sumhomeamount
                from bccreditpasssub, bccreditcard
                where bccreditcard.savetype = 1
                  and bccreditpasssub.creditnumber = bccreditcard.creditcardno
                  and bccreditpasssub.docno = @docNo
                group by bccreditpasssub.docno, credittype, departcode";
            }
            var lineItems = new List<GLDocLineItem>();
            using QXDB qxdb = new(ConnectionString, DBServerType);
            DbDataReader? dbr = await qxdb.GetDataReaderAsync(sql, [
                ("@docNo", docNo),
                ("@saveFrom", saveFrom)
            ]).ConfigureAwait(false);
            if (dbr is not null && dbr.HasRows)
            {
                while (await dbr.ReadAsync().ConfigureAwait(false))
                {
                    string accountCode = QXDBRow.GetFieldValueString(ref dbr, "accountcode");
                    // Groups whose wallet type has no account are skipped rather than posted.
                    if (string.IsNullOrEmpty(accountCode))
                    {
                        continue;
                    }

                    // The lookup result is ignored. A missing chart entry only blanks the
                    // department and project codes.
                    _ = TryGetChartOfAccount(accountCode, out var item);
                    decimal sumHomeAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "sumhomeamount");
                    decimal sumPayAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "sumpayamount");
                    string departcode = QXDBRow.GetFieldValueString(ref dbr, "departcode");
                    string projectCode = QXDBRow.GetFieldValueString(ref dbr, "projectcode");
                    // Home amounts go to Debit or Credit and paid amounts to the foreign columns,
                    // both on the side chosen by isDebit.
                    var lineItem = new GLDocLineItem
                    {
                        AccountCode = accountCode,
                        DepartCode = (item?.IsDepartSeparate == true) ? departcode : "",
                        ProjectCode = (item?.IsProjectSeparate == true) ? projectCode : "",
                        Debit = (isDebit == 0) ? sumHomeAmount : 0M,
                        Credit = (isDebit != 0) ? sumHomeAmount : 0M,
                        FDebit = (isDebit == 0) ? sumPayAmount : 0M,
                        FCredit = (isDebit != 0) ? sumPayAmount : 0M,
                        IsDebit = isDebit
                    };
                    lineItems.Add(lineItem);
                }
            }
            dbr?.Close();
            return lineItems;
        }
        /// <summary>
        /// Posts AP invoice by invoice.
        /// </summary>
        /// <param name="docNo">Document No.</param>
        /// <param name="accountCode">The AP Chart of account code to post.</param>
        /// <param name="valueMode">0: use home amount, otherwise pay amount</param>
        /// <param name="isDebit">0: Debit 1: Credit</param>
        /// <returns></returns>
        public async Task<List<GLDocLineItem>> PostAPByInvoice(string docNo, string accountCode, int valueMode, int isDebit)
        {
            // Posts one line per invoice paid by a payment document, all to the given account.
            // BCPaymentSub lines are summed per invoice. The project, department, allocation and
            // job codes come from the BCPayment header through subqueries, so every line of one
            // document shares them. Invoices whose paid amount sums to zero are skipped.
            if (string.IsNullOrEmpty(accountCode))
            {
                return [];
            }
            // Only live payment lines (TransState 0, not cancelled) are counted, and rows come
            // back ordered by invoice number.
            string sqlSub = @"SELECT DocNo,InvoiceNo,(select ProjectCode from BCPayment where DocNo = BCPaymentSub.DocNo) as ProjectCode
                                ,(select DepartCode from BCPayment where DocNo = BCPaymentSub.DocNo) as DepartCode
                                ,(select AllocateCode from BCPayment where DocNo = BCPaymentSub.DocNo) as AllocateCode
                                ,(select JobNo from BCPayment where DocNo = BCPaymentSub.DocNo) as JobNo
                                ,Sum(HomeAmount1) as SumHomeAmount1,Sum(PayAmount) as SumPayAmount
                                 from BCPaymentSub
                                 where TransState=0 and IsCancel = 0 AND DocNo = @docNo
                                 group by DocNo,InvoiceNo
                                 order by DocNo,InvoiceNo";
            var lineItems = new List<GLDocLineItem>();
            using QXDB qxdb = new(ConnectionString, DBServerType);
            DbDataReader? dbr = await qxdb.GetDataReaderAsync(sqlSub, [("@docNo", docNo)]).ConfigureAwait(false);
            if (dbr is not null && dbr.HasRows)
            {
                while (await dbr.ReadAsync().ConfigureAwait(false))
                {
                    decimal sumHomeAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "SumHomeAmount1");
                    decimal sumPayAmount = QXDBRow.GetFieldValueDecimal(ref dbr, "SumPayAmount");
                    string projectCode = QXDBRow.GetFieldValueString(ref dbr, "ProjectCode");
                    string departCode = QXDBRow.GetFieldValueString(ref dbr, "DepartCode");
                    string allocateCode = QXDBRow.GetFieldValueString(ref dbr, "AllocateCode");
                    // JobNo is read only when jobs are tracked separately, and is then copied
                    // whatever the chart entry says.
                    string jobCode = CompanyProfile.IsJobSeparate ? QXDBRow.GetFieldValueString(ref dbr, "JobNo") : "";
                    // ค้นหาข้อมูลใน table ชื่อ " BCChartOfAccount" โดยใช้ค่า " LedgerAccount"
                    _ = TryGetChartOfAccount(accountCode, out var glChartOfAccount);
                    if (!string.IsNullOrEmpty(accountCode) && sumPayAmount != 0)
                    {
                        // Example with isDebit 1 and valueMode 0: a HomeAmount1 sum of 3550 and a
                        // pay sum of 100 give Credit 3550 and FCredit 100. With valueMode 1,
                        // Credit would be 100.
                        decimal drAmt = isDebit == 0 ? (valueMode == 0 ? sumHomeAmount : sumPayAmount) : 0.0M;
                        decimal crAmt = isDebit != 0 ? (valueMode == 0 ? sumHomeAmount : sumPayAmount) : 0.0M;
                        lineItems.Add(new GLDocLineItem
                        {
                            AccountCode = accountCode,
                            DepartCode = (glChartOfAccount?.IsDepartSeparate == true) ? departCode : "",
                            ProjectCode = (glChartOfAccount?.IsProjectSeparate == true) ? projectCode : "",
                            AllocateCode = (glChartOfAccount?.IsAllocateSeparate == true) ? allocateCode : "",
                            JobCode = jobCode,
                            Debit = drAmt,
                            Credit = crAmt,
                            FCredit = isDebit != 0 ? sumPayAmount : 0,
                            FDebit = isDebit == 0 ? sumPayAmount : 0,
                            IsDebit = isDebit
                        });
                    }
                }
            }
            dbr?.Close();
            return lineItems;
        }



    }
}
