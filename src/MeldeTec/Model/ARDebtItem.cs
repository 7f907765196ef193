/*
 * Holds one row of a debt calculation result as settable properties, with no validation or logic.
 */
using QXLib;

namespace MeldeTec
{
    /// <summary>
    /// Debt 計算結果的單筆模型。
    /// </summary>
    public class ARDebtItem
    {
        /// <summary>
        /// 排序號。
        /// </summary>
        public int ROWORDER { get; set; }
        public string ArCode { get; set; }
        public int    PeriodNo { get; set; }
        public string CurrencyCode { get; set; }
        /// <summary>
        /// Amounts are decimal, so adding them avoids binary floating-point rounding.
        /// </summary>
        public decimal DebtAmount { get; set; }
        public decimal ChqOnHand { get; set; }
        public decimal CreditOnHand { get; set; }
        public decimal ChqReturn { get; set; }
    }
}
