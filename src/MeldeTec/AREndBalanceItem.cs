/*
 * Carries an ending amount for one AR code and period number.
 */
namespace MeldeTec {
    public class AREndBalanceItem {
        public string ArCode { get; set; }
        public int PeriodNo { get; set; }
        public decimal EndAmount { get; set; }
    }
}
