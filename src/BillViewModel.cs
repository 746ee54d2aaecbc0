/*
 * Wraps a loaded bill record for display. Its editable fields are copied into settable properties
 * when the object is built, and ToBillData writes them back into the same record object. The
 * balance, the status word and its three colour strings are worked out again on every read from
 * GrandTotal and PaidAmount, so they stay in step after edits. Items is never copied and always
 * reads the record's own list.
 */
using System;
using System.Collections.Generic;

namespace Bill_Book_Auto_Calculate
{
    public class BillViewModel
    {
        /// <summary>
        /// Kept so ToBillData can update and return this same instance instead of building a new
        /// one; Items also reads through it.
        /// </summary>
        private readonly BillData _originalBill;

        public DateTime BillDate { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Clamped at zero so an overpayment never shows a negative balance, e.g. total 100 and
        /// paid 120 gives 0, not -20.
        /// </summary>
        public decimal Balance => Math.Max(0, GrandTotal - PaidAmount);
        public bool OnlineStatusKnown { get; private set; }
        public bool IsOnline { get; private set; }
        /// <summary>
        /// True only when the status has been reported and was offline; an unknown status is not
        /// treated as local-only.
        /// </summary>
        public bool IsLocalOnly => OnlineStatusKnown && !IsOnline;

        public void SetOnlineStatus(bool statusKnown, bool isOnline)
        {
            OnlineStatusKnown = statusKnown;
            // Forces IsOnline to false whenever the status is unknown, so IsOnline never claims
            // online without a known status.
            IsOnline = statusKnown & isOnline;
        }

        /// <summary>
        /// Falls back to a fresh empty list when the record has none, so Count still works; items
        /// added to that fallback list are not stored on the record.
        /// </summary>
        public List<BillItem> Items => _originalBill.Items ?? new();
        public string CustomerSubInfo
        {
            get
            {
                string phonePart = string.IsNullOrWhiteSpace(CustomerPhone) ? "No phone" : CustomerPhone;
                return $"{phonePart} • {Items.Count} item(s)";
            }
        }

        public string Status
        {
            get
            {
                // Checked first, so a zero-total bill with nothing paid reads PAID, and so does an
                // overpaid bill.
                if (Balance <= 0) return "PAID";
                // Reached only with a positive balance, so any payment above zero means partly
                // paid, e.g. total 100 and paid 30.
                if (PaidAmount > 0) return "PARTIAL";
                return "UNPAID";
            }
        }

        /// <summary>
        /// Keyed on the Status text, so these three switches must use the same words Status
        /// returns; any other word falls to the unpaid colours.
        /// </summary>
        public string StatusColor => Status switch
        {
            "PAID" => "#047857",
            "PARTIAL" => "#B45309",
            _ => "#B91C1C"
        };

        public string StatusBackground => Status switch
        {
            "PAID" => "#D1FAE5",
            "PARTIAL" => "#FEF3C7",
            _ => "#FEE2E2"
        };

        public string StatusBorderBrush => Status switch
        {
            "PAID" => "#A7F3D0",
            "PARTIAL" => "#FDE68A",
            _ => "#FECACA"
        };

        public string FilePath { get; }        
        public string BillNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string CustomerAddress { get; set; } = "";

        public BillViewModel(BillData bill, string filePath)
        {
            _originalBill = bill;
            FilePath = filePath;

            BillNumber = bill.BillNumber;
            // Blank names are replaced here, so saving writes the placeholder name back into the
            // record.
            CustomerName = string.IsNullOrWhiteSpace(bill.CustomerName) ? "Walk-in Customer" : bill.CustomerName;
            CustomerPhone = bill.CustomerPhone ?? "";
            CustomerAddress = bill.CustomerAddress ?? "";
            BillDate = bill.BillDate;
            GrandTotal = bill.GrandTotal;
            PaidAmount = bill.PaidAmount;
        }

        public BillData ToBillData()
        {
            // Sync back to the underlying bill object when saving
            _originalBill.BillNumber = BillNumber;
            _originalBill.BillDate = BillDate;
            _originalBill.CustomerName = CustomerName;
            _originalBill.CustomerPhone = CustomerPhone;
            _originalBill.CustomerAddress = CustomerAddress;
            _originalBill.GrandTotal = GrandTotal;
            _originalBill.PaidAmount = PaidAmount;
            _originalBill.BalanceDue = Balance;
            
            return _originalBill;
        }
    }
}
