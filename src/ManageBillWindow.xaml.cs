/*
 * Lists, filters, edits, pays, exports and deletes invoices that are stored as JSON files under
 * the user's roaming application-data folder, and checks them against an online account through
 * CloudSyncService. LoadBills reads every file into AllBills, and FilterBills copies the matching
 * subset into Bills, which the grid shows; most actions end by calling LoadBills again so totals,
 * filters and the inspector are rebuilt from disk. The online state lives in _remoteBillNumbers
 * and _onlineStatusKnown, and LoadBills stamps both onto each view model it builds. So the set has
 * to be updated before LoadBills runs for a change to show. Deleting waits for the server to
 * confirm before the local file is removed, while saving a payment uploads in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Bill_Book_Auto_Calculate
{
    public partial class ManageBillWindow : Window
    {
        /// <summary>
        /// Folder that holds one JSON file per bill; LoadBills and DeleteBillAndLocalCopyAsync read
        /// and remove files here, and SaveBill creates it when missing before writing.
        /// </summary>
        private static readonly string BillsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BillBook", "Bills"
        );

        /// <summary>
        /// The grid's ItemsSource: only the bills that pass the current filters. FilterBills
        /// refills it in place so the binding sees each change.
        /// </summary>
        private readonly ObservableCollection<BillViewModel> Bills = new ObservableCollection<BillViewModel>();
        /// <summary>
        /// Every bill loaded from disk, newest first; summary cards and the paid-bill bulk delete
        /// use this full set rather than the filtered one.
        /// </summary>
        private List<BillViewModel> AllBills = new List<BillViewModel>();
        /// <summary>
        /// Bill numbers last reported by the server, compared without regard to case, so a bill
        /// named in different letter case still counts as online.
        /// </summary>
        private HashSet<string> _remoteBillNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bill shown in the payment modal; the amount preview, the full-amount button and the
        /// confirm button all act on it, and it is null whenever the modal is closed.
        /// </summary>
        private BillViewModel _activePaymentBill = null;
        /// <summary>
        /// False until a server listing has succeeded; passed to every view model so it can tell
        /// "not on server" apart from "not checked".
        /// </summary>
        private bool _onlineStatusKnown;
        /// <summary>
        /// Guards RefreshOnlineInvoiceStateAsync against a second run starting while an earlier one
        /// is still awaiting the server.
        /// </summary>
        private bool _refreshInProgress;

        /// <summary>
        /// The first LoadBills shows local files straight away with the online status still
        /// unknown; the server check then runs once the window has loaded, without any error
        /// dialogs.
        /// </summary>
        public ManageBillWindow()
        {
            InitializeComponent();
            BillsGrid.ItemsSource = Bills;
            LoadBills();
            // Passing false keeps a failed check at startup silent; the Refresh button passes
            // true.
            Loaded += async (_, __) => await RefreshOnlineInvoiceStateAsync(false);
        }

        /// <summary>
        /// Rebuilds AllBills and Bills from the files on disk, using the current online state, then
        /// refreshes the cards, the filter and the selection. Existing view model objects are
        /// discarded, so callers must find a bill again by its number afterwards.
        /// </summary>
        private void LoadBills()
        {
            // Both lists are cleared first so a reload never leaves duplicates or bills whose
            // files have since been deleted.
            Bills.Clear();
            AllBills.Clear();

            // With no folder there is nothing to read; the folder is created and the cards and
            // inspector are reset to their empty state.
            if (!Directory.Exists(BillsFolder))
            {
                Directory.CreateDirectory(BillsFolder);
                UpdateSummaryCards();
                UpdateInspector(null);
                return;
            }

            // Only top-level *.json files are listed, so anything moved into the corrupted
            // subfolder is never read again.
            foreach (string file in Directory.GetFiles(BillsFolder, "*.json"))
            {
                try
                {
                    string json = File.ReadAllText(file);
                    // Blank files are skipped but left where they are, unlike files that fail to
                    // parse.
                    if (string.IsNullOrWhiteSpace(json)) continue;

                    BillData bill = JsonSerializer.Deserialize<BillData>(json);
                    // A bill with no number is skipped, because filtering, reselection, PDF names
                    // and online matching all key on BillNumber.
                    if (bill == null || string.IsNullOrWhiteSpace(bill.BillNumber)) continue;

                    var vm = new BillViewModel(bill, file);
                    // Uses whatever online state is current; a stale set gives stale LOCAL ONLY
                    // marks until the next refresh.
                    vm.SetOnlineStatus(_onlineStatusKnown, _remoteBillNumbers.Contains(vm.BillNumber));
                    AllBills.Add(vm);
                }
                catch (JsonException)
                {
                    // Corrupted JSON file - move to corrupted folder
                    try
                    {
                        // The file is moved aside so the next load does not hit it again;
                        // overwrite: true replaces an earlier corrupted copy with the same name,
                        // and any failure here is ignored.
                        string corruptedFolder = Path.Combine(BillsFolder, "corrupted");
                        Directory.CreateDirectory(corruptedFolder);
                        string dest = Path.Combine(corruptedFolder, Path.GetFileName(file));
                        File.Move(file, dest, overwrite: true);
                    }
                    catch { }
                }
                catch
                {
                    // Skip unreadable/corrupted files silently
                }
            }

            // Sort by date (most recent first)
            AllBills = AllBills.OrderByDescending(b => b.BillDate).ToList();

            // Filtering runs before the cards are updated, but the cards use AllBills, so they
            // show totals for every bill whatever the filter.
            FilterBills();
            UpdateSummaryCards();

            // Selecting the first row raises SelectionChanged, which fills the inspector; with no
            // rows the inspector is reset directly.
            if (Bills.Count > 0)
            {
                BillsGrid.SelectedIndex = 0;
            }
            else
            {
                UpdateInspector(null);
            }
        }

        // -----------------------------------------------------------
        // UPDATE KPI TOP CARDS (4 STAT WIDGETS)
        // -----------------------------------------------------------
        private void UpdateSummaryCards()
        {
            // Sums over all bills, ignoring the current filter.
            decimal totalRevenue = AllBills.Sum(b => b.GrandTotal);
            decimal totalPending = AllBills.Sum(b => b.Balance);
            // Overpayments are capped at the bill total so the collected figure never exceeds
            // revenue: a bill of 500 with 600 paid adds 500.
            decimal totalCollected = AllBills.Sum(b => Math.Min(b.PaidAmount, b.GrandTotal));
            int paidCount = AllBills.Count(b => b.Status == "PAID");
            // Any status other than PAID counts as pending, so UNPAID, PARTIAL and any other value
            // all fall here.
            int pendingCount = AllBills.Count(b => b.Status != "PAID");

            decimal avgBill = AllBills.Count > 0 ? totalRevenue / AllBills.Count : 0;
            // With no revenue the rate shows 100 rather than dividing by zero. For example, 250
            // collected of 1000 gives 25, shown as "25%".
            decimal collectionRate = totalRevenue > 0 ? (totalCollected / totalRevenue) * 100 : 100;

            TotalBillsText.Text = AllBills.Count.ToString();
            FilteredBillsSubText.Text = $"{paidCount} paid • {pendingCount} pending";

            CollectedText.Text = $"₹ {totalCollected:N2}";
            CollectionRateSubText.Text = $"{Math.Min(100m, collectionRate):0.#}% recovery rate";

            TotalRevenueText.Text = $"₹ {totalRevenue:N2}";
            AvgBillSubText.Text = $"Avg Invoice: ₹ {avgBill:N2}";

            PendingText.Text = $"₹ {totalPending:N2}";
            PendingCountSubText.Text = $"{pendingCount} bills awaiting payment";
        }

        // -----------------------------------------------------------
        // MODERN FILTER & SEARCH CONTROLS
        // -----------------------------------------------------------
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged can fire while XAML is still loading, before the placeholder element
            // exists.
            if (SearchPlaceholder != null)
            {
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Filtering is skipped until initialization finishes, because the other filter
            // controls it reads may not exist yet.
            if (IsInitialized) FilterBills();
        }

        private void FilterCriteria_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsInitialized) FilterBills();
        }

        private void DateRangeFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!IsInitialized) return;

            // The combo box item's text is the filter key; FilterBills compares it against the
            // same strings.
            string dateFilter = (DateRangeFilterBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All Dates";
            CustomDateRow.Visibility = dateFilter == "Custom Range" ? Visibility.Visible : Visibility.Collapsed;

            FilterBills();
        }

        private void CustomDates_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsInitialized) FilterBills();
        }

        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment may set off its own filter pass through the change handlers; the
            // last FilterBills call makes sure the final state is applied once all controls are
            // reset.
            SearchBox.Text = string.Empty;
            StatusFilterBox.SelectedIndex = 0;
            DateRangeFilterBox.SelectedIndex = 0;
            FromDatePicker.SelectedDate = null;
            ToDatePicker.SelectedDate = null;

            FilterBills();
        }

        /// <summary>
        /// Applies status, search text and date range together, since a bill must pass all three,
        /// then refills Bills and updates the footer totals for the matching rows.
        /// </summary>
        private void FilterBills()
        {
            // Null-conditional reads let this run even if a control has not been created yet,
            // falling back to the "show everything" values.
            string searchText = SearchBox?.Text?.Trim().ToLower() ?? "";
            string statusFilter = (StatusFilterBox?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All Status";
            string dateFilter = (DateRangeFilterBox?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All Dates";

            DateTime today = DateTime.Today;

            var filtered = AllBills.Where(b =>
            {
                // Status check
                bool matchesStatus = statusFilter switch
                {
                    "All Status" => true,
                    "Paid"    => b.Status == "PAID",
                    "Unpaid"  => b.Status == "UNPAID",
                    "Partial" => b.Status == "PARTIAL",
                    _         => false
                };

                // Search check (Invoice ID, customer name, phone, or item names)
                bool matchesSearch = string.IsNullOrEmpty(searchText) ||
                    (b.BillNumber?.ToLower().Contains(searchText) ?? false) ||
                    (b.CustomerName?.ToLower().Contains(searchText) ?? false) ||
                    (b.CustomerPhone?.ToLower().Contains(searchText) ?? false) ||
                    b.Items.Any(i => (i.Description?.ToLower().Contains(searchText) ?? false));

                // Date range check
                bool matchesDate = true;
                // The date rules compare calendar days only. "Last 7 Days" keeps anything on or
                // after today minus seven days, which spans eight calendar days including today,
                // and also keeps future-dated bills.
                if (dateFilter == "Today")
                {
                    matchesDate = b.BillDate.Date == today;
                }
                else if (dateFilter == "Last 7 Days")
                {
                    matchesDate = b.BillDate.Date >= today.AddDays(-7);
                }
                else if (dateFilter == "This Month")
                {
                    matchesDate = (b.BillDate.Year == today.Year && b.BillDate.Month == today.Month);
                }
                else if (dateFilter == "Custom Range")
                {
                    // Either bound may be left empty. Both bounds are inclusive, so picking the
                    // same day for From and To shows that day's bills.
                    if (FromDatePicker.SelectedDate.HasValue && b.BillDate.Date < FromDatePicker.SelectedDate.Value.Date)
                        matchesDate = false;
                    if (ToDatePicker.SelectedDate.HasValue && b.BillDate.Date > ToDatePicker.SelectedDate.Value.Date)
                        matchesDate = false;
                }

                return matchesStatus && matchesSearch && matchesDate;
            }).ToList();

            // Refilling the bound collection drops the grid's current selection.
            Bills.Clear();
            foreach (var b in filtered)
                Bills.Add(b);

            // The footer may not exist yet during initialization; its totals cover only the
            // filtered bills.
            if (FooterSummaryText != null)
            {
                decimal totalFilteredRevenue = filtered.Sum(x => x.GrandTotal);
                decimal totalFilteredBalance = filtered.Sum(x => x.Balance);
                FooterSummaryText.Text = $"Showing {filtered.Count} of {AllBills.Count} bills  •  Total: ₹{totalFilteredRevenue:N2}  •  Due: ₹{totalFilteredBalance:N2}";
            }
        }

        // -----------------------------------------------------------
        // INVOICE SELECTIONAL INSPECTOR LOGIC
        // -----------------------------------------------------------
        private void BillsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Null when the grid loses its selection, for example after FilterBills clears Bills,
            // which resets the inspector.
            BillViewModel selectedBill = BillsGrid.SelectedItem as BillViewModel;
            UpdateInspector(selectedBill);
        }

        private void UpdateInspector(BillViewModel vm)
        {
            // Placeholder state shown when nothing is selected or the list is empty.
            if (vm == null)
            {
                InspectorInitialsText.Text = "🧾";
                InspectorBillNoText.Text = "Select an Invoice";
                InspectorCustomerText.Text = "Click any row on the left";
                InspectorStatusText.Text = "—";
                InspectorStatusBadge.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#F1F5F9");
                InspectorStatusText.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#475569");
                InspectorDateText.Text = "—";
                InspectorPhoneText.Text = "—";
                InspectorAddressText.Text = "—";
                InspectorTotalText.Text = "₹ 0.00";
                InspectorPaidText.Text = "₹ 0.00";
                InspectorDueText.Text = "₹ 0.00";
                InspectorItemsHeader.Text = "Invoice Line Items (0)";
                InspectorItemsGrid.ItemsSource = null;
                return;
            }

            // Set inspector details
            InspectorInitialsText.Text = string.IsNullOrWhiteSpace(vm.CustomerName) ? "W" : vm.CustomerName.Trim()[0].ToString().ToUpper();
            // Fills the panel from the view model; the phone and address fall back to placeholder
            // text when blank.
            InspectorBillNoText.Text = vm.BillNumber;
            InspectorCustomerText.Text = vm.CustomerName;
            InspectorDateText.Text = vm.BillDate.ToString("dd MMM yyyy");
            InspectorPhoneText.Text = string.IsNullOrWhiteSpace(vm.CustomerPhone) ? "—" : vm.CustomerPhone;
            InspectorAddressText.Text = string.IsNullOrWhiteSpace(vm.CustomerAddress) ? "No address recorded" : vm.CustomerAddress;

            InspectorStatusText.Text = vm.Status;
            // StatusBackground and StatusColor must be colour strings that BrushConverter can
            // parse, or this throws.
            InspectorStatusBadge.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(vm.StatusBackground);
            InspectorStatusText.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(vm.StatusColor);

            InspectorTotalText.Text = $"₹ {vm.GrandTotal:N2}";
            InspectorPaidText.Text = $"₹ {vm.PaidAmount:N2}";
            InspectorDueText.Text = $"₹ {vm.Balance:N2}";

            InspectorItemsHeader.Text = $"Invoice Line Items ({vm.Items.Count})";
            // Binds directly to the bill's item collection, so the header count and the grid show
            // the same items.
            InspectorItemsGrid.ItemsSource = vm.Items;
        }

        // -----------------------------------------------------------
        // RECORD PAYMENT MODAL SYSTEM
        // -----------------------------------------------------------
        private void MarkPaid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Row buttons carry the row's BillViewModel as their DataContext, which is how the
                // clicked bill is found.
                if (sender is System.Windows.Controls.Button btn && btn.DataContext is BillViewModel vm)
                {
                    OpenPaymentModal(vm);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}");
            }
        }

        private void InspectorRecordPayment_Click(object sender, RoutedEventArgs e)
        {
            // The inspector buttons act on the grid selection instead of a row DataContext.
            if (BillsGrid.SelectedItem is BillViewModel vm)
            {
                OpenPaymentModal(vm);
            }
            else
            {
                MessageBox.Show("Please select a bill from the table first.", "Select Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens the overlay for one bill and remembers it in _activePaymentBill for the other
        /// modal handlers. The amount is prefilled with the full total and selected, so typing
        /// replaces it.
        /// </summary>
        private void OpenPaymentModal(BillViewModel vm)
        {
            _activePaymentBill = vm;

            PaymentModalTitle.Text = "Record Payment • " + vm.BillNumber;
            PaymentModalCustomerText.Text = vm.CustomerName;
            PaymentModalTotalText.Text = $"₹{vm.GrandTotal:N2}";
            PaymentModalAlreadyPaidText.Text = $"₹{vm.PaidAmount:N2}";
            PaymentModalDueText.Text = $"₹{vm.Balance:N2}";

            // Pre-fill input with the full invoice amount for fast recording
            PaymentAmountInput.Text = vm.GrandTotal.ToString("0.00");

            // Focus and SelectAll come after the overlay is made visible, since a collapsed
            // control cannot take focus.
            PaymentModalOverlay.Visibility = Visibility.Visible;
            PaymentAmountInput.Focus();
            PaymentAmountInput.SelectAll();
        }

        /// <summary>
        /// Resets the amount to the full total; the TextChanged handler then refreshes the preview.
        /// </summary>
        private void SetFullPaymentAmount_Click(object sender, RoutedEventArgs e)
        {
            if (_activePaymentBill != null)
            {
                PaymentAmountInput.Text = _activePaymentBill.GrandTotal.ToString("0.00");
            }
        }

        private void PaymentAmountInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The preview also runs when the prefill sets the text, and during loading before the
            // preview text exists.
            if (_activePaymentBill == null || PaymentRemainingPreviewText == null) return;

            if (decimal.TryParse(PaymentAmountInput.Text.Trim(), out decimal inputAmt))
            {
                // The entered amount is treated as the total paid, not an extra payment. For
                // example, a total of 1200 with 500 entered shows 700, and 1500 entered shows 0.
                decimal newBalance = _activePaymentBill.GrandTotal - inputAmt;
                if (newBalance < 0) newBalance = 0;
                PaymentRemainingPreviewText.Text = $"New Remaining Balance: ₹{newBalance:N2}";
            }
            else
            {
                PaymentRemainingPreviewText.Text = "Enter a valid numeric amount";
            }
        }

        private void ConfirmPayment_Click(object sender, RoutedEventArgs e)
        {
            if (_activePaymentBill == null) return;

            // Zero is accepted and negative amounts are refused; there is no upper limit, so an
            // amount above the total is stored as entered.
            if (!decimal.TryParse(PaymentAmountInput.Text.Trim(), out decimal paymentAmount) || paymentAmount < 0)
            {
                MessageBox.Show("Please enter a valid payment amount.", "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Replaces PaidAmount outright, matching the preview's reading of the input as the
            // total paid so far.
            _activePaymentBill.PaidAmount = paymentAmount;

            // Save JSON, then upload online when online mode is enabled.
            SaveBill(_activePaymentBill);

            // Close modal & refresh UI
            string billNo = _activePaymentBill.BillNumber;
            // billNo is taken before clearing the active bill because LoadBills replaces every
            // view model.
            PaymentModalOverlay.Visibility = Visibility.Collapsed;
            _activePaymentBill = null;

            // The bill is found again by number, since the old view model object is no longer in
            // the list; if the current filter hides it, nothing is selected.
            LoadBills(); // Reloads and recalculates summaries

            // Re-select the updated bill in grid
            var updatedItem = Bills.FirstOrDefault(b => b.BillNumber == billNo);
            if (updatedItem != null)
            {
                BillsGrid.SelectedItem = updatedItem;
            }
        }

        private void ClosePaymentModal_Click(object sender, RoutedEventArgs e)
        {
            PaymentModalOverlay.Visibility = Visibility.Collapsed;
            _activePaymentBill = null;
        }

        // -----------------------------------------------------------
        // WHATSAPP SHARING ACTION
        // -----------------------------------------------------------
        private void InspectorWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            // Sharing uses the grid selection; with none, the user is told to pick one first.
            BillViewModel vm = BillsGrid.SelectedItem as BillViewModel;
            if (vm == null)
            {
                MessageBox.Show("Please select an invoice first.", "Select Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The asterisks are WhatsApp bold markers. The text is built before the phone check,
            // so it is the same with or without a number.
            string message = $"Hello {vm.CustomerName},\n\n" +
                             $"Here are your invoice details from *Bill Book*:\n" +
                             $"• Invoice No: *{vm.BillNumber}*\n" +
                             $"• Date: {vm.BillDate:dd/MM/yyyy}\n" +
                             $"• Grand Total: ₹{vm.GrandTotal:N2}\n" +
                             $"• Paid: ₹{vm.PaidAmount:N2}\n" +
                             $"• *Balance Due: ₹{vm.Balance:N2}*\n\n" +
                             $"Thank you for your business!";

            // Keeps only digits, so spaces, dashes, brackets and a leading + are removed; a null
            // phone becomes an empty string.
            string cleanPhone = new string((vm.CustomerPhone ?? "").Where(char.IsDigit).ToArray());
            // Only exactly ten digits gain the prefix: ten digits become twelve, while numbers
            // that already carry a country code are left as they are.
            if (cleanPhone.Length == 10) cleanPhone = "91" + cleanPhone; // Auto-add India country code prefix

            // The message has to be escaped as a URL query value because it contains newlines,
            // bullets and the rupee sign.
            string escapedMsg = Uri.EscapeDataString(message);
            // With no digits at all, the link opens a chat with only the text, so the user picks a
            // contact.
            string waUrl = string.IsNullOrEmpty(cleanPhone) 
                           ? $"https://api.whatsapp.com/send?text={escapedMsg}"
                           : $"https://api.whatsapp.com/send?phone={cleanPhone}&text={escapedMsg}";

            try
            {
                // UseShellExecute hands the URL to the system's default handler instead of
                // treating it as an executable path.
                Process.Start(new ProcessStartInfo { FileName = waUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open WhatsApp: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -----------------------------------------------------------
        // OPEN/EDIT BILL
        // -----------------------------------------------------------
        private void EditBill_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button btn && btn.DataContext is BillViewModel vm)
                {
                    OpenBillForEdit(vm);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}");
            }
        }

        private void InspectorEdit_Click(object sender, RoutedEventArgs e)
        {
            if (BillsGrid.SelectedItem is BillViewModel vm)
            {
                OpenBillForEdit(vm);
            }
        }

        private void BillsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BillsGrid.SelectedItem is BillViewModel vm)
            {
                OpenBillForEdit(vm);
            }
        }

        /// <summary>
        /// Hands the bill's file path to the editor and swaps windows; this window closes, so the
        /// bill list is rebuilt when the user returns.
        /// </summary>
        private void OpenBillForEdit(BillViewModel vm)
        {
            // Pass the file path so CreateBillWindow opens the same bill
            CreateBillWindow createWindow = new CreateBillWindow(vm.FilePath);
            // The new window becomes the application's main window before this one closes.
            Application.Current.MainWindow = createWindow;
            createWindow.Show();
            Close();
        }

        // -----------------------------------------------------------
        // DELETE BILL
        // -----------------------------------------------------------
        private async void DeleteBill_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button btn && btn.DataContext is BillViewModel vm)
                {
                    // The extra line appears only in online mode, where local removal depends on
                    // the server's answer.
                    var result = MessageBox.Show(
                        $"Are you sure you want to delete Bill {vm.BillNumber}?\n\n" +
                        $"Customer: {vm.CustomerName}\n" +
                        $"Amount: ₹{vm.GrandTotal:N2}\n\n" +
                        (CloudSyncService.IsOnlineEnabled() ? "The server must confirm deletion before this device copy is removed.\n\n" : "") +
                        "This action cannot be undone!",
                        "Delete Bill",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
                    );

                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // False means the server did not confirm, so the local file was left
                            // in place.
                            if (!await DeleteBillAndLocalCopyAsync(vm))
                            {
                                MessageBox.Show(
                                    $"Bill {vm.BillNumber} was NOT removed from this device because the online server did not confirm deletion.\n\nCheck your connection, account sign-in, and %AppData%\\BillBook\\sync_error.log, then try again.",
                                    "Deletion Not Confirmed",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                return;
                            }

                            // Reloads from disk so the deleted bill disappears and the cards are
                            // recalculated.
                            LoadBills();
                            MessageBox.Show(
                                $"Bill {vm.BillNumber} was deleted{(CloudSyncService.IsOnlineEnabled() ? " from the online account and this device" : " from this device")}.",
                                "Bill Deleted",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error deleting bill: " + ex.Message, "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when the local copy is gone or already absent. Any server step must
        /// succeed first; exceptions from the service or File.Delete go to the caller.
        /// </summary>
        private async Task<bool> DeleteBillAndLocalCopyAsync(BillViewModel vm)
        {
            if (vm == null) return false;

            bool onlineEnabled = CloudSyncService.IsOnlineEnabled();
            // The server call is skipped only when online mode is on, the status is known, and the
            // bill is local only. If the status is unknown, a local-only bill is still sent to the
            // server, because it may well exist there.
            bool shouldDeleteRemote = onlineEnabled && !(_onlineStatusKnown && vm.IsLocalOnly);

            // Online server is authoritative. Do not delete the local copy unless
            // the server confirms that deletion succeeded.
            if (shouldDeleteRemote)
            {
                bool deletedOnline = await CloudSyncService.DeleteBillOnlineAsync(vm.BillNumber);
                if (!deletedOnline) return false;
                // Drops the number from the set so later reloads do not mark a bill as online
                // after it has been deleted from the server.
                _remoteBillNumbers.Remove(vm.BillNumber);
            }

            // A file that has already vanished still counts as success.
            if (File.Exists(vm.FilePath))
                File.Delete(vm.FilePath);

            return true;
        }

        // -----------------------------------------------------------
        // EXPORT CSV SPREADSHEET EXPORT
        // -----------------------------------------------------------
        private void ExportExcelCsv_Click(object sender, RoutedEventArgs e)
        {
            // Exports the filtered rows in Bills, not AllBills, so the file matches what the grid
            // shows.
            if (Bills.Count == 0)
            {
                MessageBox.Show("No bills available to export.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The name has minute resolution, so a second export within the same minute
                // overwrites the first.
                string csvPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"Bills_Ledger_{DateTime.Now:yyyyMMdd_HHmm}.csv");

                StringBuilder sb = new StringBuilder();
                // Column order in the header must match the field order in each row below.
                sb.AppendLine("Bill Number,Date,Customer Name,Phone,Items Count,Grand Total,Paid Amount,Balance Due,Status");

                foreach (var b in Bills)
                {
                    // Only the customer name is wrapped in quotes, with inner quotes doubled as
                    // CSV requires; the other fields are written as they are.
                    string escapedCustomerName = "\"" + (b.CustomerName ?? "").Replace("\"", "\"\"") + "\"";
                    sb.AppendLine($"{b.BillNumber},{b.BillDate:dd/MM/yyyy},{escapedCustomerName},{b.CustomerPhone},{b.Items.Count},{b.GrandTotal:0.00},{b.PaidAmount:0.00},{b.Balance:0.00},{b.Status}");
                }

                // Encoding.UTF8 writes a byte order mark at the start of the file, ahead of the
                // text, including the header.
                File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);

                var res = MessageBox.Show($"Excel CSV exported to Desktop:\n{csvPath}\n\nOpen file now?", "CSV Exported", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (res == MessageBoxResult.Yes)
                {
                    Process.Start(new ProcessStartInfo { FileName = csvPath, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error exporting CSV: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -----------------------------------------------------------
        // EXPORT SINGLE BILL TO PDF (PREMIUM DESIGN)
        // -----------------------------------------------------------
        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button btn && btn.DataContext is BillViewModel vm)
                {
                    ExportSingleBillPdf(vm);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}");
            }
        }

        private void InspectorPdf_Click(object sender, RoutedEventArgs e)
        {
            if (BillsGrid.SelectedItem is BillViewModel vm)
            {
                ExportSingleBillPdf(vm);
            }
        }

        private void ExportSingleBillPdf(BillViewModel vm)
        {
            try
            {
                // The file is named after the bill number and written to the Desktop;
                // GeneratePdfForBill does the drawing.
                string pdfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), vm.BillNumber + ".pdf");
                GeneratePdfForBill(vm, pdfPath);

                var res = MessageBox.Show($"PDF exported successfully to:\n{pdfPath}\n\nDo you want to open it?", "Export Complete", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (res == MessageBoxResult.Yes)
                {
                    Process.Start(new ProcessStartInfo { FileName = pdfPath, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error exporting PDF: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Draws the invoice top to bottom with y as a running cursor in points, adding pages when
        /// the item list runs low on space, and saves to filePath. The totals go on whichever page
        /// is current when the items end.
        /// </summary>
        private void GeneratePdfForBill(BillViewModel vm, string filePath)
        {
            PdfDocument pdfDoc = new PdfDocument();
            PdfPage page = pdfDoc.AddPage();
            XGraphics gfx = XGraphics.FromPdfPage(page);

            // Unicode encoding with the full font embedded lets non-ASCII text such as the rupee
            // sign show up in the PDF.
            var options = new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode, PdfSharp.Pdf.PdfFontEmbedding.EmbedCompleteFontFile);
            XFont titleFont = new XFont("Segoe UI", 20, XFontStyleEx.Bold, options);
            XFont headerFont = new XFont("Segoe UI", 10.5, XFontStyleEx.Bold, options);
            XFont bodyFont = new XFont("Segoe UI", 9.5, XFontStyleEx.Regular, options);

            double margin = 40;
            double y = margin;
            // Usable width between left and right margins; the right-hand columns are placed by
            // subtracting fixed offsets from margin + width.
            double width = page.Width.Point - (margin * 2);

            // Header Accent Border
            XPen orangePen = new XPen(XColor.FromArgb(247, 110, 13), 3.0);
            gfx.DrawLine(orangePen, margin, y, margin + width, y);
            y += 12;

            // Title Header
            XSolidBrush orangeBrush = new XSolidBrush(XColor.FromArgb(247, 110, 13));
            // XRect overloads position text by its top edge, while the plain x,y overloads below
            // place the baseline at y, so the y steps differ between the two styles.
            gfx.DrawString("TAX INVOICE", titleFont, orangeBrush, new XRect(margin, y, width, 30), XStringFormats.TopLeft);
            gfx.DrawString("Status: " + vm.Status, headerFont, XBrushes.DarkSlateGray, new XRect(margin, y + 6, width, 20), XStringFormats.TopRight);
            y += 38;

            // Details Layout
            gfx.DrawString("Invoice No: " + vm.BillNumber, headerFont, XBrushes.Black, margin, y);
            gfx.DrawString($"Date: {vm.BillDate:dd/MM/yyyy}", headerFont, XBrushes.Black, margin + width - 140, y);
            y += 20;

            gfx.DrawString("Customer: " + vm.CustomerName, bodyFont, XBrushes.Black, margin, y);
            if (!string.IsNullOrWhiteSpace(vm.CustomerPhone))
                gfx.DrawString("Phone: " + vm.CustomerPhone, bodyFont, XBrushes.Black, margin + width - 140, y);
            y += 22;

            // Items Table Header Background
            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(241, 245, 249)), margin, y, width, 24);

            gfx.DrawString("ITEM DESCRIPTION", headerFont, XBrushes.Black, margin + 8, y + 16);
            gfx.DrawString("QTY", headerFont, XBrushes.Black, margin + width - 190, y + 16);
            gfx.DrawString("RATE", headerFont, XBrushes.Black, margin + width - 130, y + 16);
            gfx.DrawString("AMOUNT", headerFont, XBrushes.Black, margin + width - 60, y + 16);
            y += 28;

            // Items List
            foreach (var item in vm.Items)
            {
                // Starts a new page when fewer than 120 points remain; for a page 842 points tall,
                // that happens once y passes 722. The column header row is not redrawn on later
                // pages.
                if (y > page.Height.Point - 120)
                {
                    page = pdfDoc.AddPage();
                    // Drawing continues on the new page through a new graphics object, with the
                    // cursor back at the top margin.
                    gfx = XGraphics.FromPdfPage(page);
                    y = margin;
                }

                gfx.DrawString(item.Description ?? "", bodyFont, XBrushes.Black, margin + 8, y + 12);
                gfx.DrawString(item.Quantity.ToString(), bodyFont, XBrushes.Black, margin + width - 185, y + 12);
                gfx.DrawString($"₹{item.Price:N2}", bodyFont, XBrushes.Black, margin + width - 130, y + 12);
                gfx.DrawString($"₹{item.Total:N2}", bodyFont, XBrushes.Black, margin + width - 60, y + 12);
                y += 20;

                // A faint rule under each row, drawn after y moves past the row's text.
                gfx.DrawLine(XPens.WhiteSmoke, margin, y, margin + width, y);
            }

            y += 16;
            gfx.DrawLine(XPens.LightGray, margin, y, margin + width, y);
            y += 18;

            // Totals Section
            gfx.DrawString($"Grand Total: ₹{vm.GrandTotal:N2}", headerFont, XBrushes.Black, margin + width - 170, y);
            y += 20;

            gfx.DrawString($"Paid Amount: ₹{vm.PaidAmount:N2}", bodyFont, new XSolidBrush(XColor.FromArgb(4, 120, 87)), margin + width - 170, y);
            y += 20;

            gfx.DrawString($"Balance Due: ₹{vm.Balance:N2}", headerFont, new XSolidBrush(XColor.FromArgb(220, 38, 38)), margin + width - 170, y);

            // Nothing is written to disk until this point; an exception earlier means no file is
            // created.
            pdfDoc.Save(filePath);
        }

        // -----------------------------------------------------------
        // EXPORT ALL FILTERED BILLS TO PDF
        // -----------------------------------------------------------
        private void ExportAllPdf_Click(object sender, RoutedEventArgs e)
        {
            if (Bills.Count == 0)
            {
                MessageBox.Show("No bills to export!", "No Bills", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The count and the export both use the filtered Bills list.
            if (MessageBox.Show($"Export all {Bills.Count} filtered bills to PDF?\n\nPDFs will be saved to Desktop/BillExports folder.",
                "Export All", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    string exportFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "BillExports");
                    Directory.CreateDirectory(exportFolder);

                    int exportedCount = 0;
                    // One failing bill stops the loop and goes to the catch; PDFs written before
                    // it stay in the folder.
                    foreach (var b in Bills)
                    {
                        string pdfPath = Path.Combine(exportFolder, b.BillNumber + ".pdf");
                        GeneratePdfForBill(b, pdfPath);
                        exportedCount++;
                    }

                    MessageBox.Show($"{exportedCount} PDFs exported to:\n{exportFolder}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Opens the folder in the shell once the message box is closed.
                    Process.Start(new ProcessStartInfo { FileName = exportFolder, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error exporting: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // -----------------------------------------------------------
        // DELETE PAID BILLS
        // -----------------------------------------------------------
        private async void DeletePaidBills_Click(object sender, RoutedEventArgs e)
        {
            // Uses AllBills, so every paid bill is deleted whatever the current filter.
            var paidBills = AllBills.Where(b => b.Status == "PAID").ToList();

            if (paidBills.Count == 0)
            {
                MessageBox.Show("No paid bills to delete!", "No Paid Bills", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool onlineEnabled = CloudSyncService.IsOnlineEnabled();
            if (MessageBox.Show(
                $"Are you sure you want to delete {paidBills.Count} paid bills?\n\n" +
                (onlineEnabled ? "Each online bill will be deleted from the server first. A bill is kept on this device if the server does not confirm deletion.\n\n" : "") +
                "This action cannot be undone!",
                "Delete Paid Bills", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            int deletedCount = 0;
            var failedBills = new List<string>();
            // Bills are deleted one at a time, each waiting for its own server confirmation; a
            // failure is recorded and the loop carries on.
            foreach (var bill in paidBills)
            {
                try
                {
                    bool deleted = await DeleteBillAndLocalCopyAsync(bill);
                    if (deleted) deletedCount++;
                    else failedBills.Add(bill.BillNumber);
                }
                catch (Exception ex)
                {
                    // An exception is recorded along with its message, and counted as a failure
                    // the same way as an unconfirmed deletion.
                    failedBills.Add(bill.BillNumber + " (" + ex.Message + ")");
                }
            }

            // Reloads once after the loop rather than after each bill.
            LoadBills(); // Refresh list
            string summary = $"Deleted {deletedCount} of {paidBills.Count} paid bills.";
            if (failedBills.Count > 0)
            {
                // At most 20 failures are listed, followed by "..." when there are more.
                summary += "\n\nThese bills were kept on this device because deletion was not confirmed:\n" + string.Join("\n", failedBills.Take(20)) + (failedBills.Count > 20 ? "\n..." : "") + "\n\nCheck %AppData%\\BillBook\\sync_error.log and retry.";
            }
            MessageBox.Show(summary, failedBills.Count == 0 ? "Delete Complete" : "Some Bills Were Not Deleted", MessageBoxButton.OK, failedBills.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Fetches the server's bill numbers, stores them as the known online set, pulls down
        /// remote invoices and reloads. Offline mode or a null listing leaves the status unknown,
        /// so no bill is flagged as missing online. showErrors decides whether results and failures
        /// are shown.
        /// </summary>
        private async Task RefreshOnlineInvoiceStateAsync(bool showErrors)
        {
            // All of this runs on the UI thread, so a plain flag is enough to drop a second click
            // while the first refresh is still awaiting.
            if (_refreshInProgress) return;
            _refreshInProgress = true;
            try
            {
                // Marks the status as unknown and reloads so earlier online marks are cleared.
                if (!CloudSyncService.IsOnlineEnabled())
                {
                    _onlineStatusKnown = false;
                    LoadBills();
                    if (showErrors)
                    {
                        MessageBox.Show("Online mode is not enabled. Local invoices are shown without online-status checks.", "Offline Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }

                // Verify every local file against the server before presenting
                // status. A null result means the state is unknown, not missing.
                var remote = await CloudSyncService.GetRemoteBillNumbersAsync();
                if (remote == null)
                {
                    _onlineStatusKnown = false;
                    LoadBills();
                    if (showErrors)
                    {
                        MessageBox.Show("Could not verify invoices on the server. No invoices were marked as missing online. Check your connection and sync_error.log.", "Online Check Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }

                // The old set is replaced, not merged, so numbers no longer on the server stop
                // counting as online.
                _remoteBillNumbers = new HashSet<string>(remote, StringComparer.OrdinalIgnoreCase);
                _onlineStatusKnown = true;

                // Download missing remote invoices into the local queue, then reload.
                await CloudSyncService.FetchAndSyncRemoteBillsAsync();
                // Runs after the remote download so downloaded invoices are included and stamped
                // with the new set.
                LoadBills();

                if (showErrors)
                {
                    // Counted after LoadBills, so it reflects the newly applied online set.
                    int localOnly = AllBills.Count(b => b.IsLocalOnly);
                    MessageBox.Show($"Online invoice check completed.\n\nOnline invoices: {_remoteBillNumbers.Count}\nLocal-only invoices: {localOnly}", "Invoice Sync Status", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // During the silent startup check, exceptions are swallowed and the local list
                // stays as last loaded.
                if (showErrors)
                {
                    MessageBox.Show($"Could not refresh online invoices: {ex.Message}", "Refresh Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Cleared in finally so an exception cannot block later refreshes.
                _refreshInProgress = false;
            }
        }

        // -----------------------------------------------------------
        // REFRESH BILLS
        // -----------------------------------------------------------
        private async void RefreshBills_Click(object sender, RoutedEventArgs e)
        {
            // The manual refresh shows every outcome, unlike the silent check on load.
            await RefreshOnlineInvoiceStateAsync(true);
        }

        private void RecoverLocalBill_Click(object sender, RoutedEventArgs e)
        {
            // Writes the row's data back to its own file path, then reloads.
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is BillViewModel vm)) return;

            try
            {
                // Recreates the folder in case it was removed, since writing the file would fail
                // without it.
                Directory.CreateDirectory(BillsFolder);
                var data = vm.ToBillData();
                File.WriteAllText(vm.FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                MessageBox.Show(
                    $"Invoice {vm.BillNumber} has been recovered to this device. It is still marked LOCAL ONLY because it is not present on the server. Use Upload Online to restore it to your online account.",
                    "Local Invoice Recovered",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                LoadBills();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not recover the local invoice: {ex.Message}", "Recovery Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void UploadLocalBillOnline_Click(object sender, RoutedEventArgs e)
        {
            // The upload needs online mode; otherwise the user is told and nothing is written.
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is BillViewModel vm)) return;
            if (!CloudSyncService.IsOnlineEnabled())
            {
                MessageBox.Show("Enable online mode and sign in before uploading this invoice.", "Online Mode Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"Upload local invoice {vm.BillNumber} to your online account?\n\nCustomer: {vm.CustomerName}\nTotal: ₹{vm.GrandTotal:N2}\n\nThis will create the invoice online; it will not delete the local copy.",
                "Upload Invoice Online",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // Save local edits before uploading so the upload payload matches this row.
                var data = vm.ToBillData();
                // Writes the row to disk before uploading, so the local file matches what is sent
                // even if the upload fails.
                Directory.CreateDirectory(BillsFolder);
                File.WriteAllText(vm.FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));

                // A local-only invoice is created online; the local copy is kept either way.
                bool uploaded = await CloudSyncService.SaveOrUpdateBillOnlineAsync(data, isEdit: false);
                // On failure the local file written above is kept, and the online set is left
                // unchanged.
                if (!uploaded)
                {
                    MessageBox.Show(
                        $"Invoice {vm.BillNumber} remains safely stored on this device, but the server did not confirm the upload. Check %AppData%\\BillBook\\sync_error.log.",
                        "Upload Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Adds the number locally instead of querying the server again, so LoadBills marks
                // this bill as online at once.
                _remoteBillNumbers.Add(vm.BillNumber);
                _onlineStatusKnown = true;
                LoadBills();
                MessageBox.Show(
                    $"Invoice {vm.BillNumber} was uploaded successfully and is now marked online.",
                    "Upload Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Upload failed: {ex.Message}", "Upload Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -----------------------------------------------------------
        // NAVIGATION BUTTONS
        // -----------------------------------------------------------
        private void GoToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // Same window swap as the editor: the new window becomes the main window before this
            // one closes.
            Dashboard dashboard = new Dashboard();
            Application.Current.MainWindow = dashboard;
            dashboard.Show();
            Close();
        }

        private void CreateNewBill_Click(object sender, RoutedEventArgs e)
        {
            // Opens the editor with no file path, unlike OpenBillForEdit.
            CreateBillWindow createWindow = new CreateBillWindow();
            Application.Current.MainWindow = createWindow;
            createWindow.Show();
            Close();
        }

        // -----------------------------------------------------------
        // SAVE BILL
        // -----------------------------------------------------------
        private void SaveBill(BillViewModel vm)
        {
            try
            {
                Directory.CreateDirectory(BillsFolder);
                // ToBillData turns the view model back into the serializable form that LoadBills
                // reads.
                BillData data = vm.ToBillData();

                File.WriteAllText(
                    vm.FilePath,
                    JsonSerializer.Serialize(data, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    })
                );

                // Task.Run moves the upload off the UI thread; the discard means the caller
                // carries on straight to reloading.
                if (CloudSyncService.IsOnlineEnabled())
                    _ = Task.Run(async () => await CloudSyncService.SaveOrUpdateBillOnlineAsync(data, isEdit: true));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving bill: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
