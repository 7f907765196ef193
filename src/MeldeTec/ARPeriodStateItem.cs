namespace MeldeTec {
    /// <summary>
    /// Period figures for one AR code. DebtAmount and ReceiptAmount are recomputed on every read
    /// and never stored: CreditSale 100, OtherAmt 20 and ForwardBal 30 give DebtAmount 150;
    /// ReceiptAmtInc 50, WriteoffAmt 30 and WriteoffAmtCN 10 give ReceiptAmount 70. DebitNoteAmt,
    /// CNAmt and the advance amounts feed neither total.
    /// </summary>
    public class ARPeriodStateItem {
        public string ArCode { get; set; }
        public int PeriodNo { get; set; }

        /// <summary>
        /// 期初余额
        /// </summary>
        public decimal BeginAmount { get; set; }

        /// <summary>
        /// 期末余额
        /// </summary>
        public decimal EndAmount { get; set; }

        /// <summary>
        /// 期初余额
        /// </summary>
        public decimal ForwardBal { get; set; }

        /// <summary>
        /// 本期应付金额=本期发生额+其他+期初余额
        /// </summary>
        public decimal DebtAmount { get { return this.CreditSale + this.OtherAmt + this.ForwardBal; } }

        /// <summary>
        /// 本期发生额
        /// </summary>
        public decimal CreditSale { get; set; }

        /// <summary>
        /// 其他应收增加
        /// </summary>
        public decimal OtherAmt { get; set; }

        /// <summary>
        /// 借项
        /// </summary>
        public decimal DebitNoteAmt { get; set; }

        /// <summary>
        /// 贷项
        /// </summary>
        public decimal CNAmt { get; set; }

        /// <summary>
        /// 核销金额
        /// </summary>
        public decimal WriteoffAmt { get; set; }

        /// <summary>
        /// 核销金额
        /// </summary>
        public decimal WriteoffAmtCN { get; set; }

        /// <summary>
        /// 本期总收款额=本期收款增加额+本期核销额
        /// </summary>
        public decimal ReceiptAmount { get { return this.ReceiptAmtInc + (this.WriteoffAmt - this.WriteoffAmtCN); } }

        /// <summary>
        /// 本期收款增加额
        /// </summary>
        public decimal ReceiptAmtInc { get; set; }

        /// <summary>
        /// 本期收款增加，内部转账
        /// </summary>
        public decimal ReceiptAmtInc2 { get; set; }

        /// <summary>
        /// 本期收款减少额
        /// </summary>
        public decimal ReceiptAmtDec { get; set; }

        /// <summary>
        /// 本期收款减少额
        /// </summary>
        public decimal ReceiptAmtDec2 { get; set; }

        /// <summary>
        /// 收到预付金额
        /// </summary>
        public decimal AdvanceAmt { get; set; }

        /// <summary>
        /// 退回预付金额
        /// </summary>
        public decimal AdvanceRetAmt { get; set; }

        /// <summary>
        /// 使用预付金额
        /// </summary>
        public decimal AdvanceUseAmt { get; set; }

        /// <summary>
        /// 冲账金额
        /// </summary>
        public decimal AdvanceUseAmt2 { get; set; }

        /// <summary>
        /// True only when ForwardBal and every stored movement amount are zero. BeginAmount and
        /// EndAmount are not checked, so a row holding only those still counts as empty. The
        /// computed totals need no check because all their inputs are covered here.
        /// </summary>
        public bool IsEmptyPeriod(){
            return
               this.ForwardBal == 0 &&
               this.CreditSale == 0 &&
               this.OtherAmt == 0 &&
               this.DebitNoteAmt == 0 &&
               this.CNAmt == 0 &&
               this.WriteoffAmt == 0 &&
               this.WriteoffAmtCN == 0 &&
               this.ReceiptAmtInc == 0 &&
               this.ReceiptAmtInc2 == 0 &&
               this.ReceiptAmtDec == 0 &&
               this.ReceiptAmtDec2 == 0 &&
               this.AdvanceAmt == 0 &&
               this.AdvanceRetAmt == 0 &&
               this.AdvanceUseAmt == 0 &&
               this.AdvanceUseAmt2 == 0;
        }
    }
}
