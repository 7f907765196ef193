/*
 * Builds and runs a data process. Fluent setters either fill this instance's ProcessParameter or
 * write connection and mode settings into the static shared configuration. StartProcessAsync then
 * picks a worker by process name, hands it that same parameter object, and resets the object
 * afterwards. The static lookups find an AP or AR partner by code: they check the local cache
 * first, then query the configured database and cache any row found for one hour.
 */
using Microsoft.VisualBasic;
using System.Data.Common;
using System.Diagnostics;
using QXLib;

namespace MeldeTec;

/// <summary>
/// 流程類別
/// 根據傳入的流程類型，執行相應的流程
/// 包含設置流程參數、執行流程、清除參數等方法
/// </summary>
public class BCProcess
{
    /// <summary>
    /// Shared by reference with the worker during a run and reset after every run, so values must
    /// be set again before each StartProcessAsync call.
    /// </summary>
    public DataProcessParameter ProcessParameter { get; set; } = new();
    public BCProcess()
    {

    }

    public async Task StartProcessAsync(Action<DataProcessParameter> action)
    {
        // The action runs before the switch, so it can still set ProcessName and other values; a
        // null action is skipped.
        action?.Invoke(ProcessParameter);
        BCProcessWorker? worker = null;
        switch (ProcessParameter.ProcessName)
        {
            case BCProcessName.ARProcess:
                worker = new ARProcess();
                break;
            case BCProcessName.APProcess:
                worker = new APProcess();
                break;
            case BCProcessName.ReceiptProcessBill:
                worker = new ReceiptProcessBill();
                break;
            default:
                break;
        }

        if (worker != null)
        {
            // DataProcessParameter is a class, so the worker gets the same object, and the Clear
            // below also resets what the worker saw.
            worker.ProcessParameter = this.ProcessParameter;
            try
            {
                await worker.StartProcessAsync().ConfigureAwait(false); //避免在呼叫的執行緒上等待任務完成，改為背景執行，尤其是在 UI 執行緒上更要注意，因為這會導致UI執行緒卡住，直到任務完成才能響應其他事件。
            }
            catch
            {
                // Resets the parameters even when the worker throws, then rethrows the original
                // exception with its stack intact.
                Clear();
                throw;
            }
        }
        else
        {
            // An unsupported name, including None, is only logged; nothing is thrown and the
            // parameters are still cleared below.
            await QXLog.AddLog($"Process {ProcessParameter.ProcessName} is not supported.");
        }

        Clear();

    }

    public void Clear()
    {
        ProcessParameter.Reset();
    }

    public BCProcess ConnectionString(string connectionString)
    {
        // Stored in the static configuration, so it applies to every BCProcess instance and to the
        // partner lookups below.
        BCProcessParamters.UpdateConfigValue<string>("ConnectionString", connectionString);
        return this;
    }

    public BCProcess QXDBServer(QXDBServer dbType)
    {
        BCProcessParamters.UpdateConfigValue<QXDBServer>("DBServerType", dbType);
        return this;
    }

    public BCProcess Name(BCProcessName processName)
    {
        ProcessParameter.ProcessName = processName;
        return this;
    }

    public BCProcess ProcessMode(BCDataProcessMode processMode)
    {
        ProcessParameter.ProcessMode = processMode;
        return this;
    }

    public BCProcess RunningMode(string runningMode)
    {
        BCProcessParamters.UpdateConfigValue<string>("RunningMode", runningMode);
        // The same value is written under two keys, so readers of either key see it.
        BCProcessParamters.UpdateConfigValue<string>("Running_Mode", runningMode);
        return this;
    }
    /// <summary>
    /// With only a start date the worker filters on equality to that date; with both it filters the
    /// range (see TryAddDocDateParameter).
    /// </summary>
    public BCProcess DocDateRange(DateTime? startDate, DateTime? stopDate = null)
    {
        ProcessParameter.StartDate = startDate;
        ProcessParameter.StopDate = stopDate;
        return this;
    }

    public BCProcess Conditions(string item)
    {
        // The limit is checked before the duplicate test, so at 300 entries even an item already
        // in the list throws.
        if (ProcessParameter.ConditionList.Count >= 300)
        {
            throw new ArgumentException("Document list cannot exceed 300 items for performance consideration or SQL limit.");
        }

        // Duplicates are ignored case-insensitively, and only a newly added item becomes
        // Condition, so Condition holds the last distinct item added.
        if (!ProcessParameter.ConditionList.Any(d => string.Equals(d, item, StringComparison.OrdinalIgnoreCase)))
        {
            ProcessParameter.ConditionList?.Add(item);
            ProcessParameter.Condition = item;
        }
        return this;
    }

    public BCProcess Conditions(List<string> items)
    {
        // Every incoming item counts, duplicates included, so 290 existing plus 20 new items
        // throws even if most of the 20 are already present.
        if (ProcessParameter.ConditionList.Count + items.Count > 300)
        {
            throw new ArgumentException("Document list cannot exceed 300 items for performance consideration or SQL limit.");
        }

        foreach (var item in items)
        {
            // Unlike the single-item overload, this leaves Condition unchanged.
            if (!ProcessParameter.ConditionList.Any(d => string.Equals(d, item, StringComparison.OrdinalIgnoreCase)))
            {
                ProcessParameter.ConditionList?.Add(item);
            }
        }
        return this;
    }

    public BCProcess ConditionRange(string start, string stop)
    {
        // The range may only be set while the condition list is empty.
        if (ProcessParameter.ConditionList != null && ProcessParameter.ConditionList.Count > 0)
        {
            throw new ArgumentException("Cannot set both ConditionList and ConditionRange.");
        }
        ProcessParameter.StartCondition = start;
        ProcessParameter.StopCondition = stop;
        return this;
    }
    public static string GetApName2(string code)
    {
        // Blocks until the lookup completes, and returns an empty string when no partner is found
        // because Name is then null.
        return (GetApPartner(code).ContinueWith(t => t.Result.Name)).Result ?? "";
    }

    public static async Task<PartnerItem> GetApPartner(string code)
    {
        // The cache key uses code as passed while the query upper-cases it, so different casings
        // of one code are cached under separate keys.
        if (LocalCache.TryGetValue(LocalCacheName.BuildCacheName(LocalCacheName.AP, code), out PartnerItem partner))
        {
            return partner;
        }

        // Returned unchanged when no row matches, with every field at its default; nothing is
        // cached in that case.
        PartnerItem resultPartner = new PartnerItem();
        string sourceConnString = BCProcessParamters.GetConfigValue<string>("ConnectionString") ??
                 throw new InvalidOperationException("Connection string is not configured.");
        QXDBServer dbType = BCProcessParamters.GetConfigValue<QXDBServer>("DBServerType");
        using (QXDB qxdb = new QXDB(sourceConnString, dbType))
        {
            // Both sides are upper-cased, so matching ignores case; only the first returned row is
            // read.
            var dbr = await qxdb.GetDataReaderAsync("select code,persontype,name1,name2,accountcode from BCAP with (nolock) where upper(code) = @code", new List<(string, object)> { ("@code", code.ToUpper()) })
                                .ConfigureAwait(false);
            if (dbr != null && dbr.HasRows)
            {
                if (await dbr.ReadAsync())
                {
                    string resultCode = QXDBRow.GetFieldValueString(ref dbr, "code");
                    string name1 = QXDBRow.GetFieldValueString(ref dbr, "name1");
                    string name2 = QXDBRow.GetFieldValueString(ref dbr, "name2");
                    // Any DefaultApName other than 0 selects name2.
                    string name = (CompanyProfile.DefaultApName == 0) ? name1 : name2; // 1 for Name2, 0 for Name1
                    var accountCode = QXDBRow.GetFieldValueString(ref dbr, "accountcode");
                    int personType = QXDBRow.GetFieldValueInt(ref dbr, "persontype");
                    resultPartner = new()
                    {
                        Code = resultCode,
                        Name = name,
                        Name1 = name1,
                        Name2 = name2,
                        PersonType = personType,
                        AccountCode = accountCode
                    };
                    // Cached for one hour, so later database changes to this partner are not seen
                    // until the entry expires.
                    LocalCache.Set(LocalCacheName.BuildCacheName(LocalCacheName.AP, code), resultPartner, TimeSpan.FromHours(1));
                }
                dbr.Close();
            }
        }
        return resultPartner;
    }
    public static string GetArName2(string code)
    {
        return (GetArPartner(code).ContinueWith(t => t.Result.Name)).Result ?? "";
    }
    /// <summary>
    /// Mirrors GetApPartner against the BCAR table, using DefaultArName to choose Name; its cache
    /// entries use the AR name and stay separate from AP entries.
    /// </summary>
    public static async Task<PartnerItem> GetArPartner(string code)
    {
        if (LocalCache.TryGetValue(LocalCacheName.BuildCacheName(LocalCacheName.AR, code), out PartnerItem partner))
        {
            return partner;
        }
        PartnerItem resultPartner = new();
        string sourceConnString = BCProcessParamters.GetConfigValue<string>("ConnectionString") ??
                 throw new InvalidOperationException("Connection string is not configured.");
        QXDBServer dbType = BCProcessParamters.GetConfigValue<QXDBServer>("DBServerType");
        using (QXDB qxdb = new QXDB(sourceConnString, dbType))
        {
            var dbr = await qxdb.GetDataReaderAsync("select code,persontype,name1,name2,accountcode from BCAR with (nolock) where upper(code) = @code", new List<(string, object)> { ("@code", code.ToUpper()) })
                                .ConfigureAwait(false);
            if (dbr != null && dbr.HasRows)
            {
                if (await dbr.ReadAsync())
                {
                    string resultCode = QXDBRow.GetFieldValueString(ref dbr, "code");
                    string name1 = QXDBRow.GetFieldValueString(ref dbr, "name1");
                    string name2 = QXDBRow.GetFieldValueString(ref dbr, "name2");
                    string name = (CompanyProfile.DefaultArName == 0) ? name1 : name2; // 1 for Name2, 0 for Name1
                    var accountCode = QXDBRow.GetFieldValueString(ref dbr, "accountcode");
                    int personType = QXDBRow.GetFieldValueInt(ref dbr, "persontype");
                    resultPartner = new()
                    {
                        Code = resultCode,
                        Name = name,
                        Name1 = name1,
                        Name2 = name2,
                        PersonType = personType,
                        AccountCode = accountCode
                    };
                    LocalCache.Set(LocalCacheName.BuildCacheName(LocalCacheName.AR, code), resultPartner, TimeSpan.FromHours(1));
                }
                dbr.Close();
            }
        }
        return resultPartner;
    }
}
