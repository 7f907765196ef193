/*
 * A mutable value type holding the header of one general-ledger document: book, date, number, four
 * description texts, currency, two amounts, an exchange rate and a source number. Equality,
 * hashing and text output all cover the same twelve fields in the same order, so two items are
 * equal exactly when every field matches. Because it is a struct, assigning it or reading it from
 * a property yields a copy, and changes made to that copy do not reach the original.
 */
using System;
using System.Collections.Generic;

namespace MeldeTec;

public struct GLDocItem : IEquatable<GLDocItem>
{
    private string bookCode;
    private DateTime? docDate;
    private string docNo;
    private string myDescription;
    private string myDescription1;
    private string myDescription2;
    private string myDescription3;
    private string currencyCode;
    private decimal summary;
    private decimal fSummary;
    private decimal exchangeRateValue;
    private int source;

    /// <summary>
    /// Object initializers such as new GLDocItem { ... } run this constructor first, so
    /// ExchangeRate starts at 1 and amounts multiplied by it stay unchanged until a rate is set;
    /// default(GLDocItem) and array elements skip the constructor and leave the rate at 0.
    /// </summary>
    public GLDocItem()
    {
        bookCode = null;
        docDate = null;
        docNo = null;
        myDescription = null;
        myDescription1 = null;
        myDescription2 = null;
        myDescription3 = null;
        currencyCode = null;
        source = 0;
        summary = 0;
        fSummary = 0;
        exchangeRateValue = 1;
    }

    public string BookCode { readonly get => bookCode; set => bookCode = value; }
    public DateTime? DocDate { readonly get => docDate; set => docDate = value; }
    public string DocNo { readonly get => docNo; set => docNo = value; }
    public string MyDescription { readonly get => myDescription; set => myDescription = value; }
    public string MyDescription1 { readonly get => myDescription1; set => myDescription1 = value; }
    public string MyDescription2 { readonly get => myDescription2; set => myDescription2 = value; }
    public string MyDescription3 { readonly get => myDescription3; set => myDescription3 = value; }
    public string CurrencyCode { readonly get => currencyCode; set => currencyCode = value; }
    public decimal Summary { readonly get => summary; set => summary = value; }
    public decimal FSummary { readonly get => fSummary; set => fSummary = value; }
    public decimal ExchangeRate { readonly get => exchangeRateValue; set => exchangeRateValue = value; }
    public int Source { readonly get => source; set => source = value; }

    /// <summary>
    /// Produces text such as "GLDocItem { BookCode = B1, DocDate = , ... Source = 0 }"; null
    /// strings and a null DocDate print as nothing after the equals sign.
    /// </summary>
    public override readonly string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("GLDocItem");
        builder.Append(" { ");
        // PrintMembers always returns true, so the space before the closing brace is always added.
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private readonly bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("BookCode = ");
        builder.Append(BookCode);
        builder.Append(", DocDate = ");
        builder.Append(DocDate.ToString());
        builder.Append(", DocNo = ");
        builder.Append(DocNo);
        builder.Append(", MyDescription = ");
        builder.Append(MyDescription);
        builder.Append(", MyDescription1 = ");
        builder.Append(MyDescription1);
        builder.Append(", MyDescription2 = ");
        builder.Append(MyDescription2);
        builder.Append(", MyDescription3 = ");
        builder.Append(MyDescription3);
        builder.Append(", CurrencyCode = ");
        builder.Append(CurrencyCode);
        builder.Append(", Summary = ");
        // Decimal and int values are formatted with the current culture, so the decimal separator
        // in Summary, FSummary and ExchangeRate changes with the thread culture.
        builder.Append(Summary.ToString());
        builder.Append(", FSummary = ");
        builder.Append(FSummary.ToString());
        builder.Append(", ExchangeRate = ");
        builder.Append(ExchangeRate.ToString());
        builder.Append(", Source = ");
        builder.Append(Source.ToString());
        return true;
    }

    public static bool operator !=(GLDocItem left, GLDocItem right)
    {
        return !(left == right);
    }

    public static bool operator ==(GLDocItem left, GLDocItem right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Combines the field hashes by repeated multiply-and-add with the constant -1521134295, in the
    /// same field order as Equals; the products wrap on overflow in the default unchecked context.
    /// Null strings and a null DocDate hash to 0, and decimals that compare equal, like 1.0 and
    /// 1.00, hash alike, so the hash stays consistent with Equals.
    /// </summary>
    public override readonly int GetHashCode()
    {
        return ((((((((((EqualityComparer<string>.Default.GetHashCode(bookCode) * -1521134295
                         + EqualityComparer<DateTime?>.Default.GetHashCode(docDate)) * -1521134295
                         + EqualityComparer<string>.Default.GetHashCode(docNo)) * -1521134295
                         + EqualityComparer<string>.Default.GetHashCode(myDescription)) * -1521134295
                         + EqualityComparer<string>.Default.GetHashCode(myDescription1)) * -1521134295
                         + EqualityComparer<string>.Default.GetHashCode(myDescription2)) * -1521134295
                         + EqualityComparer<string>.Default.GetHashCode(myDescription3)) * -1521134295
                         + EqualityComparer<string>.Default.GetHashCode(currencyCode)) * -1521134295
                         + EqualityComparer<decimal>.Default.GetHashCode(summary)) * -1521134295
                         + EqualityComparer<decimal>.Default.GetHashCode(fSummary)) * -1521134295
                         + EqualityComparer<decimal>.Default.GetHashCode(exchangeRateValue)) * -1521134295
                         + EqualityComparer<int>.Default.GetHashCode(source);
    }

    /// <summary>
    /// Returns false for null or for any object that is not a boxed GLDocItem.
    /// </summary>
    public override readonly bool Equals(object obj)
    {
        return obj is GLDocItem item && Equals(item);
    }

    /// <summary>
    /// Strings are compared ordinally and case-sensitively, so "THB" and "thb" make two items
    /// unequal; the chain stops at the first differing field.
    /// </summary>
    public readonly bool Equals(GLDocItem other)
    {
        return EqualityComparer<string>.Default.Equals(bookCode, other.bookCode) &&
               EqualityComparer<DateTime?>.Default.Equals(docDate, other.docDate) &&
               EqualityComparer<string>.Default.Equals(docNo, other.docNo) &&
               EqualityComparer<string>.Default.Equals(myDescription, other.myDescription) &&
               EqualityComparer<string>.Default.Equals(myDescription1, other.myDescription1) &&
               EqualityComparer<string>.Default.Equals(myDescription2, other.myDescription2) &&
               EqualityComparer<string>.Default.Equals(myDescription3, other.myDescription3) &&
               EqualityComparer<string>.Default.Equals(currencyCode, other.currencyCode) &&
               EqualityComparer<decimal>.Default.Equals(summary, other.summary) &&
               EqualityComparer<decimal>.Default.Equals(fSummary, other.fSummary) &&
               EqualityComparer<decimal>.Default.Equals(exchangeRateValue, other.exchangeRateValue) &&
               EqualityComparer<int>.Default.Equals(source, other.source);
    }
}
