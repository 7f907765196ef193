/*
 * Pairs a row order and a code with a period number.
 */
namespace MeldeTec
{
    public record PeriodStateItem
    {
        public int RowOrder { get; set; } = 0;
        public string? Code { get; set; }
        public int PeriodNo { get; set; } = 0;
    }
}
