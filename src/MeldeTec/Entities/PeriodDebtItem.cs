namespace MeldeTec;
//AP AR 的期初，期中異動
public record PeriodDebtItem
{
    /// <summary>
    /// As a record, equality compares every property value, not the reference.
    /// </summary>
    public int RowOrder { get; set; } = 0;
    public string? Code { get; set; }
    /// <summary>
    /// 期別
    /// </summary>
    public int PeriodNo { get; set; } = 0;
    public string? CurrencyCode { get; set; }
}
