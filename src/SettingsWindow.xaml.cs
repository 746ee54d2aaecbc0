/*
 * Drives the settings window: it fills business, invoice, tax and bank fields from a business.json
 * file in the user's roaming data folder and writes them back on save. When online mode is on,
 * window load first reloads that file and then merges in the account's name, contact, address and
 * currency from the billing service. Save pushes the same four fields back and stores a pending
 * flag in the file when the server does not confirm them, so the next load re-sends local data
 * instead of pulling the server copy. The same window shows license state from a cached snapshot,
 * the license manager and an online poll, and exports or restores the whole data folder as a ZIP
 * archive.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bill_Book_Auto_Calculate
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Unmasked key from the last license render; the key label only shows a masked form, so
        /// the copy button reads this field and falls back to the label text when it is empty.
        /// </summary>
        private string _currentRawLicenseKey = "";
        // BILLBOOK_SERVER (an origin such as http://127.0.0.1:5080) replaces the service host.
        private static readonly string ServiceHost = Environment.GetEnvironmentVariable("BILLBOOK_SERVER") ?? "https://billing-service.example";

        // =========================================================================
        // NATIVE NAVIGATION & INITIALIZATION
        // =========================================================================
        public SettingsWindow()
        {
            // Must run before anything below touches the named controls, which exist only once the
            // markup is loaded.
            InitializeComponent();

            // The order matters: the form is filled from disk first, because the online refresh
            // reads the account email from the Email box and then overwrites some fields; storage
            // stats and license state follow.
            this.Loaded += async (_, __) =>
            {
                LoadBusinessData();
                // Never throws: every failure inside is logged to a file and the local values stay
                // on screen.
                await RefreshOnlineBusinessSettingsAsync();
                UpdateBackupStorageStats();
                // Runs last, so a slow license poll does not hold back the business fields.
                await RefreshLicenseUiAsync();
            };
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the window is still being built; until Loaded, the handler
            // does nothing and the panels keep the visibility set in markup.
            if (!IsLoaded) return;

            // Each panel is visible only while its own nav button is checked; if no button is
            // checked, every panel collapses.
            PanelBusiness.Visibility = NavBusiness.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelInvoice.Visibility = NavInvoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelTax.Visibility = NavTax.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelBank.Visibility = NavBank.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelBackup.Visibility = NavBackup.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelLicense.Visibility = NavLicense.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            // The backup summary is recomputed each time the backup panel is shown, so it reflects
            // any export, restore or sync log written since the last look.
            if (NavBackup.IsChecked == true) UpdateBackupStorageStats();
        }

        // =========================================================================
        // OFFLINE/ONLINE BUSINESS SETTINGS LOADER & SAVER
        // =========================================================================
        private static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook");
        /// <summary>
        /// One file holds every business setting; load, save, online refresh and backup restore all
        /// read or replace it, and it sits in the folder that the backup archive zips.
        /// </summary>
        private static readonly string DataFile = Path.Combine(AppDataFolder, "business.json");

        /// <summary>
        /// Copies business.json into the form controls, with a built-in fallback for each blank or
        /// missing value; it never writes the file.
        /// </summary>
        private void LoadBusinessData()
        {
            // Set before the file checks, so every early return and every unmatched currency
            // symbol leaves the first currency item selected.
            CurrencyBox.SelectedIndex = 0; // Default to INR if valid file is empty/corrupt

            // With no file only the three text defaults are filled; every other control keeps the
            // value from markup.
            if (!File.Exists(DataFile))
            {
                TermsBox.Text = "1. Goods once sold will not be taken back or exchanged.\n2. All disputes are subject to local jurisdiction only.";
                FooterNoteBox.Text = "Thank you for your business!";
                SignatoryBox.Text = "Authorized Signatory";
                return;
            }

            try
            {
                string json = File.ReadAllText(DataFile);
                var data = JsonSerializer.Deserialize<ExtendedBusinessSettings>(json);
                // A file whose JSON is the literal null gives a null object; the method then
                // returns before filling even the terms, footer and signatory defaults.
                if (data == null) return;

                // Business Details
                BusinessName.Text = data.BusinessName ?? "";
                BusinessTagline.Text = data.Tagline ?? "";
                BusinessAddress.Text = data.Address ?? "";
                CityBox.Text = data.City ?? "";
                // A blank state falls back to the first state entry, so the combo never shows
                // empty after a load.
                StateCombo.Text = string.IsNullOrWhiteSpace(data.State) ? "01 - Jammu & Kashmir" : data.State;
                PincodeBox.Text = data.Pincode ?? "";

                ContactNumber.Text = data.ContactNumber ?? "";
                Email.Text = data.Email ?? "";
                // Online, this email is the signed-in account that the settings are saved to.
                Email.IsReadOnly = CloudSyncService.IsOnlineEnabled();
                WebsiteBox.Text = data.Website ?? "";

                GstinBox.Text = data.GSTIN ?? "";
                PanBox.Text = data.PAN ?? "";
                UdyamBox.Text = data.UdyamNumber ?? "";

                // The currency is matched by symbol against each item's Tag with exact comparison;
                // a stored symbol with no matching item keeps the first item.
                if (!string.IsNullOrEmpty(data.CurrencySymbol))
                {
                    foreach (ComboBoxItem item in CurrencyBox.Items)
                    {
                        if (item.Tag?.ToString() == data.CurrencySymbol)
                        {
                            CurrencyBox.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Invoice Settings
                InvoicePrefixBox.Text = string.IsNullOrWhiteSpace(data.InvoicePrefix) ? "INV-" : data.InvoicePrefix;
                // Blank prefix or suffix values come back as the defaults, so clearing them and
                // saving does not keep them blank on the next load.
                FySuffixBox.Text = string.IsNullOrWhiteSpace(data.FinancialYearSuffix) ? "2026-27" : data.FinancialYearSuffix;
                // Zero or a negative number loads as 1001, the same fallback that save applies to
                // an unparsable or non-positive entry.
                StartingInvoiceNoBox.Text = data.StartingInvoiceNumber > 0 ? data.StartingInvoiceNumber.ToString() : "1001";
                // Matching is by visible text and ignores case; an unknown or blank stored value
                // keeps the current selection.
                SelectComboByContent(PaperSizeCombo, data.PaperSize);

                TermsBox.Text = string.IsNullOrWhiteSpace(data.TermsAndConditions) ? "1. Goods once sold will not be taken back or exchanged.\n2. All disputes are subject to local jurisdiction only." : data.TermsAndConditions;
                FooterNoteBox.Text = string.IsNullOrWhiteSpace(data.FooterNote) ? "Thank you for your business!" : data.FooterNote;
                SignatoryBox.Text = string.IsNullOrWhiteSpace(data.SignatoryLabel) ? "Authorized Signatory" : data.SignatoryLabel;

                ChkShowCustomerBalance.IsChecked = data.ShowCustomerBalance;
                ChkShowHsnColumn.IsChecked = data.ShowHsnColumn;
                ChkShowSignatureBox.IsChecked = data.ShowSignatureBox;
                ChkAutoOpenPdf.IsChecked = data.AutoOpenPdf;

                // Billing & Tax Settings
                SelectComboByContent(TaxModeCombo, data.TaxMode);

                foreach (ComboBoxItem item in DefaultTaxRateCombo.Items)
                {
                    // The decimal rate is printed with no decimals to match the Tag text, so a
                    // stored 18.00 becomes "18" and selects the item tagged "18"; no match keeps
                    // the current selection.
                    if (item.Tag?.ToString() == data.DefaultTaxRate.ToString("0"))
                    {
                        DefaultTaxRateCombo.SelectedItem = item;
                        break;
                    }
                }

                // Index 1 stands for tax-inclusive pricing and index 0 for exclusive; save reads
                // the same mapping back.
                TaxInclusiveCombo.SelectedIndex = data.TaxInclusive ? 1 : 0;
                ChkEnableTax.IsChecked = data.EnableTax;
                ChkAutoRoundOff.IsChecked = data.AutoRoundOff;
                ChkEnableDiscount.IsChecked = data.EnableDiscount;
                ChkLowStockWarn.IsChecked = data.LowStockWarning;

                // Bank Details
                BankNameBox.Text = data.BankName ?? "";
                AccountHolderBox.Text = data.AccountHolderName ?? "";
                AccountNumberBox.Text = data.BankAccountNumber ?? "";
                IfscBox.Text = data.BankIfsc ?? "";
                BranchBox.Text = data.BankBranch ?? "";
                UpiIdBox.Text = data.UpiId ?? "";
                ChkPrintBankDetails.IsChecked = data.PrintBankDetails;
            }
            catch (Exception ex)
            {
                // Any read or JSON failure lands here; controls filled before the throw keep their
                // new values and the rest keep what they had.
                MessageBox.Show("Error loading business settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Selects the first item whose Content text equals the value, ignoring case; blank values
        /// and values with no match change nothing.
        /// </summary>
        private static void SelectComboByContent(ComboBox combo, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Checks the name, builds a full settings object from every control, writes it to
        /// business.json and then tries the online upload, marking the file as pending sync when
        /// the upload is not confirmed.
        /// </summary>
        private async void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(BusinessName.Text))
            {
                // Checking the nav button shows the business panel, so the focus call lands on a
                // visible box.
                NavBusiness.IsChecked = true;
                BusinessName.Focus();
                MessageBox.Show("Business / Shop Name is required!", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedCurrency = CurrencyBox.SelectedItem as ComboBoxItem;

            // A failed parse leaves 0, which the object below turns into 1001.
            _ = int.TryParse(StartingInvoiceNoBox.Text.Trim(), out int invNo);
            var selectedTaxRateItem = DefaultTaxRateCombo.SelectedItem as ComboBoxItem;
            // The rate comes from the selected item's Tag; with no selection "18" is parsed, and a
            // Tag that is not a number leaves the rate at 0.
            _ = decimal.TryParse(selectedTaxRateItem?.Tag?.ToString() ?? "18", out decimal dTaxRate);

            var data = new ExtendedBusinessSettings
            {
                BusinessName = BusinessName.Text.Trim(),
                Tagline = BusinessTagline.Text.Trim(),
                Address = BusinessAddress.Text.Trim(),
                City = CityBox.Text.Trim(),
                State = StateCombo.Text.Trim(),
                Pincode = PincodeBox.Text.Trim(),
                ContactNumber = ContactNumber.Text.Trim(),
                Email = Email.Text.Trim(),
                Website = WebsiteBox.Text.Trim(),
                GSTIN = GstinBox.Text.Trim().ToUpperInvariant(),
                PAN = PanBox.Text.Trim().ToUpperInvariant(),
                UdyamNumber = UdyamBox.Text.Trim().ToUpperInvariant(),

                CurrencyName = selectedCurrency?.Content?.ToString() ?? "Indian Rupee (₹)",
                CurrencySymbol = selectedCurrency?.Tag?.ToString() ?? "₹",
                // Bills read the code from business.json for their online copy.
                CurrencyCode = CurrencyCodeOf(selectedCurrency?.Tag?.ToString()),

                InvoicePrefix = InvoicePrefixBox.Text.Trim(),
                FinancialYearSuffix = FySuffixBox.Text.Trim(),
                StartingInvoiceNumber = invNo > 0 ? invNo : 1001,
                PaperSize = (PaperSizeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "A4 Standard Invoice",
                TermsAndConditions = TermsBox.Text.Trim(),
                FooterNote = FooterNoteBox.Text.Trim(),
                SignatoryLabel = SignatoryBox.Text.Trim(),
                ShowCustomerBalance = ChkShowCustomerBalance.IsChecked == true,
                ShowHsnColumn = ChkShowHsnColumn.IsChecked == true,
                ShowSignatureBox = ChkShowSignatureBox.IsChecked == true,
                AutoOpenPdf = ChkAutoOpenPdf.IsChecked == true,

                TaxMode = (TaxModeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "GST (CGST + SGST)",
                DefaultTaxRate = dTaxRate,
                TaxInclusive = TaxInclusiveCombo.SelectedIndex == 1,
                EnableTax = ChkEnableTax.IsChecked == true,
                AutoRoundOff = ChkAutoRoundOff.IsChecked == true,
                EnableDiscount = ChkEnableDiscount.IsChecked == true,
                LowStockWarning = ChkLowStockWarn.IsChecked == true,

                BankName = BankNameBox.Text.Trim(),
                AccountHolderName = AccountHolderBox.Text.Trim(),
                BankAccountNumber = AccountNumberBox.Text.Trim(),
                BankIfsc = IfscBox.Text.Trim().ToUpperInvariant(),
                BankBranch = BranchBox.Text.Trim(),
                UpiId = UpiIdBox.Text.Trim(),
                PrintBankDetails = ChkPrintBankDetails.IsChecked == true
            };

            // The local write happens first; if it throws, the upload is never tried and the catch
            // reports the error, while an upload failure does not throw because it comes back as
            // false.
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                File.WriteAllText(DataFile, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                // Only a true result means the server confirmed all four profile fields.
                if (await TryUploadOnline(data))
                {
                    ShowToast("✓ Settings saved locally and online!", success: true);
                }
                else
                {
                    ShowToast("⚠ Saved locally; online sync failed.", success: false);
                    // The file is written again with the pending flag set, so the next online
                    // refresh re-sends these values instead of replacing them with the server's
                    // older copy.
                    data.OnlineSyncPending = true;
                    File.WriteAllText(DataFile, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                    // The log path shown is the file that the failed upload just appended its
                    // exception to.
                    MessageBox.Show(
                        "Your settings were saved on this device, but the server did not confirm the online update.\n\n" +
                        "Check your internet connection and inspect:\n" +
                        System.IO.Path.Combine(AppDataFolder, "settings_sync_error.log"),
                        "Online Settings Sync Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Reached on folder, file or serialization failure; nothing was uploaded and the
                // file may be unchanged.
                ShowToast("✗ Error saving settings", success: false);
                MessageBox.Show("Error saving settings: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows a status pill for 2.5 seconds; it is async void, so callers do not wait for it to
        /// hide.
        /// </summary>
        private async void ShowToast(string message, bool success)
        {
            StatusText.Text = message;
            // One brush pair for success and another for failure, applied to both the text and the
            // pill background.
            StatusText.Foreground = new SolidColorBrush(success ? System.Windows.Media.Color.FromRgb(4, 120, 87) : System.Windows.Media.Color.FromRgb(220, 38, 38));
            StatusPill.Background = new SolidColorBrush(success ? System.Windows.Media.Color.FromRgb(236, 253, 245) : System.Windows.Media.Color.FromRgb(254, 242, 242));
            StatusPill.Visibility = Visibility.Visible;
            
            // The continuation resumes on the UI thread through the WPF synchronization context,
            // so the control can be collapsed directly.
            await System.Threading.Tasks.Task.Delay(2500);
            StatusPill.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Refreshes the single physical settings page from the authenticated
        /// online account without replacing the user's only edit surface.
        /// Any network or JSON problem leaves the saved local settings intact.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshOnlineBusinessSettingsAsync()
        {
            // Every step is inside this try, so a network, JSON or file error is logged and never
            // reaches the Loaded handler.
            try
            {
                string email = (Email.Text ?? string.Empty).Trim();
                // Offline mode or a blank email makes the refresh a no-op, leaving the values read
                // from disk.
                if (string.IsNullOrWhiteSpace(email) || !CloudSyncService.IsOnlineEnabled())
                {
                    return;
                }

                Directory.CreateDirectory(AppDataFolder);
                var payload = new { email };
                // A new client per call with a 15-second limit; a timeout throws and ends in the
                // logging catch below.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json");

                // The request body is a single JSON object holding the account email.
                using var response = await client.PostAsync(
                    ServiceHost + "/api/createbill/get_user_info.php",
                    content);

                string responseText = await response.Content.ReadAsStringAsync();
                // The status code and body go into the exception text, so they end up in the error
                // log.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"HTTP {(int)response.StatusCode}: {responseText}");
                }

                using var document = JsonDocument.Parse(responseText);
                var root = document.RootElement;
                // Requires a JSON true literal for success and an object for user; a string "true"
                // or a missing user counts as failure.
                if (!root.TryGetProperty("success", out var success) ||
                    success.ValueKind != JsonValueKind.True ||
                    !root.TryGetProperty("user", out var user) ||
                    user.ValueKind != JsonValueKind.Object)
                {
                    throw new Exception(root.TryGetProperty("message", out var message)
                        ? message.ToString()
                        : "The user-info API did not return online business details.");
                }

                // Settings are re-read from disk rather than from the controls, so the merged
                // result keeps every field the server does not send.
                var settings = File.Exists(DataFile)
                    ? JsonSerializer.Deserialize<ExtendedBusinessSettings>(await File.ReadAllTextAsync(DataFile))
                    : new ExtendedBusinessSettings();
                // Covers a file whose JSON is null, which deserializes to a null object.
                settings ??= new ExtendedBusinessSettings();

                // Local changes the server has not confirmed are sent again, not replaced by its older copy.
                if (settings.OnlineSyncPending)
                {
                    // A failed re-send leaves the flag set and skips the server data; a successful
                    // one clears the flag and returns without pulling, since the server now holds
                    // the local values.
                    if (!await TryUploadOnline(settings)) return;
                    settings.OnlineSyncPending = false;
                    await File.WriteAllTextAsync(DataFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                    return;
                }

                // Blank online values never overwrite local ones, so an account with no business
                // name keeps the locally saved name.
                string onlineName = ReadOnlineString(user, "business_name").Trim();
                string onlineContact = ReadOnlineString(user, "business_contact").Trim();
                string onlineAddress = ReadOnlineString(user, "business_address").Trim();
                if (!string.IsNullOrWhiteSpace(onlineName)) settings.BusinessName = onlineName;
                if (!string.IsNullOrWhiteSpace(onlineContact)) settings.ContactNumber = onlineContact;
                // Splits the single online address string back into address, city, state and
                // pincode.
                if (!string.IsNullOrWhiteSpace(onlineAddress)) ApplyOnlineAddress(settings, onlineAddress);

                // The code is upper-cased, so "usd" from the server is treated as USD.
                string currencyCode = ReadOnlineString(user, "currency").Trim().ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(currencyCode))
                {
                    // Codes outside this table keep the local currency name and symbol, yet the
                    // code itself is still stored below; for example CHF keeps the old symbol but
                    // sets CurrencyCode to CHF.
                    var (currencyName, currencySymbol) = currencyCode switch
                    {
                        "INR" => ("Indian Rupee (₹)", "₹"),
                        "USD" => ("US Dollar ($)", "$"),
                        "GBP" => ("British Pound (£)", "£"),
                        "EUR" => ("Euro (€)", "€"),
                        "JPY" => ("Japanese Yen (¥)", "¥"),
                        "CAD" => ("Canadian Dollar (C$)", "C$"),
                        "AUD" => ("Australian Dollar (A$)", "A$"),
                        "AED" => ("UAE Dirham (د.إ)", "د.إ"),
                        _ => (settings.CurrencyName ?? string.Empty, settings.CurrencySymbol ?? string.Empty),
                    };
                    if (!string.IsNullOrWhiteSpace(currencyName)) settings.CurrencyName = currencyName;
                    if (!string.IsNullOrWhiteSpace(currencySymbol)) settings.CurrencySymbol = currencySymbol;
                    settings.CurrencyCode = currencyCode;
                }

                // The merged settings are written before any control changes, so the file is
                // current even if updating the UI throws.
                await File.WriteAllTextAsync(DataFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));

                // Only the fields the server can change are pushed back into the controls;
                // tagline, email, invoice, tax and bank controls keep their values.
                BusinessName.Text = settings.BusinessName ?? string.Empty;
                BusinessAddress.Text = settings.Address ?? string.Empty;
                CityBox.Text = settings.City ?? string.Empty;
                StateCombo.Text = string.IsNullOrWhiteSpace(settings.State) ? "01 - Jammu & Kashmir" : settings.State;
                PincodeBox.Text = settings.Pincode ?? string.Empty;
                ContactNumber.Text = settings.ContactNumber ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(settings.CurrencySymbol))
                {
                    foreach (ComboBoxItem item in CurrencyBox.Items)
                    {
                        // The symbol must match an item's Tag exactly; an unmatched symbol leaves
                        // the current currency selected.
                        if (string.Equals(item.Tag?.ToString(), settings.CurrencySymbol, StringComparison.Ordinal))
                        {
                            CurrencyBox.SelectedItem = item;
                            break;
                        }
                    }
                }
                // A success line with the account email is added to the sync log.
                File.AppendAllText(
                    Path.Combine(AppDataFolder, "settings_sync.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
                    $"Business details refreshed from online account {email}.{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                // Logging errors are swallowed too, so a locked or unwritable log file cannot turn
                // a failed refresh into a crash.
                try
                {
                    Directory.CreateDirectory(AppDataFolder);
                    File.AppendAllText(
                        Path.Combine(AppDataFolder, "settings_sync_error.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
                        $"Refresh failed: {ex}{Environment.NewLine}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Parses the comma-joined address from the server. With more than four parts, the last
        /// three are city, state and pincode and the rest is the street line, so "Shop 4, Market
        /// Rd, Springfield, Kerala, 682001" gives address "Shop 4, Market Rd", city "Springfield",
        /// state "Kerala", pincode "682001".
        /// </summary>
        private static void ApplyOnlineAddress(ExtendedBusinessSettings settings, string onlineAddress)
        {
            onlineAddress = (onlineAddress ?? string.Empty).Trim();

            // Standard format:
            // line1, city, state, pincode (the line may hold commas of its own)
            var parts = onlineAddress.Split(',', StringSplitOptions.TrimEntries);
            // Empty entries are kept by the split, so "A, , , 682001" still has four parts and the
            // blank city and state stay in place.
            if (parts.Length > 4)
            {
                settings.Address = string.Join(", ", parts[..^3]);
                settings.City = parts[^3];
                settings.State = parts[^2];
                settings.Pincode = parts[^1];
                return;
            }
            // Two to four parts map by position; "A, B, C" gives address A, city B, state C and an
            // empty pincode.
            if (parts.Length is >= 2 and <= 4)
            {
                settings.Address = parts[0].Trim();
                settings.City = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                settings.State = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                settings.Pincode = parts.Length > 3 ? parts[3].Trim() : string.Empty;
                return;
            }

            // Keep the full online address usable even if a record does
            // not match the structured format above.
            settings.Address = onlineAddress;
            // With no comma at all, the whole text becomes the address line and the other three
            // fields are cleared.
            settings.City = string.Empty;
            settings.State = string.Empty;
            settings.Pincode = string.Empty;
        }

        /// <summary>
        /// Returns a JSON property as text: missing or null gives an empty string, a string gives
        /// its value, and any other kind gives its raw JSON, so the number 12345 reads as "12345".
        /// </summary>
        private static string ReadOnlineString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value) ||
                value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return string.Empty;
            }

            return value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.ToString();
        }

        /// <summary>
        /// Maps a currency symbol to its three-letter code, the reverse of the table in the online
        /// refresh; a null symbol counts as the rupee sign, so null and any unknown symbol both
        /// give INR, while "C$" gives CAD.
        /// </summary>
        private static string CurrencyCodeOf(string? currencySymbol)
        {
            string symbol = (currencySymbol ?? "₹").Trim();
            return symbol switch
            {
                "₹" => "INR",
                "$" => "USD",
                "£" => "GBP",
                "€" => "EUR",
                "¥" => "JPY",
                "C$" => "CAD",
                "A$" => "AUD",
                "د.إ" => "AED",
                _ => "INR",
            };
        }

        /// <summary>
        /// Uploads the business name, address, contact and currency to the online account record.
        /// Returns false if the network or server response is unsuccessful.
        /// </summary>
        private async Task<bool> TryUploadOnline(ExtendedBusinessSettings data)
        {
            // Every failure, including a missing email or offline mode, is thrown inside this try
            // so that it is logged and turned into a false result.
            try
            {
                Directory.CreateDirectory(AppDataFolder);

                // The email comes from the settings object; on save it is the Email box, which is
                // read-only while online.
                string email = (data.Email ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(email))
                {
                    throw new InvalidOperationException("The account email is missing.");
                }
                if (!CloudSyncService.IsOnlineEnabled())
                {
                    throw new InvalidOperationException("Online mode is off, so no account is signed in.");
                }

                // The code sent is always derived from the symbol, not from the stored
                // CurrencyCode, so a symbol outside the table uploads INR.
                string currencyCode = CurrencyCodeOf(data.CurrencySymbol);

                // Empty parts keep their place, so the address is read back into the same fields.
                string address = string.Join(", ", new[]
                {
                    data.Address,
                    data.City,
                    data.State,
                    data.Pincode,
                }.Select(x => (x ?? string.Empty).Trim()));
                // The joined address is cut from the end at 200 characters, so an over-long street
                // line removes the pincode first, then the state and city.
                if (address.Length > 200) address = address.Substring(0, 200);

                string businessName = (data.BusinessName ?? string.Empty).Trim();
                // Name and contact are cut to 100 and 20 characters before sending.
                if (businessName.Length > 100) businessName = businessName.Substring(0, 100);

                string contact = (data.ContactNumber ?? string.Empty).Trim();
                if (contact.Length > 20) contact = contact.Substring(0, 20);

                var payload = new
                {
                    email,
                    business_name = businessName,
                    business_address = address,
                    business_contact = contact,
                    currency = currencyCode,
                };

                string url = ServiceHost + "/api/createbill/update_user_settings.php";
                string json = JsonSerializer.Serialize(payload);

                // Same pattern as the refresh but with a 20-second limit; a timeout throws and
                // returns false.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await client.PostAsync(url, content);
                string respText = await resp.Content.ReadAsStringAsync();

                // A non-success status is logged with the response body.
                if (!resp.IsSuccessStatusCode)
                {
                    throw new Exception($"HTTP {(int)resp.StatusCode}: {respText}");
                }

                using var respDoc = JsonDocument.Parse(respText);
                var rootElement = respDoc.RootElement;
                // Only a JSON true literal counts as success.
                if (!rootElement.TryGetProperty("success", out var success) ||
                    !success.ValueKind.Equals(JsonValueKind.True))
                {
                    throw new Exception(rootElement.TryGetProperty("message", out var message)
                        ? message.ToString()
                        : "The server did not confirm the update.");
                }

                // A success message alone is not enough. The server must confirm
                // the exact four profile fields that were sent.
                if (!rootElement.TryGetProperty("updated_fields", out var updatedFieldsElement) ||
                    updatedFieldsElement.ValueKind != JsonValueKind.Array)
                {
                    throw new Exception("The server response did not include updated_fields.");
                }

                // Non-string entries are dropped and names compare without case, so "Currency"
                // confirms currency.
                var updatedFields = updatedFieldsElement
                    .EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                string[] expectedFields = { "business_name", "business_address", "business_contact", "currency" };
                // For example, a reply listing only business_name and currency leaves
                // business_address and business_contact missing, and the upload returns false.
                string[] missingFields = expectedFields.Where(field => !updatedFields.Contains(field)).ToArray();
                if (missingFields.Length > 0)
                {
                    throw new Exception("The server did not confirm these fields: " + string.Join(", ", missingFields));
                }

                // Reached only when every check passed; the success line goes to the same log the
                // refresh uses.
                File.AppendAllText(Path.Combine(AppDataFolder, "settings_sync.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
                    $"Business details synchronized for {email}.{Environment.NewLine}");

                return true;
            }
            catch (Exception ex)
            {
                // A logging failure is swallowed so the method still returns false instead of
                // throwing.
                try
                {
                    Directory.CreateDirectory(AppDataFolder);
                    File.AppendAllText(
                        Path.Combine(AppDataFolder, "settings_sync_error.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
                }
                catch
                {
                }

                return false;
            }
        }

        // =========================================================================
        // LICENSE & PLAN UPGRADE MANAGER UI LOGIC
        // =========================================================================
        public async Task RefreshLicenseUiAsync()
        {
            // A failure to read the hardware ID shows the text Unavailable instead of leaving the
            // box blank.
            string hwid = "";
            try { hwid = LicenseManager.GetHardwareId(); } catch { hwid = "Unavailable"; }
            HwidDisplay.Text = hwid;

            string rawFormatted = "";
            // The formatted license text is the fallback source for plan, key and expiry when the
            // cache lacks them; failures leave it empty.
            try { rawFormatted = LicenseManager.GetLicenseInfoFormatted() ?? ""; } catch { }

            // The cached snapshot takes priority over the formatted text for every value it holds.
            CachedLicenseSnapshot? snapshot = LoadCachedLicenseSnapshot();

            try
            {
                // When online, a key found by the poll replaces the cached snapshot and is saved
                // for later offline runs; any poll failure keeps the cached snapshot.
                if (await LicenseManager.IsInternetAvailable() && !string.IsNullOrWhiteSpace(hwid))
                {
                    var polled = await LicenseManager.PollForLicenseKey(hwid, 1);
                    if (polled != null && !string.IsNullOrWhiteSpace(polled.LicenseKey))
                    {
                        // Missing plan type or duration from the poll fall back to Pro and year.
                        snapshot = new CachedLicenseSnapshot
                        {
                            LicenseKey = polled.LicenseKey,
                            PlanType = polled.PlanType ?? "Pro",
                            PlanDuration = polled.PlanDuration ?? "year",
                            ExpiresAt = polled.ExpiresAt
                        };
                        SaveCachedLicenseSnapshot(snapshot);
                    }
                }
            }
            catch { }

            // Rendering always runs, even offline with no cache, using whatever sources were
            // found.
            ParseAndRenderLicenseState(rawFormatted, snapshot);
        }

        /// <summary>
        /// Fills every license control from three sources in order: snapshot value, regex match in
        /// the formatted text, then a fixed default. Display precedence is lifetime, then expired,
        /// then a known expiry date, then a plain active state.
        /// </summary>
        private void ParseAndRenderLicenseState(string formattedText, CachedLicenseSnapshot? snapshot)
        {
            string planType = snapshot?.PlanType ?? ExtractValue(formattedText, @"Plan\s*:\s*([^\r\n]+)") ?? "Standard License";
            string planDuration = snapshot?.PlanDuration ?? ExtractValue(formattedText, @"Duration\s*:\s*([^\r\n]+)") ?? "";
            string rawKey = snapshot?.LicenseKey ?? ExtractValue(formattedText, @"Key\s*:\s*([^\r\n]+)") ?? "";
            // Kept unmasked for the copy button, even though only a masked form is displayed.
            _currentRawLicenseKey = rawKey;

            DateTime? expiresAt = snapshot?.ExpiresAt;
            // A default DateTime in the snapshot counts as no date, so the formatted text is tried
            // instead.
            if (expiresAt == null || expiresAt == DateTime.MinValue)
            {
                // Accepts labels such as "Expires:", "Expire On:" or "Expires At:" before the
                // date; unparsable text leaves the date unknown.
                string? parsedDateText = ExtractValue(formattedText, @"Expires?\s*(?:At|On)?\s*:\s*([^\r\n]+)");
                if (DateTime.TryParse(parsedDateText, out var tempDate))
                {
                    expiresAt = tempDate;
                }
            }

            // The word lifetime anywhere in plan, duration or formatted text marks the license as
            // lifetime, and lifetime wins over any expiry date.
            bool isLifetime = planType.Contains("lifetime", StringComparison.OrdinalIgnoreCase) ||
                              planDuration.Contains("lifetime", StringComparison.OrdinalIgnoreCase) ||
                              formattedText.Contains("Lifetime", StringComparison.OrdinalIgnoreCase);

            // The word Expired anywhere in the formatted text forces the expired state; otherwise
            // only a non-lifetime date before today counts, so a license that ends today is still
            // active.
            bool isExpired = formattedText.Contains("Expired", StringComparison.OrdinalIgnoreCase) ||
                             (!isLifetime && expiresAt.HasValue && expiresAt.Value.Date < DateTime.Today);

            // Write readable plan name
            string readablePlanName = planType.ToLowerInvariant() switch
            {
                "demo" => "Demo Trial Plan (10 Days)",
                "basic" or "month" or "monthly" => "Monthly Plan",
                "year" or "pro" or "yearly" => "Yearly Pro Plan",
                "lifetime" => "Lifetime Enterprise Plan",
                _ => string.IsNullOrWhiteSpace(planType) ? "Licensed Edition" : ToTitleCase(planType)
            };

            // The same readable plan name appears in the license panel and the sidebar.
            LicPlanTitle.Text = readablePlanName;
            SidebarPlanName.Text = readablePlanName;
            // A duration of "year" shows as "YEAR PLAN"; with no duration the tag reads
            // REGISTERED.
            LicDurationTag.Text = string.IsNullOrWhiteSpace(planDuration) ? "REGISTERED" : planDuration.ToUpperInvariant() + " PLAN";
            // With a key the masked form is shown; without one, the first line of the formatted
            // text, and with neither, a no-key message.
            LicKeyDisplay.Text = string.IsNullOrWhiteSpace(rawKey) ?
                (!string.IsNullOrWhiteSpace(formattedText) ? formattedText.Split('\n').FirstOrDefault()?.Trim() ?? "Registered" : "No Active Key Found") :
                MaskKey(rawKey);

            if (isLifetime)
            {
                SetBadgeState("LIFETIME ACTIVE", "#10B981", "#ECFDF5", "#047857");
                LicValidUntilText.Text = "Valid Forever • Never Expires (One-Time License)";
                LicDaysRemainingText.Text = "Unlimited Access";
                LicProgressBar.Value = 100;
                LicProgressBar.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                ExpiredAlertBanner.Visibility = Visibility.Collapsed;
                SidebarExpiryText.Text = "Lifetime Validity";
                BtnRenewOrUpgrade.Content = "💎 View Plans";
                SidebarActionBtn.Content = "View Plans";
            }
            else if (isExpired)
            {
                // Expired State
                SetBadgeState("EXPIRED", "#EF4444", "#FEF2F2", "#DC2626");
                // Without a known date the expired text shows Past Due in place of a date.
                string dateStr = expiresAt.HasValue ? expiresAt.Value.ToString("dd-MMM-yyyy") : "Past Due";
                LicValidUntilText.Text = $"Expired on {dateStr} — Please renew your plan to continue";
                LicDaysRemainingText.Text = "0 days remaining (Expired)";
                LicProgressBar.Value = 100;
                LicProgressBar.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                ExpiredAlertBanner.Visibility = Visibility.Visible;

                SidebarExpiryText.Text = $"Expired ({dateStr})";
                BtnRenewOrUpgrade.Content = "⚡ Renew Plan Now";
                SidebarActionBtn.Content = "⚡ Renew Plan";
            }
            else if (expiresAt.HasValue)
            {
                // Active Valid State
                int daysLeft = Math.Max(0, (expiresAt.Value.Date - DateTime.Today).Days);
                // The full span is 10 days for a demo, 30 for a monthly duration and 365
                // otherwise; with 12 days left on a monthly plan the bar shows 12 / 30 × 100 = 40
                // percent.
                int totalDays = planDuration.Contains("demo", StringComparison.OrdinalIgnoreCase) ? 10 : (planDuration.Contains("month", StringComparison.OrdinalIgnoreCase) ? 30 : 365);
                // The 5 percent floor keeps the bar visible near the end, so 2 days left on a
                // yearly plan, about 0.55 percent, shows as 5.
                double percent = Math.Clamp(((double)daysLeft / (double)totalDays) * 100.0, 5, 100);

                LicProgressBar.Value = percent;
                LicValidUntilText.Text = $"Expires on {expiresAt.Value:dd-MMM-yyyy}";
                LicDaysRemainingText.Text = $"{daysLeft} days remaining";
                SidebarExpiryText.Text = $"{daysLeft} days left ({expiresAt.Value:dd MMM yyyy})";

                // Seven days or fewer, including a license that ends today, shows the warning
                // banner and renew buttons.
                if (daysLeft <= 7)
                {
                    SetBadgeState("EXPIRING SOON", "#F59E0B", "#FEF3C7", "#B45309");
                    LicProgressBar.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                    ExpiredAlertBanner.Visibility = Visibility.Visible;
                    ExpiredBannerTitle.Text = $"⏳ Your License Expires in {daysLeft} Day(s)!";
                    ExpiredBannerSub.Text = "Renew your plan early so your billing counter never stops.";
                    BtnRenewOrUpgrade.Content = "⚡ Renew Plan";
                    SidebarActionBtn.Content = "⚡ Renew Plan";
                }
                else
                {
                    SetBadgeState("ACTIVE LICENSE", "#10B981", "#ECFDF5", "#047857");
                    LicProgressBar.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                    ExpiredAlertBanner.Visibility = Visibility.Collapsed;
                    BtnRenewOrUpgrade.Content = "🚀 Check Plans & Upgrade";
                    SidebarActionBtn.Content = "Check Plans / Upgrade";
                }
            }
            else
            {
                SetBadgeState("ACTIVE", "#10B981", "#ECFDF5", "#047857");
                // With no date, the formatted license text is shown on one line with bullets in
                // place of line breaks.
                LicValidUntilText.Text = string.IsNullOrWhiteSpace(formattedText) ? "License verified on this machine" : formattedText.Replace("\r\n", "  •  ").Replace("\n", "  •  ");
                LicDaysRemainingText.Text = "Active";
                LicProgressBar.Value = 100;
                ExpiredAlertBanner.Visibility = Visibility.Collapsed;
                SidebarExpiryText.Text = "Active License";
            }
        }

        /// <summary>
        /// Sets the same label on the hero pill and the sidebar badge; each hex string is parsed by
        /// BrushConverter, so a malformed value throws here.
        /// </summary>
        private void SetBadgeState(string label, string heroPillHex, string sideBgHex, string sideFgHex)
        {
            LicStatusText.Text = label;
            LicStatusPill.Background = (SolidColorBrush)new BrushConverter().ConvertFrom(heroPillHex)!;
            
            SidebarBadgeText.Text = label;
            SidebarBadge.Background = (SolidColorBrush)new BrushConverter().ConvertFrom(sideBgHex)!;
            SidebarBadgeText.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(sideFgHex)!;
        }

        /// <summary>
        /// Returns the trimmed first capture group of the first case-insensitive match, or null
        /// when the input is blank or nothing matches.
        /// </summary>
        private static string? ExtractValue(string input, string pattern)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            var match = System.Text.RegularExpressions.Regex.Match(input, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Keys of eight characters or fewer are shown whole; longer ones keep their first and last
        /// four, so "ABCD1234EFGH" shows as "ABCD-••••-••••-EFGH".
        /// </summary>
        private static string MaskKey(string key)
        {
            if (key.Length <= 8) return key;
            return key.Substring(0, 4) + "-••••-••••-" + key.Substring(key.Length - 4);
        }

        private static string ToTitleCase(string text)
        {
            // Lower-casing first is needed because ToTitleCase leaves all-capital words unchanged;
            // "PREMIUM" becomes "Premium".
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
        }

        // =========================================================================
        // CACHE & OFFLINE STORAGE HELPERS
        // =========================================================================
        private static readonly string LocalLicenseCacheFile = Path.Combine(AppDataFolder, "license_details.json");

        /// <summary>
        /// Write errors are swallowed, so a failed save leaves the previous cache file in place.
        /// </summary>
        public static void SaveCachedLicenseSnapshot(CachedLicenseSnapshot snapshot)
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                File.WriteAllText(LocalLicenseCacheFile, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the cache file is missing, unreadable or not valid JSON, and the
        /// caller then relies on the formatted text.
        /// </summary>
        public static CachedLicenseSnapshot? LoadCachedLicenseSnapshot()
        {
            try
            {
                if (File.Exists(LocalLicenseCacheFile))
                {
                    return JsonSerializer.Deserialize<CachedLicenseSnapshot>(File.ReadAllText(LocalLicenseCacheFile));
                }
            }
            catch { }
            return null;
        }

        // =========================================================================
        // KEY ACTIVATION & CLIPBOARD EVENT HANDLERS
        // =========================================================================
        private async void ActivateManualKey_Click(object sender, RoutedEventArgs e)
        {
            string key = ManualLicenseKeyBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("Please enter a valid license key.", "Key Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button blocks repeat clicks while the calls run; the finally block
            // restores it on every path, including the early returns.
            BtnActivateManualKey.IsEnabled = false;
            BtnActivateManualKey.Content = "Activating...";

            try
            {
                bool isOnline = await LicenseManager.IsInternetAvailable();
                if (!isOnline)
                {
                    MessageBox.Show("No internet connection. Please connect to the internet to verify and activate your key.", "Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The demo check runs before activation, so a demo key is never activated on a
                // machine that has already used the demo.
                var checkData = await LicenseManager.GetLicenseInfo(key);
                if (checkData != null && string.Equals(checkData.PlanType, "demo", StringComparison.OrdinalIgnoreCase) && PlansWindow.HasUsedDemoAlready())
                {
                    MessageBox.Show("You have already claimed or activated the Demo Plan. You cannot claim it again. Please choose a paid plan.", "Demo Plan Already Used", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A false result covers both invalid and already-used keys; nothing is cached in
                // that case.
                bool ok = await LicenseManager.ActivateOnline(key);
                if (!ok)
                {
                    MessageBox.Show("Invalid or already used license key.", "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Details are fetched again after activation and cached with the key as typed, so
                // the next render can show it without going online.
                var data = await LicenseManager.GetLicenseInfo(key);
                if (data != null)
                {
                    if (string.Equals(data.PlanType, "demo", StringComparison.OrdinalIgnoreCase))
                    {
                        // Recording demo use here is what makes the check above refuse a second
                        // demo key later.
                        PlansWindow.MarkDemoAsUsed();
                    }

                    SaveCachedLicenseSnapshot(new CachedLicenseSnapshot
                    {
                        LicenseKey = key,
                        PlanType = data.PlanType ?? "Pro",
                        PlanDuration = data.PlanDuration ?? "year",
                        ExpiresAt = data.ExpiresAt
                    });
                }

                ManualLicenseKeyBox.Text = "";
                // Re-renders from the fresh cache; the poll inside may replace it if the server
                // reports a key for this hardware ID.
                await RefreshLicenseUiAsync();
                ShowToast("✓ License activated & updated!", success: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Activation error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnActivateManualKey.IsEnabled = true;
                BtnActivateManualKey.Content = "🔑 Activate Key";
            }
        }

        private async void RefreshLicenseStatus_Click(object sender, RoutedEventArgs e)
        {
            await RefreshLicenseUiAsync();
            ShowToast("✓ License status refreshed", success: true);
        }

        private void CopyLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            // Copies the unmasked key when one is known, otherwise whatever the key label shows,
            // which may be the first line of the license text.
            string keyToCopy = !string.IsNullOrWhiteSpace(_currentRawLicenseKey) ? _currentRawLicenseKey : LicKeyDisplay.Text;
            if (!string.IsNullOrWhiteSpace(keyToCopy))
            {
                Clipboard.SetText(keyToCopy);
                ShowToast("✓ License key copied to clipboard", success: true);
            }
        }

        private void CopyHwid_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(HwidDisplay.Text))
            {
                Clipboard.SetText(HwidDisplay.Text);
                ShowToast("✓ Hardware ID copied to clipboard", success: true);
            }
        }

        private async void OpenPlansWindow_Click(object sender, RoutedEventArgs e)
        {
            // The plans window gets the account email from the form, even if it has not been saved
            // yet.
            var plansWindow = new PlansWindow(Email.Text.Trim())
            {
                Owner = this
            };
            
            // ShowDialog blocks until the plans window closes; only a true result triggers the
            // refresh below.
            bool? result = plansWindow.ShowDialog();
            if (result == true)
            {
                // Checking the nav button runs Nav_Checked, which brings the license panel into
                // view before it is redrawn.
                NavLicense.IsChecked = true;
                await RefreshLicenseUiAsync();
                ShowToast("🎉 Plan upgraded & activated!", success: true);
            }
        }

        // =========================================================================
        // BACKUP & STORAGE LOGIC
        // =========================================================================
        private void UpdateBackupStorageStats()
        {
            // Counts every file under the data folder, subfolders included, so logs and the
            // license cache are counted along with the settings.
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                var files = Directory.GetFiles(AppDataFolder, "*.*", SearchOption.AllDirectories);
                // Bytes divided by 1048576 give mebibytes, so 3,145,728 bytes shows as 3.00 MB.
                double totalMB = files.Sum(f => new FileInfo(f).Length) / 1048576.0;
                DataSummaryText.Text = $"{files.Length} business records stored safely  •  Archive size: {totalMB:0.00} MB";
            }
            catch
            {
                // Any error while listing or measuring files shows a neutral line instead of stale
                // numbers.
                DataSummaryText.Text = "Ready to export or restore business data archive.";
            }
        }

        private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open the normal user Documents folder with Windows Explorer.
                // The backup/restore actions below still manage the app's private
                // BillBook data folder through SaveFileDialog and OpenFileDialog.
                string documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Also creates the folder when the path exists as a setting but the directory does
                // not.
                if (string.IsNullOrWhiteSpace(documentsFolder) || !Directory.Exists(documentsFolder))
                {
                    Directory.CreateDirectory(documentsFolder);
                }

                // UseShellExecute must be true for a folder path to open in Explorer; with it
                // false the start fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = documentsFolder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the Documents folder: " + ex.Message, "Open Documents", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportBackupZip_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save Backup Archive",
                Filter = "ZIP Archive (*.zip)|*.zip",
                FileName = $"BillBook_Backup_{DateTime.Now:yyyyMMdd_HHmm}.zip"
            };

            // Cancelling the dialog ends the export without touching any file.
            if (dialog.ShowDialog() != true) return;

            try
            {
                // CreateFromDirectory throws if the target file exists, so a file the user chose
                // to overwrite is deleted first.
                if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);
                // Entries are stored relative to the data folder with no base directory, which is
                // why restore can extract straight back into that folder.
                ZipFile.CreateFromDirectory(AppDataFolder, dialog.FileName);
                ShowToast("✓ Backup archive exported successfully!", success: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Backup export failed: " + ex.Message, "Backup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RestoreBackupZip_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Backup Archive to Restore",
                Filter = "ZIP Archive (*.zip)|*.zip"
            };

            if (dialog.ShowDialog() != true) return;

            var confirm = MessageBox.Show(
                "Restoring a backup will replace your current business records with the selected archive file.\n\nDo you want to continue?",
                "Confirm Restore", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Only an explicit Yes goes ahead with the restore.
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // Files in the archive replace those with the same name; files not in the archive
                // stay, and the form is then reloaded from the restored business.json.
                ZipFile.ExtractToDirectory(dialog.FileName, AppDataFolder, overwriteFiles: true);
                LoadBusinessData();
                // The license panel is not redrawn here, so a restored license cache shows on the
                // next refresh.
                UpdateBackupStorageStats();
                ShowToast("✓ Backup restored successfully!", success: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Restore failed: " + ex.Message, "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =========================================================================
        // DASHBOARD BACK NAVIGATION
        // =========================================================================
        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // The dashboard becomes the main window and is shown before this window closes, so one
            // window stays open the whole time.
            var dashboard = new Dashboard();
            Application.Current.MainWindow = dashboard;
            dashboard.Show();
            this.Close();
        }
    }
}
