using System.Data.Common;
using System.Globalization;

namespace QXLib;

/// <summary>
/// Reads a column of the current row by name, without regard to case; DBNull or a missing column gives the type's default.
/// </summary>
public static class QXDBRow
{
    public static string GetFieldValueString(ref DbDataReader dr, string column) => dr.GetFieldValueString(column);

    public static int GetFieldValueInt(ref DbDataReader dr, string column)
    {
        int ordinal = GetOrdinal(dr, column);
        return ordinal < 0 ? 0 : Convert.ToInt32(dr.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    public static decimal GetFieldValueDecimal(ref DbDataReader dr, string column) => dr.GetFieldValueDecimal(column);

    public static DateTime? GetFieldValueDateNull(ref DbDataReader dr, string column) => dr.GetFieldValueDateNull(column);

    public static string GetFieldValueString(this DbDataReader dr, string column)
    {
        int ordinal = GetOrdinal(dr, column);
        return ordinal < 0 ? "" : Convert.ToString(dr.GetValue(ordinal), CultureInfo.InvariantCulture) ?? "";
    }

    public static decimal GetFieldValueDecimal(this DbDataReader dr, string column)
    {
        int ordinal = GetOrdinal(dr, column);
        return ordinal < 0 ? 0m : Convert.ToDecimal(dr.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    public static DateTime? GetFieldValueDateNull(this DbDataReader dr, string column)
    {
        int ordinal = GetOrdinal(dr, column);
        return ordinal < 0 ? null : dr.GetDateTime(ordinal);
    }

    /// <summary>
    /// The column's ordinal, or -1 where the row has no such column or its value is DBNull.
    /// </summary>
    private static int GetOrdinal(DbDataReader dr, string column)
    {
        for (int i = 0; i < dr.FieldCount; i++)
        {
            if (string.Equals(dr.GetName(i), column, StringComparison.OrdinalIgnoreCase))
            {
                return dr.IsDBNull(i) ? -1 : i;
            }
        }
        return -1;
    }
}
