/*
 * One account line of a posting format, carrying its FormatCode; IsDebit is an int.
 */
namespace MeldeTec;

public record struct GLPostingFormatLine
{
    public string FormatCode { readonly get; set; }

    public string Account { readonly get; set; }

    public int Condition { readonly get; set; }

    public int IsDebit { readonly get; set; }

    public int LineNumber { readonly get; set; }
}
