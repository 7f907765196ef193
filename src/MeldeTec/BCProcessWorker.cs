/*
 * Base class for process workers. StartProcessAsync lets the subclass set its name, loads the
 * connection string and database type from shared configuration, requires a ProcessMode, and then
 * runs the subclass's ProcessAsync. TryAddDocDateParameter helps subclasses append a date filter
 * to a list of WHERE conditions and its parameter list.
 */
using System.Data.Common;
using QXLib;

namespace MeldeTec;

public abstract class BCProcessWorker
{
    internal BCProcessName ProcessName { get; set; }
    internal QXDBServer DBServerType = QXDBServer.MsSql;
    internal string? SourceTableName { get; set; }
    internal string? ConnectionString { get; set; }
    public int CompleteCount { get; set; } = 0;
    public int FailedCount { get; set; } = 0;
    public int StartPeriodNo { get; set; } = -1;

    public string? DataRangeConditionSQL { get; set; }
    public DataProcessParameter ProcessParameter { get; set; } = new();
    public async Task StartProcessAsync()
    {
        InitialProcessName();
        // A missing connection string throws before the mode is checked and before any subclass
        // work begins.
        ConnectionString = BCProcessParamters.GetConfigValue<string>("ConnectionString") ??
                 throw new InvalidOperationException("Connection string is not configured.");
        DBServerType = BCProcessParamters.GetConfigValue<QXDBServer>("DBServerType");

        if (ProcessParameter.ProcessMode == BCDataProcessMode.None)
        {
            throw new InvalidOperationException("ProcessMode is not set, please set it to Normal or Reverse or Calculate.");
        }
        
        await ProcessAsync().ConfigureAwait(false);
    }
    public abstract void InitialProcessName();
    public abstract Task ProcessAsync();

    public bool TryAddDocDateParameter(ref List<string> conditionList, ref List<(string, object)> parameters, string columnName = "docdate")
    {
        // DateTime.MinValue counts as unset. Both dates give a between filter, and one date alone
        // gives equality; for example, only StopDate adds "docdate = @StopDate". When neither date
        // is set, nothing is added and the method returns false.
        if (ProcessParameter.StartDate != null && ProcessParameter.StartDate.Value != DateTime.MinValue &&
                ProcessParameter.StopDate != null && ProcessParameter.StopDate.Value != DateTime.MinValue)
        {
            conditionList.Add($"{columnName} between @StartDate and @StopDate");
            parameters.Add(("StartDate", ProcessParameter.StartDate!));
            parameters.Add(("StopDate", ProcessParameter.StopDate!));
            return true;
        }
        else if (ProcessParameter.StartDate != null && ProcessParameter.StartDate.Value != DateTime.MinValue)
        {
            conditionList.Add($"{columnName} = @StartDate");
            parameters.Add(("StartDate", ProcessParameter.StartDate!));
            return true;
        }
        else if (ProcessParameter.StopDate != null && ProcessParameter.StopDate.Value != DateTime.MinValue)
        {
            conditionList.Add($"{columnName} = @StopDate");
            parameters.Add(("StopDate", ProcessParameter.StopDate!));
            return true;
        }
        else
        {
            return false;
        }
    }
}
