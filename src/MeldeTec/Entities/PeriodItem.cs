/*
 * A period number with optional dates; new() starts PeriodNo at -1.
 */
namespace MeldeTec;

public record struct PeriodItem
{
    public PeriodItem() { }
    public int PeriodNo { get; set; } = -1;
    public DateTime? StartDate { get; set; } = null;
    public DateTime? StopDate { get; set; } = null;
}
