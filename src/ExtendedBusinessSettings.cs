/*
 * Holds settable data with no behavior of its own: business identity, bank, invoice-numbering,
 * printing and tax settings, with defaults for most switches and numbering fields. It also holds a
 * small snapshot of license details. Neither class checks or links its values, so any code that
 * reads them decides how they are used.
 */
using System;

namespace Bill_Book_Auto_Calculate
{
    public class ExtendedBusinessSettings
    {
        /// <summary>
        /// Properties without an initializer, like this one, start as null strings, so readers of a
        /// fresh instance must handle unset text.
        /// </summary>
        public string BusinessName { get; set; }
        public string Address { get; set; }
        public string ContactNumber { get; set; }
        public string Email { get; set; }
        public string CurrencyName { get; set; }
        public string CurrencySymbol { get; set; }
        public string CurrencyCode { get; set; }
        public string Tagline { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Pincode { get; set; }
        public string Website { get; set; }
        public string GSTIN { get; set; }
        public string PAN { get; set; }
        public string UdyamNumber { get; set; }
        public string TermsAndConditions { get; set; }
        public string FooterNote { get; set; }
        public string SignatoryLabel { get; set; }
        /// <summary>
        /// Has no initializer, so a new instance starts with this false while EnableTax below
        /// starts true.
        /// </summary>
        public bool TaxInclusive { get; set; }
        public string BankName { get; set; }
        public string AccountHolderName { get; set; }
        public string BankAccountNumber { get; set; }
        public string BankIfsc { get; set; }
        public string BankBranch { get; set; }
        public string UpiId { get; set; }
        /// <summary>
        /// These defaults hold only for instances built with new; any later assignment, including
        /// null, replaces them.
        /// </summary>
        public string InvoicePrefix { get; set; } = "INV-";
        public string FinancialYearSuffix { get; set; } = "2026-27";
        public int StartingInvoiceNumber { get; set; } = 1001;
        public string PaperSize { get; set; } = "A4 Standard Invoice";
        public bool ShowCustomerBalance { get; set; } = true;
        public bool ShowHsnColumn { get; set; } = true;
        public bool ShowSignatureBox { get; set; } = true;
        public bool AutoOpenPdf { get; set; } = true;
        public string TaxMode { get; set; } = "GST (CGST + SGST)";
        /// <summary>
        /// Stored as the decimal 18, not a fraction such as 0.18.
        /// </summary>
        public decimal DefaultTaxRate { get; set; } = 18m;
        public bool EnableTax { get; set; } = true;
        public bool AutoRoundOff { get; set; } = true;
        public bool EnableDiscount { get; set; } = true;
        public bool LowStockWarning { get; set; } = true;
        public bool PrintBankDetails { get; set; } = true;
        /// <summary>
        /// Set when the settings were saved here but the server did not confirm them.
        /// </summary>
        public bool OnlineSyncPending { get; set; }
    }

    public class CachedLicenseSnapshot
    {
        /// <summary>
        /// Unlike the settings class, these strings start empty rather than null, so a fresh
        /// snapshot can be read without null checks.
        /// </summary>
        public string LicenseKey { get; set; } = "";
        public string PlanType { get; set; } = "";
        public string PlanDuration { get; set; } = "";
        /// <summary>
        /// Starts as DateTime.MinValue until assigned, which is earlier than any real date.
        /// </summary>
        public DateTime ExpiresAt { get; set; }
    }
}
