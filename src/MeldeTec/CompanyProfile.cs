/*
 * Holds company-wide settings in static properties and loads them from the database. Initial must
 * run first: it reads the connection string and server type from BCProcessParamters, copies the
 * first row of bcconfigurations into the properties, and adds each bcperiod row to Periods. Until
 * then, or when no configuration row exists, the property initializers supply the values.
 * GetPeriodByNo and GetPeriodByDate then search the loaded Periods in memory.
 */
using QXLib;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace MeldeTec
{
    public static class CompanyProfile
    {
        /// <summary>
        /// Initial falls back to this same "HBA" when the stored currency code is blank.
        /// </summary>
        public static string HCurrencyCode { get; set; } = "HBA";
        public static bool MultiCurrency { get; set; } = false;
        public static bool AutoPostGL { get; set; } = false;
        /// <summary>
        /// The four decimal-place settings start at 2 and are then replaced by the stored values as
        /// read, with no range check.
        /// </summary>
        public static int AmountPoint { get; set; } = 2;
        public static int QtyPoint { get; set; } = 2;
        public static int CostPoint { get; set; } = 2;
        public static int PricePoint { get; set; } = 2;
        public static bool IsUseAvgTax { get; set; } = false;
        public static bool IsDepartSeparate { get; set; } = false;
        public static bool IsProjectSeparate { get; set; } = false;
        public static bool IsAllocateSeparate { get; set; } = false;
        public static bool IsJobSeparate { get; set; } = false;
        public static bool IsPartSeparate { get; set; } = false;
        public static bool IsSideSeparate { get; set; } = false;
        public static bool IsExDescription { get; set; } = false;
        public static bool IsBranchSeparate { get; set; } = false;
        public static int InventoryMethod { get; set; } = 0;
        public static int DefaultArName { get; set; } = 0;
        public static int DefaultApName { get; set; } = 0;
        public static bool IsZeroTaxRate { get; set; } = false;
        public static bool IsExceptTax { get; set; } = false;
        public static int CreditLimitFlag { get; set; } = 0;

        /// <summary>
        /// A ConcurrentBag keeps no order, so lookups cannot rely on enumeration following period
        /// number.
        /// </summary>
        public static ConcurrentBag<PeriodItem> Periods { get; set; } = [];

        static CompanyProfile()
        {
        }

        public static void Initial()
        {
            string? connStr = BCProcessParamters.GetConfigValue<string>("ConnectionString");

            #region Default Connection Check -> Retrieve BCConfiguration
            // A missing connection string stops initialization before any property or period is
            // changed.
            if (connStr == null)
            {
                throw new InvalidOperationException("Connection string is not configured.");
            }

            QXDBServer serverType = BCProcessParamters.GetConfigValue<QXDBServer>("DBServerType");
            // The using declaration keeps one connection for both queries and disposes it when
            // Initial returns.
            using var db = new QXDB(connStr, serverType);
            var dr = db.GetDataReader("select costpoint,pricepoint,qtypoint,amountpoint,autopostgl, multicurrency,hcurrencycode\n            ,departseparate, projectseparate, allocateseparate, jobseparate\n            ,partseparate, sideseparate, branchseparate, isexdescription, inventorymethod\n            ,useavgtax,defaultarname, defaultapname,ZeroTaxRate,ExceptTax, CreditLimitFlag\n            from bcconfigurations");

            // Only the first row is read; if the query yields no row, every property keeps its
            // current value.
            if (dr is not null && dr.HasRows && dr.Read())
            {
                string? _hCurrencyCode = QXDBRow.GetFieldValueString(ref dr, "hcurrencycode");
                if (string.IsNullOrWhiteSpace(_hCurrencyCode))
                {
                    _hCurrencyCode = "HBA";
                }
                // Flag columns count as true only when they equal 1; any other value, such as 2,
                // gives false.
                AutoPostGL = QXDBRow.GetFieldValueInt(ref dr, "autopostgl") == 1;
                MultiCurrency = QXDBRow.GetFieldValueInt(ref dr, "multicurrency") == 1;
                HCurrencyCode = _hCurrencyCode;
                CostPoint = QXDBRow.GetFieldValueInt(ref dr, "costpoint");
                PricePoint = QXDBRow.GetFieldValueInt(ref dr, "pricepoint");
                QtyPoint = QXDBRow.GetFieldValueInt(ref dr, "qtypoint");
                AmountPoint = QXDBRow.GetFieldValueInt(ref dr, "amountpoint");
                IsDepartSeparate = QXDBRow.GetFieldValueInt(ref dr, "departseparate") == 1;
                IsProjectSeparate = QXDBRow.GetFieldValueInt(ref dr, "projectseparate") == 1;
                IsAllocateSeparate = QXDBRow.GetFieldValueInt(ref dr, "allocateseparate") == 1;
                IsJobSeparate = QXDBRow.GetFieldValueInt(ref dr, "jobseparate") == 1;
                IsPartSeparate = QXDBRow.GetFieldValueInt(ref dr, "partseparate") == 1;
                IsSideSeparate = QXDBRow.GetFieldValueInt(ref dr, "sideseparate") == 1;
                IsBranchSeparate = QXDBRow.GetFieldValueInt(ref dr, "branchseparate") == 1;
                IsExDescription = QXDBRow.GetFieldValueInt(ref dr, "isexdescription") == 1;
                InventoryMethod = QXDBRow.GetFieldValueInt(ref dr, "inventorymethod");
                IsUseAvgTax = QXDBRow.GetFieldValueInt(ref dr, "useavgtax") == 1;
                DefaultArName = QXDBRow.GetFieldValueInt(ref dr, "defaultarname");
                DefaultApName = QXDBRow.GetFieldValueInt(ref dr, "defaultapname");
                IsZeroTaxRate = QXDBRow.GetFieldValueInt(ref dr, "ZeroTaxRate") == 1;
                IsExceptTax = QXDBRow.GetFieldValueInt(ref dr, "ExceptTax") == 1;
                CreditLimitFlag = QXDBRow.GetFieldValueInt(ref dr, "CreditLimitFlag");
            }
            // The configuration reader is closed before the period query so two readers are not
            // open on one connection at once.
            dr?.Close();
            #endregion

            #region Retrieve Periods

            var drP = db.GetDataReader("select periodno,startdate,stopdate from bcperiod order by periodno");
            if (drP is not null && drP.HasRows)
            {
                // Rows are appended to whatever Periods already holds; nothing is cleared first.
                while (drP.Read())
                {
                    var i = new PeriodItem
                    {
                        PeriodNo = QXDBRow.GetFieldValueInt(ref drP, "periodno"),
                        StartDate = QXDBRow.GetFieldValueDateNull(ref drP, "startdate"),
                        StopDate = QXDBRow.GetFieldValueDateNull(ref drP, "stopdate")
                    };
                    Periods.Add(i);
                }
            }
            drP?.Close();
            #endregion
        }

        /// <summary>
        /// Casting to PeriodItem? makes FirstOrDefault return null, not a default struct, when no
        /// period has that number.
        /// </summary>
        public static PeriodItem? GetPeriodByNo(int periodNo)
        {
            return Periods.Cast<PeriodItem?>().FirstOrDefault(p => p!.Value.PeriodNo == periodNo);
        }

        public static PeriodItem? GetPeriodByDate(DateTime date)
        {
            // Both bounds are inclusive and compare full DateTime values, so with StopDate 31 Jan
            // 00:00 a date of 31 Jan 15:00 does not match; a period with a null start or stop date
            // never matches because the lifted comparison yields false.
            PeriodItem? period = Periods.Cast<PeriodItem?>().FirstOrDefault(
                p => p!.Value.StartDate <= date && p.Value.StopDate >= date);
            // When no period contains the date, the lowest-numbered period is returned, e.g. 1 of
            // periods 1 and 2; null comes back only when Periods is empty.
            return period ?? Periods.OrderBy(p => p.PeriodNo).Cast<PeriodItem?>().FirstOrDefault();
        }
    }
}
