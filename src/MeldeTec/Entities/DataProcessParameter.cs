/*
 * Carries the settings for one process run: its name and mode, a single condition or a list of
 * them, a condition range, and a document date range. Reset returns every field to unset and
 * clears the list in place, so shared references see it empty.
 */
using System;
using System.Collections.Generic;

namespace MeldeTec;

public class DataProcessParameter
{
    public BCDataProcessMode ProcessMode { get; set; }
    public BCProcessName ProcessName { get; set; }

    public string? Condition { get; set; } = null;
    public string? StartCondition { get; set; } = null;
    public string? StopCondition { get; set; } = null;
    public DateTime? StartDate { get; set; } = null;
    public DateTime? StopDate { get; set; } = null;
    public List<string>? ConditionList { get; set; } = new List<string>();

    public void Reset()
    {
        ProcessMode = BCDataProcessMode.None;
        ProcessName = BCProcessName.None;
        Condition = null;
        StartCondition = null;
        StopCondition = null;
        StartDate = null;
        StopDate = null;
        ConditionList?.Clear();
    }
}
