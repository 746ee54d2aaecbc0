/*
 * Loads every saved invoice JSON file from the BillBook\Bills folder under the user's application
 * data and filters it by period, payment status, customer and free-text search. The result is
 * shown as dashboard figures, charts and several report grids. Every view is derived from _view,
 * the filtered list that ApplyFilters rebuilds, while _allBills holds the full set and is reloaded
 * only when the window loads and on Refresh. The control handlers share the _initializing flag so
 * that code-driven changes to filter controls do not each trigger a recalculation. The Excel, CSV
 * and PDF exports read the same _view, so an export reflects the filters in force when it runs.
 * Double-clicks and row buttons open an invoice in the editor or launch a payment reminder link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json;

namespace Bill_Book_Auto_Calculate
{
    /// <summary>
    /// Professional reporting and accounting-insight workspace for saved invoices.
    /// </summary>
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// Set while code changes filter controls itself. The change handlers return early while it
        /// is true, so a batch of control updates ends in one ApplyFilters call instead of one per
        /// control.
        /// </summary>
        private bool _initializing;
        /// <summary>
        /// Indian English culture, used by Money so amounts group in lakhs and crores: 1234567.5 is
        /// written as 12,34,567.50.
        /// </summary>
        private static readonly CultureInfo EnIn = CultureInfo.GetCultureInfo("en-IN");
        /// <summary>
        /// Folder that every saved invoice is read from, both when loading reports and when
        /// OpenInvoice looks up a source file again.
        /// </summary>
        private static readonly string BillsFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook", "Bills");
        /// <summary>
        /// Every readable invoice, sorted newest BillDate first. LoadBills fills it, and filtering
        /// never changes it in place.
        /// </summary>
        private readonly List<BillData> _allBills = new List<BillData>();
        /// <summary>
        /// The invoices that pass the current filters, newest first. Every grid, chart, footer and
        /// export reads from this list.
        /// </summary>
        private List<ReportInvoice> _view = new List<ReportInvoice>();

        public ReportsWindow()
        {
            InitializeComponent();
            // Setup waits for Loaded; the constructor only builds the XAML and hooks that event.
            Loaded += ReportsWindow_Loaded;
        }

        private void ReportsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Control defaults are set with _initializing on so their change handlers stay quiet.
            // Then the data is loaded, the customer list is built from it, and the filters are
            // applied once. The order matters: RebuildCustomerChoices needs _allBills, and
            // ApplyFilters reads the customer choice that it sets.
            try
            {
                _initializing = true;
                PeriodBox.ItemsSource = new[]
                {
                    "This Month", "Today", "Yesterday", "This Week", "Last 7 Days",
                    "Last Month", "This Quarter", "This Year", "All Time", "Custom Range"
                };
                PeriodBox.SelectedItem = "This Month";
                StatusBox.ItemsSource = new[] { "All Status", "Paid", "Partial", "Unpaid" };
                StatusBox.SelectedIndex = 0;
                // From and To match the This Month preset: the first of the current month through
                // today.
                FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                ToDatePicker.SelectedDate = DateTime.Today;
                _initializing = false;

                // A failure inside any of these three calls lands in the catch below as a single
                // loading error.
                LoadBills();
                RebuildCustomerChoices();
                ApplyFilters();
            }
            catch (Exception ex)
            {
                // The flag is cleared here as well. Otherwise a failure between setting and
                // clearing it would leave every filter handler silenced for the life of the
                // window.
                _initializing = false;
                MessageBox.Show(
                    "Reports & Analytics could not finish loading.\n\n" + ex.Message +
                    "\n\nPlease share this error message so the exact cause can be fixed.",
                    "Reports loading error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadBills()
        {
            // Clearing first makes a reload from Refresh replace the list instead of appending
            // duplicates.
            _allBills.Clear();
            try
            {
                // A missing folder is created so the enumeration below finds zero files instead of
                // throwing; the reports then show their empty state.
                if (!Directory.Exists(BillsFolder)) Directory.CreateDirectory(BillsFolder);
                int unreadable = 0;
                // Each file is parsed on its own, so one damaged file only adds to the unreadable
                // count. A file whose JSON is the literal null deserializes to null and is skipped
                // without being counted.
                foreach (string file in Directory.EnumerateFiles(BillsFolder, "*.json"))
                {
                    try
                    {
                        BillData bill = JsonSerializer.Deserialize<BillData>(File.ReadAllText(file));
                        if (bill != null) _allBills.Add(bill);
                    }
                    catch (Exception) { unreadable++; }
                }
                // One warning covers all failed files instead of one message per file.
                if (unreadable > 0)
                    MessageBox.Show($"{unreadable} saved invoice file(s) could not be read and are left out of these reports.",
                        "Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The saved invoices could not be read.\n\n" + ex.Message,
                    "Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Runs even after a folder-level error, on whatever was loaded. Comparing b to a gives
            // descending order, newest first.
            _allBills.Sort((a, b) => b.BillDate.CompareTo(a.BillDate));
        }

        /// <summary>
        /// Rebuilds the customer drop-down from all loaded bills, not just the filtered ones, so
        /// any customer can be picked whatever the other filters are. Blank names collapse into one
        /// "(No customer name)" entry. Names that differ only in case or surrounding spaces share
        /// one entry, which keeps the first spelling met in the newest-first _allBills order. The
        /// previous selection is kept while it is still in the list; otherwise the choice falls
        /// back to All Customers.
        /// </summary>
        private void RebuildCustomerChoices()
        {
            string current = CustomerBox.SelectedItem as string;
            List<string> choices = _allBills
                .Select(b => string.IsNullOrWhiteSpace(b.CustomerName) ? "(No customer name)" : b.CustomerName.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n)
                .ToList();
            choices.Insert(0, "All Customers");
            CustomerBox.ItemsSource = choices;
            CustomerBox.SelectedItem = current != null && choices.Contains(current) ? current : "All Customers";
        }

        /// <summary>
        /// Turns a named period into From and To dates and then filters once. The dates are written
        /// to the pickers with _initializing on, so the picker handler stays quiet. To defaults to
        /// today unless a case changes it.
        /// </summary>
        private void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing || PeriodBox.SelectedItem == null) return;
            DateTime today = DateTime.Today;
            DateTime from, to = today;
            switch (PeriodBox.SelectedItem.ToString())
            {
                case "Today": from = today; break;
                // Both ends are the same day, so only bills dated yesterday pass.
                case "Yesterday": from = today.AddDays(-1); to = from; break;
                // DayOfWeek counts from Sunday as 0, so the week starts on Sunday. On a Wednesday
                // (3), From is three days back.
                case "This Week": from = today.AddDays(-(int)today.DayOfWeek); break;
                // Six days back plus today makes seven days, inclusive at both ends.
                case "Last 7 Days": from = today.AddDays(-6); break;
                // From is the first of the previous month and To is the day before the first of
                // this month. In January both fall in December of the previous year, from the 1st
                // to the 31st.
                case "Last Month":
                    from = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                    to = new DateTime(today.Year, today.Month, 1).AddDays(-1);
                    break;
                case "This Quarter":
                    // Integer division maps months 1–3, 4–6, 7–9 and 10–12 to start months 1, 4, 7
                    // and 10. For August: (8-1)/3 = 2, then 2*3+1 = 7, so From is 1 July.
                    int quarterStartMonth = ((today.Month - 1) / 3) * 3 + 1;
                    from = new DateTime(today.Year, quarterStartMonth, 1);
                    break;
                case "This Year": from = new DateTime(today.Year, 1, 1); break;
                // Both pickers are cleared, which ApplyFiltersCore treats as no date bound on
                // either side. The case returns early because there are no dates left to write.
                case "All Time":
                    _initializing = true; FromDatePicker.SelectedDate = null; ToDatePicker.SelectedDate = null;
                    _initializing = false; ApplyFilters(); return;
                // Leaves the pickers as they are, so the user's own dates apply.
                case "Custom Range":
                    ApplyFilters(); return;
                // Covers This Month and any label not listed above: the first of the current month
                // to today.
                default:
                    from = new DateTime(today.Year, today.Month, 1); break;
            }
            // The flag stops the two picker writes from each refiltering before the single
            // ApplyFilters call.
            _initializing = true;
            FromDatePicker.SelectedDate = from; ToDatePicker.SelectedDate = to;
            _initializing = false;
            ApplyFilters();
        }

        /// <summary>
        /// Picker edits refilter only under Custom Range. Under a preset, the dates were written by
        /// PeriodBox_SelectionChanged and are already applied. A date edited by hand under a preset
        /// takes effect the next time another filter changes.
        /// </summary>
        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            if (PeriodBox.SelectedItem?.ToString() == "Custom Range") ApplyFilters();
        }

        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early both while controls are being set by code and before the window has
            // finished loading.
            if (!_initializing && IsLoaded) ApplyFilters();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is checked for null so this handler does nothing to it if it runs
            // before that element exists. The placeholder shows only while the box is empty.
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (!_initializing && IsLoaded) ApplyFilters();
        }

        /// <summary>
        /// Restores every filter to the window's starting state with _initializing on, so none of
        /// the change events raised here refilter; then filters once. The dates are set explicitly
        /// because PeriodBox_SelectionChanged returns early while the flag is on.
        /// </summary>
        private void ResetFilters_Click(object sender, RoutedEventArgs e)
        {
            _initializing = true;
            PeriodBox.SelectedItem = "This Month";
            FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            ToDatePicker.SelectedDate = DateTime.Today;
            StatusBox.SelectedIndex = 0;
            CustomerBox.SelectedIndex = 0;
            SearchBox.Clear();
            _initializing = false;
            ApplyFilters();
        }

        /// <summary>
        /// Wraps the calculation so an exception from any saved record or report step becomes a
        /// message box instead of escaping the UI event. The grids keep whatever ApplyFiltersCore
        /// had already assigned before the failure.
        /// </summary>
        private void ApplyFilters()
        {
            try { ApplyFiltersCore(); }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "An error occurred while calculating the report.\n\n" + ex.Message +
                    "\n\nThis can happen if a saved invoice contains invalid or out-of-range data. Please share " +
                    "this error message to identify the exact record or calculation.",
                    "Report calculation error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Filters _allBills into _view, then refreshes every grid, the dashboard and the footers
        /// from it. A null date means no bound on that side. A reversed range shows a warning and
        /// returns before anything changes, so the previous results stay on screen.
        /// </summary>
        private void ApplyFiltersCore()
        {
            DateTime? from = FromDatePicker.SelectedDate?.Date, to = ToDatePicker.SelectedDate?.Date;
            if (from.HasValue && to.HasValue && from.Value > to.Value)
            { MessageBox.Show("The From date must be on or before the To date.", "Invalid date range",
                MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The as-casts fall back to the "all" choices when nothing is selected.
            string status = StatusBox.SelectedItem as string ?? "All Status";
            string customer = CustomerBox.SelectedItem as string ?? "All Customers";
            string search = (SearchBox.Text ?? string.Empty).Trim();

            // Date tests run first on the raw bill, so out-of-range bills are rejected before a
            // ReportInvoice is built. The status labels map to the upper-case Status values of
            // ReportInvoice. The search is a case-insensitive substring match against the bill
            // number, customer name, phone or any line-item description; "sug" matches an item
            // described "Sugar 1kg".
            List<ReportInvoice> filtered = _allBills.Where(b =>
            {
                if (from.HasValue && b.BillDate.Date < from.Value) return false;
                if (to.HasValue && b.BillDate.Date > to.Value) return false;
                ReportInvoice r = new ReportInvoice(b);
                if (status == "Paid" && r.Status != "PAID") return false;
                if (status == "Partial" && r.Status != "PARTIAL") return false;
                if (status == "Unpaid" && r.Status != "UNPAID") return false;
                if (customer != "All Customers" && !string.Equals(r.CustomerName, customer,
                    StringComparison.CurrentCultureIgnoreCase)) return false;
                if (search.Length > 0)
                {
                    // A bill with no Items list counts as having no items, so only its other
                    // fields can match.
                    bool itemMatch = (b.Items ?? new List<BillItem>()).Any(i => Contains(i.Description, search));
                    if (!(Contains(b.BillNumber, search) || Contains(b.CustomerName, search)
                        || Contains(b.CustomerPhone, search) || itemMatch)) return false;
                }
                return true;
            })
            .OrderByDescending(b => b.BillDate)
            .Select(b => new ReportInvoice(b))
            .ToList();

            // _view must be assigned before the Build* calls, because they all read it. TaxGrid is
            // bound to the same list instance as InvoicesGrid.
            _view = filtered;
            InvoicesGrid.ItemsSource = _view;
            CustomersGrid.ItemsSource = BuildCustomerRows();
            ItemsGrid.ItemsSource = BuildItemRows();
            MonthlyGrid.ItemsSource = BuildMonthRows();
            DailyGrid.ItemsSource = BuildDayRows();
            AgeingGrid.ItemsSource = BuildAgeRows();
            TaxGrid.ItemsSource = _view;

            // Both rebuild their own aggregates from the _view just assigned.
            UpdateDashboard();
            UpdateFooters();
            // With no matches, the tabs are hidden and the empty-state panel is shown in their
            // place.
            EmptyState.Visibility = _view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            MainTabs.Visibility = _view.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The suffix is dropped only for a count of exactly one, giving "1 invoice" but "0
            // invoices" and "12 invoices".
            HeaderCountText.Text = $"{_view.Count:N0} invoice{(_view.Count == 1 ? "" : "s")}";
            FilterSummaryText.Text = $"Showing {_view.Count:N0} of {_allBills.Count:N0} saved invoices  ·  " +
                $"{PeriodText()}  ·  {status}  ·  {customer}";
        }

        /// <summary>
        /// Case-insensitive substring test under the current culture. A null field never matches.
        /// Callers skip it for an empty search, since every non-null string would contain one.
        /// </summary>
        private static bool Contains(string value, string search) =>
            value != null && value.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>
        /// Describes the picker range for the summary line, the Excel summary and the PDF. With no
        /// dates it reads "All dates"; a missing From reads "Beginning" and a missing To reads
        /// "Today".
        /// </summary>
        private string PeriodText()
        {
            DateTime? from = FromDatePicker.SelectedDate, to = ToDatePicker.SelectedDate;
            if (!from.HasValue && !to.HasValue) return "All dates";
            return (from.HasValue ? from.Value.ToString("dd-MMM-yyyy") : "Beginning") + " to " +
                   (to.HasValue ? to.Value.ToString("dd-MMM-yyyy") : "Today");
        }

        /// <summary>
        /// Computes every dashboard figure from _view: KPI cards, the payment-status donut and
        /// legend, the top five customers and items, the ageing ranks and cards, and the tax cards,
        /// ending with the trend chart.
        /// </summary>
        private void UpdateDashboard()
        {
            decimal total = _view.Sum(r => r.Total);
            decimal collected = _view.Sum(r => r.Collected);
            decimal due = _view.Sum(r => r.Balance);
            int paid = _view.Count(r => r.Status == "PAID");
            int partial = _view.Count(r => r.Status == "PARTIAL");
            int unpaid = _view.Count(r => r.Status == "UNPAID");

            // The collection percentage is capped at 100, so overpayment never shows above it:
            // billed 1,000 and collected 1,200 shows 100.0%. An empty view shows 0 as the average
            // instead of dividing by zero. A balance counts as outstanding only above 0.005, half
            // of the smallest two-decimal unit, so rounding residue below that reads as settled.
            KpiList.ItemsSource = new[]
            {
                Kpi("INVOICES", _view.Count.ToString("N0"), "Invoices in the current view", "▤", "#64748B"),
                Kpi("TOTAL BILLED", Money(total), "Average invoice " + Money(_view.Count == 0 ? 0 : total / _view.Count), "₹", "#F76E0D"),
                Kpi("COLLECTIONS", Money(collected), (total > 0 ? Math.Min(100, collected / total * 100) : 0).ToString("0.0") + "% of billed value", "✓", "#10B981"),
                Kpi("OUTSTANDING", Money(due), _view.Count(r => r.Balance > 0.005m) + " invoices with a balance", "!", "#DC2626")
            };

            // Same capped ratio as the COLLECTIONS card, rounded to a whole percent for the donut
            // centre.
            DonutRateText.Text = (total > 0 ? Math.Min(100, collected / total * 100) : 0).ToString("0") + "%";
            PaymentLegend.ItemsSource = new[]
            {
                new LegendRow("Paid", "#10B981", $"{paid:N0} invoices"),
                new LegendRow("Partially paid", "#F59E0B", $"{partial:N0} invoices"),
                new LegendRow("Unpaid", "#DC2626", $"{unpaid:N0} invoices")
            };
            // The three counts are passed in so the ring slices share the legend's numbers.
            DrawDonut(paid, partial, unpaid);

            // Bar lengths are relative to the largest customer among the top five, not to the
            // grand total. A top customer at 50,000 and another at 20,000 give bars of 100 and 40.
            var customers = BuildCustomerRows().OrderByDescending(c => c.Billed).Take(5).ToList();
            decimal topCustomerBilled = customers.Count == 0 ? 0 : customers.Max(c => c.Billed);
            TopCustomersList.ItemsSource = customers.Select(c => new RankRow(c.Name, Money(c.Billed),
                c.Invoices + " invoices · due " + Money(c.Due),
                topCustomerBilled > 0 ? (double)(c.Billed / topCustomerBilled * 100) : 0, "#F76E0D")).ToList();

            // Item bars scale to the top-selling item the same way. The share in the sub-line is
            // measured against all item revenue in the view.
            var items = BuildItemRows().OrderByDescending(i => i.Revenue).Take(5).ToList();
            decimal topItemRevenue = items.Count == 0 ? 0 : items.Max(i => i.Revenue);
            TopItemsList.ItemsSource = items.Select(i => new RankRow(i.Description, Money(i.Revenue),
                "Qty " + i.Quantity.ToString("N2") + " · " + i.SharePct.ToString("N1") + "% of item revenue",
                topItemRevenue > 0 ? (double)(i.Revenue / topItemRevenue * 100) : 0, "#10B981")).ToList();

            // Ageing bars are shares of total outstanding, so together they reach 100 when every
            // open balance falls in a bucket; 0 is used when nothing is due.
            var ageing = BuildAgeBuckets();
            AgeingRankList.ItemsSource = ageing.Select(a => new RankRow(a.Name, Money(a.Amount),
                a.Count + " invoices", due > 0 ? (double)(a.Amount / due * 100) : 0, a.Color)).ToList();
            AgeingCards.ItemsSource = ageing.Select(a => Kpi(a.Name.ToUpperInvariant(), Money(a.Amount),
                a.Count.ToString("N0") + " invoices", "◷", a.Color)).ToList();

            TaxCards.ItemsSource = new[]
            {
                Kpi("SUBTOTAL", Money(_view.Sum(r => r.SubTotal)), "Before saved tax and discount", "Σ", "#64748B"),
                Kpi("DISCOUNTS", Money(_view.Sum(r => r.Discount)), "Discount values stored on invoices", "−", "#F59E0B"),
                Kpi("TAX RECORDED", Money(_view.Sum(r => r.Tax)), "Tax values saved on invoices", "%", "#F76E0D"),
                Kpi("INVOICE TOTAL", Money(total), "Final saved invoice totals", "₹", "#17263C")
            };
            // The trend is redrawn on every filter change as well as on canvas resize.
            DrawTrend();
        }

        private static KpiRow Kpi(string title, string value, string sub, string icon, string accent) =>
            new KpiRow(title, value, sub, icon, accent);

        /// <summary>
        /// Footer totals come from the same _view sums as the dashboard. The customer, item, month,
        /// day and ageing counts call their builders again rather than reusing the lists bound to
        /// the grids.
        /// </summary>
        private void UpdateFooters()
        {
            decimal total = _view.Sum(r => r.Total), paid = _view.Sum(r => r.Collected), due = _view.Sum(r => r.Balance);
            InvoicesFooter.Text = $"{_view.Count:N0} invoices    |    Billed {Money(total)}    |    Collected {Money(paid)}    |    Outstanding {Money(due)}";
            CustomersFooter.Text = $"{BuildCustomerRows().Count:N0} customers    |    Billed {Money(total)}    |    Balance {Money(due)}";
            ItemsFooter.Text = $"{BuildItemRows().Count:N0} items    |    Item revenue {Money(BuildItemRows().Sum(i => i.Revenue))}";
            MonthlyFooter.Text = $"{BuildMonthRows().Count:N0} months    |    Billed {Money(total)}    |    Collected {Money(paid)}";
            DailyFooter.Text = $"{BuildDayRows().Count:N0} days    |    Billed {Money(total)}    |    Collected {Money(paid)}";
            AgeingFooter.Text = $"{BuildAgeRows().Count:N0} open invoices    |    Outstanding {Money(due)}";
            TaxFooter.Text = $"Subtotal {Money(_view.Sum(r => r.SubTotal))}    |    Discount {Money(_view.Sum(r => r.Discount))}    |    Tax recorded {Money(_view.Sum(r => r.Tax))}    |    Total {Money(total)}";
        }

        /// <summary>
        /// Draws paired bars of billed and collected totals for the latest six months that have
        /// invoices. Months with no invoices get no slot, so the six can span more than six
        /// calendar months. Bars scale to the largest billed or collected value among them, floored
        /// at 1 so the division never uses zero.
        /// </summary>
        private void DrawTrend()
        {
            if (TrendCanvas == null) return;
            TrendCanvas.Children.Clear();
            // Before layout, ActualWidth and ActualHeight are 0, so these minimums keep the
            // geometry positive. SizeChanged redraws once the real size is known.
            double width = Math.Max(320, TrendCanvas.ActualWidth), height = Math.Max(180, TrendCanvas.ActualHeight);
            var months = _view.GroupBy(r => new DateTime(r.BillDate.Year, r.BillDate.Month, 1))
                .OrderBy(g => g.Key).TakeLast(6)
                .Select(g => new { Date = g.Key, Billed = g.Sum(x => x.Total), Paid = g.Sum(x => x.Collected) }).ToList();
            if (months.Count == 0)
            {
                TrendCanvas.Children.Add(new TextBlock { Text = "No sales data for this selection", Foreground = Brushes.SlateGray, FontSize = 12 });
                return;
            }
            decimal max = Math.Max(1, months.Max(m => Math.Max(m.Billed, m.Paid)));
            // The baseline sits 30 units above the bottom to leave room for month labels, and a
            // bar may rise chartH above it. A height of 180 gives a baseline at 150 and chartH of
            // 132, so a bar at the maximum value reaches y = 18.
            double left = 16, bottom = height - 30, chartH = height - 48;
            TrendCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = left, Y1 = bottom, X2 = width - 8, Y2 = bottom, Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 240)), StrokeThickness = 1 });
            // Each month gets an equal slot of width. For example, at width 600: slotWidth =
            // (600-16-16)/6 ≈ 94.7, barW = min(22, 25.6) = 22, and the first bar starts 18.9 into
            // its slot.
            double slotWidth = (width - left - 16) / months.Count;
            for (int i = 0; i < months.Count; i++)
            {
                var m = months[i];
                double barW = Math.Min(22, slotWidth * 0.27), x = left + i * slotWidth + slotWidth * 0.2, billedH = (double)(m.Billed / max) * chartH, paidH = (double)(m.Paid / max) * chartH;
                // The billed bar is drawn first and the collected bar 3 units to its right. Each
                // is at least 1 unit tall, so a zero month still shows a sliver. SetTop uses the
                // baseline minus the bar height, so bars grow upward from the baseline.
                TrendCanvas.Children.Add(new Rectangle { Width = barW, Height = Math.Max(1, billedH), RadiusX = 3, RadiusY = 3, Fill = new SolidColorBrush(Color.FromRgb(247, 110, 13)), ToolTip = "Billed: " + Money(m.Billed), HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
                Canvas.SetLeft(TrendCanvas.Children[TrendCanvas.Children.Count - 1], x);
                Canvas.SetTop(TrendCanvas.Children[TrendCanvas.Children.Count - 1], bottom - billedH);
                TrendCanvas.Children.Add(new Rectangle { Width = barW, Height = Math.Max(1, paidH), RadiusX = 3, RadiusY = 3, Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129)), ToolTip = "Collected: " + Money(m.Paid) });
                Canvas.SetLeft(TrendCanvas.Children[TrendCanvas.Children.Count - 1], x + barW + 3);
                Canvas.SetTop(TrendCanvas.Children[TrendCanvas.Children.Count - 1], bottom - paidH);
                // Each label spans its whole slot and centres its text, so it sits under its
                // month's pair of bars.
                var label = new TextBlock { Text = m.Date.ToString("MMM yy"), FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Width = slotWidth, TextAlignment = TextAlignment.Center };
                TrendCanvas.Children.Add(label);
                Canvas.SetLeft(label, left + i * slotWidth);
                Canvas.SetTop(label, bottom + 6);
            }
        }

        /// <summary>
        /// The chart is laid out in absolute coordinates taken from the canvas size, so it must be
        /// rebuilt whenever that size changes.
        /// </summary>
        private void TrendCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawTrend();

        /// <summary>
        /// Draws a ring chart centred at (90,90) with inner radius 58 and outer radius 78. Each
        /// nonzero status becomes one closed ring slice. Slices start at -90°, the top, and follow
        /// one another clockwise in paid, partial, unpaid order.
        /// </summary>
        private void DrawDonut(int paid, int partial, int unpaid)
        {
            DonutCanvas.Children.Clear();
            // A floor of 1 avoids dividing by zero when there are no invoices. In that case every
            // part is zero and nothing is drawn.
            double total = Math.Max(1, paid + partial + unpaid);
            double start = -90;
            var parts = new[]
            {
                (paid, Color.FromRgb(16,185,129)),
                (partial, Color.FromRgb(245,158,11)),
                (unpaid, Color.FromRgb(220,38,38))
            };
            foreach (var part in parts)
            {
                if (part.Item1 <= 0) continue;
                // Scaling to 359.9 rather than 360 keeps a single all-covering slice from ending
                // where it starts, since an arc whose end point equals its start draws nothing.
                // With 3 paid and 1 unpaid, the sweeps are about 269.9° and 90.0°. The paid slice
                // sets the large-arc flag because its sweep exceeds 180.
                double sweep = (part.Item1 / total) * 359.9;
                var geometry = new System.Windows.Media.PathGeometry();
                var figure = new System.Windows.Media.PathFigure
                {
                    StartPoint = new Point(90 + 58 * Math.Cos(start * Math.PI / 180), 90 + 58 * Math.Sin(start * Math.PI / 180)),
                    IsClosed = true
                };
                // The outline runs from the inner start point out to the outer radius, clockwise
                // along the outer arc, back in to the inner radius, then counter-clockwise along
                // the inner arc to close the slice.
                figure.Segments.Add(new System.Windows.Media.LineSegment(
                    new Point(90 + 78 * Math.Cos(start * Math.PI / 180), 90 + 78 * Math.Sin(start * Math.PI / 180)), true));
                figure.Segments.Add(new System.Windows.Media.ArcSegment(
                    new Point(90 + 78 * Math.Cos((start + sweep) * Math.PI / 180), 90 + 78 * Math.Sin((start + sweep) * Math.PI / 180)),
                    new Size(78, 78), 0, sweep > 180, System.Windows.Media.SweepDirection.Clockwise, true));
                figure.Segments.Add(new System.Windows.Media.LineSegment(
                    new Point(90 + 58 * Math.Cos((start + sweep) * Math.PI / 180), 90 + 58 * Math.Sin((start + sweep) * Math.PI / 180)), true));
                figure.Segments.Add(new System.Windows.Media.ArcSegment(
                    new Point(90 + 58 * Math.Cos(start * Math.PI / 180), 90 + 58 * Math.Sin(start * Math.PI / 180)),
                    new Size(58, 58), 0, sweep > 180, System.Windows.Media.SweepDirection.Counterclockwise, true));
                geometry.Figures.Add(figure);
                DonutCanvas.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = geometry,
                    Fill = new SolidColorBrush(part.Item2),
                    Stroke = Brushes.White,
                    StrokeThickness = 1
                });
                // The next slice starts where this one ended.
                start += sweep;
            }
        }

        /// <summary>
        /// Groups the view by the exact name and phone pair, so one name saved with two phone
        /// numbers forms two rows. Rows are sorted by billed amount, highest first, and LastInvoice
        /// is the latest bill date in each group.
        /// </summary>
        private List<CustomerReport> BuildCustomerRows() =>
            _view.GroupBy(r => new { r.CustomerName, r.CustomerPhone })
                .Select(g => new CustomerReport(g.Key.CustomerName, g.Key.CustomerPhone, g.Count(),
                    g.Sum(x => x.Total), g.Sum(x => x.Collected), g.Sum(x => x.Balance),
                    g.Max(x => x.BillDate)))
                .OrderByDescending(c => c.Billed).ToList();

        /// <summary>
        /// Flattens every line item in the view, groups items by trimmed description ignoring case,
        /// and totals quantity and revenue. Invoices counts distinct bill numbers, so an item
        /// listed twice on one bill counts once. The average rate is revenue over quantity: 3 units
        /// for 300 plus 2 units for 250 gives 550/5 = 110. It is 0 when the quantities sum to 0.
        /// </summary>
        private List<ItemReport> BuildItemRows()
        {
            var items = _view.SelectMany(r => r.Items.Select(i => new
            {
                Invoice = r.BillNumber,
                Name = string.IsNullOrWhiteSpace(i.Description) ? "(Unspecified item)" : i.Description.Trim(),
                Qty = i.Quantity, Rate = i.Price, Total = i.Total
            })).GroupBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
               .Select(g => new ItemReport(g.Key, g.Sum(i => i.Qty),
                   g.Select(i => i.Invoice).Distinct().Count(), g.Sum(i => i.Total),
                   g.Sum(i => i.Qty) > 0 ? g.Sum(i => i.Total) / g.Sum(i => i.Qty) : 0))
               .OrderByDescending(i => i.Revenue).ToList();
            // Shares need the grand total, so they are filled in a second pass after every group
            // exists. With positive total revenue they add up to 100.
            decimal total = items.Sum(i => i.Revenue);
            foreach (var item in items) item.SharePct = total > 0 ? item.Revenue / total * 100 : 0;
            return items;
        }

        /// <summary>
        /// Groups the view by calendar month, oldest first. Growth is measured against the previous
        /// listed month, which is not the calendar month before when a month has no invoices.
        /// </summary>
        private List<MonthReport> BuildMonthRows()
        {
            var groups = _view.GroupBy(r => new DateTime(r.BillDate.Year, r.BillDate.Month, 1))
                              .OrderBy(g => g.Key).ToList();
            var rows = new List<MonthReport>();
            decimal previous = 0;
            foreach (var g in groups)
            {
                decimal billed = g.Sum(x => x.Total);
                // Growth is the change over the previous row as a percentage: 10,000 followed by
                // 12,000 gives 20. The first row, or a row after a month that billed nothing, gets
                // 0 with HasGrowth false, so the export shows a dash instead.
                decimal growth = previous == 0 ? 0 : (billed - previous) / previous * 100;
                rows.Add(new MonthReport(g.Key, g.Count(), g.Sum(x => x.SubTotal), g.Sum(x => x.Tax),
                    g.Sum(x => x.Discount), billed, g.Sum(x => x.Collected), g.Sum(x => x.Balance),
                    growth, previous > 0));
                previous = billed;
            }
            return rows;
        }

        /// <summary>
        /// One row per calendar date that has invoices, oldest first. Days without invoices do not
        /// appear.
        /// </summary>
        private List<DayReport> BuildDayRows() =>
            _view.GroupBy(r => r.BillDate.Date).OrderBy(g => g.Key)
                 .Select(g => new DayReport(g.Key, g.Count(), g.Sum(x => x.Total),
                     g.Sum(x => x.Collected), g.Sum(x => x.Balance))).ToList();

        /// <summary>
        /// Open invoices only, using the same 0.005 balance threshold as the dashboard, with the
        /// oldest balance first.
        /// </summary>
        private List<AgeingReport> BuildAgeRows() =>
            _view.Where(r => r.Balance > 0.005m).Select(r => new AgeingReport(r))
                 .OrderByDescending(a => a.AgeDays).ToList();

        /// <summary>
        /// Splits open balances into four inclusive day ranges: 0–30, 31–60, 61–90, and 91 or more.
        /// An invoice aged 45 days lands in the second bucket. Each bucket reports its summed
        /// balance and its invoice count, and only ages inside one of these ranges are counted.
        /// </summary>
        private List<AgeBucket> BuildAgeBuckets()
        {
            List<ReportInvoice> open = _view.Where(r => r.Balance > 0.005m).ToList();
            return new[]
            {
                ("0–30 days", 0, 30, "#10B981"),
                ("31–60 days", 31, 60, "#F59E0B"),
                ("61–90 days", 61, 90, "#F97316"),
                ("90+ days", 91, int.MaxValue, "#DC2626")
            }.Select(g => new AgeBucket(g.Item1,
                open.Where(r => r.AgeDays >= g.Item2 && r.AgeDays <= g.Item3).Sum(r => r.Balance),
                open.Count(r => r.AgeDays >= g.Item2 && r.AgeDays <= g.Item3), g.Item4)).ToList();
        }

        /// <summary>
        /// Reloads from disk before rebuilding the customer list, so files saved since the window
        /// opened appear. The customer choice is kept when it still exists.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        { LoadBills(); RebuildCustomerChoices(); ApplyFilters(); }

        private void GoToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // The new window becomes the application's MainWindow before this one closes.
            try { Dashboard dashboard = new Dashboard(); Application.Current.MainWindow = dashboard; dashboard.Show(); Close(); }
            catch (Exception ex) { MessageBox.Show("Could not open the dashboard.\n\n" + ex.Message, "Navigation", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Grid rows carry ReportInvoice or AgeingReport objects, and both lead to the BillData
        /// used to find the file.
        /// </summary>
        private void InvoicesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (InvoicesGrid.SelectedItem is ReportInvoice r) OpenInvoice(r.Bill); }
        private void AgeingGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (AgeingGrid.SelectedItem is AgeingReport a) OpenInvoice(a.Source.Bill); }
        private void TaxGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (TaxGrid.SelectedItem is ReportInvoice r) OpenInvoice(r.Bill); }
        /// <summary>
        /// Shared by row buttons. The button's DataContext is its row, which is checked for
        /// AgeingReport first and then for ReportInvoice.
        /// </summary>
        private void OpenInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.DataContext is AgeingReport a) OpenInvoice(a.Source.Bill);
            else if (sender is Button rb && rb.DataContext is ReportInvoice r) OpenInvoice(r.Bill);
        }

        /// <summary>
        /// Drills into a customer by putting the name in the search box and resetting the customer
        /// filter to all, so the search alone picks the invoices. It then switches to the tab at
        /// index 1. The search also matches that text inside bill numbers, phones and item
        /// descriptions.
        /// </summary>
        private void CustomersGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(CustomersGrid.SelectedItem is CustomerReport c)) return;
            SearchBox.Text = c.Name; CustomerBox.SelectedItem = "All Customers"; MainTabs.SelectedIndex = 1; ApplyFilters();
        }

        /// <summary>
        /// Drills into an item by searching for its description and switching to the first tab.
        /// Other invoice fields containing the same text also match.
        /// </summary>
        private void ItemsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(ItemsGrid.SelectedItem is ItemReport item)) return;
            SearchBox.Text = item.Description; MainTabs.SelectedIndex = 0; ApplyFilters();
        }

        /// <summary>
        /// Builds a wa.me link from the customer's digits and a URL-escaped reminder, then opens it
        /// through the shell. Non-digits are stripped first, so "(012) 345-6789" becomes
        /// 0123456789.
        /// </summary>
        private void RemindCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b && b.DataContext is AgeingReport a)) return;
            string digits = new string((a.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
            // Fewer than seven digits is treated as no usable number.
            if (digits.Length < 7)
            { MessageBox.Show("This customer does not have a valid phone number saved.", "Customer reminder", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // A number of exactly ten digits gets India's 91 prefix, as Manage Bills' share does.
            if (digits.Length == 10) digits = "91" + digits;
            // EscapeDataString encodes the spaces and punctuation, so the whole message survives
            // as one query value.
            string message = Uri.EscapeDataString($"Hello {a.Customer}, this is a reminder that invoice {a.BillNumber} has an outstanding balance of {Money(a.Balance)}. Please contact us if you have already paid. Thank you.");
            try { Process.Start(new ProcessStartInfo { FileName = $"https://wa.me/{digits}?text={message}", UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Could not open the customer reminder.\n\n" + ex.Message, "Customer reminder", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Finds the saved file again rather than keeping a path, parsing each JSON file until one
        /// has the same bill number ignoring case. Files that fail to parse are skipped as
        /// non-matches. On a match, the editor opens with that path and this window closes.
        /// </summary>
        private void OpenInvoice(BillData bill)
        {
            string file = null;
            try
            {
                file = Directory.EnumerateFiles(BillsFolder, "*.json").FirstOrDefault(p =>
                {
                    try { BillData b = JsonSerializer.Deserialize<BillData>(File.ReadAllText(p)); return b != null && string.Equals(b.BillNumber, bill.BillNumber, StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                });
                if (file == null) { MessageBox.Show("The source invoice file could not be found.", "Open invoice", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                var editor = new CreateBillWindow(file);
                Application.Current.MainWindow = editor; editor.Show(); Close();
            }
            catch (Exception ex) { MessageBox.Show("Could not open the selected invoice.\n\n" + ex.Message, "Open invoice", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        /// <summary>
        /// Both buttons write the same eight report sheets. The accountant pack changes the summary
        /// title and adds a review checklist as a ninth sheet.
        /// </summary>
        private void ExportExcel_Click(object sender, RoutedEventArgs e) => ExportWorkbook(false);
        private void ExportCa_Click(object sender, RoutedEventArgs e) => ExportWorkbook(true);

        private void ExportWorkbook(bool caPack)
        {
            // An empty view is refused before any dialog opens. The suggested file name ends in a
            // yyyyMMdd_HHmm timestamp.
            if (_view.Count == 0) { MessageBox.Show("No invoices match the current filters.", "Export", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = caPack ? "Save CA / Accountant Pack" : "Export All Reports", Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = (caPack ? "BillBook_CA_Workpapers_" : "BillBook_Reports_") + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                CreateWorkbook(dialog.FileName, caPack);
                // The file opens through the shell only after a successful write and only if the
                // user agrees.
                if (MessageBox.Show("Workbook exported successfully. Open it now?", "Export complete", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = dialog.FileName, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Excel export failed.\n\n" + ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Adds the stylesheet before any sheet, because the StyleIndex values that ExcelCell
        /// writes refer to it. Then it adds one worksheet per report, with sheet ids counting up
        /// from 1. Disposing the document at the end of the using block finishes writing the
        /// package.
        /// </summary>
        private void CreateWorkbook(string path, bool caPack)
        {
            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart(); wb.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                var stylesPart = wb.AddNewPart<DocumentFormat.OpenXml.Packaging.WorkbookStylesPart>();
                stylesPart.Stylesheet = ExcelStyles(); stylesPart.Stylesheet.Save();
                var sheets = wb.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
                uint sheetId = 1;
                AddExcelSheet(wb, sheets, sheetId++, "Executive Summary", SummarySheet(caPack), true);
                AddExcelSheet(wb, sheets, sheetId++, "Invoice Register", InvoiceSheet());
                AddExcelSheet(wb, sheets, sheetId++, "Item Sales", ItemSheet());
                AddExcelSheet(wb, sheets, sheetId++, "Customer Balances", CustomerSheet());
                AddExcelSheet(wb, sheets, sheetId++, "Monthly Summary", MonthSheet());
                AddExcelSheet(wb, sheets, sheetId++, "Daily Sales", DaySheet());
                AddExcelSheet(wb, sheets, sheetId++, "Tax Summary", TaxSheet());
                AddExcelSheet(wb, sheets, sheetId++, "Receivables Ageing", AgeingSheet());
                if (caPack) AddExcelSheet(wb, sheets, sheetId++, "CA Review Notes", ReviewSheet(), true);
                wb.Workbook.Save();
            }
        }

        /// <summary>
        /// Builds the fixed stylesheet. The first two fills, none and gray125, are the reserved
        /// entries that spreadsheet readers expect at indexes 0 and 1, which is why the dark and
        /// light fills sit at 2 and 3.
        /// </summary>
        private static DocumentFormat.OpenXml.Spreadsheet.Stylesheet ExcelStyles()
        {
            var fonts = new DocumentFormat.OpenXml.Spreadsheet.Fonts(
                new DocumentFormat.OpenXml.Spreadsheet.Font(new DocumentFormat.OpenXml.Spreadsheet.FontSize { Val = 11 }, new DocumentFormat.OpenXml.Spreadsheet.FontName { Val = "Calibri" }),
                new DocumentFormat.OpenXml.Spreadsheet.Font(new DocumentFormat.OpenXml.Spreadsheet.Bold(), new DocumentFormat.OpenXml.Spreadsheet.FontSize { Val = 11 }, new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FFFFFFFF" }),
                new DocumentFormat.OpenXml.Spreadsheet.Font(new DocumentFormat.OpenXml.Spreadsheet.Bold(), new DocumentFormat.OpenXml.Spreadsheet.FontSize { Val = 15 }, new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FF17263C" }),
                new DocumentFormat.OpenXml.Spreadsheet.Font(new DocumentFormat.OpenXml.Spreadsheet.Bold(), new DocumentFormat.OpenXml.Spreadsheet.FontSize { Val = 11 }, new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FF17263C" }));
            var fills = new DocumentFormat.OpenXml.Spreadsheet.Fills(new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.None }), new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Gray125 }), new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill(new DocumentFormat.OpenXml.Spreadsheet.ForegroundColor { Rgb = "FF17263C" }) { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Solid }), new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill(new DocumentFormat.OpenXml.Spreadsheet.ForegroundColor { Rgb = "FFF1F5F9" }) { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Solid }));
            var borders = new DocumentFormat.OpenXml.Spreadsheet.Borders(new DocumentFormat.OpenXml.Spreadsheet.Border(new DocumentFormat.OpenXml.Spreadsheet.LeftBorder(), new DocumentFormat.OpenXml.Spreadsheet.RightBorder(), new DocumentFormat.OpenXml.Spreadsheet.TopBorder(), new DocumentFormat.OpenXml.Spreadsheet.BottomBorder(), new DocumentFormat.OpenXml.Spreadsheet.DiagonalBorder()));
            // Style indexes used by ExcelCell: 0 plain, 1 white bold on dark (header), 2
            // "#,##0.00" number, 3 large title, 4 dark bold on light fill (TOTAL label).
            var cellFormats = new DocumentFormat.OpenXml.Spreadsheet.CellFormats(
                new DocumentFormat.OpenXml.Spreadsheet.CellFormat(), new DocumentFormat.OpenXml.Spreadsheet.CellFormat { FontId = 1, FillId = 2, ApplyFont = true, ApplyFill = true },
                new DocumentFormat.OpenXml.Spreadsheet.CellFormat { NumberFormatId = 4, ApplyNumberFormat = true }, new DocumentFormat.OpenXml.Spreadsheet.CellFormat { FontId = 2, ApplyFont = true },
                new DocumentFormat.OpenXml.Spreadsheet.CellFormat { FontId = 3, FillId = 3, ApplyFont = true, ApplyFill = true });
            // Each collection's Count attribute is set to the number of its children.
            fonts.Count = (uint)fonts.ChildElements.Count; fills.Count = (uint)fills.ChildElements.Count; borders.Count = (uint)borders.ChildElements.Count; cellFormats.Count = (uint)cellFormats.ChildElements.Count;
            return new DocumentFormat.OpenXml.Spreadsheet.Stylesheet(fonts, fills, borders, new DocumentFormat.OpenXml.Spreadsheet.CellStyleFormats(new DocumentFormat.OpenXml.Spreadsheet.CellFormat()), cellFormats);
        }

        /// <summary>
        /// Writes one worksheet from rows of loose values. A one-value first row is the title. The
        /// first later row of two or more strings becomes the column header, styled white on dark
        /// and frozen so the rows below scroll under it. With keyValue set, no header is looked
        /// for, so those sheets get no frozen pane. Column width is the longest text in the column
        /// plus 3, clamped to 12–55: a longest value of 20 characters gives 23.
        /// </summary>
        private static void AddExcelSheet(DocumentFormat.OpenXml.Packaging.WorkbookPart wb, DocumentFormat.OpenXml.Spreadsheet.Sheets sheets, uint id, string name, List<List<object>> rows, bool keyValue = false)
        {
            var part = wb.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
            var sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
            uint rowIndex = 1; bool valueSheet = keyValue; uint headerRow = 0;
            var widths = new Dictionary<int, int>();
            foreach (var values in rows)
            {
                bool title = rowIndex == 1 && values.Count == 1;
                bool header = !valueSheet && !title && values.Count > 1 && values.All(v => v is string);
                if (header) { valueSheet = true; headerRow = rowIndex; }
                var row = new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = rowIndex };
                for (int c = 0; c < values.Count; c++)
                {
                    // The title gets style 3, the header style 1, a text cell beginning "TOTAL"
                    // style 4, and anything else 0. ExcelCell overrides decimals and doubles with
                    // the number style.
                    row.Append(ExcelCell(values[c], title ? 3u : header ? 1u : values[c] is string s && s.StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase) ? 4u : 0u));
                    // Widths use the invariant text of the raw value, so a decimal counts all its
                    // digits. A DateTime is measured in its default invariant form, not the
                    // shorter dd-MMM-yyyy text written to the cell.
                    string text = Convert.ToString(values[c], CultureInfo.InvariantCulture);
                    int len = text?.Length ?? 0;
                    if (!widths.TryGetValue(c, out int oldLen) || len > oldLen) widths[c] = len;
                }
                sheetData.Append(row); rowIndex++;
            }
            var worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet();
            // In TaxSheet the title is row 1 and the header row 2, so the split sits below row 2
            // and scrolling starts at A3.
            if (headerRow > 0)
            {
                worksheet.Append(new DocumentFormat.OpenXml.Spreadsheet.SheetViews(new DocumentFormat.OpenXml.Spreadsheet.SheetView(
                    new DocumentFormat.OpenXml.Spreadsheet.Pane { VerticalSplit = headerRow, TopLeftCell = "A" + (headerRow + 1), ActivePane = DocumentFormat.OpenXml.Spreadsheet.PaneValues.BottomLeft, State = DocumentFormat.OpenXml.Spreadsheet.PaneStateValues.Frozen },
                    new DocumentFormat.OpenXml.Spreadsheet.Selection { Pane = DocumentFormat.OpenXml.Spreadsheet.PaneValues.BottomLeft }) { WorkbookViewId = 0 }));
            }
            var cols = new DocumentFormat.OpenXml.Spreadsheet.Columns();
            // The append order SheetViews, Columns, SheetData follows the element order that the
            // worksheet schema requires.
            foreach (var item in widths.OrderBy(x => x.Key)) cols.Append(new DocumentFormat.OpenXml.Spreadsheet.Column { Min = (uint)(item.Key + 1), Max = (uint)(item.Key + 1), Width = Math.Min(55, Math.Max(12, item.Value + 3)), CustomWidth = true });
            worksheet.Append(cols); worksheet.Append(sheetData); part.Worksheet = worksheet; part.Worksheet.Save();
            // The sheet entry links the workbook to this part by its relationship id. Tabs appear
            // in the order they are appended.
            sheets.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet { Id = wb.GetIdOfPart(part), SheetId = id, Name = name });
        }

        /// <summary>
        /// Numbers become numeric cells and everything else becomes inline text, so no
        /// shared-string table is needed. Decimals and doubles always take style 2, while ints keep
        /// the style the caller chose. A DateTime is written as dd-MMM-yyyy text rather than as a
        /// spreadsheet date.
        /// </summary>
        private static DocumentFormat.OpenXml.Spreadsheet.Cell ExcelCell(object value, uint style)
        {
            if (value is decimal dec) return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(dec.ToString(CultureInfo.InvariantCulture)), StyleIndex = 2 };
            if (value is int i) return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(i.ToString(CultureInfo.InvariantCulture)), StyleIndex = style };
            if (value is double d) return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(d.ToString(CultureInfo.InvariantCulture)), StyleIndex = 2 };
            string text = value is DateTime dt ? dt.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // The xml:space preserve setting keeps leading and trailing spaces in the text.
            return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString, InlineString = new DocumentFormat.OpenXml.Spreadsheet.InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }), StyleIndex = style };
        }

        /// <summary>
        /// Key-value rows describing the filters and the totals. The collection rate is written as
        /// preformatted text such as 85.50%, not as a number. "Receivables older than 30 days" uses
        /// AgeDays above 30, matching the 31-plus ageing buckets.
        /// </summary>
        private List<List<object>> SummarySheet(bool caPack)
        {
            decimal total = _view.Sum(r => r.Total), paid = _view.Sum(r => r.Collected), due = _view.Sum(r => r.Balance);
            return new List<List<object>>
            {
                new List<object>{ caPack ? "CA / ACCOUNTANT WORKPAPERS" : "BILL BOOK REPORT SUMMARY" },
                new List<object>{ "Generated", DateTime.Now.ToString("dd-MMM-yyyy HH:mm") },
                new List<object>{ "Reporting period", PeriodText() },
                new List<object>{ "Payment status filter", StatusBox.SelectedItem as string ?? "All Status" },
                new List<object>{ "Customer filter", CustomerBox.SelectedItem as string ?? "All Customers" },
                new List<object>{ "Scope note", "Based on saved invoice files matching the filters. Verify against original records before statutory use." },
                new List<object>{ "Metric", "Value" },
                new List<object>{ "Invoice count", _view.Count },
                new List<object>{ "Distinct customers", _view.Select(r => r.CustomerName).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() },
                new List<object>{ "Subtotal", _view.Sum(r => r.SubTotal) },
                new List<object>{ "Discount recorded", _view.Sum(r => r.Discount) },
                new List<object>{ "Tax recorded", _view.Sum(r => r.Tax) },
                new List<object>{ "Billed total", total },
                new List<object>{ "Collections recorded", paid },
                new List<object>{ "Outstanding balance", due },
                new List<object>{ "Collection rate (%)", ((total > 0 ? Math.Min(100, paid / total * 100) : 0).ToString("0.00", CultureInfo.InvariantCulture) + "%") },
                new List<object>{ "Average invoice value", _view.Count > 0 ? total / _view.Count : 0 },
                new List<object>{ "Largest invoice", _view.Count > 0 ? _view.Max(r => r.Total) : 0 },
                new List<object>{ "Paid invoices", _view.Count(r => r.Status == "PAID") },
                new List<object>{ "Partially paid invoices", _view.Count(r => r.Status == "PARTIAL") },
                new List<object>{ "Unpaid invoices", _view.Count(r => r.Status == "UNPAID") },
                new List<object>{ "Receivables older than 30 days", _view.Where(r => r.Balance > 0.005m && r.AgeDays > 30).Sum(r => r.Balance) },
                new List<object>{ "Currency note", "Amounts use the values saved in the invoice records; currency symbol and tax classification are not inferred." }
            };
        }
        /// <summary>
        /// One row per invoice in view order, then a TOTAL row whose item count and amounts are
        /// column sums. Status and age are left empty there.
        /// </summary>
        private List<List<object>> InvoiceSheet()
        {
            var rows = new List<List<object>> { new List<object> { "Invoice No", "Invoice Date", "Customer", "Phone", "Item Count", "Subtotal", "Tax Recorded", "Discount", "Invoice Total", "Collected", "Balance Due", "Status", "Age (days)" } };
            foreach (var r in _view) rows.Add(new List<object> { r.BillNumber, r.BillDate, r.CustomerName, r.CustomerPhone, r.ItemCount, r.SubTotal, r.Tax, r.Discount, r.Total, r.Collected, r.Balance, r.Status, r.AgeDays });
            rows.Add(new List<object> { "TOTAL", "", "", "", _view.Sum(r => r.ItemCount), _view.Sum(r => r.SubTotal), _view.Sum(r => r.Tax), _view.Sum(r => r.Discount), _view.Sum(r => r.Total), _view.Sum(r => r.Collected), _view.Sum(r => r.Balance) });
            return rows;
        }
        /// <summary>
        /// Item rows with the share written as text, followed by a two-cell note row that is styled
        /// as plain text because the header was already found.
        /// </summary>
        private List<List<object>> ItemSheet()
        {
            var rows = new List<List<object>> { new List<object> { "Item", "Quantity", "Invoices", "Average Rate", "Revenue", "Share %" } };
            foreach (var i in BuildItemRows()) rows.Add(new List<object> { i.Description, i.Quantity, i.Invoices, i.AvgRate, i.Revenue, Math.Round(i.SharePct, 2).ToString("0.00", CultureInfo.InvariantCulture) + "%" });
            rows.Add(new List<object> { "Note", "Item revenue is calculated from saved invoice line items; it is not profit or cost of goods sold." });
            return rows;
        }
        /// <summary>
        /// Collected % comes preformatted from CustomerReport as two-decimal text.
        /// </summary>
        private List<List<object>> CustomerSheet()
        {
            var rows = new List<List<object>> { new List<object> { "Customer", "Phone", "Invoices", "Billed", "Collected", "Balance Due", "Collected %", "Average Invoice", "Last Invoice" } };
            foreach (var c in BuildCustomerRows()) rows.Add(new List<object> { c.Name, c.Phone, c.Invoices, c.Billed, c.Collected, c.Due, Math.Round(c.CollectedPct, 2).ToString("0.00", CultureInfo.InvariantCulture) + "%", c.AvgInvoice, c.LastInvoice });
            return rows;
        }
        /// <summary>
        /// Growth shows a dash for months with no earlier positive month to compare with.
        /// </summary>
        private List<List<object>> MonthSheet()
        {
            var rows = new List<List<object>> { new List<object> { "Month", "Invoices", "Subtotal", "Tax", "Discount", "Billed", "Collected", "Balance", "Collected %", "Growth %" } };
            foreach (var m in BuildMonthRows()) rows.Add(new List<object> { m.Label, m.Invoices, m.SubTotal, m.Tax, m.Discount, m.Billed, m.Collected, m.Due, Math.Round(m.CollectedPct, 2).ToString("0.00", CultureInfo.InvariantCulture) + "%", m.HasGrowth ? Math.Round(m.GrowthValue, 2).ToString("0.00", CultureInfo.InvariantCulture) + "%" : "—" });
            return rows;
        }
        private List<List<object>> DaySheet()
        {
            var rows = new List<List<object>> { new List<object> { "Date", "Day", "Invoices", "Billed", "Collected", "Balance Due" } };
            foreach (var d in BuildDayRows()) rows.Add(new List<object> { d.Date, d.DayName, d.Invoices, d.Billed, d.Collected, d.Due });
            return rows;
        }
        /// <summary>
        /// The one-value first row becomes the sheet title, and the column-name row below it
        /// becomes the frozen header.
        /// </summary>
        private List<List<object>> TaxSheet()
        {
            var rows = new List<List<object>> { new List<object> { "Tax summary (saved invoice totals; not a statutory GST return)" }, new List<object> { "Invoice No", "Date", "Customer", "Subtotal", "Discount", "Tax Recorded", "Tax % of Subtotal", "Invoice Total" } };
            foreach (var r in _view) rows.Add(new List<object> { r.BillNumber, r.BillDate, r.CustomerName, r.SubTotal, r.Discount, r.Tax, Math.Round(r.TaxPct, 2).ToString("0.00", CultureInfo.InvariantCulture) + "%", r.Total });
            rows.Add(new List<object> { "Important", "Only saved tax values are included. GSTIN, HSN/SAC, tax rates, place of supply and input tax credit are not inferred." });
            return rows;
        }
        private List<List<object>> AgeingSheet()
        {
            // Rows follow BuildAgeRows order, oldest open balance first.
            var rows = new List<List<object>> { new List<object> { "Invoice No", "Invoice Date", "Customer", "Phone", "Invoice Total", "Collected", "Balance Due", "Age (days)", "Bucket" } };
            foreach (var a in BuildAgeRows()) rows.Add(new List<object> { a.BillNumber, a.BillDate, a.Customer, a.Phone, a.Total, a.Paid, a.Balance, a.AgeDays, a.Bucket });
            return rows;
        }
        private static List<List<object>> ReviewSheet() => new List<List<object>>
        {
            new List<object>{"CA / ACCOUNTANT REVIEW CHECKLIST"}, new List<object>{"Review item","Action"}, new List<object>{"Source completeness","Reconcile invoices with cancellations, credit notes and original source documents."}, new List<object>{"Tax classification","Verify GSTIN, HSN/SAC, rates, place of supply and applicable tax treatment."}, new List<object>{"Collections","Reconcile saved payments with cash book and bank statements."}, new List<object>{"Receivables","Confirm customer balances and subsequent receipts, returns and write-offs."}, new List<object>{"Inventory and profit","This invoice report does not calculate cost of goods sold or profit."}, new List<object>{"Limitations","Operational workpaper only; not a certified statement, statutory return or professional opinion."}
        };

        /// <summary>
        /// Writes the invoice register as CSV with a header line and one line per invoice in view
        /// order. Text fields go through Csv. Amounts use invariant "0.00", so the decimal
        /// separator is always a point and no group separator adds a comma inside a field.
        /// </summary>
        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_view.Count == 0) { MessageBox.Show("No invoices match the current filters.", "Export", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Export invoice register to CSV", Filter = "CSV file (*.csv)|*.csv", FileName = $"BillBook_Invoices_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Invoice No,Date,Customer,Phone,Items,Subtotal,Tax,Discount,Total,Collected,Balance,Status");
                foreach (var r in _view)
                    sb.AppendLine($"{Csv(r.BillNumber)},{Csv(r.BillDate.ToString("dd/MM/yyyy"))},{Csv(r.CustomerName)},{Csv(r.CustomerPhone)},{r.ItemCount},{r.SubTotal.ToString("0.00", CultureInfo.InvariantCulture)},{r.Tax.ToString("0.00", CultureInfo.InvariantCulture)},{r.Discount.ToString("0.00", CultureInfo.InvariantCulture)},{r.Total.ToString("0.00", CultureInfo.InvariantCulture)},{r.Collected.ToString("0.00", CultureInfo.InvariantCulture)},{r.Balance.ToString("0.00", CultureInfo.InvariantCulture)},{Csv(r.Status)}");
                // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs
                // recognise the file as UTF-8 when names contain non-ASCII characters.
                File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
                if (MessageBox.Show("CSV exported successfully. Open it now?", "Export complete", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = dialog.FileName, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("CSV export failed.\n\n" + ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Every text field is wrapped in quotes with its inner quotes doubled, so commas and
        /// quotes in names stay inside one field: He said "hi" becomes "He said ""hi""".
        /// </summary>
        private static string Csv(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Draws a single-column summary PDF: headline totals, up to twelve customers by billed
        /// amount, and the four ageing buckets. Every row goes through the local Line helper, which
        /// starts new pages as needed.
        /// </summary>
        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_view.Count == 0) { MessageBox.Show("No invoices match the current filters.", "Export", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Export PDF summary", Filter = "PDF document (*.pdf)|*.pdf", FileName = $"BillBook_Summary_{DateTime.Now:yyyyMMdd_HHmm}.pdf" };
            if (dialog.ShowDialog() != true) return;

            try
            {
                var pdf = new PdfSharp.Pdf.PdfDocument();
                var page = pdf.AddPage();
                var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                var title = new PdfSharp.Drawing.XFont("Arial", 18, PdfSharp.Drawing.XFontStyleEx.Bold);
                var head = new PdfSharp.Drawing.XFont("Arial", 11, PdfSharp.Drawing.XFontStyleEx.Bold);
                var normal = new PdfSharp.Drawing.XFont("Arial", 9, PdfSharp.Drawing.XFontStyleEx.Regular);
                // Coordinates are in points from the top left. The usable width is the page width
                // less 40 points of margin on each side.
                double y = 42, left = 40, width = page.Width.Point - 80;
                gfx.DrawString("BILL BOOK — REPORT SUMMARY", title, new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(217, 106, 36)), left, y);
                y += 25;
                gfx.DrawString($"Period: {PeriodText()}   |   Generated: {DateTime.Now:dd-MMM-yyyy HH:mm}", normal, PdfSharp.Drawing.XBrushes.DimGray, left, y);
                y += 25;
                // Each Line call advances y by 19, so these six totals take 114 points below the
                // header.
                Line("Invoices", _view.Count.ToString("N0")); Line("Total billed", Money(_view.Sum(r => r.Total))); Line("Collections recorded", Money(_view.Sum(r => r.Collected))); Line("Outstanding balance", Money(_view.Sum(r => r.Balance))); Line("Tax recorded", Money(_view.Sum(r => r.Tax))); Line("Discounts recorded", Money(_view.Sum(r => r.Discount)));
                y += 10; gfx.DrawString("Top customers", head, PdfSharp.Drawing.XBrushes.Black, left, y); y += 18;
                foreach (var c in BuildCustomerRows().Take(12)) Line(c.Name, "Billed " + Money(c.Billed) + " | Due " + Money(c.Due));
                y += 10; gfx.DrawString("Receivables ageing", head, PdfSharp.Drawing.XBrushes.Black, left, y); y += 18;
                foreach (var b in BuildAgeBuckets()) Line(b.Name, b.Count + " invoices | " + Money(b.Amount));
                pdf.Save(dialog.FileName);
                if (MessageBox.Show("PDF summary exported successfully. Open it now?", "Export complete", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = dialog.FileName, UseShellExecute = true });
                // Local function that captures y, page and gfx. Once y passes 55 points above the
                // page bottom, it starts a new page back at the top margin. The label is drawn at
                // the left, and the value is right-aligned in a box over the right 45% of the
                // width, placed 12 points above y.
                void Line(string label, string value)
                {
                    if (y > page.Height.Point - 55) { page = pdf.AddPage(); gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page); y = 42; }
                    gfx.DrawString(label, normal, PdfSharp.Drawing.XBrushes.Black, left, y);
                    gfx.DrawString(value, head, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(left + width * 0.55, y - 12, width * 0.45, 16), PdfSharp.Drawing.XStringFormats.TopRight);
                    y += 19;
                }
            }
            catch (Exception ex) { MessageBox.Show("PDF export failed.\n\n" + ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Rupee sign followed by en-IN grouping with two decimals; a negative value reads
        /// ₹-1,000.00.
        /// </summary>
        private static string Money(decimal value) => "₹" + value.ToString("N2", EnIn);
    }
}
