/*
 * Holds an account group code with three account code strings as a mutable value type whose text
 * form, equality and hash all cover the same four fields in declaration order. Properties store
 * whatever string is given, null included, and copying the struct copies all four references.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MeldeTec;

public struct GLAccGroupItem : IEquatable<GLAccGroupItem>
{
    private string? AttrAccGroupCode;

    private string? AttrItemAccount;

    private string? AttrCostAccount;

    private string? AttrRevenueAccount;

    public string? AccGroupCode { readonly get => AttrAccGroupCode; set { AttrAccGroupCode = value; } }
    public string? ItemAccount { readonly get => AttrItemAccount; set { AttrItemAccount = value; } }
    public string? CostAccount { readonly get => AttrCostAccount; set { AttrCostAccount = value; } }
    public string? RevenueAccount { readonly get => AttrRevenueAccount; set { AttrRevenueAccount = value; } }

    /// <summary>
    /// With every field null the result is "GLAccGroupItem { AccGroupCode = , ItemAccount = ,
    /// CostAccount = , RevenueAccount =  }", since a null string appends nothing and the
    /// always-true PrintMembers adds the final space.
    /// </summary>
    public override readonly string ToString()
    {
        StringBuilder result = new StringBuilder();
        result.Append("GLAccGroupItem");
        result.Append(" { ");
        if (PrintMembers(result))
        {
            result.Append(' ');
        }
        result.Append('}');
        return result.ToString();
    }

    private readonly bool PrintMembers(StringBuilder builder)
    {
        builder.Append("AccGroupCode = ");
        builder.Append(AccGroupCode);
        builder.Append(", ItemAccount = ");
        builder.Append(ItemAccount);
        builder.Append(", CostAccount = ");
        builder.Append(CostAccount);
        builder.Append(", RevenueAccount = ");
        builder.Append(RevenueAccount);
        return true;
    }

    public static bool operator !=(GLAccGroupItem left, GLAccGroupItem right)
    {
        // != is defined as the negation of ==, which in turn calls Equals, so there is one place
        // where equality is decided.
        return !(left == right);
    }

    public static bool operator ==(GLAccGroupItem left, GLAccGroupItem right)
    {
        return left.Equals(right);
    }

    public override readonly int GetHashCode()
    {
        // Values that pass Equals always get the same hash here, because both use the same four
        // fields and the same default string comparer; null fields contribute zero.
        return ((EqualityComparer<string?>.Default.GetHashCode(AttrAccGroupCode) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrItemAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrCostAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrRevenueAccount);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is GLAccGroupItem item && Equals(item);
    }

    public readonly bool Equals(GLAccGroupItem other)
    {
        // Codes differing only in letter case or by trailing spaces compare unequal, as the
        // default string comparer is ordinal; the check stops at the first field that differs.
        return EqualityComparer<string?>.Default.Equals(AttrAccGroupCode, other.AttrAccGroupCode) && EqualityComparer<string?>.Default.Equals(AttrItemAccount, other.AttrItemAccount) && EqualityComparer<string?>.Default.Equals(AttrCostAccount, other.AttrCostAccount) && EqualityComparer<string?>.Default.Equals(AttrRevenueAccount, other.AttrRevenueAccount);
    }
}
