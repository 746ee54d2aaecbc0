/*
 * Manages saved point-of-sale bills in a WPF window. On construction it reads business details and
 * print preferences, then merges bills from three on-disk sources into one list keyed by bill
 * number. ApplyFiltersAndRefreshReport narrows that list by date range, payment status and search
 * text. It binds the result to the grid, recomputes the KPI cards and selects the first row, whose
 * selection handler fills the detail inspector. Reprint, edit, mark-paid, delete and export act on
 * the selected row or the filtered list, and mark-paid and delete finish by reloading everything
 * from disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Bill_Book_Auto_Calculate
{
    public partial class PosManageWindow : Window
    {
        /// <summary>
        /// Root folder under the roaming application-data directory. Every path property below is
        /// derived from it, so changing it moves all reads and writes together.
        /// </summary>
        private readonly string _appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook");
        /// <summary>
        /// PosBills holds one JSON file per bill, named by SafeFileName of the bill number.
        /// pos_bills_db.json holds a JSON array of bills. The Bills folder is scanned for
        /// POS-*.json files and also receives copies on save.
        /// </summary>
        private string PosBillsFolder => Path.Combine(_appData, "PosBills");
        private string PosBillsDatabaseFile => Path.Combine(_appData, "pos_bills_db.json");
        private string MainBillsFolder => Path.Combine(_appData, "Bills");
        private string BusinessFile => Path.Combine(_appData, "business.json");
        private string PosSettingsFile => Path.Combine(_appData, "pos_settings.json");

        /// <summary>
        /// _allPosBills is the full merged list, sorted newest first. _filteredBills is the subset
        /// bound to the grid and used by the KPI cards and CSV export. Both lists are only ever
        /// replaced by assignment, never edited in place.
        /// </summary>
        private List<PosBillRowViewModel> _allPosBills = new();
        private List<PosBillRowViewModel> _filteredBills = new();
        private BusinessData _business = new();
        private PosPreferences _prefs = new();
        /// <summary>
        /// Case-insensitive property matching lets bill files with differently cased keys still
        /// load. Indented output is used for every file this window writes.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// InitializeComponent must run first, because LoadAllPosBills ends in
        /// ApplyFiltersAndRefreshReport, which writes to the named grid and text controls.
        /// </summary>
        public PosManageWindow()
        {
            InitializeComponent();
            Directory.CreateDirectory(PosBillsFolder);
            LoadBusinessAndPrefs();
            LoadAllPosBills();
        }

        /// <summary>
        /// Each file is read on its own. A missing file leaves the default instance, and a read
        /// error, parse error or JSON null falls back to a new default, so the window still opens.
        /// </summary>
        private void LoadBusinessAndPrefs()
        {
            try
            {
                if (File.Exists(BusinessFile))
                    _business = JsonSerializer.Deserialize<BusinessData>(File.ReadAllText(BusinessFile), _jsonOptions) ?? new BusinessData();
            }
            catch { _business = new BusinessData(); }

            try
            {
                if (File.Exists(PosSettingsFile))
                    _prefs = JsonSerializer.Deserialize<PosPreferences>(File.ReadAllText(PosSettingsFile), _jsonOptions) ?? new PosPreferences();
            }
            catch { _prefs = new PosPreferences(); }
        }

        /// <summary>
        /// Merges three sources in priority order. Per-bill files in PosBillsFolder come first,
        /// then database entries fill in bill numbers not yet seen, then POS-*.json files in the
        /// main Bills folder fill any remaining gaps. The dictionary ignores case, so POS-12 and
        /// pos-12 count as one bill. Example: if both PosBills\POS-12.json and the database hold
        /// POS-12, only the folder copy is listed, with that file as its path.
        /// </summary>
        private void LoadAllPosBills()
        {
            var loaded = new Dictionary<string, PosBillRowViewModel>(StringComparer.OrdinalIgnoreCase);

            if (Directory.Exists(PosBillsFolder))
            {
                foreach (var filePath in Directory.GetFiles(PosBillsFolder, "*.json"))
                {
                    try
                    {
                        // Unreadable or malformed files are skipped by the empty catch. Bills with
                        // blank numbers are dropped because the number is the merge key. Within
                        // this folder, plain assignment means a later file with the same number
                        // replaces an earlier one.
                        var bill = JsonSerializer.Deserialize<BillData>(File.ReadAllText(filePath), _jsonOptions);
                        if (bill != null && !string.IsNullOrWhiteSpace(bill.BillNumber))
                            loaded[bill.BillNumber] = new PosBillRowViewModel(bill, filePath);
                    }
                    catch { }
                }
            }

            if (File.Exists(PosBillsDatabaseFile))
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<BillData>>(File.ReadAllText(PosBillsDatabaseFile), _jsonOptions);
                    if (list != null)
                    {
                        foreach (var bill in list)
                        {
                            if (bill != null && !string.IsNullOrWhiteSpace(bill.BillNumber))
                            {
                                // A bill known only from the database gets the path its own file
                                // would have in PosBillsFolder, whether or not that file exists.
                                // Delete checks File.Exists before removing it.
                                if (!loaded.ContainsKey(bill.BillNumber))
                                {
                                    string path = Path.Combine(PosBillsFolder, SafeFileName(bill.BillNumber) + ".json");
                                    loaded[bill.BillNumber] = new PosBillRowViewModel(bill, path);
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Legacy import: scan main Bills folder for POS- prefixed bills not in database
            if (Directory.Exists(MainBillsFolder))
            {
                foreach (var filePath in Directory.GetFiles(MainBillsFolder, "POS-*.json"))
                {
                    try
                    {
                        // These rows keep their path in the main Bills folder, so deleting one
                        // removes that file through vm.FilePath.
                        var bill = JsonSerializer.Deserialize<BillData>(File.ReadAllText(filePath), _jsonOptions);
                        if (bill != null && !string.IsNullOrWhiteSpace(bill.BillNumber))
                        {
                            if (!loaded.ContainsKey(bill.BillNumber))
                                loaded[bill.BillNumber] = new PosBillRowViewModel(bill, filePath);
                        }
                    }
                    catch { }
                }
            }

            // Newest bill date first. The filters keep this order, so the auto-selected first grid
            // row is the latest matching bill.
            _allPosBills = loaded.Values.OrderByDescending(b => b.BillDate).ToList();
            ApplyFiltersAndRefreshReport();
        }

        /// <summary>
        /// Rebuilds the visible list from _allPosBills on every call, applying date range, then
        /// status, then text search, all combined with AND. The null checks let it be called before
        /// all named controls exist.
        /// </summary>
        private void ApplyFiltersAndRefreshReport()
        {
            if (PosBillsGrid == null) return;

            // The placeholder shows only while the trimmed query is empty. A box holding only
            // spaces still shows it and applies no text filter.
            string query = (SearchBillsBox?.Text ?? "").Trim();
            if (SearchBillsPlaceholder != null)
                SearchBillsPlaceholder.Visibility = string.IsNullOrWhiteSpace(query) ? Visibility.Visible : Visibility.Collapsed;

            // A null combo counts as index 0, which applies no date or status filter.
            int rangeIdx = DateRangeCombo?.SelectedIndex ?? 0;
            int statusIdx = StatusFilterCombo?.SelectedIndex ?? 0;

            var today = DateTime.Today;
            IEnumerable<PosBillRowViewModel> list = _allPosBills;

            // Apply Date Range filter
            switch (rangeIdx)
            {
                // Index 1 keeps today and 2 keeps yesterday. Index 3 keeps bills dated on or after
                // the day seven days before today, which spans eight calendar days including
                // today. Index 4 keeps the current calendar month. Any other index, including 0,
                // keeps all dates.
                case 1: list = list.Where(b => b.BillDate.Date == today); break;
                case 2: list = list.Where(b => b.BillDate.Date == today.AddDays(-1)); break;
                case 3: list = list.Where(b => b.BillDate.Date >= today.AddDays(-7)); break;
                case 4: list = list.Where(b => b.BillDate.Year == today.Year && b.BillDate.Month == today.Month); break;
            }

            // Apply Status filter
            if (statusIdx == 1) list = list.Where(b => b.BalanceDue <= 0);
            else if (statusIdx == 2) list = list.Where(b => b.BalanceDue > 0);

            // Apply Text search
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Status index 1 keeps bills with a zero or negative balance, so overpaid bills
                // count as paid; index 2 keeps bills still owing. The search matches the query as
                // a case-insensitive substring of the bill number, customer name, phone or any
                // item description. A bill with a null item list is matched only on its header
                // fields.
                list = list.Where(b =>
                    Contains(b.BillNumber, query) ||
                    Contains(b.CustomerName, query) ||
                    Contains(b.CustomerPhone, query) ||
                    (b.Source.Items != null && b.Source.Items.Any(i => Contains(i.Description, query))));
            }

            // Materialising once gives the grid, KPI cards and CSV export the same snapshot
            // instead of re-running the deferred LINQ chain.
            _filteredBills = list.ToList();
            PosBillsGrid.ItemsSource = _filteredBills;
            UpdateReportKpiCards();

            // Selecting the first row lets PosBillsGrid_SelectionChanged fill the inspector. With
            // no rows, the inspector is reset directly.
            if (_filteredBills.Count > 0)
                PosBillsGrid.SelectedIndex = 0;
            else
                ClearInspector();
        }

        /// <summary>
        /// Today's card is computed over all loaded bills and ignores the filters. The revenue,
        /// collection and balance cards use only _filteredBills. Amounts are formatted with the
        /// en-IN currency format, not the business's currency symbol.
        /// </summary>
        private void UpdateReportKpiCards()
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-IN");
            var today = DateTime.Today;

            // KPI 1: Today's POS sales (all, regardless of filter)
            var todayBillsList = _allPosBills.Where(b => b.BillDate.Date == today).ToList();
            decimal todayRev = todayBillsList.Sum(b => b.GrandTotal);
            TodayPosSalesText.Text = todayRev.ToString("C2", culture);
            TodayPosCountText.Text = $"{todayBillsList.Count} POS bill(s) today";

            // KPI 2: Filtered Total POS Revenue
            decimal totalRev = _filteredBills.Sum(b => b.GrandTotal);
            decimal collected = _filteredBills.Sum(b => b.PaidAmount);
            decimal pending = _filteredBills.Sum(b => b.BalanceDue);
            // Average ticket is filtered revenue divided by filtered bill count, or 0 when nothing
            // matches. For example, three bills totalling 900 give an average of 300.
            decimal avgVal = _filteredBills.Count > 0 ? totalRev / _filteredBills.Count : 0;
            int dueBillsCount = _filteredBills.Count(b => b.BalanceDue > 0);

            TotalPosRevenueText.Text = totalRev.ToString("C2", culture);
            TotalPosBillsCountText.Text = $"{_filteredBills.Count} matching bill(s)";

            // KPI 3: Collections
            CollectedPosText.Text = collected.ToString("C2", culture);
            AvgBillValueText.Text = $"Avg Ticket: {avgVal.ToString("C2", culture)}";

            // KPI 4: Balance Due
            PendingPosText.Text = pending.ToString("C2", culture);
            PendingBillsCountText.Text = $"{dueBillsCount} bill(s) with balance due";

            // Top items analytics
            var topItems = _filteredBills
                .Where(b => b.Source.Items != null)
                .SelectMany(b => b.Source.Items!)
                .Where(i => !string.IsNullOrWhiteSpace(i.Description))
                .GroupBy(i => i.Description.Split('(')[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Name = g.Key, Qty = g.Sum(x => x.Quantity) })
                .OrderByDescending(x => x.Qty)
                .Take(3)
                .ToList();

            // Top items are grouped by the text before the first '(' of each description, trimmed
            // and compared case-insensitively. So 'Tea (Large)' and 'tea (small)' both count under
            // the first-seen 'Tea'. Quantities are summed, and the three largest are shown one per
            // line.
            TopSellingItemsText.Text = topItems.Count > 0 
                ? string.Join("\n", topItems.Select((t, idx) => $"{idx + 1}. {t.Name} ({t.Qty} sold)")) 
                : "No items sold in selected period";
        }

        /// <summary>
        /// Null or empty text never matches; otherwise this is a case-insensitive substring test.
        /// Callers pass only a non-blank query.
        /// </summary>
        private static bool Contains(string? text, string query) =>
            !string.IsNullOrEmpty(text) && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

        private void FilterChanged(object sender, TextChangedEventArgs e) => ApplyFiltersAndRefreshReport();
        private void DateRangeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFiltersAndRefreshReport();

        /// <summary>
        /// Resetting the box and combos can raise their own change handlers. The final call makes
        /// sure the filter pass runs even if no control value actually changed.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            SearchBillsBox.Clear();
            DateRangeCombo.SelectedIndex = 0;
            StatusFilterCombo.SelectedIndex = 0;
            ApplyFiltersAndRefreshReport();
        }

        /// <summary>
        /// Rereads all three sources from disk, so bills saved elsewhere appear without reopening
        /// the window.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadAllPosBills();

        /// <summary>
        /// Fills the inspector from the selected row's underlying BillData. A null selection, as
        /// when the grid empties, resets the panel instead.
        /// </summary>
        private void PosBillsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = PosBillsGrid.SelectedItem as PosBillRowViewModel;
            if (selected == null)
            {
                ClearInspector();
                return;
            }

            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-IN");
            var bill = selected.Source;

            DetailBillNoText.Text = bill.BillNumber;
            DetailDateText.Text = $"Date: {bill.BillDate:dd MMM yyyy, hh:mm tt}";
            DetailCustomerText.Text = "Customer: " + selected.CustomerDisplay;

            // Status Badge
            bool isPaid = bill.BalanceDue <= 0;
            // A balance of zero or below counts as paid, the same rule as the status filter. Each
            // state gets its own fixed background and text colour pair.
            DetailStatusBadge.Background = new SolidColorBrush(isPaid ? Color.FromRgb(220, 252, 231) : Color.FromRgb(254, 226, 226));
            DetailStatusText.Foreground = new SolidColorBrush(isPaid ? Color.FromRgb(22, 101, 52) : Color.FromRgb(185, 28, 28));
            DetailStatusText.Text = isPaid ? "PAID" : "BALANCE DUE";

            // The items grid is bound straight to the bill's Items list. A null list leaves the
            // grid empty.
            DetailItemsGrid.ItemsSource = bill.Items;
            DetailSubtotalText.Text = bill.SubTotal.ToString("C2", culture);
            DetailDiscountTaxText.Text = "-" + bill.Discount.ToString("C2", culture) + " / +" + bill.Tax.ToString("C2", culture);
            DetailGrandTotalText.Text = bill.GrandTotal.ToString("C2", culture);
            DetailPaidBalanceText.Text = "Paid: " + bill.PaidAmount.ToString("C2", culture) + "  |  Due: " + bill.BalanceDue.ToString("C2", culture);
        }

        /// <summary>
        /// Resets the texts and the item binding to placeholders, using fixed rupee-sign strings
        /// rather than culture formatting.
        /// </summary>
        private void ClearInspector()
        {
            DetailBillNoText.Text = "No Bill Selected";
            DetailDateText.Text = "Select a POS bill from the table to inspect.";
            DetailCustomerText.Text = "Customer: —";
            DetailItemsGrid.ItemsSource = null;
            DetailSubtotalText.Text = "₹ 0.00";
            DetailDiscountTaxText.Text = "₹ 0.00";
            DetailGrandTotalText.Text = "₹ 0.00";
            DetailPaidBalanceText.Text = "Paid: ₹0.00  |  Due: ₹0.00";
        }

        /// <summary>
        /// The two thermal reprint buttons differ only in the paper width they pass, 58 or 80 mm.
        /// Without a selected row they do nothing.
        /// </summary>
        private void Reprint2Inch_Click(object sender, RoutedEventArgs e)
        {
            if (PosBillsGrid.SelectedItem is PosBillRowViewModel row)
                PrintThermalReceiptDirect(row.Source, 58);
        }

        private void Reprint3Inch_Click(object sender, RoutedEventArgs e)
        {
            if (PosBillsGrid.SelectedItem is PosBillRowViewModel row)
                PrintThermalReceiptDirect(row.Source, 80);
        }

        /// <summary>
        /// Builds a FlowDocument receipt for a roll printer and prints it through a WPF
        /// PrintDialog. Every layout value switches on paperWidthMm &gt;= 75, so 80 gets the wide
        /// layout and 58 the narrow one. Any exception, including from the dialog or PrintDocument,
        /// ends in an error message box instead of propagating.
        /// </summary>
        private void PrintThermalReceiptDirect(BillData bill, int paperWidthMm)
        {
            try
            {
                var dlg = new System.Windows.Controls.PrintDialog();
                // A preferred printer other than the literal default marker is looked up by name
                // among local print queues, ignoring case. If the lookup throws or finds nothing,
                // the dialog keeps its own default queue.
                if (!string.IsNullOrWhiteSpace(_prefs.PreferredPrinterName) && !_prefs.PreferredPrinterName.Equals("Default Windows Printer", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var ps = new System.Printing.LocalPrintServer();
                        var targetPrinter = ps.GetPrintQueues().FirstOrDefault(q => string.Equals(q.Name, _prefs.PreferredPrinterName, StringComparison.OrdinalIgnoreCase));
                        if (targetPrinter != null) dlg.PrintQueue = targetPrinter;
                    }
                    catch { }
                }

                // With silent printing on, the dialog is never shown and the job goes to the
                // chosen or default queue. Otherwise, cancelling the dialog aborts the reprint.
                if (!_prefs.SilentThermalPrint)
                {
                    if (dlg.ShowDialog() != true) return;
                }

                // The wide layout uses page width 295, font 10.5, side padding 10 and 38-dash
                // separators. The narrow one uses 212, 9.0, 6 and 28 dashes. The currency symbol
                // falls back to the rupee sign when the business has none set.
                double pageWidth = paperWidthMm >= 75 ? 295 : 212;
                double fontSize = paperWidthMm >= 75 ? 10.5 : 9.0;
                string symbol = string.IsNullOrWhiteSpace(_business.CurrencySymbol) ? "₹" : _business.CurrencySymbol;

                var doc = new FlowDocument
                {
                    PageWidth = pageWidth,
                    ColumnWidth = pageWidth,
                    PagePadding = new Thickness(paperWidthMm >= 75 ? 10 : 6, 8, paperWidthMm >= 75 ? 10 : 6, 14),
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = fontSize
                };

                // Header lines go through the local AddPara helper, which appends centred
                // paragraphs to doc. A blank business name falls back to a fixed title.
                AddPara(string.IsNullOrWhiteSpace(_business.BusinessName) ? "Bill Book POS" : _business.BusinessName, fontSize + 3, FontWeights.Bold);
                if (!string.IsNullOrWhiteSpace(_business.Address)) AddPara(_business.Address!, fontSize - 1, FontWeights.Normal);
                if (!string.IsNullOrWhiteSpace(_business.ContactNumber)) AddPara("Ph: " + _business.ContactNumber, fontSize - 1, FontWeights.Normal);
                AddSeparator();

                AddPara("POS RECEIPT (REPRINT)", fontSize, FontWeights.Bold);
                doc.Blocks.Add(new Paragraph(new Run(
                    $"Bill No : {bill.BillNumber}\n" +
                    $"Date    : {bill.BillDate:dd-MM-yyyy HH:mm}\n" +
                    $"Customer: {bill.CustomerName}"))
                { Margin = new Thickness(0, 2, 0, 2) });
                AddSeparator();

                var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
                // Usable width is the page width minus padding on both sides. For 80 mm this gives
                // 295 - 20 = 275, split 52/16/32 percent into columns of 143, 44 and 88.
                double avail = pageWidth - (paperWidthMm >= 75 ? 20 : 12);
                table.Columns.Add(new TableColumn { Width = new GridLength(avail * 0.52) });
                table.Columns.Add(new TableColumn { Width = new GridLength(avail * 0.16) });
                table.Columns.Add(new TableColumn { Width = new GridLength(avail * 0.32) });

                var rowGroup = new TableRowGroup();
                var headerRow = new TableRow();
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("ITEM")) { Margin = new Thickness(0) }) { FontWeight = FontWeights.Bold });
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("QTY")) { Margin = new Thickness(0), TextAlignment = TextAlignment.Right }) { FontWeight = FontWeights.Bold });
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("AMT")) { Margin = new Thickness(0), TextAlignment = TextAlignment.Right }) { FontWeight = FontWeights.Bold });
                rowGroup.Rows.Add(headerRow);

                if (bill.Items != null)
                {
                    foreach (var it in bill.Items)
                    {
                        var row = new TableRow();
                        row.Cells.Add(new TableCell(new Paragraph(new Run(it.Description)) { Margin = new Thickness(0, 2, 2, 2) }));
                        // Quantity prints with up to two decimals and no trailing zeros, so 2
                        // prints as '2' and 1.5 as '1.5'. Line totals always show two decimals,
                        // with no currency symbol.
                        row.Cells.Add(new TableCell(new Paragraph(new Run(it.Quantity.ToString("0.##"))) { Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Right }));
                        row.Cells.Add(new TableCell(new Paragraph(new Run(it.Total.ToString("0.00"))) { Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Right }));
                        rowGroup.Rows.Add(row);
                    }
                }

                table.RowGroups.Add(rowGroup);
                doc.Blocks.Add(table);
                AddSeparator();

                var totalsPara = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 2) };
                totalsPara.Inlines.Add(new Run($"Subtotal : {symbol}{bill.SubTotal:0.00}\n"));
                // Discount, tax and balance lines appear only when positive, while subtotal, total
                // and paid always print.
                if (bill.Discount > 0) totalsPara.Inlines.Add(new Run($"Discount : -{symbol}{bill.Discount:0.00}\n"));
                if (bill.Tax > 0) totalsPara.Inlines.Add(new Run($"Tax/Chg  : {symbol}{bill.Tax:0.00}\n"));
                totalsPara.Inlines.Add(new Bold(new Run($"TOTAL    : {symbol}{bill.GrandTotal:0.00}\n")));
                totalsPara.Inlines.Add(new Run($"Paid     : {symbol}{bill.PaidAmount:0.00}\n"));
                if (bill.BalanceDue > 0) totalsPara.Inlines.Add(new Bold(new Run($"Bal Due  : {symbol}{bill.BalanceDue:0.00}")));
                doc.Blocks.Add(totalsPara);
                AddSeparator();

                AddPara("Thank you for shopping with us!", fontSize, FontWeights.Bold);

                // PrintDocument needs a paginator, taken from the document's
                // IDocumentPaginatorSource. The job name carries the bill number.
                System.Windows.Documents.IDocumentPaginatorSource isource = doc;
                dlg.PrintDocument(isource.DocumentPaginator, "POS_Reprint_" + bill.BillNumber);

                // The local helpers capture doc and paperWidthMm. C# allows local functions to be
                // declared after the code that calls them.
                void AddPara(string text, double size, FontWeight weight)
                {
                    doc.Blocks.Add(new Paragraph(new Run(text))
                    {
                        FontSize = size,
                        FontWeight = weight,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 1, 0, 2)
                    });
                }

                void AddSeparator()
                {
                    doc.Blocks.Add(new Paragraph(new Run(new string('-', paperWidthMm >= 75 ? 38 : 28)))
                    {
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Direct thermal print failed: " + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes an A4 PDF for the selected bill to the temp folder, named from the sanitized bill
        /// number. It then opens the file through the shell's default handler, and any failure is
        /// shown in a message box.
        /// </summary>
        private void ReprintA4_Click(object sender, RoutedEventArgs e)
        {
            if (!(PosBillsGrid.SelectedItem is PosBillRowViewModel row)) return;
            try
            {
                var bill = row.Source;
                string tempFile = Path.Combine(Path.GetTempPath(), "POS_Invoice_" + SafeFileName(bill.BillNumber) + ".pdf");
                InvoicePdfGenerator.GenerateA4(tempFile, _business, bill.BillNumber, bill.BillDate,
                    bill.CustomerName, bill.CustomerPhone, bill.CustomerAddress,
                    bill.Items, bill.SubTotal, bill.Tax, bill.Discount,
                    bill.GrandTotal, bill.PaidAmount, 1);
                Process.Start(new ProcessStartInfo { FileName = tempFile, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("A4 print error: " + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The billing window opens on the selected bill's data. It becomes
        /// Application.Current.MainWindow before this window closes, so the main-window reference
        /// points at the window that stays open.
        /// </summary>
        private void EditInPos_Click(object sender, RoutedEventArgs e)
        {
            if (!(PosBillsGrid.SelectedItem is PosBillRowViewModel row)) return;
            var billingWin = new PosBilling(row.Source);
            Application.Current.MainWindow = billingWin;
            billingWin.Show();
            this.Close();
        }

        private void MarkBalancePaid_Click(object sender, RoutedEventArgs e)
        {
            if (!(PosBillsGrid.SelectedItem is PosBillRowViewModel row)) return;

            if (row.BalanceDue <= 0)
            {
                MessageBox.Show("This bill is already fully paid.", "Already Paid", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Paying marks the full grand total as paid. The list is then reloaded from disk so
            // the row, the totals and the filters reflect the saved values, also after a failed
            // write.
            row.Source.PaidAmount = row.Source.GrandTotal;
            row.Source.BalanceDue = 0;
            try
            {
                // The in-memory BillData has already been changed at this point. On a failed
                // write, the reload below swaps in fresh rows read from disk.
                SaveUpdatedBillEverywhere(row.Source);
            }
            catch (Exception ex)
            {
                LoadAllPosBills();
                MessageBox.Show("Could not mark bill as paid: " + ex.Message, "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            LoadAllPosBills();
            // row still refers to the pre-reload object, which is enough here because only its
            // bill number is read.
            MessageBox.Show($"Bill {row.BillNumber} marked as fully paid.", "Updated", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Uses async void because it is an event handler, and it awaits the online delete. Local
        /// files and the database entry are removed only after the server call returns true. A
        /// false result or an exception leaves this device's data untouched.
        /// </summary>
        private async void DeletePosBill_Click(object sender, RoutedEventArgs e)
        {
            if (!(PosBillsGrid.SelectedItem is PosBillRowViewModel vm)) return;

            // The trimmed number is used for the online call, the file names and the database
            // match alike.
            string billNumber = (vm.BillNumber ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(billNumber))
            {
                MessageBox.Show("The selected POS bill has no bill number.", "Delete POS Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Permanently delete POS bill '{billNumber}' from this device and the online database (bills, pos_billing, and pos_billing_items)?",
                                "Delete POS Bill", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                bool onlineDeleted = await CloudSyncService.DeletePosBillOnlineAsync(billNumber);
                if (!onlineDeleted)
                {
                    MessageBox.Show("The server did not confirm deletion. The local bill has been kept to prevent a local/online mismatch.\n\nCheck that api/pos/delete_pos_bill.php is uploaded and review the sync log.",
                                    "Online Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string safe = SafeFileName(billNumber);
                string posPath = Path.Combine(PosBillsFolder, safe + ".json");
                string mainPath = Path.Combine(MainBillsFolder, safe + ".json");
                // Up to three files are removed. These are the row's own path, which may be a file
                // in the Bills folder, the standard PosBills file, and the Bills copy written by
                // SaveUpdatedBillEverywhere.
                if (File.Exists(vm.FilePath)) File.Delete(vm.FilePath);
                if (File.Exists(posPath)) File.Delete(posPath);
                if (File.Exists(mainPath)) File.Delete(mainPath);

                // The database array is rewritten without any entry whose number matches, ignoring
                // case. A read or parse error here is not swallowed; it reaches the catch below
                // and is shown.
                if (File.Exists(PosBillsDatabaseFile))
                {
                    var list = JsonSerializer.Deserialize<List<BillData>>(File.ReadAllText(PosBillsDatabaseFile), _jsonOptions) ?? new List<BillData>();
                    list.RemoveAll(b => string.Equals(b.BillNumber, billNumber, StringComparison.OrdinalIgnoreCase));
                    File.WriteAllText(PosBillsDatabaseFile, JsonSerializer.Serialize(list, _jsonOptions));
                }

                LoadAllPosBills();
                MessageBox.Show($"POS bill {billNumber} was deleted from the online bills, pos_billing, and pos_billing_items tables and removed from this device.",
                                "POS Bill Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not delete POS bill: " + ex.Message, "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the same serialized bill to PosBills, and to the main Bills folder when that
        /// folder exists. Write errors in those folders propagate to the caller. The database array
        /// is updated only if its file already exists: the matching entry is replaced, or the bill
        /// is appended, and any error there is swallowed.
        /// </summary>
        private void SaveUpdatedBillEverywhere(BillData bill)
        {
            string json = JsonSerializer.Serialize(bill, _jsonOptions);
            string safe = SafeFileName(bill.BillNumber);

            File.WriteAllText(Path.Combine(PosBillsFolder, safe + ".json"), json);
            if (Directory.Exists(MainBillsFolder))
                File.WriteAllText(Path.Combine(MainBillsFolder, safe + ".json"), json);

            if (File.Exists(PosBillsDatabaseFile))
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<BillData>>(File.ReadAllText(PosBillsDatabaseFile), _jsonOptions) ?? new List<BillData>();
                    int idx = list.FindIndex(b => string.Equals(b.BillNumber, bill.BillNumber, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0) list[idx] = bill;
                    else list.Add(bill);
                    File.WriteAllText(PosBillsDatabaseFile, JsonSerializer.Serialize(list, _jsonOptions));
                }
                catch { }
            }
        }

        /// <summary>
        /// Exports exactly the currently filtered rows, in grid order. Text columns are quoted and
        /// passed through LedgerWindow.EscapeCsv. Money columns use two decimals, and the date uses
        /// a fixed yyyy-MM-dd HH:mm pattern.
        /// </summary>
        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_filteredBills.Count == 0)
            {
                MessageBox.Show("No POS bills to export.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV Report (*.csv)|*.csv", FileName = $"POS_Sales_Report_{DateTime.Now:yyyyMMdd}.csv" };
            if (dlg.ShowDialog() != true) return;

            var sb = new StringBuilder();
            sb.AppendLine("Bill Number,Date,Customer Name,Phone,Items Count,Subtotal,Discount,Tax,Grand Total,Paid Amount,Balance Due,Status");
            foreach (var row in _filteredBills)
            {
                sb.AppendLine($"\"{LedgerWindow.EscapeCsv(row.BillNumber)}\",\"{row.BillDate:yyyy-MM-dd HH:mm}\",\"{LedgerWindow.EscapeCsv(row.CustomerName)}\",\"{LedgerWindow.EscapeCsv(row.CustomerPhone)}\",{row.ItemCount},{row.Source.SubTotal:0.00},{row.Source.Discount:0.00},{row.Source.Tax:0.00},{row.GrandTotal:0.00},{row.PaidAmount:0.00},{row.BalanceDue:0.00},\"{row.PaymentStatus}\"");
            }

            try
            {
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("POS Sales Report exported successfully!", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not export CSV: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_', so 'POS/12' becomes
        /// 'POS_12', and null yields 'POS'. Every path built from a bill number goes through this,
        /// so saves, loads and deletes agree on the name.
        /// </summary>
        private static string SafeFileName(string value) => new string((value ?? "POS").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        /// <summary>
        /// Creates the dashboard, makes it the MainWindow and shows it before closing this window,
        /// the same order EditInPos_Click uses.
        /// </summary>
        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            var dash = new Dashboard();
            Application.Current.MainWindow = dash;
            dash.Show();
            this.Close();
        }

        /// <summary>
        /// Opens an empty billing counter, whereas EditInPos_Click passes the selected bill.
        /// </summary>
        private void OpenPosCounter_Click(object sender, RoutedEventArgs e)
        {
            var pos = new PosBilling();
            Application.Current.MainWindow = pos;
            pos.Show();
            this.Close();
        }
    }
}
