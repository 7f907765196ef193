/*
 * Bundles a document number and format code with a GLDocItem and a list of GLDocLineItem lines, as
 * a mutable value type. Copying it copies the list reference rather than the list, so lines added
 * or changed through one copy are seen through every other copy that shares it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MeldeTec;

public struct ProcessGLDocItem : IEquatable<ProcessGLDocItem>
{
    private string? AttrDocNo;


    private string? AttrGLFormatCode;

    private GLDocItem AttrDocItem;

    private List<GLDocLineItem>? AttrDocLines;

    public string? DocNo { readonly get => AttrDocNo; set { AttrDocNo = value; } }
    public string? GLFormatCode { readonly get => AttrGLFormatCode; set { AttrGLFormatCode = value; } }
    public GLDocItem DocItem { readonly get => AttrDocItem; set { AttrDocItem = value; } }
    public List<GLDocLineItem>? DocLines { readonly get => AttrDocLines; set { AttrDocLines = value; } }

    public override readonly string ToString()
    {
        StringBuilder result = new StringBuilder();
        result.Append("ProcessGLDocItem");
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
        builder.Append("DocNo = ");
        builder.Append(DocNo);
        builder.Append(", GLFormatCode = ");
        builder.Append(GLFormatCode);
        builder.Append(", DocItem = ");
        // GLDocItem's own ToString decides how this part of the text looks.
        builder.Append(DocItem.ToString());
        builder.Append(", DocLines = ");
        // StringBuilder.Append(object) calls List.ToString, which gives the list's type name
        // rather than its lines; a null list appends nothing.
        builder.Append(DocLines);
        return true;
    }

    public static bool operator !=(ProcessGLDocItem left, ProcessGLDocItem right)
    {
        return !(left == right);
    }

    public static bool operator ==(ProcessGLDocItem left, ProcessGLDocItem right)
    {
        return left.Equals(right);
    }

    public override readonly int GetHashCode()
    {
        // The list hashes by reference, as List<T> does not override GetHashCode, so adding or
        // removing lines never changes this hash; DocItem hashes through its own GetHashCode.
        return ((EqualityComparer<string?>.Default.GetHashCode(AttrDocNo) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AttrGLFormatCode)) * -1521134295 + EqualityComparer<GLDocItem>.Default.GetHashCode(AttrDocItem)) * -1521134295 + EqualityComparer<List<GLDocLineItem>?>.Default.GetHashCode(AttrDocLines);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is ProcessGLDocItem item && Equals(item);
    }

    public readonly bool Equals(ProcessGLDocItem other)
    {
        // The list compares by reference: two items holding different lists with identical lines
        // are unequal, while two copies sharing one list are equal.
        return EqualityComparer<string?>.Default.Equals(AttrDocNo, other.AttrDocNo) && EqualityComparer<string?>.Default.Equals(AttrGLFormatCode, other.AttrGLFormatCode) && EqualityComparer<GLDocItem>.Default.Equals(AttrDocItem, other.AttrDocItem) && EqualityComparer<List<GLDocLineItem>?>.Default.Equals(AttrDocLines, other.AttrDocLines);
    }
}
