/*
 * Represents one ledger line: an account code, four decimal amounts, an int flag and nine further
 * string codes, held as a mutable value type with value equality. Nothing here checks that debit
 * and credit amounts relate to each other or to IsDebit, so any combination, including both sides
 * non-zero or negative amounts, is stored as set. ToString, Equals and GetHashCode each visit all
 * fifteen fields in one fixed order, so they stay consistent only while a new field is added to
 * all three.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MeldeTec;

/// <summary>
/// Because this is a struct, a line read from a List&lt;GLDocLineItem&gt; is a copy: changing its
/// properties leaves the list unchanged until the changed copy is stored back at the same index.
/// </summary>
public struct GLDocLineItem : IEquatable<GLDocLineItem>
{
    private string? AttrAccountCode;

    private decimal AttrDebit;

    private decimal AttrCredit;

    private decimal AttrFDebit;

    private decimal AttrFCredit;

    private int AttrIsDebit;

    private string? AttrDepartCode;

    private string? AttrProjectCode;

    private string? AttrAllocateCode;

    private string? AttrPartCode;

    private string? AttrSideCode;

    private string? AttrJobCode;

    private string? AttrBranchCode;

    private string? AttrParticipant;

    private string? AttrParticipantName;

    /// <summary>
    /// Calling new GLDocLineItem() runs this body, while array elements and default(GLDocLineItem)
    /// skip it; both end up with the same nulls and zeros, so an empty line looks the same however
    /// it was made.
    /// </summary>
    public GLDocLineItem()
    {
        AttrAccountCode = null;
        AttrIsDebit = 0;
        AttrDepartCode = null;
        AttrProjectCode = null;
        AttrAllocateCode = null;
        AttrPartCode = null;
        AttrSideCode = null;
        AttrJobCode = null;
        AttrBranchCode = null;
        AttrParticipant = null;
        AttrParticipantName = null;
        AttrDebit = 0;
        AttrCredit = 0;
        AttrFDebit = 0;
        AttrFCredit = 0;
    }
    /// <summary>
    /// AccountCode, like the other string codes, accepts null or any text without validation.
    /// </summary>
    public string? AccountCode { readonly get => AttrAccountCode; set { AttrAccountCode = value; } }
    /// <summary>
    /// 借方
    /// </summary>
    public decimal Debit { readonly get => AttrDebit; set { AttrDebit = value; } }
    /// <summary>
    /// 贷方
    /// </summary>
    public decimal Credit { readonly get => AttrCredit; set { AttrCredit = value; } }
    /// <summary>
    /// 外币借方
    /// </summary>
    public decimal FDebit { readonly get => AttrFDebit; set { AttrFDebit = value; } }
    /// <summary>
    /// 外币贷方
    /// </summary>
    public decimal FCredit { readonly get => AttrFCredit; set { AttrFCredit = value; } }
    /// <summary>
    /// 是否借方
    /// </summary>
    public int IsDebit { readonly get => AttrIsDebit; set { AttrIsDebit = value; } }
    public string? DepartCode { readonly get => AttrDepartCode; set { AttrDepartCode = value; } }
    public string? ProjectCode { readonly get => AttrProjectCode; set { AttrProjectCode = value; } }
    public string? AllocateCode { readonly get => AttrAllocateCode; set { AttrAllocateCode = value; } }
    public string? PartCode { readonly get => AttrPartCode; set { AttrPartCode = value; } }
    public string? SideCode { readonly get => AttrSideCode; set { AttrSideCode = value; } }
    public string? JobCode { readonly get => AttrJobCode; set { AttrJobCode = value; } }
    public string? BranchCode { readonly get => AttrBranchCode; set { AttrBranchCode = value; } }
    public string? Participant { readonly get => AttrParticipant; set { AttrParticipant = value; } }
    /// <summary>
    /// 往来名称
    /// </summary>
    public string? ParticipantName { readonly get => AttrParticipantName; set { AttrParticipantName = value; } }

    public override readonly string ToString()
    {
        StringBuilder result = new StringBuilder();
        result.Append("GLDocLineItem");
        result.Append(" { ");
        if (PrintMembers(result))
        {
            result.Append(' ');
        }
        result.Append('}');
        return result.ToString();
    }

    /// <summary>
    /// The text lists all fifteen fields in declaration order; null strings print as nothing after
    /// the equals sign.
    /// </summary>
    private readonly bool PrintMembers(StringBuilder builder)
    {
        builder.Append("AccountCode = ");
        builder.Append(AccountCode);
        builder.Append(", Debit = ");
        // decimal.ToString() uses the current culture, so the decimal separator can differ between
        // machines, and the scale is kept: 5m prints as 5 but 5.00m prints as 5.00.
        builder.Append(Debit.ToString());
        builder.Append(", Credit = ");
        builder.Append(Credit.ToString());
        builder.Append(", FDebit = ");
        builder.Append(FDebit.ToString());
        builder.Append(", FCredit = ");
        builder.Append(FCredit.ToString());
        builder.Append(", IsDebit = ");
        // IsDebit prints as its integer value, since it is stored as an int rather than a bool.
        builder.Append(IsDebit.ToString());
        builder.Append(", DepartCode = ");
        builder.Append(DepartCode);
        builder.Append(", ProjectCode = ");
        builder.Append(ProjectCode);
        builder.Append(", AllocateCode = ");
        builder.Append(AllocateCode);
        builder.Append(", PartCode = ");
        builder.Append(PartCode);
        builder.Append(", SideCode = ");
        builder.Append(SideCode);
        builder.Append(", JobCode = ");
        builder.Append(JobCode);
        builder.Append(", BranchCode = ");
        builder.Append(BranchCode);
        builder.Append(", Participant = ");
        builder.Append(Participant);
        builder.Append(", ParticipantName = ");
        builder.Append(ParticipantName);
        return true;
    }

    public static bool operator !=(GLDocLineItem left, GLDocLineItem right)
    {
        // != negates ==, and == calls the typed Equals, so all three agree on every pair of lines.
        return !(left == right);
    }

    public static bool operator ==(GLDocLineItem left, GLDocLineItem right)
    {
        return left.Equals(right);
    }

    public override readonly int GetHashCode()
    {
        // Fifteen field hashes folded in declaration order, each step multiplying by the constant
        // and adding the next hash; decimal hashes ignore scale, so 5m and 5.00m contribute the
        // same value, keeping the hash consistent with Equals.
        return (((((((((((((EqualityComparer<string?>.Default.GetHashCode(AttrAccountCode) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AttrDebit)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AttrCredit)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AttrFDebit)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AttrFCredit)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(AttrIsDebit)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrDepartCode)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrProjectCode)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrAllocateCode)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrPartCode)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrSideCode)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrJobCode)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrBranchCode)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrParticipant)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrParticipantName);
    }

    public override readonly bool Equals(object? obj)
    {
        // A boxed GLDocLineItem is unboxed and compared field by field; null or any other type
        // gives false.
        return obj is GLDocLineItem item && Equals(item);
    }

    public readonly bool Equals(GLDocLineItem other)
    {
        // Amounts compare by numeric value, so a line with Debit 5.00m equals one with Debit 5m
        // even though their ToString output differs; strings compare ordinally, IsDebit by exact
        // integer, and the chain stops at the first difference.
        return EqualityComparer<string?>.Default.Equals(AttrAccountCode, other.AttrAccountCode) && EqualityComparer<decimal>.Default.Equals(AttrDebit, other.AttrDebit) && EqualityComparer<decimal>.Default.Equals(AttrCredit, other.AttrCredit) && EqualityComparer<decimal>.Default.Equals(AttrFDebit, other.AttrFDebit) && EqualityComparer<decimal>.Default.Equals(AttrFCredit, other.AttrFCredit) && EqualityComparer<int>.Default.Equals(AttrIsDebit, other.AttrIsDebit) && EqualityComparer<string?>.Default.Equals(AttrDepartCode, other.AttrDepartCode) && EqualityComparer<string?>.Default.Equals(AttrProjectCode, other.AttrProjectCode) && EqualityComparer<string?>.Default.Equals(AttrAllocateCode, other.AttrAllocateCode) && EqualityComparer<string?>.Default.Equals(AttrPartCode, other.AttrPartCode) && EqualityComparer<string?>.Default.Equals(AttrSideCode, other.AttrSideCode) && EqualityComparer<string?>.Default.Equals(AttrJobCode, other.AttrJobCode) && EqualityComparer<string?>.Default.Equals(AttrBranchCode, other.AttrBranchCode) && EqualityComparer<string?>.Default.Equals(AttrParticipant, other.AttrParticipant) && EqualityComparer<string?>.Default.Equals(AttrParticipantName, other.AttrParticipantName);
    }
}
