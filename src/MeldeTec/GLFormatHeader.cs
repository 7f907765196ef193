/*
 * A mutable record struct holding one GL format header; as a record, two instances are equal only
 * when all nine properties match, timestamps included.
 */
using System;

namespace MeldeTec;

public record struct GLFormatHeader
{
    public string Code { readonly get; set; }

    public string Name { readonly get; set; }

    public int FormatGroup { readonly get; set; }

    public string GLBookCode { readonly get; set; }

    public string GLDescription { readonly get; set; }

    public int IsDefault { readonly get; set; }

    public int IsCancel { readonly get; set; }

    public DateTime? CreateDateTime { readonly get; set; }

    public DateTime? LastEditDateTime { readonly get; set; }
}
