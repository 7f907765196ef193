/*
 * Keeps one period's AP movements as settable amounts and derives two totals from them.
 * IsEmptyPeriod reports whether any movement was recorded at all.
 */
namespace MeldeTec {
    /// <summary>
    /// AP twin of ARPeriodStateItem: one supplier's movements and balances in one period.
    /// </summary>
    public class APPeriodStateItem {
        public string ApCode { get; set; }
        public int PeriodNo { get; set; }
        public decimal BeginAmount { get; set; }
        public decimal EndAmount { get; set; }
        public decimal ForwardBal { get; set; }
        /// <summary>
        /// Debt sums credit purchases, other debt and the carried-forward balance, so
        /// CreditPurchase 1000, OtherAmt 0 and ForwardBal 0 give 1000. DebitNoteAmt and CNAmt are
        /// not part of it.
        /// </summary>
        public decimal DebtAmount { get { return this.CreditPurchase + this.OtherAmt + this.ForwardBal; } }
        public decimal CreditPurchase { get; set; }
        public decimal OtherAmt { get; set; }
        public decimal DebitNoteAmt { get; set; }
        public decimal CNAmt { get; set; }
        public decimal WriteoffAmt { get; set; }
        public decimal WriteoffAmtCN { get; set; }
        /// <summary>
        /// Write-offs count net of WriteoffAmtCN, so PaymentAmtInc 400, WriteoffAmt 20 and
        /// WriteoffAmtCN 5 give 415. PaymentAmtDec and the advance fields are left out.
        /// </summary>
        public decimal PaymentAmount { get { return this.PaymentAmtInc + (this.WriteoffAmt - this.WriteoffAmtCN); } }
        public decimal PaymentAmtInc { get; set; }
        public decimal PaymentAmtDec { get; set; }
        public decimal AdvanceAmt { get; set; }
        public decimal AdvanceRetAmt { get; set; }
        public decimal AdvanceUseAmt { get; set; }

        /// <summary>
        /// Only movement fields are tested, so a period this calls empty may still have a non-zero
        /// BeginAmount or EndAmount.
        /// </summary>
        public bool IsEmptyPeriod(){
            return
               this.ForwardBal == 0 &&
               this.CreditPurchase == 0 &&
               this.OtherAmt == 0 &&
               this.DebitNoteAmt == 0 &&
               this.CNAmt == 0 &&
               this.WriteoffAmt == 0 &&
               this.WriteoffAmtCN == 0 &&
               this.PaymentAmtInc == 0 &&
               this.PaymentAmtDec == 0 &&
               this.AdvanceAmt == 0 &&
               this.AdvanceRetAmt == 0 &&
               this.AdvanceUseAmt == 0;
        }
    }
}
