/*
 * Holds one account group code together with nine account code strings, as a mutable value type
 * with value equality. Every member is a nullable string, and each property reads or writes its
 * backing field directly with no checks, so null, empty or repeated codes are stored exactly as
 * given. ToString, ==, !=, Equals and GetHashCode all visit the same ten fields in the same
 * declaration order, so a new field has to be added to each of them for equal values to keep
 * printing, comparing and hashing alike. Being a struct, assigning or passing it copies all ten
 * string references at once.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MeldeTec;

public struct GLAccGroupExItem : IEquatable<GLAccGroupExItem>
{
    private string? AttrAccGroupCode;

    private string? AttrItemAccount;

    private string? AttrCostAccount;

    private string? AttrRevenueAccount;

    private string? AttrPremiumAccount;

    private string? AttrAdvertisingAccount;

    private string? AttrRewardAccount;

    private string? AttrBrokenAccount;

    private string? AttrInAccount;

    private string? AttrOutAccount;

    /// <summary>
    /// Each property is a plain pass-through to its field; the getters are readonly so the readonly
    /// members below can read them, and the setters accept null.
    /// </summary>
    public string? AccGroupCode { readonly get => AttrAccGroupCode; set { AttrAccGroupCode = value; } }
    public string? ItemAccount { readonly get => AttrItemAccount; set { AttrItemAccount = value; } }
    public string? CostAccount { readonly get => AttrCostAccount; set { AttrCostAccount = value; } }
    public string? RevenueAccount { readonly get => AttrRevenueAccount; set { AttrRevenueAccount = value; } }
    public string? PremiumAccount { readonly get => AttrPremiumAccount; set { AttrPremiumAccount = value; } }
    public string? AdvertisingAccount { readonly get => AttrAdvertisingAccount; set { AttrAdvertisingAccount = value; } }
    public string? RewardAccount { readonly get => AttrRewardAccount; set { AttrRewardAccount = value; } }
    public string? BrokenAccount { readonly get => AttrBrokenAccount; set { AttrBrokenAccount = value; } }
    public string? InAccount { readonly get => AttrInAccount; set { AttrInAccount = value; } }
    public string? OutAccount { readonly get => AttrOutAccount; set { AttrOutAccount = value; } }

    /// <summary>
    /// Builds text such as "GLAccGroupExItem { AccGroupCode = G1, ItemAccount = , ... OutAccount =
    /// X9 }"; PrintMembers always returns true, so the space before the closing brace is always
    /// added.
    /// </summary>
    public override readonly string ToString()
    {
        StringBuilder result = new StringBuilder();
        result.Append("GLAccGroupExItem");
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
        // StringBuilder.Append with a null string appends nothing, so a null code and an empty
        // code print identically as nothing after the equals sign.
        builder.Append(AccGroupCode);
        builder.Append(", ItemAccount = ");
        builder.Append(ItemAccount);
        builder.Append(", CostAccount = ");
        builder.Append(CostAccount);
        builder.Append(", RevenueAccount = ");
        builder.Append(RevenueAccount);
        builder.Append(", PremiumAccount = ");
        builder.Append(PremiumAccount);
        builder.Append(", AdvertisingAccount = ");
        builder.Append(AdvertisingAccount);
        builder.Append(", RewardAccount = ");
        builder.Append(RewardAccount);
        builder.Append(", BrokenAccount = ");
        builder.Append(BrokenAccount);
        builder.Append(", InAccount = ");
        builder.Append(InAccount);
        builder.Append(", OutAccount = ");
        builder.Append(OutAccount);
        return true;
    }

    public static bool operator !=(GLAccGroupExItem left, GLAccGroupExItem right)
    {
        return !(left == right);
    }

    /// <summary>
    /// == goes through Equals(GLAccGroupExItem), and != only negates ==, so the three always give
    /// matching answers.
    /// </summary>
    public static bool operator ==(GLAccGroupExItem left, GLAccGroupExItem right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Folds the ten field hashes in declaration order: each step multiplies the running value by
    /// the constant and adds the next field's hash, so moving a code from one field to another
    /// usually changes the result; a null field adds zero.
    /// </summary>
    public override readonly int GetHashCode()
    {
        return ((((((((EqualityComparer<string?>.Default.GetHashCode(AttrAccGroupCode) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrItemAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrCostAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrRevenueAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrPremiumAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrAdvertisingAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrRewardAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrBrokenAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrInAccount)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrOutAccount);
    }

    /// <summary>
    /// Any object that is not a boxed GLAccGroupExItem, null included, gives false before any field
    /// is compared.
    /// </summary>
    public override readonly bool Equals(object? obj)
    {
        return obj is GLAccGroupExItem item && Equals(item);
    }

    public readonly bool Equals(GLAccGroupExItem other)
    {
        // Compares field by field with the default string comparer, which is ordinal and
        // case-sensitive, treats two nulls as equal and null and empty as different; the && chain
        // stops at the first mismatch.
        return EqualityComparer<string?>.Default.Equals(AttrAccGroupCode, other.AttrAccGroupCode) && EqualityComparer<string?>.Default.Equals(AttrItemAccount, other.AttrItemAccount) && EqualityComparer<string?>.Default.Equals(AttrCostAccount, other.AttrCostAccount) && EqualityComparer<string?>.Default.Equals(AttrRevenueAccount, other.AttrRevenueAccount) && EqualityComparer<string?>.Default.Equals(AttrPremiumAccount, other.AttrPremiumAccount) && EqualityComparer<string?>.Default.Equals(AttrAdvertisingAccount, other.AttrAdvertisingAccount) && EqualityComparer<string?>.Default.Equals(AttrRewardAccount, other.AttrRewardAccount) && EqualityComparer<string?>.Default.Equals(AttrBrokenAccount, other.AttrBrokenAccount) && EqualityComparer<string?>.Default.Equals(AttrInAccount, other.AttrInAccount) && EqualityComparer<string?>.Default.Equals(AttrOutAccount, other.AttrOutAccount);
    }
}
