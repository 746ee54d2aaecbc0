/*
 * Builds a ledger window that merges three stores into one transaction list: invoice JSON files,
 * payment JSON files, and a single cashbook JSON array, all under the user's application data
 * folder. On load, business settings come first, then accounts, then transactions, and
 * RecalculateAll derives per-account balances, per-customer dues and KPI cards from these
 * in-memory lists. ApplyFilters then narrows the ledger and cashbook grids by account, date range,
 * search text, type and status. Every change (adding or deleting a cashbook voucher, payment,
 * invoice or account) saves to disk first, then reloads all transactions, recalculates and
 * re-filters, in that order. Exports write the filtered grids to PDF or CSV.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace Bill_Book_Auto_Calculate
{
    public partial class LedgerWindow : Window
    {
        /// <summary>
        /// Root folder for every file this window reads and writes: the per-user roaming
        /// application data folder plus a BillBook subfolder. Invoices and payments are stored one
        /// JSON file each in their own subfolders, while accounts and cashbook entries are each
        /// kept as a single JSON array file.
        /// </summary>
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook");
        private static readonly string BillsFolder = Path.Combine(AppDataFolder, "Bills");
        private static readonly string PaymentsFolder = Path.Combine(AppDataFolder, "Payments");
        private static readonly string AccountsFile = Path.Combine(AppDataFolder, "accounts.json");
        private static readonly string CashbookFile = Path.Combine(AppDataFolder, "cashbook.json");

        /// <summary>
        /// LedgerEntries is the merged list, newest first, that LoadAllTransactions rebuilds from
        /// bills, payments and cashbook entries. FilteredEntries is the subset bound to LedgerGrid,
        /// refilled by ApplyFilters.
        /// </summary>
        private readonly ObservableCollection<LedgerEntry> LedgerEntries = new ObservableCollection<LedgerEntry>();
        private readonly ObservableCollection<LedgerEntry> FilteredEntries = new ObservableCollection<LedgerEntry>();
        private readonly ObservableCollection<CustomerBalance> CustomerBalances = new ObservableCollection<CustomerBalance>();
        /// <summary>
        /// Holds copies made in FilterCashbookTab, not the objects in AllCashbookEntries, so the
        /// running balances written onto these items never touch the stored vouchers.
        /// </summary>
        private readonly ObservableCollection<CashbookEntry> FilteredCashbookEntries = new ObservableCollection<CashbookEntry>();
        private readonly ObservableCollection<LedgerAccount> Accounts = new ObservableCollection<LedgerAccount>();
        /// <summary>
        /// Accounts is the list saved to accounts.json and bound to the entry combos.
        /// SwitcherAccounts repeats those same objects behind a leading pseudo-account with Id
        /// "ALL". Keeping them apart stops the pseudo-account from being saved or picked as a
        /// deposit account.
        /// </summary>
        private readonly ObservableCollection<LedgerAccount> SwitcherAccounts = new ObservableCollection<LedgerAccount>();
        /// <summary>
        /// Raw records as read from disk. CalculateAccountBalances, UpdateKpiCards and
        /// FilterCashbookTab work from these lists rather than from LedgerEntries.
        /// </summary>
        private readonly List<BillData> AllBills = new List<BillData>();
        private readonly List<PaymentData> AllPayments = new List<PaymentData>();
        /// <summary>
        /// The only copy of cashbook vouchers that SaveCashbookToDisk writes out. It is not
        /// readonly because LoadAllTransactions replaces it with the deserialized list.
        /// </summary>
        private List<CashbookEntry> AllCashbookEntries = new List<CashbookEntry>();
        private BusinessData Business = new BusinessData();
        /// <summary>
        /// Raised around code that changes combo selections or date pickers, so the selection
        /// handlers return at once instead of re-filtering, or rewriting the dates, halfway through
        /// the change. Every place that sets it to true clears it again afterwards.
        /// </summary>
        private bool _suppressFilterEvents = false;

        public LedgerWindow()
        {
            InitializeComponent();

            // The flag is raised before the default selections below are assigned, so the
            // SelectionChanged handlers those assignments fire return early instead of filtering
            // against empty lists.
            Loaded += (_, __) =>
            {
                // Set initial state safely before triggering filtering events
                _suppressFilterEvents = true;

                // Index 1 is "Last 30 Days", which matches the From and To dates set a few lines
                // below. ClearFilters_Click restores the same pair.
                PeriodBox.ItemsSource = new[] { "This Month", "Last 30 Days", "This Quarter", "This Financial Year", "Today", "All Time", "Custom Range" };
                PeriodBox.SelectedIndex = 1;
                TransactionTypeCombo.SelectedIndex = 0;
                PaymentStatusCombo.SelectedIndex = 0;
                CbDatePicker.SelectedDate = DateTime.Today;
                PayDatePicker.SelectedDate = DateTime.Today;
                FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
                ToDatePicker.SelectedDate = DateTime.Today;

                // Link collections to the UI grids
                LedgerGrid.ItemsSource = FilteredEntries;
                CustomerBalanceGrid.ItemsSource = CustomerBalances;
                CashbookGrid.ItemsSource = FilteredCashbookEntries;
                // The same Accounts instance feeds the management grid and both entry combos, so
                // adding or removing an account shows up in all three without rebinding.
                AccountsManageGrid.ItemsSource = Accounts;
                CbAccountCombo.ItemsSource = Accounts;
                PayAccountCombo.ItemsSource = Accounts;
                AccountSwitcherCombo.ItemsSource = SwitcherAccounts;

                // Order matters. GetCurrency reads Business, payment account mapping in
                // LoadAllTransactions reads Accounts, and RecalculateAll reads the lists
                // LoadAllTransactions fills.
                LoadBusiness();
                LoadAccounts();
                LoadAllTransactions();
                RecalculateAll();

                // A single ApplyFilters call, made after all loading is done, fills the ledger and
                // cashbook grids for the first time.
                _suppressFilterEvents = false;
                ApplyFilters();
            };
        }

        #region Data Loading & Accounts

        /// <summary>
        /// Reads business.json into Business. A missing file, a null result or any read or parse
        /// exception gives a fresh BusinessData. A whitespace-only file leaves Business as it was.
        /// The name label falls back to "Your Business" when no name is set.
        /// </summary>
        private void LoadBusiness()
        {
            var path = Path.Combine(AppDataFolder, "business.json");
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(json))
                        Business = JsonSerializer.Deserialize<BusinessData>(json) ?? new BusinessData();
                }
                catch { Business = new BusinessData(); }
            }
            else Business = new BusinessData();

            if (BusinessNameText != null)
                BusinessNameText.Text = string.IsNullOrWhiteSpace(Business.BusinessName) ? "Your Business" : Business.BusinessName;
        }

        /// <summary>
        /// Loads accounts.json into Accounts, keeps the switcher selection by Id, and makes sure
        /// both entry combos have an account selected. It is called on load and from Refresh_Click.
        /// </summary>
        private void LoadAccounts()
        {
            Directory.CreateDirectory(AppDataFolder);
            List<LedgerAccount>? loadedAccounts = null;
            
            if (File.Exists(AccountsFile))
            {
                // Only JsonException takes the backup-and-defaults path. loadedAccounts stays null
                // there, so the block below writes defaults over the file once the copy exists.
                try { loadedAccounts = JsonSerializer.Deserialize<List<LedgerAccount>>(File.ReadAllText(AccountsFile)); }
                catch (JsonException)
                {
                    // As in the inventory, a file that is not valid JSON is kept in a timestamped
                    // backup before the defaults are written over it.
                    File.Copy(AccountsFile, Path.Combine(AppDataFolder, $"accounts_backup_{DateTime.Now:yyyyMMddHHmmss}.json"), overwrite: true);
                }
                catch (Exception ex)
                {
                    // A file that cannot be read now (locked, no access) is not an empty one: the
                    // window goes back to the dashboard before anything is saved over it.
                    MessageBox.Show("The accounts file could not be read: " + ex.Message, "Ledger", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The move to the dashboard is queued on the dispatcher rather than run
                    // inline, so the current handler returns before this window is closed.
                    Dispatcher.InvokeAsync(() => GoToDashboard_Click(this, new RoutedEventArgs()));
                    return;
                }
            }

            // A missing, malformed or empty file is replaced with the three default accounts,
            // which are written back to disk. Because of this the window never starts with no
            // accounts.
            if (loadedAccounts == null || loadedAccounts.Count == 0)
            {
                // Standard defaults
                loadedAccounts = new List<LedgerAccount>
                {
                    new LedgerAccount { Id = "ACC_CASH", Name = "Cash in Hand", Type = "Cash", OpeningBalance = 0m },
                    new LedgerAccount { Id = "ACC_BANK", Name = "Main Bank Account", Type = "Bank Account", OpeningBalance = 0m },
                    new LedgerAccount { Id = "ACC_UPI", Name = "UPI / Merchant Wallet", Type = "UPI / Wallet", OpeningBalance = 0m }
                };
                // The defaults are written at once, so the next load reads them from the file
                // instead of building them again.
                SaveAccountsToDisk(loadedAccounts);
            }

            // Preserve user selection if possible
            string selectedId = (AccountSwitcherCombo.SelectedItem as LedgerAccount)?.Id ?? "ALL";

            // Accounts is cleared and refilled in place, not replaced, because the controls above
            // were given this exact instance as ItemsSource.
            Accounts.Clear();
            foreach (var a in loadedAccounts) Accounts.Add(a);

            RebuildAccountSwitcher(selectedId);

            if (CbAccountCombo.SelectedIndex < 0 && Accounts.Count > 0) CbAccountCombo.SelectedIndex = 0;
            if (PayAccountCombo.SelectedIndex < 0 && Accounts.Count > 0) PayAccountCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Writes the given accounts as indented JSON, creating the folder if needed. Any exception
        /// during the write is caught and dropped, so no message is shown here.
        /// </summary>
        private void SaveAccountsToDisk(IEnumerable<LedgerAccount> accountsToSave)
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                var json = JsonSerializer.Serialize(accountsToSave, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(AccountsFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the switcher list: first the consolidated pseudo-account, then each real
        /// account with a DisplayName that includes its current balance. It then reselects the
        /// requested Id, falling back to the first item (the consolidated one) when the Id is gone,
        /// for example after the selected account was deleted.
        /// </summary>
        private void RebuildAccountSwitcher(string selectAccountId = "ALL")
        {
            string cur = GetCurrency();
            SwitcherAccounts.Clear();

            // Example: with balances 1,000.00, 250.00 and -50.00, totalBalance is 1,200.00 and the
            // label reads "All Accounts (₹1,200.00)" under the default symbol. CurrentBalance must
            // already be current, so this should run after CalculateAccountBalances.
            decimal totalBalance = Accounts.Sum(a => a.CurrentBalance);
            SwitcherAccounts.Add(new LedgerAccount
            {
                Id = "ALL",
                Name = "All Accounts (Consolidated)",
                Type = "All",
                CurrentBalance = totalBalance,
                DisplayName = $"All Accounts ({cur}{totalBalance:N2})"
            });

            foreach (var a in Accounts)
            {
                // This sets DisplayName on the same LedgerAccount objects held in Accounts, so the
                // entry combos see the updated text as well.
                a.DisplayName = $"{a.Name} ({cur}{a.CurrentBalance:N2})";
                SwitcherAccounts.Add(a);
            }

            var target = SwitcherAccounts.FirstOrDefault(a => a.Id == selectAccountId) ?? SwitcherAccounts.FirstOrDefault();
            
            // The selection is set under the flag so AccountSwitcher_SelectionChanged does not
            // run. The badge is refreshed directly on the next line instead.
            _suppressFilterEvents = true;
            AccountSwitcherCombo.SelectedItem = target;
            _suppressFilterEvents = false;

            UpdateActiveAccountHeaderBadge();
        }

        /// <summary>
        /// Shows the selected item's CurrentBalance in the header, using one brush for zero or
        /// positive and another for negative. It does nothing when no item is selected.
        /// </summary>
        private void UpdateActiveAccountHeaderBadge()
        {
            string cur = GetCurrency();
            var target = AccountSwitcherCombo.SelectedItem as LedgerAccount;
            if (target == null) return;

            ActiveAccountBalanceText.Text = $"{cur}{target.CurrentBalance:N2}";
            ActiveAccountBalanceText.Foreground = target.CurrentBalance >= 0
                ? new SolidColorBrush(Color.FromRgb(4, 120, 87))
                : new SolidColorBrush(Color.FromRgb(220, 38, 38));
        }

        /// <summary>
        /// Clears and re-reads all three stores, turning each record into a LedgerEntry. Invoices
        /// go to a "RECEIVABLE" pseudo-account, payments are mapped to a real account, and cashbook
        /// vouchers keep their own account. The combined list is then sorted newest first and the
        /// payment customer list is rebuilt. Accounts must already be loaded.
        /// </summary>
        private void LoadAllTransactions()
        {
            LedgerEntries.Clear();
            AllBills.Clear();
            AllPayments.Clear();
            AllCashbookEntries.Clear();

            // The fallback for unmatched payments is simply the first account in the list,
            // whatever its type.
            string defaultCashAccName = Accounts.FirstOrDefault()?.Name ?? "Cash in Hand";
            string defaultCashAccId = Accounts.FirstOrDefault()?.Id ?? "ACC_CASH";
            // Unreadable invoice and payment files are counted and skipped, so one bad file does
            // not stop the rest from loading.
            int unreadable = 0;

            // 1. Loads Invoices (Sales)
            if (!Directory.Exists(BillsFolder)) Directory.CreateDirectory(BillsFolder);
            foreach (var file in Directory.GetFiles(BillsFolder, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var bill = JsonSerializer.Deserialize<BillData>(json);
                    if (bill == null) continue;

                    AllBills.Add(bill);

                    // Example: BalanceDue 0 gives "Paid". BalanceDue 200 with PaidAmount 50 gives
                    // "Partial". BalanceDue 200 with PaidAmount 0 gives "Pending".
                    string status = bill.BalanceDue <= 0 ? "Paid" : bill.PaidAmount > 0 ? "Partial" : "Pending";

                    // An invoice is debited its GrandTotal and credited what was paid at billing,
                    // so Debit minus Credit on this row equals the amount still owed when
                    // BalanceDue is consistent with the two.
                    LedgerEntries.Add(new LedgerEntry
                    {
                        Date = bill.BillDate,
                        TransactionType = "Invoice",
                        ReferenceNumber = bill.BillNumber ?? Path.GetFileNameWithoutExtension(file),
                        AccountId = "RECEIVABLE",
                        AccountName = "Accounts Receivable",
                        CustomerName = string.IsNullOrWhiteSpace(bill.CustomerName) ? "Walk-in Customer" : bill.CustomerName,
                        Description = $"Invoice #{bill.BillNumber} (Paid at billing: {GetCurrency()}{bill.PaidAmount:0.00})",
                        Debit = bill.GrandTotal,
                        Credit = bill.PaidAmount,
                        Balance = bill.BalanceDue,
                        PaymentStatus = status
                    });
                }
                catch { unreadable++; }
            }

            // 2. Loads standalone Payments
            if (!Directory.Exists(PaymentsFolder)) Directory.CreateDirectory(PaymentsFolder);
            foreach (var file in Directory.GetFiles(PaymentsFolder, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var payment = JsonSerializer.Deserialize<PaymentData>(json);
                    if (payment == null) continue;

                    AllPayments.Add(payment);

                    // Try to map legacy payment method string to account ID
                    var acc = Accounts.FirstOrDefault(a => a.Id == payment.AccountId || a.Name.Equals(payment.AccountName, StringComparison.OrdinalIgnoreCase));
                    string resolvedAccId = acc?.Id ?? ResolveAccountByMethod(payment.PaymentMethod)?.Id ?? defaultCashAccId;
                    string resolvedAccName = acc?.Name ?? ResolveAccountByMethod(payment.PaymentMethod)?.Name ?? defaultCashAccName;

                    LedgerEntries.Add(new LedgerEntry
                    {
                        Date = payment.PaymentDate,
                        TransactionType = "Payment",
                        ReferenceNumber = payment.PaymentId,
                        AccountId = resolvedAccId,
                        AccountName = resolvedAccName,
                        CustomerName = string.IsNullOrWhiteSpace(payment.CustomerName) ? "Unknown" : payment.CustomerName,
                        Description = "Payment received (" + payment.PaymentMethod + ")" +
                                      (string.IsNullOrWhiteSpace(payment.InvoiceNumber) ? "" : " • Inv: " + payment.InvoiceNumber),
                        Debit = 0m,
                        Credit = payment.Amount,
                        Balance = 0m,
                        PaymentStatus = "Received"
                    });
                }
                catch { unreadable++; }
            }
            // A single summary warning covers both folders, so several bad files produce one
            // dialog.
            if (unreadable > 0)
                MessageBox.Show($"{unreadable} saved invoice or payment file(s) could not be read and are left out of the ledger.", "Ledger", MessageBoxButton.OK, MessageBoxImage.Warning);

            // 3. Loads Cashbook Entries
            if (File.Exists(CashbookFile))
            {
                try
                {
                    var json = File.ReadAllText(CashbookFile);
                    var entries = JsonSerializer.Deserialize<List<CashbookEntry>>(json);
                    // A JSON null leaves the list emptied by the Clear above, so the window works
                    // with no vouchers.
                    if (entries != null) AllCashbookEntries = entries;
                }
                catch (JsonException)
                {
                    // The malformed file is copied to a timestamped backup, and the in-memory list
                    // starts empty. It is not written back until the next SaveCashbookToDisk.
                    File.Copy(CashbookFile, Path.Combine(AppDataFolder, $"cashbook_backup_{DateTime.Now:yyyyMMddHHmmss}.json"), overwrite: true);
                    AllCashbookEntries = new List<CashbookEntry>();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The cashbook file could not be read: " + ex.Message, "Ledger", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The move to the dashboard is queued. The list is still set to empty so the
                    // code after this block runs on a defined value until the window closes.
                    Dispatcher.InvokeAsync(() => GoToDashboard_Click(this, new RoutedEventArgs()));
                    AllCashbookEntries = new List<CashbookEntry>();
                }
            }

            foreach (var c in AllCashbookEntries)
            {
                // Only FlowType "Income" (any case) counts as income here. Every other value
                // becomes an "Expense (Debit)" row.
                bool isIncome = c.FlowType.Equals("Income", StringComparison.OrdinalIgnoreCase);
                LedgerEntries.Add(new LedgerEntry
                {
                    Date = c.Date,
                    TransactionType = isIncome ? "Income (Credit)" : "Expense (Debit)",
                    ReferenceNumber = c.EntryId,
                    AccountId = c.AccountId,
                    AccountName = c.AccountName,
                    CustomerName = string.IsNullOrWhiteSpace(c.PartyName) ? c.Category : c.PartyName,
                    Description = c.Category + (string.IsNullOrWhiteSpace(c.Notes) ? "" : " - " + c.Notes),
                    Debit = isIncome ? 0m : c.Amount,
                    Credit = isIncome ? c.Amount : 0m,
                    Balance = 0m,
                    PaymentStatus = "Recorded"
                });
            }

            // Newest first. For rows on the same date, ReferenceNumber is compared as a string in
            // descending order. The collection is refilled in place because LedgerGrid is bound to
            // FilteredEntries, which ApplyFilters builds from this list.
            var sorted = LedgerEntries.OrderByDescending(e => e.Date).ThenByDescending(e => e.ReferenceNumber).ToList();
            LedgerEntries.Clear();
            foreach (var e in sorted) LedgerEntries.Add(e);

            // Rebuilt here because the customer names it offers come from the entries just loaded.
            PopulateCustomerCombo();
        }

        /// <summary>
        /// Maps a free-text payment method to an account by looking for a word in the account Type.
        /// Example: "UPI" picks the first account whose Type contains "UPI"; "Cheque" or "Card"
        /// picks the first Type containing "Bank"; anything else picks the first Type containing
        /// "Cash". Each branch falls back to the first account, so the result is null only when
        /// Accounts is empty.
        /// </summary>
        private LedgerAccount ResolveAccountByMethod(string method)
        {
            if (string.IsNullOrWhiteSpace(method)) return Accounts.FirstOrDefault();

            if (method.Contains("UPI", StringComparison.OrdinalIgnoreCase))
                return Accounts.FirstOrDefault(a => a.Type.Contains("UPI", StringComparison.OrdinalIgnoreCase)) ?? Accounts.FirstOrDefault();

            if (method.Contains("Bank", StringComparison.OrdinalIgnoreCase) || 
                method.Contains("Cheque", StringComparison.OrdinalIgnoreCase) || 
                method.Contains("Card", StringComparison.OrdinalIgnoreCase))
                return Accounts.FirstOrDefault(a => a.Type.Contains("Bank", StringComparison.OrdinalIgnoreCase)) ?? Accounts.FirstOrDefault();

            // Default to Cash in Hand
            return Accounts.FirstOrDefault(a => a.Type.Contains("Cash", StringComparison.OrdinalIgnoreCase)) ?? Accounts.FirstOrDefault();
        }

        /// <summary>
        /// Offers the payment modal every distinct party name from the ledger, in alphabetical
        /// order and compared case-insensitively, leaving out the "Walk-in Customer" placeholder.
        /// Names from cashbook rows, including categories used as party names, and "Unknown" from
        /// payments are included.
        /// </summary>
        private void PopulateCustomerCombo()
        {
            var customers = LedgerEntries
                .Select(e => e.CustomerName)
                .Where(n => !string.IsNullOrWhiteSpace(n) && n != "Walk-in Customer")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n)
                .ToList();
            PayCustomerCombo.ItemsSource = customers;
        }

        #endregion

        #region Calculations & KPI

        /// <summary>
        /// Account balances come first because UpdateKpiCards reads CurrentBalance. Customer
        /// balances come before the KPI cards because one card counts customers whose
        /// OutstandingBalance is above zero.
        /// </summary>
        private void RecalculateAll()
        {
            CalculateAccountBalances();
            CalculateCustomerBalances();
            UpdateKpiCards();
        }

        /// <summary>
        /// Recomputes TotalIn, TotalOut and CurrentBalance for each account from the raw lists,
        /// then rebuilds the switcher so the labels show the new balances. Example: opening 1,000,
        /// cashbook income 300, expense 100 and one mapped payment of 200 give TotalIn 500,
        /// TotalOut 100 and CurrentBalance 1,400.
        /// </summary>
        private void CalculateAccountBalances()
        {
            // Amounts paid at billing are all credited to whichever account is first in the list.
            // This matches the Invoice Downpayment rows that FilterCashbookTab adds.
            string cashAccId = Accounts.FirstOrDefault()?.Id ?? "ACC_CASH";

            foreach (var acc in Accounts)
            {
                decimal totalIn = 0m;
                decimal totalOut = 0m;

                // 1. Cashbook Transactions for this account
                foreach (var c in AllCashbookEntries.Where(c => c.AccountId == acc.Id || c.AccountName.Equals(acc.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // A voucher belongs to this account when either its Id or its name matches.
                    // Anything whose FlowType is not "Income" is counted as outgoing.
                    if (c.FlowType.Equals("Income", StringComparison.OrdinalIgnoreCase))
                        totalIn += c.Amount;
                    else
                        totalOut += c.Amount;
                }

                // 2. Standalone Payments received into this account
                foreach (var p in AllPayments)
                {
                    // Each payment is resolved once per account with the same chain as
                    // LoadAllTransactions, and it adds only to the account it resolves to.
                    var resolvedAcc = Accounts.FirstOrDefault(a => a.Id == p.AccountId || a.Name.Equals(p.AccountName, StringComparison.OrdinalIgnoreCase))
                        ?? ResolveAccountByMethod(p.PaymentMethod);
                    if (resolvedAcc != null && resolvedAcc.Id == acc.Id)
                    {
                        totalIn += p.Amount;
                    }
                }

                // 3. Immediate paid amounts on Sales Invoices go to the first account
                if (acc.Id == cashAccId)
                {
                    foreach (var bill in AllBills)
                    {
                        totalIn += bill.PaidAmount;
                    }
                }

                acc.TotalIn = totalIn;
                acc.TotalOut = totalOut;
                acc.CurrentBalance = acc.OpeningBalance + totalIn - totalOut;
            }

            // The switcher is rebuilt with the current selection's Id, so recalculating does not
            // reset the chosen account.
            string selId = (AccountSwitcherCombo.SelectedItem as LedgerAccount)?.Id ?? "ALL";
            RebuildAccountSwitcher(selId);
            // Regenerates the management grid's rows from Accounts so the recalculated totals are
            // displayed.
            AccountsManageGrid.Items.Refresh();
        }

        /// <summary>
        /// Groups Invoice and Payment rows by trimmed customer name, ignoring case, and sums billed
        /// and collected amounts for each group. The group key keeps the spelling of the first row
        /// seen. Cashbook rows are left out, so vouchers never change customer dues. The result is
        /// sorted by largest due, then by largest sales.
        /// </summary>
        private void CalculateCustomerBalances()
        {
            CustomerBalances.Clear();
            var groups = LedgerEntries
                .Where(e => e.TransactionType == "Invoice" || e.TransactionType == "Payment")
                .Where(e => !string.IsNullOrWhiteSpace(e.CustomerName))
                .GroupBy(e => e.CustomerName.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var grp in groups)
            {
                decimal invoiceTotal = grp.Where(e => e.TransactionType == "Invoice").Sum(e => e.Debit);
                decimal invPaymentReceived = grp.Where(e => e.TransactionType == "Invoice").Sum(e => e.Credit);
                decimal directPaymentReceived = grp.Where(e => e.TransactionType == "Payment").Sum(e => e.Credit);

                decimal totalPayments = invPaymentReceived + directPaymentReceived;
                // Example: invoices 1,000 with 300 paid at billing and a later payment of 950 give
                // totalPayments 1,250. The due is Max(0, -250) = 0, pct is 125, clamped to 100
                // below, and the status is "Paid". A customer with only payments has invoiceTotal
                // 0, so pct is set to 100 and the division by zero is skipped.
                decimal due = Math.Max(0m, invoiceTotal - totalPayments);

                double pct = (invoiceTotal > 0) ? (double)(totalPayments / invoiceTotal * 100m) : 100.0;

                CustomerBalances.Add(new CustomerBalance
                {
                    CustomerName = grp.Key,
                    TotalInvoices = grp.Count(e => e.TransactionType == "Invoice"),
                    TotalSales = invoiceTotal,
                    TotalPayments = totalPayments,
                    OutstandingBalance = due,
                    CollectedPct = Math.Min(100.0, pct),
                    LastTransaction = grp.Max(e => e.Date),
                    Status = due > 0 ? (totalPayments > 0 ? "Partial" : "Pending") : "Paid"
                });
            }

            // Sorted into a list first and then re-added, because the ObservableCollection cannot
            // be sorted in place.
            var sorted = CustomerBalances.OrderByDescending(c => c.OutstandingBalance).ThenByDescending(c => c.TotalSales).ToList();
            CustomerBalances.Clear();
            foreach (var c in sorted) CustomerBalances.Add(c);

            string cur = GetCurrency();
            // Totals are taken over all customers, not the filtered ledger, so the footer does not
            // change with the date or search filters.
            CustomersFooterText.Text = $"{CustomerBalances.Count} customers  •  Total Billed: {cur}{CustomerBalances.Sum(c => c.TotalSales):N2}  •  Outstanding Due: {cur}{CustomerBalances.Sum(c => c.OutstandingBalance):N2}";
        }

        /// <summary>
        /// Builds the four KPI cards. Sales, receipts and receivables always cover all invoices and
        /// payments. Only the cashbook in and out figures and the balance card follow the selected
        /// account.
        /// </summary>
        private void UpdateKpiCards()
        {
            string cur = GetCurrency();

            var selectedAcc = AccountSwitcherCombo.SelectedItem as LedgerAccount;
            bool isAllAccounts = (selectedAcc == null || selectedAcc.Id == "ALL");

            // 1. Total Sales
            decimal totalSales = AllBills.Sum(b => b.GrandTotal);

            // 2. Collections from Invoices & Standalone Payments
            decimal invoiceCollections = AllBills.Sum(b => b.PaidAmount);
            decimal standalonePayments = AllPayments.Sum(p => p.Amount);
            decimal totalReceipts = invoiceCollections + standalonePayments;

            // 3. Outstanding receivable
            decimal receivable = Math.Max(0m, totalSales - totalReceipts);

            // 4. Cashbook metrics
            decimal cashIn = AllCashbookEntries.Where(c => isAllAccounts || c.AccountId == selectedAcc.Id).Where(c => c.FlowType.Equals("Income", StringComparison.OrdinalIgnoreCase)).Sum(c => c.Amount);
            // The account filter here compares AccountId only, unlike ApplyFilters, which also
            // accepts a matching account name. Expense is matched by the exact word "Expense" (any
            // case).
            decimal cashOut = AllCashbookEntries.Where(c => isAllAccounts || c.AccountId == selectedAcc.Id).Where(c => c.FlowType.Equals("Expense", StringComparison.OrdinalIgnoreCase)).Sum(c => c.Amount);

            // In the consolidated view this is the sum of the CurrentBalance values
            // CalculateAccountBalances just set. The expense sub-line quotes the account count in
            // both views.
            decimal netBalance = isAllAccounts ? Accounts.Sum(a => a.CurrentBalance) : selectedAcc.CurrentBalance;

            // The list is rebuilt each time and assigned again to ItemsSource, so KpiList shows
            // the new cards without any change notifications.
            var cards = new List<KpiItem>
            {
                new KpiItem { Title = "TOTAL BILLED SALES", Value = $"{cur}{totalSales:N2}", Sub = $"{AllBills.Count} total invoices issued", Icon = "🧾", Accent = new SolidColorBrush(Color.FromRgb(247, 110, 13)) },
                new KpiItem { Title = "COLLECTIONS & INCOME (IN)", Value = $"{cur}{(totalReceipts + cashIn):N2}", Sub = $"Invoices/Payments: {cur}{totalReceipts:N0} • Cashbook In: {cur}{cashIn:N0}", Icon = "📥", Accent = new SolidColorBrush(Color.FromRgb(16, 185, 129)) },
                new KpiItem { Title = "CUSTOMER RECEIVABLES DUE", Value = $"{cur}{receivable:N2}", Sub = $"{CustomerBalances.Count(c => c.OutstandingBalance > 0)} customers with pending dues", Icon = "⏳", Accent = new SolidColorBrush(Color.FromRgb(239, 68, 68)) },
                new KpiItem { Title = isAllAccounts ? "NET ACCOUNT BALANCE (ALL)" : $"BALANCE: {selectedAcc.Name.ToUpper()}", Value = $"{cur}{netBalance:N2}", Sub = $"Expenses (Out): {cur}{cashOut:N2} across {Accounts.Count} accounts", Icon = "🏦", Accent = new SolidColorBrush(Color.FromRgb(59, 130, 246)) }
            };
            KpiList.ItemsSource = cards;
        }

        #endregion

        #region Filters & UI controls bindings

        /// <summary>
        /// Refills FilteredEntries from LedgerEntries by account, date range, search text,
        /// transaction type and payment status, then refreshes the cashbook tab and the summary
        /// figures. It returns without doing anything while the flag is raised or before the window
        /// has loaded.
        /// </summary>
        private void ApplyFilters()
        {
            if (_suppressFilterEvents || !IsLoaded) return;

            // 1. Filter Ledger Entries
            FilteredEntries.Clear();
            var selectedAcc = AccountSwitcherCombo.SelectedItem as LedgerAccount;
            bool filterByAccount = (selectedAcc != null && selectedAcc.Id != "ALL");

            var filteredStream = LedgerEntries.AsEnumerable();

            // An entry matches by account Id or account name, so invoice rows (account
            // "RECEIVABLE") drop out whenever a real account is selected.
            if (filterByAccount)
                filteredStream = filteredStream.Where(e => e.AccountId == selectedAcc.Id || e.AccountName.Equals(selectedAcc.Name, StringComparison.OrdinalIgnoreCase));

            // Dates are compared by day only, so entries on both the From and To days are kept
            // whatever their time of day.
            if (FromDatePicker.SelectedDate.HasValue)
                filteredStream = filteredStream.Where(e => e.Date.Date >= FromDatePicker.SelectedDate.Value.Date);

            if (ToDatePicker.SelectedDate.HasValue)
                filteredStream = filteredStream.Where(e => e.Date.Date <= ToDatePicker.SelectedDate.Value.Date);

            // The trimmed search text is also passed to FilterCashbookTab. The placeholder is
            // hidden as soon as any non-space text is present.
            string search = CustomerFilterBox.Text?.Trim() ?? "";
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(search) ? Visibility.Visible : Visibility.Collapsed;
            if (!string.IsNullOrWhiteSpace(search))
            {
                filteredStream = filteredStream.Where(e =>
                    e.CustomerName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    e.ReferenceNumber.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    e.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    e.AccountName.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            // Index 0 skips this filter. Otherwise the selected item's text must equal a
            // TransactionType exactly, ignoring case, such as "Invoice", "Payment", "Income
            // (Credit)" or "Expense (Debit)".
            if (TransactionTypeCombo.SelectedIndex > 0)
            {
                string selectedType = (TransactionTypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();
                if (!string.IsNullOrEmpty(selectedType))
                    filteredStream = filteredStream.Where(e => e.TransactionType.Equals(selectedType, StringComparison.OrdinalIgnoreCase));
            }

            if (PaymentStatusCombo.SelectedIndex > 0)
            {
                string selectedStatus = (PaymentStatusCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();
                if (!string.IsNullOrEmpty(selectedStatus))
                    filteredStream = filteredStream.Where(e => e.PaymentStatus.Equals(selectedStatus, StringComparison.OrdinalIgnoreCase));
            }

            // The conditions above are deferred and only run here, reading the pickers and search
            // text as they are at this moment.
            foreach (var e in filteredStream)
                FilteredEntries.Add(e);

            // 2. Filter Cashbook Entries
            FilterCashbookTab(selectedAcc, filterByAccount, search);

            UpdateFilteredStats();
        }

        /// <summary>
        /// Builds the cashbook view: stored vouchers plus generated income rows for each payment
        /// and each invoice paid amount above zero. It computes a running balance from the opening
        /// balances in ascending date order, then applies the date and search filters and shows the
        /// result newest first. The footer totals cover only the visible rows.
        /// </summary>
        private void FilterCashbookTab(LedgerAccount? selectedAcc, bool filterByAccount, string search)
        {
            FilteredCashbookEntries.Clear();

            // Build comprehensive cashbook transactions stream including standalone invoices & payments
            var combinedCashbook = new List<CashbookEntry>();

            // Vouchers are copied, not reused, so RunningBalance is set on the copies and the
            // objects that SaveCashbookToDisk writes stay as they were.
            foreach (var c in AllCashbookEntries)
            {
                combinedCashbook.Add(new CashbookEntry
                {
                    EntryId = c.EntryId,
                    Date = c.Date,
                    AccountId = c.AccountId,
                    AccountName = c.AccountName,
                    FlowType = c.FlowType,
                    Category = c.Category,
                    PartyName = c.PartyName,
                    Amount = c.Amount,
                    Notes = c.Notes,
                    IsSystemGenerated = false
                });
            }

            string defaultCashAccId = Accounts.FirstOrDefault()?.Id ?? "ACC_CASH";
            string defaultCashAccName = Accounts.FirstOrDefault()?.Name ?? "Cash in Hand";

            // Payments become Income rows marked IsSystemGenerated, which stops
            // DeleteCashbookEntry_Click from removing them through the cashbook tab.
            foreach (var p in AllPayments)
            {
                var resolvedAcc = Accounts.FirstOrDefault(a => a.Id == p.AccountId || a.Name.Equals(p.AccountName, StringComparison.OrdinalIgnoreCase))
                    ?? ResolveAccountByMethod(p.PaymentMethod);

                combinedCashbook.Add(new CashbookEntry
                {
                    EntryId = p.PaymentId,
                    Date = p.PaymentDate,
                    AccountId = resolvedAcc?.Id ?? defaultCashAccId,
                    AccountName = resolvedAcc?.Name ?? defaultCashAccName,
                    FlowType = "Income",
                    Category = "Customer Payment",
                    PartyName = p.CustomerName,
                    Amount = p.Amount,
                    Notes = (p.PaymentMethod + " " + p.Notes).Trim(),
                    IsSystemGenerated = true
                });
            }

            // Amounts paid at billing go to the first account, matching CalculateAccountBalances.
            // The bill number is used as EntryId.
            foreach (var bill in AllBills.Where(x => x.PaidAmount > 0))
            {
                combinedCashbook.Add(new CashbookEntry
                {
                    EntryId = bill.BillNumber,
                    Date = bill.BillDate,
                    AccountId = defaultCashAccId,
                    AccountName = defaultCashAccName,
                    FlowType = "Income",
                    Category = "Invoice Downpayment",
                    PartyName = string.IsNullOrWhiteSpace(bill.CustomerName) ? "Walk-in Customer" : bill.CustomerName,
                    Amount = bill.PaidAmount,
                    Notes = "Collected on Invoice #" + bill.BillNumber,
                    IsSystemGenerated = true
                });
            }

            var query = combinedCashbook.AsEnumerable();

            if (filterByAccount && selectedAcc != null)
            {
                query = query.Where(c => c.AccountId == selectedAcc.Id || c.AccountName.Equals(selectedAcc.Name, StringComparison.OrdinalIgnoreCase));
            }

            // Start the running balance from the opening balance
            decimal openingBalance = filterByAccount && selectedAcc != null ? selectedAcc.OpeningBalance : Accounts.Sum(a => a.OpeningBalance);

            // Sort ascending by date to calculate running balance correctly
            var ascStream = query.OrderBy(c => c.Date).ThenBy(c => c.EntryId).ToList();
            
            // Example: opening 500, then income 200 and expense 50 in date order give running
            // balances 700 and 650. The balance is computed before the date filter below, so the
            // first visible row already includes everything earlier than From.
            decimal currentRunning = openingBalance;
            foreach (var c in ascStream)
            {
                currentRunning += (c.CreditIn - c.DebitOut);
                c.RunningBalance = currentRunning;
            }

            // Filter by Date Range & Search
            var visibleStream = ascStream.AsEnumerable();

            // Filtering after the running balance is computed keeps each row's balance correct
            // even when earlier rows are hidden.
            if (FromDatePicker.SelectedDate.HasValue)
                visibleStream = visibleStream.Where(c => c.Date.Date >= FromDatePicker.SelectedDate.Value.Date);

            if (ToDatePicker.SelectedDate.HasValue)
                visibleStream = visibleStream.Where(c => c.Date.Date <= ToDatePicker.SelectedDate.Value.Date);

            if (!string.IsNullOrWhiteSpace(search))
            {
                visibleStream = visibleStream.Where(c =>
                    c.PartyName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    c.Category.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    c.Notes.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    c.EntryId.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            // Show latest first in UI grid
            var finalStream = visibleStream.OrderByDescending(c => c.Date).ThenByDescending(c => c.EntryId).ToList();

            // Rows are added newest first, so the grid's top row carries the latest running
            // balance.
            foreach (var item in finalStream)
                FilteredCashbookEntries.Add(item);

            // Update footer
            string cur = GetCurrency();
            // Example: visible credits 1,200 and debits 450 give a net period cashflow of 750.
            // These are period figures, not the running balance.
            decimal totalCredit = FilteredCashbookEntries.Sum(c => c.CreditIn);
            decimal totalDebit = FilteredCashbookEntries.Sum(c => c.DebitOut);
            CashbookFooterText.Text = $"{FilteredCashbookEntries.Count} cashbook entries  •  Total Credit (In): {cur}{totalCredit:N2}  •  Total Debit (Out): {cur}{totalDebit:N2}  •  Net Period Cashflow: {cur}{(totalCredit - totalDebit):N2}";
        }

        /// <summary>
        /// Shows totals for the rows that passed the filters. Example: credit 300 and debit 500
        /// give bal -200, shown as "200.00 (Dr)" with the currency symbol in front. A zero balance
        /// is labelled "(Cr)".
        /// </summary>
        private void UpdateFilteredStats()
        {
            string cur = GetCurrency();
            decimal totalDebit = FilteredEntries.Sum(e => e.Debit);
            decimal totalCredit = FilteredEntries.Sum(e => e.Credit);
            decimal bal = totalCredit - totalDebit;

            FilteredDebitText.Text = $"{cur}{totalDebit:N2}";
            FilteredCreditText.Text = $"{cur}{totalCredit:N2}";
            FilteredBalanceText.Text = $"{cur}{Math.Abs(bal):N2}" + (bal >= 0 ? " (Cr)" : " (Dr)");
            FilteredCountText.Text = $"{FilteredEntries.Count} entries";
            HeaderCountText.Text = $"{FilteredEntries.Count} entries";

            var accName = (AccountSwitcherCombo.SelectedItem as LedgerAccount)?.Name ?? "All Accounts";
            // A null picker date formats as an empty string, so an unset range shows blank dates
            // here.
            FilterSummaryText.Text = $"Showing {FilteredEntries.Count} of {LedgerEntries.Count} entries  •  Account: {accName}  •  Period: {FromDatePicker.SelectedDate:dd-MMM-yyyy} to {ToDatePicker.SelectedDate:dd-MMM-yyyy}";
        }

        /// <summary>
        /// Sets the date pickers for a named period, under the flag so FilterDate_Changed does not
        /// switch the period back to "Custom Range", then filters once. "Custom Range" has no case,
        /// so the dates stay as they are.
        /// </summary>
        private void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents || !IsLoaded) return;
            var period = PeriodBox.SelectedItem as string;
            DateTime now = DateTime.Today;

            _suppressFilterEvents = true;
            switch (period)
            {
                case "Today": FromDatePicker.SelectedDate = now; ToDatePicker.SelectedDate = now; break;
                case "This Month": FromDatePicker.SelectedDate = new DateTime(now.Year, now.Month, 1); ToDatePicker.SelectedDate = now; break;
                case "Last 30 Days": FromDatePicker.SelectedDate = now.AddDays(-30); ToDatePicker.SelectedDate = now; break;
                case "This Quarter":
                    // Example: in August (month 8), (8 - 1) / 3 is 2 with integer division, giving
                    // 2 * 3 + 1 = 7, so the quarter starts on 1 July.
                    int quarterStartMonth = ((now.Month - 1) / 3) * 3 + 1;
                    FromDatePicker.SelectedDate = new DateTime(now.Year, quarterStartMonth, 1);
                    ToDatePicker.SelectedDate = now;
                    break;
                case "This Financial Year":
                    // The financial year starts on 1 April. Example: in February the start is 1
                    // April of the previous year; in May it is 1 April of the current year.
                    int fy = now.Month < 4 ? now.Year - 1 : now.Year;
                    FromDatePicker.SelectedDate = new DateTime(fy, 4, 1);
                    ToDatePicker.SelectedDate = now;
                    break;
                case "All Time": FromDatePicker.SelectedDate = new DateTime(2020, 1, 1); ToDatePicker.SelectedDate = now; break;
            }
            _suppressFilterEvents = false;
            ApplyFilters();
        }

        /// <summary>
        /// A user change of account refreshes the badge and KPI cards and filters the grids again.
        /// When a real account is chosen, the cashbook entry combo is moved to it so new vouchers
        /// default to the account being viewed.
        /// </summary>
        private void AccountSwitcher_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents || !IsLoaded) return;
            UpdateActiveAccountHeaderBadge();
            UpdateKpiCards();

            // Sync cashbook entry combo account selection
            var selected = AccountSwitcherCombo.SelectedItem as LedgerAccount;
            if (selected != null && selected.Id != "ALL")
            {
                // The match is looked up in Accounts by Id, so the combo is given the same object
                // it holds in its ItemsSource.
                var match = Accounts.FirstOrDefault(a => a.Id == selected.Id);
                if (match != null) CbAccountCombo.SelectedItem = match;
            }
            ApplyFilters();
        }

        /// <summary>
        /// These handlers rely on the guard inside ApplyFilters to ignore events raised during
        /// setup.
        /// </summary>
        private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilters();
        private void FilterText_Changed(object sender, TextChangedEventArgs e) => ApplyFilters();
        
        /// <summary>
        /// A date picked by hand marks the period as "Custom Range". The flag stops
        /// PeriodBox_SelectionChanged from reacting to that change.
        /// </summary>
        private void FilterDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents || !IsLoaded) return;
            _suppressFilterEvents = true;
            PeriodBox.SelectedItem = "Custom Range";
            _suppressFilterEvents = false;
            ApplyFilters();
        }

        /// <summary>
        /// Resets every filter control under the flag, so none of their handlers run partway
        /// through, then does the work those handlers would have done once. Index 0 of the switcher
        /// is the consolidated "ALL" item.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            _suppressFilterEvents = true;
            PeriodBox.SelectedIndex = 1;
            FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
            ToDatePicker.SelectedDate = DateTime.Today;
            CustomerFilterBox.Text = "";
            TransactionTypeCombo.SelectedIndex = 0;
            PaymentStatusCombo.SelectedIndex = 0;
            AccountSwitcherCombo.SelectedIndex = 0;
            _suppressFilterEvents = false;
            UpdateActiveAccountHeaderBadge();
            UpdateKpiCards();
            ApplyFilters();
        }

        #endregion

        #region Cashbook Tab Events

        /// <summary>
        /// Validates and records a new cashbook voucher, saves the whole list, clears the amount,
        /// party and notes boxes, and then reloads, recalculates and re-filters so every view
        /// includes it. When no account is selected in the combo, the first account is used.
        /// </summary>
        private void AddCashbookEntry_Click(object sender, RoutedEventArgs e)
        {
            var acc = CbAccountCombo.SelectedItem as LedgerAccount ?? Accounts.FirstOrDefault();
            if (acc == null) { MessageBox.Show("Please select or create an account first.", "Account Required", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // The amount is parsed with the invariant culture and any number style. For example
            // "1,250.50" becomes 1250.50. Zero, negative or unparsable input is rejected.
            if (!decimal.TryParse(CbAmountBox.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amt) || amt <= 0)
            {
                MessageBox.Show("Please enter a valid positive amount.", "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Combo index 0 records income. Any other index records an expense.
            bool isIncome = CbTypeCombo.SelectedIndex == 0;
            string category = string.IsNullOrWhiteSpace(CbCategoryCombo.Text) ? "General" : CbCategoryCombo.Text.Trim();

            // The EntryId is built from the current time down to milliseconds, and deletion relies
            // on it to find the voucher.
            var newEntry = new CashbookEntry
            {
                EntryId = $"CB-{DateTime.Now:yyMMddHHmmssfff}",
                Date = CbDatePicker.SelectedDate ?? DateTime.Today,
                AccountId = acc.Id,
                AccountName = acc.Name,
                FlowType = isIncome ? "Income" : "Expense",
                Category = category,
                PartyName = CbPartyBox.Text.Trim(),
                Amount = amt,
                Notes = CbNotesBox.Text.Trim()
            };

            // The voucher is added and saved before the reload, because LoadAllTransactions reads
            // the cashbook back from disk.
            AllCashbookEntries.Add(newEntry);
            SaveCashbookToDisk();

            // Reset form fields
            CbAmountBox.Text = "";
            CbPartyBox.Text = "";
            CbNotesBox.Text = "";

            LoadAllTransactions();
            RecalculateAll();
            ApplyFilters();
        }

        /// <summary>
        /// Deletes a voucher from the cashbook grid after confirmation. Rows generated from
        /// payments or invoice downpayments are refused, since they have no voucher in
        /// AllCashbookEntries to remove.
        /// </summary>
        private void DeleteCashbookEntry_Click(object sender, RoutedEventArgs e)
        {
            var entry = (sender as Button)?.DataContext as CashbookEntry;
            if (entry == null) return;

            if (entry.IsSystemGenerated)
            {
                MessageBox.Show("This entry comes from an Invoice or Customer Payment. Delete it from the Ledger Entries tab instead.", "Linked Entry", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show($"Delete cashbook voucher {entry.EntryId} ({GetCurrency()}{entry.Amount:N2})?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Every voucher with this EntryId is removed, not just the one clicked.
            AllCashbookEntries.RemoveAll(c => c.EntryId == entry.EntryId);
            SaveCashbookToDisk();
            LoadAllTransactions();
            RecalculateAll();
            ApplyFilters();
        }

        /// <summary>
        /// Writes the full cashbook list as indented JSON. Unlike SaveAccountsToDisk, a failure
        /// here is reported in a dialog.
        /// </summary>
        private void SaveCashbookToDisk()
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                var json = JsonSerializer.Serialize(AllCashbookEntries, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CashbookFile, json);
            }
            catch (Exception ex) { MessageBox.Show("Error saving cashbook: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        #endregion

        #region Accounts Modal

        private void ManageAccounts_Click(object sender, RoutedEventArgs e)
        {
            AccountsModalOverlay.Visibility = Visibility.Visible;
        }

        private void CloseAccountsModal_Click(object sender, RoutedEventArgs e)
        {
            AccountsModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Adds an account after checking that the name is not blank and not already used, ignoring
        /// case. The list is saved and all balances recalculated so the new account appears in the
        /// switcher with its opening balance.
        /// </summary>
        private void CreateAccount_Click(object sender, RoutedEventArgs e)
        {
            var name = NewAccountNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            { MessageBox.Show("Please enter an account name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (Accounts.Any(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show("An account with this name already exists.", "Duplicate Account", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // When the opening amount cannot be parsed, TryParse leaves it at 0 and the account is
            // still created.
            decimal.TryParse(NewAccountOpeningBox.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var opening);
            string type = (NewAccountTypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";

            // Example Id: "ACC_" followed by the first 8 hex digits of a new GUID in upper case,
            // such as ACC_3F2A9C01.
            var acc = new LedgerAccount
            {
                Id = "ACC_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(),
                Name = name,
                Type = type,
                OpeningBalance = opening
            };

            Accounts.Add(acc);
            SaveAccountsToDisk(Accounts);
            NewAccountNameBox.Text = "";
            NewAccountOpeningBox.Text = "0";
            
            RecalculateAll();
        }

        /// <summary>
        /// Removes an account after confirmation, saves the list and recalculates. When the deleted
        /// account was selected in the switcher, RebuildAccountSwitcher falls back to the
        /// consolidated item.
        /// </summary>
        private void DeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            var acc = (sender as Button)?.DataContext as LedgerAccount;
            if (acc == null) return;

            // At least one account must remain, because several fallbacks in this window take
            // Accounts.FirstOrDefault().
            if (Accounts.Count <= 1)
            { MessageBox.Show("At least one default account must remain.", "Cannot Delete", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (MessageBox.Show($"Remove account '{acc.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            Accounts.Remove(acc);
            SaveAccountsToDisk(Accounts);
            RecalculateAll();
            ApplyFilters();
        }

        #endregion

        #region Payment Modal

        private void OpenPaymentModal_Click(object sender, RoutedEventArgs e)
        {
            PayDatePicker.SelectedDate = DateTime.Today;
            PaymentModalOverlay.Visibility = Visibility.Visible;
        }

        private void ClosePaymentModal_Click(object sender, RoutedEventArgs e)
        {
            PaymentModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hands off to the separate AddPaymentWindow and reloads only when that dialog returns
        /// true.
        /// </summary>
        private void LegacyAddPayment_Click(object sender, RoutedEventArgs e)
        {
            PaymentModalOverlay.Visibility = Visibility.Collapsed;
            var win = new AddPaymentWindow { Owner = this };
            if (win.ShowDialog() == true)
            {
                LoadAllTransactions();
                RecalculateAll();
                ApplyFilters();
            }
        }

        /// <summary>
        /// Builds a PaymentData from the modal fields, writes it as its own JSON file in the
        /// payments folder, and then reloads, recalculates and re-filters. On a write failure the
        /// modal stays open and its fields keep their values.
        /// </summary>
        private void SaveModalPayment_Click(object sender, RoutedEventArgs e)
        {
            string custName = PayCustomerCombo.Text.Trim();
            if (string.IsNullOrWhiteSpace(custName))
            { MessageBox.Show("Please enter or select a customer name.", "Customer Required", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (!decimal.TryParse(PayAmountBox.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amt) || amt <= 0)
            { MessageBox.Show("Please enter a valid payment amount.", "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // With no account selected the first account is used. If there are no accounts at all,
            // the fixed cash Id and name below are stored instead.
            var accSelection = PayAccountCombo.SelectedItem as LedgerAccount ?? Accounts.FirstOrDefault();
            string method = (PayMethodCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
            // The Id doubles as the file name; the milliseconds keep two quick saves in separate files.
            string refNo = "PAY-" + DateTime.Now.ToString("yyyyMMddHHmmssfff");

            var payment = new PaymentData
            {
                PaymentId = refNo,
                PaymentDate = PayDatePicker.SelectedDate ?? DateTime.Today,
                CustomerName = custName,
                Amount = amt,
                PaymentMethod = method,
                AccountId = accSelection?.Id ?? "ACC_CASH",
                AccountName = accSelection?.Name ?? "Cash in Hand",
                InvoiceNumber = PayInvoiceBox.Text.Trim(),
                ReferenceNumber = refNo,
                Notes = PayNotesBox.Text.Trim()
            };

            // The fields are cleared and the modal closed only after the file write succeeds.
            try
            {
                Directory.CreateDirectory(PaymentsFolder);
                var file = Path.Combine(PaymentsFolder, refNo + ".json");
                File.WriteAllText(file, JsonSerializer.Serialize(payment, new JsonSerializerOptions { WriteIndented = true }));

                PayAmountBox.Text = "";
                PayInvoiceBox.Text = "";
                PayNotesBox.Text = "";
                
                PaymentModalOverlay.Visibility = Visibility.Collapsed;
                
                LoadAllTransactions();
                RecalculateAll();
                ApplyFilters();
            }
            catch (Exception ex) { MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        #endregion

        #region Grid & Action Buttons

        /// <summary>
        /// Copies the customer name into the ledger search box and switches to the first tab, so
        /// the ledger shows rows mentioning that customer.
        /// </summary>
        private void FilterByCustomer_Click(object sender, RoutedEventArgs e)
        {
            var customer = (sender as Button)?.DataContext as CustomerBalance;
            if (customer == null) return;
            CustomerFilterBox.Text = customer.CustomerName;
            MainTabs.SelectedIndex = 0; // Switch back to General Ledger tab
        }

        /// <summary>
        /// Opens the payment modal already filled with this customer's name and full outstanding
        /// due. When nothing is due, the amount box is left empty.
        /// </summary>
        private void QuickReceiveForCustomer_Click(object sender, RoutedEventArgs e)
        {
            var customer = (sender as Button)?.DataContext as CustomerBalance;
            if (customer == null) return;
            PayCustomerCombo.Text = customer.CustomerName;
            // The form is prefilled with the full amount outstanding, formatted with the invariant
            // culture that SaveModalPayment parses it with.
            PayAmountBox.Text = customer.OutstandingBalance > 0 ? customer.OutstandingBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
            PayDatePicker.SelectedDate = DateTime.Today;
            PaymentModalOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Double-clicking a customer row does the same as the filter button.
        /// </summary>
        private void CustomerBalanceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (CustomerBalanceGrid.SelectedItem is CustomerBalance c)
            {
                CustomerFilterBox.Text = c.CustomerName;
                MainTabs.SelectedIndex = 0;
            }
        }

        private void LedgerGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LedgerGrid.SelectedItem is LedgerEntry entry)
                InspectLedgerEntry(entry);
        }

        private void ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            var entry = (sender as Button)?.DataContext as LedgerEntry;
            if (entry != null) InspectLedgerEntry(entry);
        }

        /// <summary>
        /// Invoices open in a CreateBillWindow when a bill file named after the reference exists,
        /// and nothing happens otherwise. Payments are looked up in AllPayments by Id and shown in
        /// a dialog. Every other row is treated as a cashbook voucher and shown from the entry
        /// itself.
        /// </summary>
        private void InspectLedgerEntry(LedgerEntry entry)
        {
            if (entry.TransactionType == "Invoice")
            {
                string filePath = Path.Combine(BillsFolder, entry.ReferenceNumber + ".json");
                if (File.Exists(filePath))
                {
                    new CreateBillWindow(filePath).Show();
                }
            }
            else if (entry.TransactionType == "Payment")
            {
                var payment = AllPayments.FirstOrDefault(p => p.PaymentId == entry.ReferenceNumber);
                if (payment != null)
                {
                    MessageBox.Show($"Payment ID: {payment.PaymentId}\n" +
                                    $"Date: {payment.PaymentDate:dd-MMM-yyyy}\n" +
                                    $"Customer: {payment.CustomerName}\n" +
                                    $"Deposit Account: {entry.AccountName}\n" +
                                    $"Amount: {GetCurrency()}{payment.Amount:N2}\n" +
                                    $"Method: {payment.PaymentMethod}\n" +
                                    $"Linked Invoice: {payment.InvoiceNumber}\n" +
                                    $"Notes: {payment.Notes}",
                                "Payment Receipt Details", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show($"Cashbook Voucher: {entry.ReferenceNumber}\n" +
                                $"Date: {entry.Date:dd-MMM-yyyy}\n" +
                                $"Account: {entry.AccountName}\n" +
                                $"Type: {entry.TransactionType}\n" +
                                $"Party / Category: {entry.CustomerName}\n" +
                                $"Details: {entry.Description}\n" +
                                $"Amount: {GetCurrency()}{(entry.Credit > 0 ? entry.Credit : entry.Debit):N2}",
                                "Cashbook Voucher Details", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Deletes the record behind a ledger row after confirmation. Invoice and payment rows
        /// delete their JSON file by reference name; voucher rows are removed from the cashbook
        /// list, which is then saved. A missing file is skipped, so the reload still runs.
        /// </summary>
        private void DeleteEntry_Click(object sender, RoutedEventArgs e)
        {
            var entry = (sender as Button)?.DataContext as LedgerEntry;
            if (entry == null) return;

            if (MessageBox.Show($"Are you sure you want to permanently delete this {entry.TransactionType}?\n\n" +
                                $"Reference: {entry.ReferenceNumber}\n" +
                                $"Party: {entry.CustomerName}\n\n" +
                                "This action cannot be undone.", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                if (entry.TransactionType == "Invoice")
                {
                    string file = Path.Combine(BillsFolder, entry.ReferenceNumber + ".json");
                    if (File.Exists(file)) File.Delete(file);
                }
                else if (entry.TransactionType == "Payment")
                {
                    string file = Path.Combine(PaymentsFolder, entry.ReferenceNumber + ".json");
                    if (File.Exists(file)) File.Delete(file);
                }
                else
                {
                    AllCashbookEntries.RemoveAll(c => c.EntryId == entry.ReferenceNumber);
                    SaveCashbookToDisk();
                }

                LoadAllTransactions();
                RecalculateAll();
                ApplyFilters();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting entry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Exports (PDF & Excel CSV)

        /// <summary>
        /// Writes the rows currently visible in the ledger grid to a PDF, then opens it with the
        /// shell's default viewer. It does nothing further when the dialog is cancelled.
        /// </summary>
        private void ExportLedger_Click(object sender, RoutedEventArgs e)
        {
            if (FilteredEntries.Count == 0)
            { MessageBox.Show("No transactions to export.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var saveDialog = new SaveFileDialog
            {
                Title = "Export Ledger as PDF",
                Filter = "PDF File (*.pdf)|*.pdf",
                FileName = $"Ledger_{DateTime.Now:yyyyMMdd}.pdf"
            };

            if (saveDialog.ShowDialog() != true) return;
            try
            {
                GenerateLedgerPdf(saveDialog.FileName);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ExportCashbookPdf_Click(object sender, RoutedEventArgs e)
        {
            if (FilteredCashbookEntries.Count == 0)
            { MessageBox.Show("No cashbook entries to export.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            string accName = (AccountSwitcherCombo.SelectedItem as LedgerAccount)?.Name ?? "AllAccounts";
            // Characters that are invalid in file names are removed and spaces become underscores.
            // For example "Main Bank/Account" becomes "Main_BankAccount".
            string safeAccName = string.Concat(accName.Split(Path.GetInvalidFileNameChars())).Replace(" ", "_");

            var saveDialog = new SaveFileDialog
            {
                Title = "Export Cashbook as PDF",
                Filter = "PDF File (*.pdf)|*.pdf",
                FileName = $"Cashbook_{safeAccName}_{DateTime.Now:yyyyMMdd}.pdf"
            };

            if (saveDialog.ShowDialog() != true) return;
            try
            {
                GenerateCashbookPdf(saveDialog.FileName);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ExportCustomerBalances_Click(object sender, RoutedEventArgs e)
        {
            if (CustomerBalances.Count == 0)
            { MessageBox.Show("No customer balances to export.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var saveDialog = new SaveFileDialog
            {
                Title = "Export Customer Balances as PDF",
                Filter = "PDF File (*.pdf)|*.pdf",
                FileName = $"CustomerBalances_{DateTime.Now:yyyyMMdd}.pdf"
            };

            if (saveDialog.ShowDialog() != true) return;
            try
            {
                GenerateCustomerBalancesPdf(saveDialog.FileName);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Writes the filtered ledger rows as UTF-8 CSV. Text fields are quoted with embedded
        /// quotes doubled, while the date and amounts are written unquoted.
        /// </summary>
        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Title = "Export Ledger & Cashbook CSV",
                Filter = "CSV File (*.csv)|*.csv",
                FileName = $"Ledger_Export_{DateTime.Now:yyyyMMdd}.csv"
            };

            if (saveDialog.ShowDialog() != true) return;

            var sb = new StringBuilder();
            sb.AppendLine("Date,Type,Reference,Account,Party/Customer,Description,Debit,Credit,Status");
            foreach (var entry in FilteredEntries)
            {
                sb.AppendLine($"{entry.Date:yyyy-MM-dd},\"{EscapeCsv(entry.TransactionType)}\",\"{EscapeCsv(entry.ReferenceNumber)}\",\"{EscapeCsv(entry.AccountName)}\",\"{EscapeCsv(entry.CustomerName)}\",\"{EscapeCsv(entry.Description)}\",{entry.Debit:0.00},{entry.Credit:0.00},\"{EscapeCsv(entry.PaymentStatus)}\"");
            }
            try
            {
                File.WriteAllText(saveDialog.FileName, sb.ToString(), Encoding.UTF8);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Doubles each double quote; the caller adds the enclosing quotes. Example: He said "hi"
        /// becomes He said ""hi"". Null becomes an empty string.
        /// </summary>
        internal static string EscapeCsv(string? val) => (val ?? "").Replace("\"", "\"\"");

        /// <summary>
        /// Draws the filtered ledger onto landscape A4 pages: a title band, business and account
        /// line, totals line, then one row per entry at fixed column offsets. Long text is
        /// shortened with Trunc.
        /// </summary>
        private void GenerateLedgerPdf(string filePath)
        {
            var doc = new PdfDocument();
            doc.Info.Title = "Ledger Report";
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            var gfx = XGraphics.FromPdfPage(page);
            var fontOptions = new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode, PdfSharp.Pdf.PdfFontEmbedding.EmbedCompleteFontFile);

            var titleFont = new XFont("Segoe UI", 16, XFontStyleEx.Bold, fontOptions);
            var headerFont = new XFont("Segoe UI", 9, XFontStyleEx.Bold, fontOptions);
            var cellFont = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular, fontOptions);
            var smallFont = new XFont("Segoe UI", 7.5, XFontStyleEx.Regular, fontOptions);
            double x = 30, y = 30;
            double w = page.Width.Point - 60;
            double h = page.Height.Point - 35;

            var orange = new XSolidBrush(XColor.FromArgb(247, 110, 13));
            var pen = new XPen(XColor.FromArgb(247, 110, 13), 2);
            gfx.DrawLine(pen, x, y, x + w, y); y += 10;
            gfx.DrawString("LEDGER & ACCOUNT STATEMENT", titleFont, orange, new XRect(x, y, w, 22), XStringFormats.TopLeft);
            gfx.DrawString($"Generated: {DateTime.Now:dd-MMM-yyyy HH:mm}", cellFont, XBrushes.Gray, new XRect(x, y + 4, w, 20), XStringFormats.TopRight);
            y += 26;

            string accName = (AccountSwitcherCombo.SelectedItem as LedgerAccount)?.Name ?? "All Accounts";
            gfx.DrawString((Business.BusinessName ?? "Your Business") + "  •  Account: " + accName, headerFont, XBrushes.Black, x, y); y += 18;

            string cur = GetCurrency();
            decimal totalDebit = FilteredEntries.Sum(e => e.Debit);
            decimal totalCredit = FilteredEntries.Sum(e => e.Credit);
            gfx.DrawString($"Total Debit: {cur}{totalDebit:N2}     Total Credit: {cur}{totalCredit:N2}     Net Flow: {cur}{totalCredit - totalDebit:N2}", headerFont, XBrushes.DarkSlateGray, x, y);
            y += 20;

            // This local function captures y and gfx as variables, so after a page break reassigns
            // them the header is drawn on the new page and moves y below it.
            void DrawHeader()
            {
                gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(241, 245, 249)), x, y, w, 20);
                gfx.DrawString("DATE", headerFont, XBrushes.Black, x + 5, y + 13);
                gfx.DrawString("TYPE", headerFont, XBrushes.Black, x + 70, y + 13);
                gfx.DrawString("REF NO.", headerFont, XBrushes.Black, x + 155, y + 13);
                gfx.DrawString("ACCOUNT", headerFont, XBrushes.Black, x + 245, y + 13);
                gfx.DrawString("PARTY", headerFont, XBrushes.Black, x + 350, y + 13);
                gfx.DrawString("DESCRIPTION", headerFont, XBrushes.Black, x + 470, y + 13);
                gfx.DrawString("DEBIT", headerFont, XBrushes.Black, x + 625, y + 13);
                gfx.DrawString("CREDIT", headerFont, XBrushes.Black, x + 700, y + 13);
                y += 22;
            }
            DrawHeader();

            foreach (var e in FilteredEntries)
            {
                // A new page starts once the next row would fall within 25 points of h, which is
                // itself 35 points above the page's bottom edge.
                if (y > h - 25)
                {
                    page = doc.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    page.Orientation = PdfSharp.PageOrientation.Landscape;
                    gfx = XGraphics.FromPdfPage(page);
                    y = 30;
                    DrawHeader();
                }
                gfx.DrawString(e.Date.ToString("dd-MMM-yy"), smallFont, XBrushes.Black, x + 5, y);
                gfx.DrawString(Trunc(e.TransactionType, 14), smallFont, XBrushes.Black, x + 70, y);
                gfx.DrawString(Trunc(e.ReferenceNumber, 15), smallFont, XBrushes.Black, x + 155, y);
                gfx.DrawString(Trunc(e.AccountName, 18), smallFont, XBrushes.Black, x + 245, y);
                gfx.DrawString(Trunc(e.CustomerName, 20), smallFont, XBrushes.Black, x + 350, y);
                gfx.DrawString(Trunc(e.Description, 28), smallFont, XBrushes.Black, x + 470, y);
                if (e.Debit > 0) gfx.DrawString($"{cur}{e.Debit:N2}", smallFont, XBrushes.Firebrick, x + 625, y);
                if (e.Credit > 0) gfx.DrawString($"{cur}{e.Credit:N2}", smallFont, XBrushes.SeaGreen, x + 700, y);
                y += 15;
            }
            doc.Save(filePath);
        }

        /// <summary>
        /// Draws the filtered cashbook rows, including their running balances, onto landscape A4
        /// pages, repeating the column header on each new page. The totals cover the visible rows
        /// only.
        /// </summary>
        private void GenerateCashbookPdf(string filePath)
        {
            var doc = new PdfDocument();
            doc.Info.Title = "Cashbook Report";
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            var gfx = XGraphics.FromPdfPage(page);
            var fontOptions = new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode, PdfSharp.Pdf.PdfFontEmbedding.EmbedCompleteFontFile);

            var titleFont = new XFont("Segoe UI", 16, XFontStyleEx.Bold, fontOptions);
            var headerFont = new XFont("Segoe UI", 9, XFontStyleEx.Bold, fontOptions);
            var cellFont = new XFont("Segoe UI", 8, XFontStyleEx.Regular, fontOptions);
            double x = 30, y = 30;
            double w = page.Width.Point - 60;
            double h = page.Height.Point - 35;

            string cur = GetCurrency();
            string accName = (AccountSwitcherCombo.SelectedItem as LedgerAccount)?.Name ?? "All Accounts";

            gfx.DrawString($"CASHBOOK STATEMENT — {accName.ToUpper()}", titleFont, new XSolidBrush(XColor.FromArgb(247, 110, 13)), x, y + 14); y += 30;

            decimal totalCredit = FilteredCashbookEntries.Sum(c => c.CreditIn);
            decimal totalDebit = FilteredCashbookEntries.Sum(c => c.DebitOut);

            void DrawHeader()
            {
                gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(241, 245, 249)), x, y, w, 20);
                gfx.DrawString("DATE", headerFont, XBrushes.Black, x + 5, y + 13);
                gfx.DrawString("VOUCHER", headerFont, XBrushes.Black, x + 75, y + 13);
                gfx.DrawString("ACCOUNT", headerFont, XBrushes.Black, x + 165, y + 13);
                gfx.DrawString("CATEGORY", headerFont, XBrushes.Black, x + 280, y + 13);
                gfx.DrawString("PARTY", headerFont, XBrushes.Black, x + 390, y + 13);
                gfx.DrawString("CREDIT (IN)", headerFont, XBrushes.Black, x + 520, y + 13);
                gfx.DrawString("DEBIT (OUT)", headerFont, XBrushes.Black, x + 610, y + 13);
                gfx.DrawString("RUNNING BAL", headerFont, XBrushes.Black, x + 700, y + 13);
                y += 22;
            }

            gfx.DrawString($"{Business.BusinessName ?? "Your Business"}   |   Total In (Credit): {cur}{totalCredit:N2}   |   Total Out (Debit): {cur}{totalDebit:N2}   |   Net: {cur}{(totalCredit - totalDebit):N2}", headerFont, XBrushes.Black, x, y);
            y += 22;

            DrawHeader();
            foreach (var c in FilteredCashbookEntries)
            {
                if (y > h - 25)
                {
                    page = doc.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    page.Orientation = PdfSharp.PageOrientation.Landscape;
                    gfx = XGraphics.FromPdfPage(page);
                    y = 30;
                    DrawHeader();
                }
                gfx.DrawString(c.Date.ToString("dd-MMM-yy"), cellFont, XBrushes.Black, x + 5, y);
                gfx.DrawString(Trunc(c.EntryId, 14), cellFont, XBrushes.Black, x + 75, y);
                gfx.DrawString(Trunc(c.AccountName, 18), cellFont, XBrushes.Black, x + 165, y);
                gfx.DrawString(Trunc(c.Category, 18), cellFont, XBrushes.Black, x + 280, y);
                gfx.DrawString(Trunc(c.PartyName, 20), cellFont, XBrushes.Black, x + 390, y);
                if (c.CreditIn > 0) gfx.DrawString($"{cur}{c.CreditIn:N2}", cellFont, XBrushes.SeaGreen, x + 520, y);
                if (c.DebitOut > 0) gfx.DrawString($"{cur}{c.DebitOut:N2}", cellFont, XBrushes.Firebrick, x + 610, y);
                gfx.DrawString($"{cur}{c.RunningBalance:N2}", cellFont, XBrushes.Black, x + 700, y);
                y += 15;
            }
            doc.Save(filePath);
        }

        /// <summary>
        /// Draws customer balances on portrait A4 pages. The column header appears only on the
        /// first page; rows on later pages continue without it.
        /// </summary>
        private void GenerateCustomerBalancesPdf(string filePath)
        {
            var doc = new PdfDocument();
            doc.Info.Title = "Customer Balances Report";
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            var fontOptions = new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode, PdfSharp.Pdf.PdfFontEmbedding.EmbedCompleteFontFile);

            var titleFont = new XFont("Segoe UI", 16, XFontStyleEx.Bold, fontOptions);
            var headerFont = new XFont("Segoe UI", 9.5, XFontStyleEx.Bold, fontOptions);
            var cellFont = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular, fontOptions);

            double x = 35, y = 35;
            double w = page.Width.Point - 70;
            double h = page.Height.Point - 40;
            string cur = GetCurrency();

            gfx.DrawString("CUSTOMER OUTSTANDING BALANCES", titleFont, new XSolidBrush(XColor.FromArgb(247, 110, 13)), x, y + 14); y += 28;
            gfx.DrawString($"{Business.BusinessName ?? "Your Business"}   |   Total Receivable: {cur}{CustomerBalances.Sum(c => c.OutstandingBalance):N2}", headerFont, XBrushes.Black, x, y); y += 22;

            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(241, 245, 249)), x, y, w, 20);
            gfx.DrawString("CUSTOMER", headerFont, XBrushes.Black, x + 5, y + 13);
            gfx.DrawString("INVOICES", headerFont, XBrushes.Black, x + 195, y + 13);
            gfx.DrawString("TOTAL BILLED", headerFont, XBrushes.Black, x + 260, y + 13);
            gfx.DrawString("COLLECTED", headerFont, XBrushes.Black, x + 355, y + 13);
            gfx.DrawString("BALANCE DUE", headerFont, XBrushes.Black, x + 445, y + 13);
            y += 24;

            foreach (var c in CustomerBalances)
            {
                // The break test is simply y beyond h, with no extra margin, unlike the two
                // landscape reports.
                if (y > h) { page = doc.AddPage(); page.Size = PdfSharp.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 35; }
                gfx.DrawString(Trunc(c.CustomerName, 28), cellFont, XBrushes.Black, x + 5, y);
                gfx.DrawString(c.TotalInvoices.ToString(), cellFont, XBrushes.Black, x + 210, y);
                gfx.DrawString($"{cur}{c.TotalSales:N2}", cellFont, XBrushes.Black, x + 260, y);
                gfx.DrawString($"{cur}{c.TotalPayments:N2}", cellFont, XBrushes.SeaGreen, x + 355, y);
                gfx.DrawString($"{cur}{c.OutstandingBalance:N2}", cellFont, c.OutstandingBalance > 0 ? XBrushes.Firebrick : XBrushes.SeaGreen, x + 445, y);
                y += 17;
            }
            doc.Save(filePath);
        }

        /// <summary>
        /// Shortens to exactly max characters, ending in "..". Example: a 20-character string with
        /// max 14 keeps 12 characters plus "..". Null or empty returns an empty string.
        /// </summary>
        private static string Trunc(string s, int max) => string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s.Substring(0, max - 2) + "..";

        /// <summary>
        /// Uses the configured symbol from business.json, with a fixed default when none is set.
        /// </summary>
        private string GetCurrency()
        {
            return !string.IsNullOrWhiteSpace(Business.CurrencySymbol) ? Business.CurrencySymbol : "₹";
        }

        #endregion

        #region Window Nav
        /// <summary>
        /// Reloads accounts and transactions from disk and recomputes everything. Business settings
        /// are not read again here.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadAccounts();
            LoadAllTransactions();
            RecalculateAll();
            ApplyFilters();
        }

        /// <summary>
        /// The dashboard is shown and made the application's main window before this one closes, so
        /// MainWindow refers to a window that is still open.
        /// </summary>
        private void GoToDashboard_Click(object sender, RoutedEventArgs e)
        {
            var dash = new Dashboard();
            Application.Current.MainWindow = dash;
            dash.Show();
            Close();
        }
        #endregion
    }
}
