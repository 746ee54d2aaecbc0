/*
 * Keeps a list of customers (parties) in a JSON file under the user's application data folder,
 * works out each customer's totals from saved invoice and POS bill files, and shows them in a
 * filterable grid with a detail panel and an add/edit form. Loading goes in a fixed order: bills
 * are read from disk first, then customers are read, stats are computed from the bills, and the
 * filters build the grid view. AllCustomers is the master list and Customers is only the filtered,
 * name-sorted copy bound to the grid, so each change to AllCustomers is followed by SaveCustomers,
 * ComputeCustomerStats and ApplyFilters. When online sync is on, remote customers are merged in
 * and local ones not found online are posted to the server. The navigation handlers replace this
 * window with another as the application's main window.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Bill_Book_Auto_Calculate
{
    public partial class CustomerWindow : Window
    {
        /// <summary>
        /// Bound to the grid and rebuilt from scratch by ApplyFilters on each search or filter
        /// change; it holds references to the same objects as AllCustomers and is never saved
        /// itself.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<CustomerInfo> Customers = new System.Collections.ObjectModel.ObservableCollection<CustomerInfo>();
        /// <summary>
        /// Master list that is written to customers.json; searching and filtering never remove
        /// anything from it.
        /// </summary>
        private List<CustomerInfo> AllCustomers = new List<CustomerInfo>();
        /// <summary>
        /// Every bill read from both bill folders, newest first; it is the only source for customer
        /// stats and for the bill list in the detail panel.
        /// </summary>
        private List<BillData> AllLoadedBills = new List<BillData>();

        /// <summary>
        /// Null while the form adds a new customer; otherwise it points at the object being edited,
        /// which saving changes in place and the duplicate-name check skips.
        /// </summary>
        private CustomerInfo? _editingCustomer = null;

        private static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook");
        private static readonly string CustomersFile = Path.Combine(AppDataFolder, "customers.json");
        private static readonly string BillsFolder = Path.Combine(AppDataFolder, "Bills");
        private static readonly string PosBillsFolder = Path.Combine(AppDataFolder, "PosBills");
        private static readonly string BusinessFile = Path.Combine(AppDataFolder, "business.json");
        /// <summary>
        /// Shared by every read and write here: property names match case-insensitively on read,
        /// and files are written indented.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };

        public CustomerWindow()
        {
            // InitializeComponent must run first because every named control used below is created
            // by it.
            InitializeComponent();
            LoadBusinessTitle();
            // The grid is bound before LoadCustomers so that the ApplyFilters call inside it fills
            // a collection the grid already shows.
            CustomersGrid.ItemsSource = Customers;
            LoadCustomers();
        }

        /// <summary>
        /// A missing file, unreadable JSON or blank business name leaves the title as set in XAML,
        /// because every failure is swallowed.
        /// </summary>
        private void LoadBusinessTitle()
        {
            try
            {
                if (File.Exists(BusinessFile))
                {
                    var data = JsonSerializer.Deserialize<BusinessData>(File.ReadAllText(BusinessFile), _jsonOptions);
                    if (BusinessTitle != null && !string.IsNullOrWhiteSpace(data?.BusinessName))
                    {
                        BusinessTitle.Text = data.BusinessName;
                    }
                }
            }
            catch { }
        }

        // ======================================================================
        // LOAD & COMPUTE STATISTICS
        // ======================================================================
        private void LoadCustomers()
        {
            // Creates the folder if needed, so later writes and backups have somewhere to go.
            Directory.CreateDirectory(AppDataFolder);

            // Bills must be in memory before ComputeCustomerStats runs below, or every customer
            // would get zero totals.
            LoadAllBillsFromDisk();

            if (File.Exists(CustomersFile))
            {
                try
                {
                    string json = File.ReadAllText(CustomersFile);
                    // An empty customers file leaves an empty list rather than stopping the window.
                    AllCustomers = string.IsNullOrWhiteSpace(json) 
                        ? new List<CustomerInfo>() 
                        : JsonSerializer.Deserialize<List<CustomerInfo>>(json, _jsonOptions) ?? new List<CustomerInfo>();
                }
                catch (JsonException)
                {
                    // As in the inventory, a file that is not valid JSON is kept in a timestamped
                    // backup before an empty list can be saved over it.
                    File.Copy(CustomersFile, Path.Combine(AppDataFolder, $"customers_backup_{DateTime.Now:yyyyMMddHHmmss}.json"), overwrite: true);
                    AllCustomers = new List<CustomerInfo>();
                }
                catch (Exception ex)
                {
                    // A file that cannot be read now (locked, no access) is not an empty one: the
                    // window goes back to the dashboard before anything is saved over it.
                    MessageBox.Show("The customers file could not be read: " + ex.Message, "Parties", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Navigation is queued on the dispatcher instead of being called directly, so
                    // this window finishes being constructed before GoToDashboard_Click shows the
                    // dashboard and closes it.
                    Dispatcher.InvokeAsync(() => GoToDashboard_Click(this, new RoutedEventArgs()));
                    // Returning here skips stats, filters and sync, so no path from this load
                    // reaches SaveCustomers.
                    return;
                }
            }
            else
            {
                AllCustomers = new List<CustomerInfo>();
            }

            // Bill count, totals, balance, last purchase and tier are all recomputed from the
            // bills, replacing whatever values the file held.
            ComputeCustomerStats();
            ApplyFilters();

            if (CloudSyncService.IsOnlineEnabled())
            {
                // Started without waiting, so the window opens at once; false means no message box
                // is shown for customers added at startup.
                _ = SyncOnlineCustomersAsync(false);
            }
        }

        /// <summary>Pushes a customer straight to the online DB.</summary>
        private async System.Threading.Tasks.Task<bool> PushCustomerToCloudAsync(CustomerInfo customer)
        {
            // Returns false without any network call when sync is off, the customer is null, no
            // user email is set or the trimmed name is blank.
            if (!CloudSyncService.IsOnlineEnabled() || customer == null) return false;
            string email = CloudSyncService.GetUserEmail();
            string name = (customer.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(name)) return false;

            // A blank phone is sent as ten zeros; SyncOnlineCustomersAsync turns that value back
            // into an empty phone when reading.
            string phone = string.IsNullOrWhiteSpace(customer.Phone) ? "0000000000" : customer.Phone.Trim();
            var payload = new
            {
                user_email = email,
                name   = name,
                phone  = phone,
                device_timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            // Paths are tried in this order and the first accepted reply ends the loop; a null
            // reply document moves on to the next path.
            string[] endpoints = new[] { "add_customer.php", "createbill/add_customer.php", "customers/add_customer.php" };
            foreach (var endpoint in endpoints)
            {
                using var doc = await CloudSyncService.PostJsonAsync(endpoint, payload);
                if (doc == null) continue;

                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // Only a JSON true or the string "1" counts as success; for example
                    // {"success":1} with a number is a Number value and is not accepted here.
                    if (root.TryGetProperty("success", out var success) &&
                        (success.ValueKind == JsonValueKind.True || (success.ValueKind == JsonValueKind.String && success.GetString() == "1")))
                    {
                        return true;
                    }
                    // A "duplicate" property with any value also counts as success, as the
                    // customer is already online.
                    if (root.TryGetProperty("duplicate", out _)) return true;
                }
            }
            // Reached only when all three paths fail; every caller in this window ignores the
            // result.
            return false;
        }

        private async System.Threading.Tasks.Task SyncOnlineCustomersAsync(bool showNotification)
        {
            // Fetches remote customers, merges them into AllCustomers inside a dispatcher call,
            // and only after that posts the local customers that were not found online.
            if (!CloudSyncService.IsOnlineEnabled()) return;

            var remoteCustomers = await CloudSyncService.FetchCustomersOnlineAsync();
            List<CustomerInfo> localToPush = new List<CustomerInfo>();

            // The merge runs on the dispatcher so AllCustomers and the grid are changed on the UI
            // thread.
            await Dispatcher.InvokeAsync(() =>
            {
                int added = 0;
                foreach (var rc in remoteCustomers)
                {
                    // A blank phone was pushed as all zeros; read back, it is still no phone.
                    if (rc.Phone?.Trim() == "0000000000") rc.Phone = "";
                    string cName = (rc.Name ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(cName)) continue;

                    // A remote customer matches a local one by name ignoring case, or by phone
                    // when the remote phone is not blank.
                    var existing = AllCustomers.FirstOrDefault(c =>
                        string.Equals(c.Name, cName, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(rc.Phone) && string.Equals(c.Phone, rc.Phone, StringComparison.OrdinalIgnoreCase)));
                    if (existing == null)
                    {
                        // Customers new from the server start as "New"; the ComputeCustomerStats
                        // call below sets their real tier from the bills.
                        AllCustomers.Add(new CustomerInfo
                        {
                            Name       = cName,
                            Phone      = (rc.Phone ?? "").Trim(),
                            CustomerType = "New",
                        });
                        added++;
                    }
                    else if (string.IsNullOrWhiteSpace(existing.Phone) && !string.IsNullOrWhiteSpace(rc.Phone))
                    {
                        existing.Phone = rc.Phone.Trim();
                        added++;
                    }
                }

                // FIND LOCAL CUSTOMERS NOT IN ONLINE DB FOR AUTO PUSH
                foreach (var local in AllCustomers)
                {
                    // Phones here were already cleared of the all-zeros value in the loop above,
                    // and customers just copied from the server match themselves by name, so they
                    // are not posted back.
                    bool existsOnline = remoteCustomers.Any(remote => 
                        string.Equals(remote.Name?.Trim(), local.Name?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(remote.Phone) && !string.IsNullOrWhiteSpace(local.Phone) && string.Equals(remote.Phone.Trim(), local.Phone.Trim(), StringComparison.OrdinalIgnoreCase)));
                    
                    if (!existsOnline && !string.IsNullOrWhiteSpace(local.Name))
                    {
                        localToPush.Add(local);
                    }
                }

                // Saving and recomputing happen only when the merge changed something.
                if (added > 0)
                {
                    SaveCustomers();
                    ComputeCustomerStats();
                    ApplyFilters();
                }

                if (showNotification && added > 0)
                {
                    MessageBox.Show($"Synced {added} customer(s) from online database.", "Cloud Sync",
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });

            // PUSH LOCAL CUSTOMERS ONLINE
            foreach (var local in localToPush)
            {
                // Posts run one at a time, in the order of the list, after the dispatcher work has
                // finished.
                await PushCustomerToCloudAsync(local);
            }
        }

        private void LoadAllBillsFromDisk()
        {
            // Bills are keyed by bill number ignoring case, so a later file with the same number
            // replaces an earlier one; for example "INV-1" in Bills and "inv-1" in PosBills leave
            // only the POS bill.
            var byNo = new Dictionary<string, BillData>(StringComparer.OrdinalIgnoreCase);
            void ReadDir(string folder)
            {
                if (!Directory.Exists(folder)) return;
                foreach (var path in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        var bill = JsonSerializer.Deserialize<BillData>(File.ReadAllText(path), _jsonOptions);
                        if (bill == null) continue;
                        // A bill without a number is keyed by its file path, so such bills never
                        // replace each other.
                        var key = string.IsNullOrWhiteSpace(bill.BillNumber) ? path : bill.BillNumber;
                        byNo[key] = bill;
                    }
                    catch { }
                }
            }
            ReadDir(BillsFolder);
            ReadDir(PosBillsFolder);

            // Sorted by BillDate descending, so the newest bill is first.
            AllLoadedBills = byNo.Values.OrderByDescending(b => b.BillDate).ToList();
        }

        private void ComputeCustomerStats()
        {
            foreach (var customer in AllCustomers)
            {
                // A bill belongs to a customer when its trimmed name or trimmed phone matches
                // ignoring case; a bill that matches on both counts only once, as each bill is
                // tested once.
                var matchingBills = AllLoadedBills.Where(b =>
                    (!string.IsNullOrWhiteSpace(customer.Name) && string.Equals(b.CustomerName?.Trim(), customer.Name.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(customer.Phone) && string.Equals(b.CustomerPhone?.Trim(), customer.Phone.Trim(), StringComparison.OrdinalIgnoreCase))
                ).ToList();

                customer.BillCount = matchingBills.Count;
                customer.TotalPurchases = matchingBills.Sum(b => b.GrandTotal);
                // Negative bill balances count as zero, so balances of 500 and -200 give a due of
                // 500, not 300.
                customer.BalanceDue = matchingBills.Sum(b => Math.Max(0, b.BalanceDue));
                // Stays null when the customer has no bills.
                customer.LastPurchaseDate = matchingBills.Count > 0 ? matchingBills.Max(b => b.BillDate) : null;

                customer.CustomerType = DetermineCustomerType(customer);
            }
        }

        private static string DetermineCustomerType(CustomerInfo customer)
        {
            // Tiers are checked in order. Ten or more bills makes a customer VIP even with a zero
            // total, since this test runs before the zero-total test.
            if (customer.TotalPurchases >= 25000m || customer.BillCount >= 10) return "VIP";
            if (customer.TotalPurchases == 0m) return "New";

            // Without a last purchase date the day count is double.MaxValue, so the 30-day test
            // below cannot pass.
            var daysSinceLast = customer.LastPurchaseDate.HasValue 
                ? (DateTime.Now - customer.LastPurchaseDate.Value).TotalDays 
                : double.MaxValue;

            // Example: a total of 6000 over 2 bills, last bill 90 days ago, is not VIP and not
            // zero; 90 days fails but 6000 is at least 5000, so Regular. A total of 3000 over 2
            // bills, 45 days ago, falls through to New.
            if (daysSinceLast <= 30 || customer.TotalPurchases >= 5000m || customer.BillCount >= 3) 
                return "Regular";

            return "New";
        }

        // ======================================================================
        // SEARCH & FILTER CONTROLS
        // ======================================================================
        private void ApplyFilters()
        {
            // Returns if the grid does not exist yet; the other controls below are read with null
            // checks for the same reason.
            if (CustomersGrid == null) return;

            string search = SearchBox?.Text?.Trim() ?? "";
            if (SearchPlaceholder != null)
            {
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(search) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Index 1 shows VIP, 2 Regular, 3 New and 4 customers with a balance due; 0, -1 and
            // any other index leave the list unfiltered.
            int filterType = TypeFilterCombo?.SelectedIndex ?? 0;
            IEnumerable<CustomerInfo> filtered = AllCustomers;

            switch (filterType)
            {
                case 1: filtered = filtered.Where(c => c.CustomerType == "VIP"); break;
                case 2: filtered = filtered.Where(c => c.CustomerType == "Regular"); break;
                case 3: filtered = filtered.Where(c => c.CustomerType == "New"); break;
                case 4: filtered = filtered.Where(c => c.BalanceDue > 0m); break;
            }

            if (!string.IsNullOrEmpty(search))
            {
                // A customer is kept when any of the six fields contains the search text ignoring
                // case; for example "98" matches phone "9876543210".
                filtered = filtered.Where(c =>
                    Contains(c.Name, search) ||
                    Contains(c.Phone, search) ||
                    Contains(c.Address, search) ||
                    Contains(c.Gstin, search) ||
                    Contains(c.Email, search) ||
                    Contains(c.Notes, search)
                );
            }

            // The grid collection is emptied and refilled in name order, so the grid always shows
            // the result of the latest filter.
            Customers.Clear();
            foreach (var customer in filtered.OrderBy(c => c.Name))
            {
                Customers.Add(customer);
            }

            // The stat cards count AllCustomers, so they do not change with search or filter.
            UpdateStatsCards();

            // The first row is selected only when nothing is selected; when no rows remain, the
            // detail panel is reset to its empty state.
            if (Customers.Count > 0 && CustomersGrid.SelectedIndex < 0)
            {
                CustomersGrid.SelectedIndex = 0;
            }
            else if (Customers.Count == 0)
            {
                UpdateInspector(null);
            }
        }

        private static bool Contains(string? value, string query)
        {
            // A null or empty field never matches, whatever the search text.
            return !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void UpdateStatsCards()
        {
            // Currency uses the en-IN culture whatever the machine's culture is.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

            TotalCustomersText.Text = AllCustomers.Count.ToString();
            int newCount = AllCustomers.Count(c => c.CustomerType == "New");
            NewCustomersText.Text = $"{newCount} new customer(s)";

            int regularOrVipCount = AllCustomers.Count(c => c.CustomerType == "Regular" || c.CustomerType == "VIP");
            int vipCount = AllCustomers.Count(c => c.CustomerType == "VIP");
            RegularCustomersText.Text = regularOrVipCount.ToString();
            // The Regular card counts VIP customers too; for example 5 customers with 2 VIP shows
            // 5 and "2 VIP · 3 Regular".
            VipCustomersSubText.Text = $"{vipCount} VIP · {regularOrVipCount - vipCount} Regular";

            decimal totalSales = AllCustomers.Sum(c => c.TotalPurchases);
            // "C0" shows currency with no decimal places.
            TotalSalesVolumeText.Text = totalSales.ToString("C0", culture);

            // Each customer's BalanceDue has negative bills already counted as zero, so this total
            // is never lowered by credit balances.
            decimal receivables = AllCustomers.Sum(c => c.BalanceDue);
            int partiesWithDue = AllCustomers.Count(c => c.BalanceDue > 0m);
            TotalReceivablesText.Text = receivables.ToString("C0", culture);
            PartiesWithDueText.Text = $"{partiesWithDue} party(s) with pending due";
        }

        // ======================================================================
        // SAVE JSON TO FILE
        // ======================================================================
        private void SaveCustomers()
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                // The whole list is written over customers.json on every save.
                string json = JsonSerializer.Serialize(AllCustomers, _jsonOptions);
                File.WriteAllText(CustomersFile, json);
            }
            catch (Exception ex)
            {
                // On failure only a message is shown; the in-memory list keeps the change, so a
                // later save can still write it.
                MessageBox.Show("Error saving customers: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ======================================================================
        // EVENT HANDLERS - SEARCH & DETAILS
        // ======================================================================
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void TypeFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box and resetting the combo each raise an event that runs ApplyFilters;
            // the call below refreshes the list even when neither value actually changed.
            SearchBox.Clear();
            TypeFilterCombo.SelectedIndex = 0;
            ApplyFilters();
        }

        private void CustomersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, which puts the detail panel in
            // its empty state.
            UpdateInspector(CustomersGrid.SelectedItem as CustomerInfo);
        }

        private void UpdateInspector(CustomerInfo? party)
        {
            // Returns if the panel controls do not exist yet.
            if (InspectorNameText == null) return;

            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

            if (party == null)
            {
                InspectorInitialsText.Text = "—";
                InspectorNameText.Text = "No Party Selected";
                InspectorPhoneText.Text = "Select a customer from the table";
                InspectorGstinText.Text = "—";
                InspectorEmailText.Text = "—";
                InspectorAddressText.Text = "—";
                InspectorTotalSalesText.Text = "₹ 0.00";
                InspectorBalanceDueText.Text = "₹ 0.00";
                InspectorLastVisitText.Text = "Never";
                PartyBillsGrid.ItemsSource = null;
                return;
            }

            // The avatar shows the first letter of the trimmed name in upper case, or "P" when the
            // name is blank.
            InspectorInitialsText.Text = string.IsNullOrWhiteSpace(party.Name) ? "P" : party.Name.Trim().Substring(0, 1).ToUpperInvariant();
            InspectorNameText.Text = party.Name;
            InspectorPhoneText.Text = string.IsNullOrWhiteSpace(party.Phone) ? "No phone number" : "📞 " + party.Phone;
            InspectorGstinText.Text = string.IsNullOrWhiteSpace(party.Gstin) ? "Not provided" : party.Gstin;
            InspectorEmailText.Text = string.IsNullOrWhiteSpace(party.Email) ? "Not provided" : party.Email;

            var addrDetails = new List<string>();
            if (!string.IsNullOrWhiteSpace(party.Address)) addrDetails.Add(party.Address);
            if (!string.IsNullOrWhiteSpace(party.Notes)) addrDetails.Add("Note: " + party.Notes);
            InspectorAddressText.Text = addrDetails.Count > 0 ? string.Join(" · ", addrDetails) : "No address or notes on file.";

            InspectorTotalSalesText.Text = party.TotalPurchases.ToString("C2", culture);
            InspectorBalanceDueText.Text = party.BalanceDue.ToString("C2", culture);
            InspectorLastVisitText.Text = party.LastPurchaseDateDisplay;

            // Uses the same name-or-phone match as ComputeCustomerStats; the two must stay the
            // same or the totals and this bill list will disagree.
            var relatedBills = AllLoadedBills.Where(b =>
                (!string.IsNullOrWhiteSpace(party.Name) && string.Equals(b.CustomerName?.Trim(), party.Name.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(party.Phone) && string.Equals(b.CustomerPhone?.Trim(), party.Phone.Trim(), StringComparison.OrdinalIgnoreCase))
            )
            .Select(b => new
            {
                b.BillNumber,
                BillDateDisplay = b.BillDate.ToString("dd MMM yy"),
                GrandTotalDisplay = b.GrandTotal.ToString("C2", culture),
                BalanceDueDisplay = b.BalanceDue.ToString("C2", culture)
            })
            .ToList();

            // Rows are anonymous objects, so the grid's columns must bind to these exact property
            // names.
            PartyBillsGrid.ItemsSource = relatedBills;
        }

        // ======================================================================
        // EVENT HANDLERS - CUSTOMER FORMS
        // ======================================================================
        private void AddCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the editing reference means SaveCustomer_Click will add a new customer
            // instead of changing one.
            ClearForm();
            _editingCustomer = null;
            ModalTitleText.Text = "Add New Party / Customer";
            CustomerFormPanel.Visibility = Visibility.Visible;
            NameInput.Focus();
        }

        private void EditSelectedInspectorCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (CustomersGrid.SelectedItem is CustomerInfo party)
            {
                OpenEditModal(party);
            }
        }

        private void EditCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their customer as DataContext; a click from anything else is
            // ignored.
            if ((sender as FrameworkElement)?.DataContext is CustomerInfo customer)
            {
                OpenEditModal(customer);
            }
        }

        private void OpenEditModal(CustomerInfo customer)
        {
            // The form holds a reference, not a copy, so saving changes this object in place.
            _editingCustomer = customer;
            ModalTitleText.Text = "Edit Party — " + customer.Name;
            NameInput.Text = customer.Name;
            PhoneInput.Text = customer.Phone;
            GstinInput.Text = customer.Gstin;
            EmailInput.Text = customer.Email;
            AddressInput.Text = customer.Address;
            NotesInput.Text = customer.Notes;
            CustomerFormPanel.Visibility = Visibility.Visible;
            NameInput.Focus();
        }

        private async void SaveCustomer_Click(object sender, RoutedEventArgs e)
        {
            string name = NameInput.Text?.Trim() ?? "";
            string phone = PhoneInput.Text?.Trim() ?? "";
            string gstin = GstinInput.Text?.Trim() ?? "";
            string email = EmailInput.Text?.Trim() ?? "";
            string address = AddressInput.Text?.Trim() ?? "";
            string notes = NotesInput.Text?.Trim() ?? "";

            // Name is the only field that must be filled in; all others may be blank.
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Please enter a party / customer name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameInput.Focus();
                return;
            }

            // Names are compared ignoring case and the customer being edited is skipped, so
            // renaming "Shop A" to "SHOP A" is allowed while adding a second "shop a" is refused.
            var duplicate = AllCustomers.FirstOrDefault(c => c != _editingCustomer && !string.IsNullOrEmpty(c.Name) && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (duplicate != null)
            {
                MessageBox.Show("A party with this name already exists.", "Duplicate Customer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            CustomerInfo saved;

            // Editing writes straight into the object that AllCustomers already holds; nothing is
            // added.
            if (_editingCustomer != null)
            {
                _editingCustomer.Name = name;
                _editingCustomer.Phone = phone;
                _editingCustomer.Gstin = gstin;
                _editingCustomer.Email = email;
                _editingCustomer.Address = address;
                _editingCustomer.Notes = notes;
                saved = _editingCustomer;
            }
            else
            {
                // A new customer starts as "New" until ComputeCustomerStats sets its tier from
                // matching bills.
                saved = new CustomerInfo
                {
                    Name = name,
                    Phone = phone,
                    Gstin = gstin,
                    Email = email,
                    Address = address,
                    Notes = notes,
                    CustomerType = "New"
                };
                AllCustomers.Add(saved);
            }

            // Stats are recomputed after saving because a changed name or phone can match a
            // different set of bills.
            SaveCustomers();
            ComputeCustomerStats();
            ApplyFilters();
            // Reuses the cancel handler to clear the form, hide the panel and reset the editing
            // reference.
            CancelForm_Click(sender, e);

            if (CloudSyncService.IsOnlineEnabled())
            {
                // The post happens after the form has closed, so the window does not wait on the
                // network before updating.
                await PushCustomerToCloudAsync(saved);
            }
        }

        private void CancelForm_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            CustomerFormPanel.Visibility = Visibility.Collapsed;
            _editingCustomer = null;
        }

        private void ClearForm()
        {
            NameInput.Text = "";
            PhoneInput.Text = "";
            GstinInput.Text = "";
            EmailInput.Text = "";
            AddressInput.Text = "";
            NotesInput.Text = "";
        }

        private void DeleteCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Bills are not touched; only the local list and its file change here.
            var customer = (sender as FrameworkElement)?.DataContext as CustomerInfo;
            if (customer == null) return;

            var confirm = MessageBox.Show(
                $"Are you sure you want to delete party '{customer.Name}'?\n\nExisting invoices for this customer will remain intact.",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm == MessageBoxResult.Yes)
            {
                AllCustomers.Remove(customer);
                SaveCustomers();
                // No stats are recomputed because each customer's stats depend only on their own
                // bills.
                ApplyFilters();
            }
        }

        private async void SyncFromBills_Click(object sender, RoutedEventArgs e)
        {
            // Bills are read again from disk, so bills saved since the window opened are included.
            LoadAllBillsFromDisk();
            List<CustomerInfo> newlyImported = new List<CustomerInfo>();

            foreach (var bill in AllLoadedBills)
            {
                string cName = bill.CustomerName?.Trim() ?? "";
                // Blank names and the three placeholder names are skipped ignoring case, so they
                // never become customers.
                if (!string.IsNullOrWhiteSpace(cName) &&
                    !cName.Equals("Cash Sale", StringComparison.OrdinalIgnoreCase) &&
                    !cName.Equals("Walk-in Customer", StringComparison.OrdinalIgnoreCase) &&
                    !cName.Equals("Customer Name", StringComparison.OrdinalIgnoreCase))
                {
                    // Matching here is by name only; a bill name not yet in the list adds a
                    // customer, and later bills with the same name find that new entry and add
                    // nothing more.
                    var existing = AllCustomers.FirstOrDefault(c => string.Equals(c.Name, cName, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        var newC = new CustomerInfo
                        {
                            Name = cName,
                            Phone = bill.CustomerPhone?.Trim() ?? "",
                            Address = bill.CustomerAddress?.Trim() ?? ""
                        };
                        AllCustomers.Add(newC);
                        newlyImported.Add(newC);
                    }
                }
            }

            if (newlyImported.Count > 0)
            {
                SaveCustomers();
                ComputeCustomerStats();
                ApplyFilters();

                // New customers are posted one by one before the summary message, so the message
                // appears only after every post has returned.
                if (CloudSyncService.IsOnlineEnabled())
                {
                    foreach (var cust in newlyImported)
                    {
                        await PushCustomerToCloudAsync(cust);
                    }
                }

                MessageBox.Show($"Imported {newlyImported.Count} new customer(s) from saved bills.", "Sync Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Stats are recomputed even when no one was added, because the reloaded bills may
                // change totals.
                ComputeCustomerStats();
                ApplyFilters();
                MessageBox.Show("All customers from your invoices and POS bills are already synced.", "Up to Date", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ExportCustomersCsv_Click(object sender, RoutedEventArgs e)
        {
            // Exports every customer in AllCustomers, not just the filtered rows on screen.
            if (AllCustomers.Count == 0)
            {
                MessageBox.Show("No customers to export.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "CSV File (*.csv)|*.csv",
                FileName = $"Parties_Customers_{DateTime.Now:yyyyMMdd}.csv"
            };

            // A cancelled dialog ends the export without writing anything.
            if (dialog.ShowDialog() != true) return;

            var sb = new StringBuilder();
            sb.AppendLine("Name,Phone,GSTIN,Email,Tier,Total Bills,Total Purchases,Balance Due,Last Purchase,Address,Notes");
            // Embedded quotes are doubled, so each text field stays one quoted cell.
            foreach (var c in AllCustomers.OrderBy(x => x.Name))
            {
                // Text fields are quoted; bill count and amounts are written unquoted with two
                // decimal places.
                sb.AppendLine($"\"{LedgerWindow.EscapeCsv(c.Name)}\",\"{LedgerWindow.EscapeCsv(c.Phone)}\",\"{LedgerWindow.EscapeCsv(c.Gstin)}\",\"{LedgerWindow.EscapeCsv(c.Email)}\",\"{LedgerWindow.EscapeCsv(c.CustomerType)}\",{c.BillCount},{c.TotalPurchases:0.00},{c.BalanceDue:0.00},\"{c.LastPurchaseDateDisplay}\",\"{LedgerWindow.EscapeCsv(c.Address)}\",\"{LedgerWindow.EscapeCsv(c.Notes)}\"");
            }

            try
            {
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("Customer list exported to CSV successfully!", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error exporting customers: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NewInvoiceForParty_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same window as CreateBill_Click; nothing about the selected party is
            // passed to it.
            var createWin = new CreateBillWindow();
            Application.Current.MainWindow = createWin;
            createWin.Show();
            this.Close();
        }

        // ======================================================================
        // NAVIGATION METHODS
        // ======================================================================
        private void GoToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // The new window is made the main window and shown before this one closes, so the
            // application still has an open main window when this one goes.
            var main = new Dashboard();
            Application.Current.MainWindow = main;
            main.Show();
            this.Close();
        }

        private void CreateBill_Click(object sender, RoutedEventArgs e)
        {
            var createWin = new CreateBillWindow();
            Application.Current.MainWindow = createWin;
            createWin.Show();
            this.Close();
        }

        private void ManageBills_Click(object sender, RoutedEventArgs e)
        {
            var manageWin = new ManageBillWindow();
            Application.Current.MainWindow = manageWin;
            manageWin.Show();
            this.Close();
        }

        private void Inventory_Click(object sender, RoutedEventArgs e)
        {
            // Each navigation handler below follows the same pattern: create the target window,
            // make it the main window, show it, then close this window.
            var invWindow = new InventoryWindow();
            Application.Current.MainWindow = invWindow;
            invWindow.Show();
            this.Close();
        }

        private void Reports_Click(object sender, RoutedEventArgs e)
        {
            var reportWindow = new ReportsWindow();
            Application.Current.MainWindow = reportWindow;
            reportWindow.Show();
            this.Close();
        }

        private void POS_Click(object sender, RoutedEventArgs e)
        {
            var posWindow = new PosBilling();
            Application.Current.MainWindow = posWindow;
            posWindow.Show();
            this.Close();
        }

        private void ManagePos_Click(object sender, RoutedEventArgs e)
        {
            var managePos = new PosManageWindow();
            Application.Current.MainWindow = managePos;
            managePos.Show();
            this.Close();
        }

        private void Ledger_Click(object sender, RoutedEventArgs e)
        {
            var ledgerWin = new LedgerWindow();
            Application.Current.MainWindow = ledgerWin;
            ledgerWin.Show();
            this.Close();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Nothing here is saved on leaving, since every change was already written to disk
            // when it was made.
            var settingsWin = new SettingsWindow();
            Application.Current.MainWindow = settingsWin;
            settingsWin.Show();
            this.Close();
        }
    }
}
