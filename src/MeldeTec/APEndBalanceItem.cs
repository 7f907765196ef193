/*
 * Holds the end amount of one AP code in one numbered period.
 */
namespace MeldeTec {
    public class APEndBalanceItem {
        public string ApCode { get; set; }
        public int PeriodNo { get; set; }
        public decimal EndAmount { get; set; }
    }
}
