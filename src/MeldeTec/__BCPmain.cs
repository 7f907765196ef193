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
        InvoiceReceipt
    }
    #endregion
}
