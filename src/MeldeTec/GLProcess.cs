/*
 * Loads the chart of accounts and the GL posting formats into LocalCache, then routes a GL posting
 * run to a worker chosen by GL group. Settings reach the run two ways: connection and mode
 * settings go into the process-wide config held by GLProcessParamters, while document filters go
 * into one GLDocProcessParameter owned by each GLProcess instance. The fluent setters fill that
 * parameter, StartProcessAsync hands it to the worker and then resets it. IntitailAsync reads the
 * connection string and server type from the config, so ConnectionString and QXDBServer must be
 * called first.
 */
using System.Data.Common;
using QXLib;
using static MeldeTec.GLProcess;

namespace MeldeTec
{
	public class GLProcess
	{
		/// <summary>
		/// Filled by the fluent setters and by the action given to StartProcessAsync, passed by
		/// reference to the worker, then reset after every run that reaches the worker.
		/// </summary>
		private GLDocProcessParameter ProcessParameter { get; set; } = new GLDocProcessParameter();

		public GLProcess()
		{
		}

		public async Task IntitailAsync()
		{
			var chartOfAccounts = new List<GLChartOfAccountItem>();
			// A missing connection string fails here, before any database work; the server type is
			// read without a check.
			string? connectionString = GLProcessParamters.GetConfigValue<string>("ConnectionString") ?? throw new InvalidOperationException("Connection string is not configured.");
			QXDBServer dbServerType = GLProcessParamters.GetConfigValue<QXDBServer>("DBServerType");
			using var qxdb = new QXDB(connectionString, dbServerType);

			DbDataReader? dbr;

			var sSQL = $"select code,name1, name2, accountgroup" +
				$"\n            ,departseparate, projectseparate, allocateseparate" +
				$"\n            ,jobseparate,partseparate,sideseparate, branchseparate,isglaccess" +
				$"\n            from BCChartOfAccount  with (nolock) order by BCChartOfAccount.code";
			// Rows come back sorted by code, so the cached list is in account-code order.
			dbr = await qxdb.GetDataReaderAsync(sSQL).ConfigureAwait(false);

			if (dbr != null && dbr.HasRows)
			{
				while (await dbr.ReadAsync())
				{
					var code = QXDBRow.GetFieldValueString(ref dbr, "code");
					// Rows with an empty code are skipped; kept codes are stored upper-cased, so
					// lookups against this list need upper-case keys.
					if (!string.IsNullOrEmpty(code))
					{

						var glChartOfAccountItem = new GLChartOfAccountItem()
						{
							AccountCode = code.ToUpper(),
							Name1 = QXDBRow.GetFieldValueString(ref dbr, "name1"),
							Name2 = QXDBRow.GetFieldValueString(ref dbr, "name2"),
							AccountGroup = QXDBRow.GetFieldValueInt(ref dbr, "accountgroup"),
							IsDepartSeparate = QXDBRow.GetFieldValueInt(ref dbr, "departseparate") == 1,
							IsProjectSeparate = QXDBRow.GetFieldValueInt(ref dbr, "projectseparate") == 1,
							IsAllocateSeparate = QXDBRow.GetFieldValueInt(ref dbr, "allocateseparate") == 1,
							IsJobSeparate = QXDBRow.GetFieldValueInt(ref dbr, "jobseparate") == 1,
							IsPartSeparate = QXDBRow.GetFieldValueInt(ref dbr, "partseparate") == 1,
							IsSideSeparate = QXDBRow.GetFieldValueInt(ref dbr, "sideseparate") == 1,
							IsBranchSeparate = QXDBRow.GetFieldValueInt(ref dbr, "branchseparate") == 1,
							IsGLAccess = QXDBRow.GetFieldValueInt(ref dbr, "isglaccess") == 1
						};
						chartOfAccounts.Add(glChartOfAccountItem);
					}
				}
				// The cache is written only when the query returned rows; on an empty table any
				// earlier cache entry is left as it was.
				LocalCache.Set(LocalCacheName.GLChartOfAccounts, chartOfAccounts);
			}
			dbr?.Close();

			string codeFilter = "";
			var _formatLine = new System.Collections.Concurrent.ConcurrentDictionary<string, List<GLPostingFormatLine?>>();
			// Sorting by Code then LineNumber means each format's list below is built in
			// line-number order.
			sSQL = $"SELECT code,accountcode,isdebit,condition,linenumber FROM BCGLFormatSub with (nolock) ORDER BY Code, LineNumber";
			DbDataReader? dbrLine = await qxdb.GetDataReaderAsync(sSQL).ConfigureAwait(false);
			if (dbrLine != null && dbrLine.HasRows)
			{
				while (await dbrLine.ReadAsync())
				{
					var format = new GLPostingFormatLine()
					{
						FormatCode = QXDBRow.GetFieldValueString(ref dbrLine, "Code"),
						Account = QXDBRow.GetFieldValueString(ref dbrLine, "AccountCode"),
						IsDebit = QXDBRow.GetFieldValueInt(ref dbrLine, "IsDebit"),
						Condition = QXDBRow.GetFieldValueInt(ref dbrLine, "Condition"),
						LineNumber = QXDBRow.GetFieldValueInt(ref dbrLine, "LineNumber"),
					};
					if (!string.IsNullOrEmpty(format.FormatCode))
					{
						// The first row for a code creates a one-item list and later rows with
						// that code are appended to it. For example, rows (F1,1), (F1,2), (F2,1)
						// give F1 two lines and F2 one.
						_formatLine.AddOrUpdate(format.FormatCode,
							new List<GLPostingFormatLine?> { format },
							(k, v) =>
							{
								v.Add(format);
								return v;
							}
						);
					}
				}
				LocalCache.Set(LocalCacheName.GLFormatSub, _formatLine);
			}
			dbrLine?.Close();

			var _format = new System.Collections.Concurrent.ConcurrentDictionary<string, List<GLPostingFormat?>>();
			// With codeFilter empty, the interpolation adds only spaces and the query reads every
			// format row.
			sSQL = $"SELECT code,name,formatgroup,glbookcode,gldescription,isdefault FROM BCGLFormat {codeFilter} with (nolock) order by code";
			dbr = await qxdb.GetDataReaderAsync(sSQL).ConfigureAwait(false);
			if (dbr != null && dbr.HasRows)
			{
				while (await dbr.ReadAsync())
				{
					var format = new GLPostingFormat()
					{
						FormatCode = QXDBRow.GetFieldValueString(ref dbr, "Code"),
						FormatName = QXDBRow.GetFieldValueString(ref dbr, "Name"),
						FormatGroup = QXDBRow.GetFieldValueInt(ref dbr, "FormatGroup"),
						BookCode = QXDBRow.GetFieldValueString(ref dbr, "GLBookCode"),
						GLDescription = QXDBRow.GetFieldValueString(ref dbr, "GLDescription"),
						IsDefault = QXDBRow.GetFieldValueInt(ref dbr, "IsDefault"),
					};
					if (!string.IsNullOrEmpty(format.FormatCode))
					{
						// Rows that share a code are gathered into one list, in the same way as
						// the format lines above.
						_format.AddOrUpdate(format.FormatCode,
							new List<GLPostingFormat?> { format },
							(k, v) =>
							{
								v.Add(format);
								return v;
							}
						);
					}
				}
				LocalCache.Set(LocalCacheName.GLFormat, _format);
			}
			dbr?.Close();

		}

		/// <summary>
		/// Runs the action on a temporary parameter, uses its GLDocumentName to get GLGroup and
		/// Source from the factory, and then copies the caller's fields over the shared parameter.
		/// Because of this copy, values set earlier through the fluent setters for these fields are
		/// overwritten.
		/// </summary>
		public async Task StartProcessByNameAsync(Action<GLDocProcessParameter>? action)
		{
			var _processParameter = new GLDocProcessParameter();
			action?.Invoke(_processParameter);

			var processParameter = GLProcessFactory.CreateGLDocProcessParameter(_processParameter.GLDocumentName);

			if (processParameter == null)
			{
				// An unknown document name gives a null result from the factory and stops the call
				// before any worker runs.
				throw new ArgumentNullException(nameof(processParameter));
			}

			await StartProcessAsync(param =>
			{
				param.GLGroup = processParameter!.GLGroup;
				param.Source = processParameter.Source;
				param.DocNo = _processParameter.DocNo;
				param.GLDocumentName = _processParameter.GLDocumentName;
				param.StartDocNo = _processParameter.StartDocNo;
				param.StopDocNo = _processParameter.StopDocNo;
				param.StartDocDate = _processParameter.StartDocDate;
				param.StopDocDate = _processParameter.StopDocDate;
				param.ExtFilter = _processParameter.ExtFilter;
				param.DisplayMode = _processParameter.DisplayMode;
				param.IsReProcess = _processParameter.IsReProcess;
				// The list object itself is assigned, not copied, so the shared parameter and the
				// temporary one share the same list.
				param.DocumentList = _processParameter.DocumentList;
				param.RunningMode = _processParameter.RunningMode;
				param.SubDocType = _processParameter.SubDocType;
			});
		}

		public async Task StartProcessAsync(Action<GLDocProcessParameter>? action)
		{
			// The action runs on the shared parameter, on top of whatever the fluent setters
			// already stored there.
			action?.Invoke(ProcessParameter);

			GLProcessWorker? glProcess = null;
			switch (ProcessParameter.GLGroup)
			{
				case 0:
					glProcess = new GLProcessGroup0_APPayDeposit();
					break;
				case 1:
					glProcess = new GLProcessGroup1_PurchaseInvoiceGoods();
					break;
				case 2:
					glProcess = new GLProcessGroup2_PurchaseInvoiceService();
					break;
				case 5:
				// Groups 5 and 40 use the same worker.
				case 40:
					glProcess = new GLProcessGroup5_ARReceiptDeposit();
					break;
				case 6:
					glProcess = new GLProcessGroup6_SaleInvoice();
					break;
				case 9:
					glProcess = new GLProcessGroup9_APPayment();
					break;
				case 10:
					glProcess = new GLProcessGroup10_ARReceipt();
					break;
				default:
					break;
			}
			// An unsupported group is logged and thrown before the try block, so the parameters
			// set so far are not reset in this case.
			if (glProcess == null)
			{
				await QXLog.AddLog($"GL Group {ProcessParameter.GLGroup} is not supported.");
				throw new NotSupportedException($"GL Group {ProcessParameter.GLGroup} is not supported.");
			}

			glProcess.DocProcessParameter = ProcessParameter;
			try
			{
				await glProcess.StartProcessAsync().ConfigureAwait(false);
			}
			finally
			{
				// Resetting in finally means the next run starts from default values even when the
				// worker throws.
				Clear();
			}
			return;
		}


		public void Clear()
		{
			ProcessParameter.Reset();
		}


		public GLProcess ConnectionString(string connectionString)
		{
			GLProcessParamters.UpdateConfigValue<string>("ConnectionString", connectionString);
			return this;
		}

		public GLProcess QXDBServer(QXDBServer dbType)
		{
			GLProcessParamters.UpdateConfigValue<QXDBServer>("DBServerType", dbType);
			return this;
		}

		public GLProcess ReProcess(bool reProcess)
		{
			ProcessParameter.IsReProcess = reProcess;
			return this;
		}

		public GLProcess GLGroup(int glGroup)
		{
			ProcessParameter.GLGroup = glGroup;
			return this;
		}

		public GLProcess Source(int source)
		{
			ProcessParameter.Source = source;
			return this;
		}

		public GLProcess RunningMode(string runningMode)
		{
			// The mode is stored under two config keys and also on the run parameter.
			GLProcessParamters.UpdateConfigValue<string>("Running_Mode", runningMode);
			GLProcessParamters.UpdateConfigValue<string>("RunningMode", runningMode);
			ProcessParameter.RunningMode = runningMode;
			return this;
		}

		public GLProcess DocDateRange(DateTime? startDate, DateTime? stopDate)
		{
			ProcessParameter.StartDocDate = startDate;
			ProcessParameter.StopDocDate = stopDate;
			return this;
		}

		public GLProcess Documents(string docNo)
		{
			// The check runs before the add, so the 301st call throws even if its number is
			// already in the list.
			if (ProcessParameter.DocumentList.Count >= 300)
			{
				throw new ArgumentException("Document list cannot exceed 300 items for performance consideration or SQL limit.");
			}
			// Duplicates are found without regard to case. DocNo is updated only when a new number
			// is added.
			if (!ProcessParameter.DocumentList.Any(d => string.Equals(d, docNo, StringComparison.OrdinalIgnoreCase)))
			{
				ProcessParameter.DocumentList?.Add(docNo);
				ProcessParameter.DocNo = docNo;
			}
			return this;
		}

		public GLProcess Documents(List<string> docNos)
		{
			// The limit counts every incoming entry, including ones that will be skipped as
			// duplicates. For example, with 290 stored and 20 incoming of which 15 are already
			// present, this throws although only 5 would be added. This overload leaves DocNo
			// unchanged.
			if (ProcessParameter.DocumentList.Count + docNos.Count > 300)
			{
				throw new ArgumentException("Document list cannot exceed 300 items for performance consideration or SQL limit.");
			}
			foreach (var docNo in docNos)
			{
				if (!ProcessParameter.DocumentList.Any(d => string.Equals(d, docNo, StringComparison.OrdinalIgnoreCase)))
				{
					ProcessParameter.DocumentList?.Add(docNo);
				}
			}
			return this;
		}

		public GLProcess DocumentRange(string startDocNo, string stopDocNo)
		{
			ProcessParameter.StartDocNo = startDocNo;
			ProcessParameter.StopDocNo = stopDocNo;
			return this;
		}

		public GLProcess ExtFilter(string extFilter)
		{
			ProcessParameter.ExtFilter = extFilter;
			return this;
		}

		public GLProcess SubDocType(int docType)
		{
			ProcessParameter.SubDocType = docType;
			return this;
		}


		/// <summary>
		/// Replaces the first occurrence of each placeholder in the template. The AR and AP
		/// placeholders are filled only when a code is given, and the same code is used for both. A
		/// space is appended first, so a result shorter than the cap always ends with a space.
		/// </summary>
		public static string GetGLDesc(string strGLDesc, string strArCode, string strMyDesc)
		{
			strGLDesc = strGLDesc + " ";
			int posCode = -1;

			if (!string.IsNullOrEmpty(strArCode))
			{
				posCode = strGLDesc.IndexOf("&AR_CODE&");

				if (posCode != -1)
				{
					// The 9 removed characters are exactly the length of each nine-character
					// placeholder, which is then replaced by the value inserted at the same
					// position.
					strGLDesc = strGLDesc.Remove(posCode, 9);
					strGLDesc = strGLDesc.Insert(posCode, strArCode);
				}
				posCode = strGLDesc.IndexOf("&AP_CODE&");

				if (posCode != -1)
				{
					strGLDesc = strGLDesc.Remove(posCode, 9);
					strGLDesc = strGLDesc.Insert(posCode, strArCode);
				}

				posCode = strGLDesc.IndexOf("&AR_NAME&");
				if (posCode != -1)
				{
					// A name lookup that returns null inserts an empty string in place of the
					// placeholder.
					var strArName2 = (BCProcess.GetArName2(strArCode) ?? "");
					strGLDesc = strGLDesc.Remove(posCode, 9);
					strGLDesc = strGLDesc.Insert(posCode, strArName2);
				}

				posCode = strGLDesc.IndexOf("&AP_NAME&");
				if (posCode != -1)
				{
					var strApName2 = (BCProcess.GetApName2(strArCode) ?? "");
					strGLDesc = strGLDesc.Remove(posCode, 9);
					strGLDesc = strGLDesc.Insert(posCode, strApName2);
				}
			}

			posCode = strGLDesc.IndexOf("&BILLDESC&");
			if (posCode != -1)
			{
				// The placeholder is always removed, and it is replaced only when a description is
				// given.
				strGLDesc = strGLDesc.Remove(posCode, 10);
				if (!string.IsNullOrEmpty(strMyDesc))
				{
					strGLDesc = strGLDesc.Insert(posCode, strMyDesc);
				}
			}

			// Longer results are cut to 1500 characters, and a result of exactly 1500 is left
			// unchanged. Only the first occurrence of each placeholder is replaced, so repeated
			// placeholders stay in the text.
			if (strGLDesc.Length >= 1500)
			{
				strGLDesc = strGLDesc.Substring(0, 1500);
			}

			return strGLDesc;
		}

		public static readonly string ARDeposit = "ARDeposit";
		public static readonly string ARAdvanceDeposit = "ARAdvanceDeposit";
		public static readonly string ARReceipt = "ARReceipt";
		public static readonly string PurchaseInvoice = "PurchaseInvoice";
	}


	/// <summary>
	/// Holds the filters and options for one GL run. The field initializers match the values set by
	/// Reset.
	/// </summary>
	public class GLDocProcessParameter
	{
		public string? GLDocumentName { get; set; } = "";
		public string? OldDocNo { get; set; }
		public string? DocNo { get; set; }
		public string? StartDocNo { get; set; }
		public string? StopDocNo { get; set; }
		public DateTime? StartDocDate { get; set; }
		public DateTime? StopDocDate { get; set; }
		public int GLGroup { get; set; } = 0;
		public int Source { get; set; } = -1;
		public string ExtFilter { get; set; } = "";
		public bool DisplayMode = false;
		public bool IsReProcess = false;
		public List<string> DocumentList { get; set; } = new List<string>();
		public string? RunningMode { get; set; }
		public int SubDocType { get; set; } = -1;

		/// <summary>
		/// GLDocumentName is not reset here, so it keeps its value between runs. The document list
		/// is cleared in place rather than replaced, so any holder of the same list object sees it
		/// emptied.
		/// </summary>
		public void Reset()
		{
			OldDocNo = null;
			DocNo = null;
			StartDocNo = null;
			StopDocNo = null;
			StartDocDate = null;
			StopDocDate = null;
			GLGroup = 0;
			Source = -1;
			ExtFilter = "";
			DisplayMode = false;
			IsReProcess = false;
			DocumentList?.Clear();
			RunningMode = null;
			SubDocType = -1;
		}

	}

	/// <summary>
	/// Static access to a single shared config object, so values written through one GLProcess
	/// instance are seen by every instance and by IntitailAsync.
	/// </summary>
	internal static class GLProcessParamters
	{
		public static string? GetConfigValue(string key)
		{
			return ConfigFile!.GetConfigValue<string>(key);
		}
		public static T? GetConfigValue<T>(string key)
		{
			return ConfigFile!.GetConfigValue<T>(key);
		}
		public static void UpdateConfigValue<T>(string key, T value)
		{
			ConfigFile!.UpdateConfigValue<T>(key, value);
		}

		public static QXConfigFile? ConfigFile { get; set; } = new QXConfigFile();
	}
}
