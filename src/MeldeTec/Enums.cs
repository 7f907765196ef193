using System;

namespace MeldeTec
{
    #region Emum
    /// <summary>
    /// direction of quantity for sales
    /// </summary>
    [Flags]
    public enum BCDataProcessMode
    {
        None = 0,
        /// <summary>
        /// Bits start at 1 &lt;&lt; 1, so Normal is 2, Reverse is 4 and Normal | Reverse is 6; the
        /// value 1 has no name.
        /// </summary>
        Normal = 1 << 1,
        Reverse = 1 << 2
    }

    /// <summary>
    /// Names of business processes.
    /// </summary>
    public enum BCProcessName
    {
        None = 0,
        ARProcess = 1,
        APProcess = 2,
        ReceiptProcess = 3,
        ReceiptProcessBill = 4,
        PaymentProcess = 5
    }

    [Flags]
    public enum GLProductAccGroupType
    {
        None = 0,
        /// <summary>
        /// Bit values also start at 1 &lt;&lt; 1: ItemAccount is 2 and OutAccount is 512, and
        /// combined groups are formed by OR.
        /// </summary>
        ItemAccount = 1 << 1, // for both sales and purchase
        CostAccount = 1 << 2, // for purchase
        RevenueAccount = 1 << 3, // for sales
        PremiumAccount = 1 << 4, // for sales premium
        AdvertisingAccount = 1 << 5, // for sales advertising
        RewardAccount = 1 << 6, // for sales rewards payable
        BrokenAccount = 1 << 7, // for both sales and purchase
        InAccount = 1 << 8, // for purchase input tax
        OutAccount = 1 << 9 // for sales output tax
    }

    public enum PurchaseInvoiceDocType
    {
        Purchase,
        GoodsReceipt,
        InvoiceReceipt,
        /// <summary>
        /// Invoice has the same value as Purchase (0), so formatting 0 may give either name.
        /// Reimbursement is 3, the value after InvoiceReceipt (2).
        /// </summary>
        Invoice = 0,
        Reimbursement = 3
    }

    /// <summary>
    /// Conditions of the GL format lines of group 0 (BCGLFormatSub.Condition).
    /// </summary>
    public enum GLPostingFormatLineCondition
    {
        /// <summary>
        /// Values have gaps, and a stored condition with no member still casts to an unnamed value.
        /// </summary>
        BeforeTaxAmount = 1,
        TaxAmount = 2,
        SumOfWTax = 3,
        SumOfWTaxRecv = 4,
        SumCashAmount = 5,
        SumChqAmount = 6,
        SumBankAmount = 7,
        ExcessAmount2 = 8,
        PCAmount = 9,
        ExcessAmount1 = 10,
        Other1 = 14,
        Other2 = 15,
        SumCurrentAcc = 83,
        OCash = 90,
        TAX = 91
    }

    /// <summary>
    /// Conditions of the GL format lines of group 6 (BCGLFormatSub.Condition).
    /// </summary>
    public enum enGLCondition
    {
        NetTotal_Inc_Tax_ExceptTaxAmt_ZeroTaxAmt_DepositIncTax = 1,
        /// <summary>
        /// Members without explicit values count on from 1, so TotalTaxAmount is 2 and
        /// DepositMinusTransport2 is 25.
        /// </summary>
        TotalTaxAmount,
        SumOfTaxDeduct,
        PersonalTaxAmount,
        SumOfDeposit2,
        SumOfCashDeposit,
        SumOfCreditAmount,
        SumOfChequeDeposit,
        SumOfBankInAmount,
        NetDebtAmount,
        NetDebtAmountAccount,
        ChargeAmount,
        SumOfExcessAmount1,
        SumOfExcessAmount2,
        SumOfOtherIncome,
        SumOfOtherExpense,
        TotalAmount,
        ARCurrentAccount,
        DepositOnly,
        TransportAllowance,
        SumOfProjectAmount,
        SumOfWalletPayment,
        SumOfProjectAmount2,
        DepositMinusTransport,
        DepositMinusTransport2,
        /// <summary>
        /// These jump to 83, 90 and 91, the same numbers as SumCurrentAcc, OCash and TAX in the
        /// group 0 conditions.
        /// </summary>
        CurrentAccount = 83,
        DynamicAccount = 90,
        SumOfProjectAmount3 = 91
    }

    public enum BCRefType
    {
        bkpy = 1
    }

    public enum BCGLSource
    {
        GLSourceAPDeposit = 0
    }

    public enum BCGLTransType
    {
        GLTransTypeAPDeposit = 1
    }

    public enum TRANS_RECEIPT_TYPE
    {
        AR_BANK_CHARGE = 0
    }

    public enum BANK_ENTRY_SOURCE_OPTION
    {
        AR_RECEIPT = 0
    }

    public enum YES_NO_VALUE
    {
        NO = 0
    }
    #endregion
}
