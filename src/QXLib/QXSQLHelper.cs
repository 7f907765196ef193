namespace QXLib.Extensions;

public static class QXSQLHelper
{
    /// <summary>
    /// "column = 'a'" for one value, "column in ('a','b')" for several; with ignoreCase both sides are upper-cased.
    /// </summary>
    public static string MakeInOrEqSQL(this List<string> values, string column, bool ignoreCase = false)
    {
        var quoted = values.Select(v => "'" + (ignoreCase ? v.ToUpperInvariant() : v).Replace("'", "''") + "'").ToList();
        string target = ignoreCase ? $"upper({column})" : column;
        return quoted.Count == 1 ? $"{target} = {quoted[0]}" : $"{target} in ({string.Join(",", quoted)})";
    }
}
