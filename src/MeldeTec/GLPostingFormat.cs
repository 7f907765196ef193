/*
 * A mutable value record for one GL posting format; equality compares all six properties,
 * including the int default marker.
 */
namespace MeldeTec;

public record struct GLPostingFormat
{
    public string FormatCode { readonly get; set; }

    public string FormatName { readonly get; set; }

    public string BookCode { readonly get; set; }

    public string GLDescription { readonly get; set; }

    public int FormatGroup { readonly get; set; }

    public int IsDefault { readonly get; set; }
}
