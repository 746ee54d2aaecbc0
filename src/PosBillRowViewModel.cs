/*
 * Presents one bill record and its file path as read-only text and numbers for a list row, filling
 * blanks with fallbacks; each property reads the record afresh on every access.
 */
using System;
using System.Linq;

namespace Bill_Book_Auto_Calculate
{
    public class PosBillRowViewModel
    {
        public BillData Source { get; }
        public string FilePath { get; }

        public PosBillRowViewModel(BillData source, string filePath)
        {
            Source = source;
            FilePath = filePath;
        }

        public string BillNumber => Source.BillNumber ?? "";

        public DateTime BillDate => Source.BillDate;

        public string FormattedDate => Source.BillDate.ToString("dd MMM yyyy, hh:mm tt");

        public string CustomerName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Source.CustomerName))
                    return Source.CustomerName;

                // Null, empty or whitespace-only names all fall back here.
                return "Cash Sale";
            }
        }

        public string CustomerPhone => Source.CustomerPhone ?? "";

        public string CustomerDisplay
        {
            get
            {
                // A blank or whitespace phone shows the name alone.
                if (!string.IsNullOrWhiteSpace(Source.CustomerPhone))
                    return $"{CustomerName} ({Source.CustomerPhone})";
                return CustomerName;
            }
        }

        public int ItemCount
        {
            get
            {
                if (Source.Items == null)
                    return 0;

                // Quantities are summed and then rounded up, so items of 1.5 and 2 give 3.5 and
                // show as 4.
                return (int)Math.Ceiling(Source.Items.Sum(i => i.Quantity));
            }
        }

        public decimal GrandTotal => Source.GrandTotal;
        public decimal PaidAmount => Source.PaidAmount;
        public decimal BalanceDue => Source.BalanceDue;

        public string PaymentStatus
        {
            get
            {
                // A zero or negative balance, such as an overpayment, counts as Paid.
                return Source.BalanceDue <= 0 ? "Paid" : "Due";
            }
        }
    }
}
