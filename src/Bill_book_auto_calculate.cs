/*
 * Holds the read-only row types that the report screens bind to, plus a PDF font resolver and the
 * editable invoice line item. ReportInvoice wraps one BillData and derives clamped collected and
 * balance figures and a status from it. AgeingReport reads those figures through its Source
 * instead of storing copies, so the two always agree. KpiRow, RankRow, LegendRow, MonthReport and
 * AgeingReport turn hex colour strings into WPF brushes. BillItem raises change notifications so a
 * bound view refreshes its line total whenever description, quantity or price is set.
 */
using PdfSharp.Fonts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Windows.Media;

namespace Bill_Book_Auto_Calculate
{
    // Points PDFsharp at the Windows fonts folder so it can embed the invoice fonts.
    internal sealed class WindowsArialFontResolver : IFontResolver
    {
        /// <summary>
        /// familyName is ignored, so every family resolves to one of four Arial face names. The
        /// bold-and-italic case is tested first so the bold-only branch cannot catch it.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            if (isBold && isItalic) return new FontResolverInfo("Arial#BoldItalic");
            if (isBold) return new FontResolverInfo("Arial#Bold");
            if (isItalic) return new FontResolverInfo("Arial#Italic");
            return new FontResolverInfo("Arial#Regular");
        }

        public byte[] GetFont(string faceName)
        {
            // Any face name other than the three styled ones falls to the regular file, including
            // the regular name itself.
            string fileName = faceName switch
            {
                "Arial#Bold" => "arialbd.ttf",
                "Arial#Italic" => "ariali.ttf",
                "Arial#BoldItalic" => "arialbi.ttf",
                _ => "arial.ttf"
            };

            string fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fileName);

            if (!File.Exists(fontPath))
            {
                // Fall back to regular Arial if a specific style file is unavailable.
                fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
            }

            // Reached only when even the regular file is missing; the exception reports the last
            // path tried.
            if (!File.Exists(fontPath))
                throw new FileNotFoundException("Required Arial font file was not found: " + fontPath + ". Please ensure Arial is installed in Windows.", fontPath);

            // The file is read from disk on every call, with no caching in this class.
            return File.ReadAllBytes(fontPath);
        }
    }

    /// <summary>
    /// Read-only view of one BillData for the report screens. Every property is computed when read,
    /// so later changes to the bill show up on the next read.
    /// </summary>
    public sealed class ReportInvoice
    {
        public BillData Bill { get; }

        public ReportInvoice(BillData bill)
        {
            Bill = bill;
        }

        public string BillNumber => Bill.BillNumber ?? "";
        public DateTime BillDate => Bill.BillDate;
        /// <summary>
        /// Blank or whitespace-only names become a placeholder so report rows never show an empty
        /// customer.
        /// </summary>
        public string CustomerName => string.IsNullOrWhiteSpace(Bill.CustomerName) ? "(No customer name)" : Bill.CustomerName;
        public string CustomerPhone => Bill.CustomerPhone ?? "";
        public decimal SubTotal => Bill.SubTotal;
        public decimal Tax => Bill.Tax;
        public decimal Discount => Bill.Discount;
        public decimal Total => Bill.GrandTotal;
        public decimal GrandTotal => Bill.GrandTotal;
        public decimal PaidAmount => Collected;
        /// <summary>
        /// Clamps the paid amount into the range 0 to GrandTotal. For example, 120 paid on a 100
        /// bill counts as 100 collected, and a negative paid amount counts as 0.
        /// </summary>
        public decimal Collected => Math.Max(0m, Math.Min(Bill.PaidAmount, Bill.GrandTotal));
        /// <summary>
        /// This can never go negative because Collected is capped at GrandTotal; a total of 100
        /// with 40 paid gives 60.
        /// </summary>
        public decimal Balance => Math.Max(0m, Bill.GrandTotal - Collected);
        public decimal BalanceDue => Balance;
        public int ItemCount => Items.Count;
        /// <summary>
        /// A null item list yields a new empty list on each read, so anything added to it is not
        /// kept on the bill.
        /// </summary>
        public List<BillItem> Items => Bill.Items ?? new List<BillItem>();
        /// <summary>
        /// Counts whole days from the bill date to today; a future-dated bill gives 0 rather than a
        /// negative age.
        /// </summary>
        public int AgeDays => Math.Max(0, (DateTime.Today - BillDate.Date).Days);
        /// <summary>
        /// Tax as a percentage of the subtotal, e.g. 18 tax on a 200 subtotal gives 9. A zero or
        /// negative subtotal gives 0, which avoids dividing by zero.
        /// </summary>
        public decimal TaxPct => SubTotal > 0 ? Tax / SubTotal * 100m : 0m;
        /// <summary>
        /// A 0.01 tolerance absorbs rounding. A balance of 0.01 or less is PAID; otherwise any
        /// amount collected above 0.01 makes the bill PARTIAL.
        /// </summary>
        public string Status => Balance <= 0.01m ? "PAID" : Collected > 0.01m ? "PARTIAL" : "UNPAID";
    }

    public sealed class KpiRow
    {
        public string Title { get; }
        public string Value { get; }
        public string Sub { get; }
        public string Icon { get; }
        public Brush Accent { get; }

        /// <summary>
        /// accent is a colour string such as "#047857", parsed by BrushConverter, so a string it
        /// cannot parse fails here at construction.
        /// </summary>
        public KpiRow(string title, string value, string sub, string icon, string accent)
        {
            Title = title;
            Value = value;
            Sub = sub;
            Icon = icon;
            Accent = BrushFrom(accent);
        }

        private static Brush BrushFrom(string color)
        {
            return (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
        }
    }

    public sealed class RankRow
    {
        public string Label { get; }
        public string ValueText { get; }
        public string SubText { get; }
        public double Percent { get; }
        public Brush Color { get; }

        public RankRow(string label, string value, string sub, double percent, string color)
        {
            Label = label;
            ValueText = value;
            SubText = sub;
            // Clamps percent to 0–100 so a bar sized from it never goes negative or past full; 130
            // becomes 100.
            Percent = Math.Max(0, Math.Min(100, percent));
            Color = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
        }
    }

    public sealed class LegendRow
    {
        public string Label { get; }
        public string Text { get; }
        public Brush Color { get; }

        public LegendRow(string label, string color, string text)
        {
            Label = label;
            Text = text;
            Color = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
        }
    }

    public sealed class CustomerReport
    {
        public string Name { get; }
        public string Phone { get; }
        public int Invoices { get; }
        public decimal Billed { get; }
        public decimal Collected { get; }
        public decimal Due { get; }
        /// <summary>
        /// The share of the billed amount that was collected, e.g. 750 of 1000 gives 75. It is 0
        /// when nothing was billed.
        /// </summary>
        public decimal CollectedPct => Billed > 0 ? Collected / Billed * 100m : 0m;
        /// <summary>
        /// Guarded against zero invoices; 3 invoices totalling 900 give 300.
        /// </summary>
        public decimal AvgInvoice => Invoices > 0 ? Billed / Invoices : 0m;
        public DateTime LastInvoice { get; }

        public CustomerReport(string name, string phone, int invoices, decimal billed, decimal collected, decimal due, DateTime last)
        {
            Name = name;
            Phone = phone;
            Invoices = invoices;
            Billed = billed;
            Collected = collected;
            Due = due;
            LastInvoice = last;
        }
    }

    public sealed class ItemReport
    {
        public string Description { get; }
        public decimal Quantity { get; }
        public int Invoices { get; }
        public decimal Revenue { get; }
        public decimal AvgRate { get; }
        /// <summary>
        /// SharePct is the only settable property; the rest are fixed at construction, so this one
        /// can be assigned after the object is built.
        /// </summary>
        public decimal SharePct { get; set; }

        public ItemReport(string description, decimal quantity, int invoices, decimal revenue, decimal avgRate)
        {
            Description = description;
            Quantity = quantity;
            Invoices = invoices;
            Revenue = revenue;
            AvgRate = avgRate;
        }
    }

    public sealed class MonthReport
    {
        public DateTime Key { get; }
        /// <summary>
        /// Formatted with the current culture, so month names follow the user's locale.
        /// </summary>
        public string Label => Key.ToString("MMM yyyy", CultureInfo.CurrentCulture);
        public int Invoices { get; }
        public decimal SubTotal { get; }
        public decimal Tax { get; }
        public decimal Discount { get; }
        public decimal Billed { get; }
        public decimal Collected { get; }
        public decimal Due { get; }
        public decimal CollectedPct => Billed > 0 ? Collected / Billed * 100m : 0m;
        public decimal GrowthValue { get; }
        public bool HasGrowth { get; }
        /// <summary>
        /// Zero or positive growth gets an explicit plus sign. With a dot decimal separator, 12.345
        /// shows as "+12.3%" and -4 as "-4.0%". Without growth data it shows a dash.
        /// </summary>
        public string GrowthText => HasGrowth ? (GrowthValue >= 0 ? "+" : "") + GrowthValue.ToString("0.0", CultureInfo.CurrentCulture) + "%" : "—";
        /// <summary>
        /// A new brush is built on every read: grey with no growth data, green for zero or
        /// positive, red for negative.
        /// </summary>
        public Brush GrowthColor => (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(!HasGrowth ? "#64748B" : GrowthValue >= 0 ? "#047857" : "#DC2626")!;

        public MonthReport(DateTime key, int invoices, decimal subtotal, decimal tax, decimal discount, decimal billed, decimal collected, decimal due, decimal growth, bool hasGrowth)
        {
            Key = key;
            Invoices = invoices;
            SubTotal = subtotal;
            Tax = tax;
            Discount = discount;
            Billed = billed;
            Collected = collected;
            Due = due;
            GrowthValue = growth;
            HasGrowth = hasGrowth;
        }
    }

    public sealed class DayReport
    {
        public DateTime Date { get; }
        public string DayName => Date.ToString("dddd", CultureInfo.CurrentCulture);
        public int Invoices { get; }
        public decimal Billed { get; }
        public decimal Collected { get; }
        public decimal Due { get; }

        public DayReport(DateTime date, int invoices, decimal billed, decimal collected, decimal due)
        {
            Date = date;
            Invoices = invoices;
            Billed = billed;
            Collected = collected;
            Due = due;
        }
    }

    public sealed class AgeingReport
    {
        public ReportInvoice Source { get; }
        public string BillNumber => Source.BillNumber;
        public DateTime BillDate => Source.BillDate;
        public string Customer => Source.CustomerName;
        public string Phone => Source.CustomerPhone;
        public decimal Total => Source.Total;
        public decimal Paid => Source.Collected;
        public decimal Balance => Source.Balance;
        public int AgeDays => Source.AgeDays;
        public string AgeText => AgeDays + " days";
        /// <summary>
        /// Each bucket includes its upper bound: 30 days falls in 0–30, 31 in 31–60, and 91 in 90+.
        /// BucketBg and BucketColor repeat the same thresholds, so all three must change together.
        /// </summary>
        public string Bucket => AgeDays <= 30 ? "0–30 days" : AgeDays <= 60 ? "31–60 days" : AgeDays <= 90 ? "61–90 days" : "90+ days";
        public Brush BucketBg => (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(AgeDays <= 30 ? "#ECFDF5" : AgeDays <= 60 ? "#FFFBEB" : AgeDays <= 90 ? "#FFF7ED" : "#FEF2F2")!;
        public Brush BucketColor => (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(AgeDays <= 30 ? "#047857" : AgeDays <= 60 ? "#B45309" : AgeDays <= 90 ? "#C2410C" : "#B91C1C")!;

        public AgeingReport(ReportInvoice source)
        {
            Source = source;
        }
    }

    /// <summary>
    /// Color is kept as a raw string here, unlike the row types above, which convert theirs to
    /// brushes.
    /// </summary>
    public sealed class AgeBucket
    {
        public string Name { get; }
        public decimal Amount { get; }
        public int Count { get; }
        public string Color { get; }

        public AgeBucket(string name, decimal amount, int count, string color)
        {
            Name = name;
            Amount = amount;
            Count = count;
            Color = color;
        }
    }

    /// <summary>
    /// Editable invoice line item. Each setter raises its own property and also Total, because
    /// Total is computed and has no setter of its own to announce changes.
    /// </summary>
    public class BillItem : System.ComponentModel.INotifyPropertyChanged
    {

        private string _description = string.Empty;
        public string Description
        {
            get => _description;
            set
            {
                // A null description is stored as empty, so Description never returns null.
                _description = value ?? string.Empty;
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(Total));
            }
        }

        /// <summary>
        /// New items start with a quantity of 1 and a price of 0, so Total starts at 0.
        /// </summary>
        private decimal _quantity = 1;
        public decimal Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
                OnPropertyChanged(nameof(Total));
            }
        }

        private decimal _price;
        public decimal Price
        {
            get => _price;
            set
            {
                _price = value;
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(Total));
            }
        }

        /// <summary>
        /// No rounding is applied; a quantity of 2.5 at a price of 40 gives 100.
        /// </summary>
        public decimal Total => Quantity * Price;


        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
