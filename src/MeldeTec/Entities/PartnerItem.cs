/*
 * Holds one AP or AR partner row; the lookup sets Name from either Name1 or Name2.
 */
namespace MeldeTec;

public record struct PartnerItem
{
    public PartnerItem() { }
    public string? Code { get; set; } = null;
    public string? Name { get; set; } = null;
    public string? Name1 { get; set; } = null;
    public string? Name2 { get; set; } = null;
    public int PersonType { get; set; } = 0;
    public string? AccountCode { get; set; } = null;
}
