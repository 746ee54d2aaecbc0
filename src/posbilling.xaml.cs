/*
 * Runs a point-of-sale billing window. Products come from inventory.json under the user's
 * application data folder. They are found by search, dropdown or barcode scan and added to an
 * observable cart, and every cart change updates the quantity count and the subtotal, discount,
 * tax, total and change figures. Several held bills live as sessions shown as tabs;
 * SwitchToSession loads one onto the screen only after SaveCurrentUiToActiveSession has copied the
 * screen into the current one. Saving writes the bill as JSON to the PosBills and Bills folders
 * and pos_bills_db.json, lowers stock, clears the screen, tries an online sync and offers thermal
 * or A4 printing. Preferences from pos_settings.json set visible columns, the tax field, print
 * behaviour and the shortcut strings that PosBilling_PreviewKeyDown compares key presses against.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;

namespace Bill_Book_Auto_Calculate;

public partial class PosBilling : Window
{
    /// <summary>
    /// _loading stays true until the window's Loaded event, so the focus, text and selection
    /// handlers that fire while the constructor fills controls neither open the dropdown nor
    /// refresh. Inventory is read before BuildCategoryFilter so the filter can list its categories.
    /// The cart's CollectionChanged hook is attached before the first session is loaded, so that
    /// session's lines update the count and totals. Creating the folders does nothing when they
    /// already exist.
    /// </summary>
    public PosBilling()
    {
        _loading = true;
        InitializeComponent();
        Directory.CreateDirectory(PosBillsFolder);
        Directory.CreateDirectory(MainBillsFolder); // Ensure main Bills folder exists
        LoadBusiness();
        LoadPosPreferences();
        LoadInventory();
        LoadCustomers();

        // The dropdown and the grid are bound to these two collections once here; later code only
        // changes what the collections contain.
        ProductsList.ItemsSource = _visibleProducts;
        CartGrid.ItemsSource = _cart;
        BuildCategoryFilter();
        _cart.CollectionChanged += (_, _) =>
        {
            UpdateCartCountAndEmptyState();
            UpdateTotals();
        };
        // No session is active yet, so the SwitchToSession inside this call saves nothing and
        // simply shows the empty first tab.
        CreateNewSessionTab(true);
        PreviewKeyDown += PosBilling_PreviewKeyDown;

        // Column visibility, button captions, the scanner badge and the first totals are set once
        // the window has loaded, and focus then goes to the search box.
        Loaded += (_, _) =>
        {
            _loading = false;
            ApplyPreferencesToUi();
            UpdateScannerBadge(false, null);
            UpdateCartCountAndEmptyState();
            UpdateTotals();
            ProductSearchBox.Focus();
        };
    }

    /// <summary>
    /// Opens an existing bill for editing. The parameterless constructor runs first and builds a
    /// normal new session, and this body overwrites that session's number, customer, amounts and
    /// lines. Each BillItem becomes a cart line whose Price is already the discounted rate SaveSale
    /// stored, so DiscountPercent is 0 and MRP equals that rate. The stored description becomes the
    /// line name, including any '(x% off)' suffix SaveSale added, and no ProductId or item code is
    /// set.
    /// </summary>
    public PosBilling(BillData billToEdit) : this()
    {
        // A null bill leaves the window as a plain new sale.
        if (billToEdit == null || _activeSession == null) return;

        // Keeping the bill's own number lets SaveSale write over its existing file instead of
        // choosing a new name, because it compares the number against _editBillNumber.
        _activeSession.BillNumber = billToEdit.BillNumber;
        _editBillNumber = billToEdit.BillNumber;
        BillNumberText.Text = $"Bill: {billToEdit.BillNumber}";
        CustomerNameBox.Text = string.IsNullOrWhiteSpace(billToEdit.CustomerName) ? "Cash Sale" : billToEdit.CustomerName;
        CustomerPhoneBox.Text = billToEdit.CustomerPhone ?? "";
        CustomerAddressBox.Text = billToEdit.CustomerAddress ?? "";
        UpdateCustomerDisplayCard();

        DiscountBox.Text = billToEdit.Discount.ToString("0.##");
        TaxBox.Text = billToEdit.Tax.ToString("0.##");
        ReceivedBox.Text = billToEdit.PaidAmount.ToString("0.##");

        _cart.Clear();
        if (billToEdit.Items != null)
        {
            foreach (var item in billToEdit.Items)
            {
                var line = new PosCartLine
                {
                    Name = item.Description,
                    ItemCode = "",
                    Mrp = item.Price,
                    UnitPrice = item.Price,
                    Quantity = item.Quantity,
                    DiscountPercent = 0m
                };
                HookLineEvents(line);
                _cart.Add(line);
            }
        }
        // Snapshot of the lines as opened. When the bill is saved again under the same number,
        // UpdateInventoryStock subtracts these from the sold quantities, so only units beyond the
        // opened ones reduce stock.
        _editBillLines = _cart.Select(CloneLine).ToList();

        UpdateCartCountAndEmptyState();
        UpdateTotals();
        StatusText.Text = $"Editing POS Bill {billToEdit.BillNumber}";
    }

    /// <summary>
    /// Every data file lives under _appData; these paths are built on each read, so they always
    /// follow that field.
    /// </summary>
    private string PosBillsFolder => Path.Combine(_appData, "PosBills");
    private string PosBillsDatabaseFile => Path.Combine(_appData, "pos_bills_db.json");
    private string MainBillsFolder => Path.Combine(_appData, "Bills"); // Main bills folder path
    private string InventoryFile => Path.Combine(_appData, "inventory.json");
    private string BusinessFile => Path.Combine(_appData, "business.json");
    private string CustomersFile => Path.Combine(_appData, "customers.json");
    private string PosSettingsFile => Path.Combine(_appData, "pos_settings.json");
    /// <summary>
    /// Per-user folder, %AppData%\BillBook on Windows; every POS file read or written here resolves
    /// under it.
    /// </summary>
    private readonly string _appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook");
    /// <summary>
    /// _cart holds the active session's lines as shown in CartGrid. _visibleProducts is the
    /// filtered view of _allProducts shown in the search dropdown, at most 250 items.
    /// </summary>
    private readonly ObservableCollection<PosCartLine> _cart = [];
    private readonly ObservableCollection<ProductItem> _visibleProducts = [];
    private List<ProductItem> _allProducts = [];
    private List<CustomerInfo> _allCustomers = [];
    private BusinessData _business = new();
    private PosPreferences _prefs = new();
    /// <summary>
    /// _loading is true while code fills controls, so TextChanged, focus and selection handlers
    /// skip their work. _updatingTotals is set only while UpdateTotals writes its outputs, so
    /// Totals_Changed does not start a second computation.
    /// </summary>
    private bool _loading = true;
    private bool _updatingTotals;
    /// <summary>
    /// Only the active session is on screen. Each of the others keeps copies of its lines and text
    /// values until SwitchToSession loads it again.
    /// </summary>
    private PosBillingSession? _activeSession;
    private readonly List<PosBillingSession> _sessions = [];
    /// <summary>
    /// Only ever increases, so tab ids and default titles are not reused after a tab closes.
    /// </summary>
    private int _nextTabSequence = 1;
    /// <summary>
    /// The print-format modal's buttons print this bill.
    /// </summary>
    private BillData? _lastSavedBill;
    /// <summary>
    /// Set only by the edit constructor; SaveSale and UpdateInventoryStock use them to recognise a
    /// second save of the opened bill.
    /// </summary>
    private string? _editBillNumber;
    private List<PosCartLine> _editBillLines = [];

    /// <summary>
    /// _hardwareScannerVerified only changes how the badge looks. _scannerBuffer collects
    /// characters typed outside text boxes. _lastKeystrokeTime is written by both the search box
    /// handler and the window key handler. _fastKeystrokeCount counts search-box changes that came
    /// under 35 ms apart.
    /// </summary>
    private bool _hardwareScannerVerified = false;
    private string _scannerBuffer = "";
    private DateTime _lastKeystrokeTime = DateTime.MinValue;
    private int _fastKeystrokeCount = 0;

    /// <summary>
    /// Shared by the reads and writes below: reads ignore property name case, and writes are
    /// indented.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// Paints the badge in one of three states: a scan just seen, which also marks the scanner
    /// verified and shows the code; verified with no current code; or not verified. Once a scan has
    /// set _hardwareScannerVerified, later calls with activeScan false keep the verified look, and
    /// only ScannerStatus_Click clears it.
    /// </summary>
    private void UpdateScannerBadge(bool activeScan, string? scannedCode = null)
    {
        // Returns quietly if any badge element is missing.
        if (ScannerStatusBorder == null || ScannerStatusText == null || ScannerStatusDot == null) return;

        if (activeScan && !string.IsNullOrWhiteSpace(scannedCode))
        {
            _hardwareScannerVerified = true;
            ScannerStatusBorder.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
            ScannerStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 222, 128));
            ScannerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            ScannerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(20, 83, 45));
            ScannerStatusText.Text = $"Scanner Connected · {scannedCode}";
        }
        else if (_hardwareScannerVerified)
        {
            ScannerStatusBorder.Background = new SolidColorBrush(Color.FromRgb(236, 253, 245));
            ScannerStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(167, 243, 208));
            ScannerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            ScannerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(6, 95, 70));
            ScannerStatusText.Text = "Scanner: Connected";
        }
        else
        {
            ScannerStatusBorder.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
            ScannerStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
            ScannerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(217, 119, 6));
            ScannerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14));
            ScannerStatusText.Text = "Scanner: Not Connected (Scan to pair)";
        }
    }

    /// <summary>
    /// Toggles the verified flag by hand; the badge then shows the verified or not-verified state
    /// without a code.
    /// </summary>
    private void ScannerStatus_Click(object sender, MouseButtonEventArgs e)
    {
        _hardwareScannerVerified = !_hardwareScannerVerified;
        UpdateScannerBadge(false);
        StatusText.Text = _hardwareScannerVerified ? "Barcode scanner marked as Connected. Ready for barcode input." : "Scanner status reset to Not Connected. Scan any barcode to auto-verify.";
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// The bill number is 'POS-' plus the current date and time to the second in yyyyMMdd-HHmmss
    /// form. When switchToTab is false, the tab bar is only redrawn, so the new tab appears while
    /// the current sale stays on screen.
    /// </summary>
    private void CreateNewSessionTab(bool switchToTab)
    {
        var session = new PosBillingSession
        {
            TabId = _nextTabSequence++,
            BillNumber = $"POS-{DateTime.Now:yyyyMMdd-HHmmss}"
        };
        session.Title = $"Billing Screen {session.TabId}";
        _sessions.Add(session);
        if (switchToTab)
        {
            SwitchToSession(session);
        }
        else
        {
            RenderTabsBar();
        }
    }

    /// <summary>
    /// Copies the screen into the active session. The lines are cloned, so later edits to cart
    /// lines do not change the stored copy. This must run before anything replaces the cart, or the
    /// tab loses its latest edits.
    /// </summary>
    private void SaveCurrentUiToActiveSession()
    {
        if (_activeSession == null) return;
        _activeSession.Lines = _cart.Select(CloneLine).ToList();
        _activeSession.CustomerName = CustomerNameBox.Text;
        _activeSession.CustomerPhone = CustomerPhoneBox.Text;
        _activeSession.CustomerAddress = CustomerAddressBox.Text;
        _activeSession.DiscountText = DiscountBox.Text;
        _activeSession.TaxText = TaxBox.Text;
        _activeSession.ReceivedText = ReceivedBox.Text;
        _activeSession.PaymentMethodIndex = PaymentMethodCombo.SelectedIndex;
    }

    /// <summary>
    /// Loads a session onto the screen. Its lines are cloned and hooked afresh, so the grid never
    /// edits the session's stored list; that list changes only when SaveCurrentUiToActiveSession
    /// copies the screen back.
    /// </summary>
    private void SwitchToSession(PosBillingSession target)
    {
        // The screen is saved into the active tab first, also when it is the target, so switching
        // to the tab already active reloads what is on the screen.
        if (_activeSession != null)
        {
            SaveCurrentUiToActiveSession();
        }

        _activeSession = target;
        // _loading is raised while the text boxes are filled, so their handlers do not recompute
        // or open the dropdown once per field. The previous value is restored rather than set to
        // false, because the constructor calls this while it is still loading.
        bool prevLoading = _loading;
        _loading = true;

        _cart.Clear();
        foreach (var line in target.Lines)
        {
            var clone = CloneLine(line);
            HookLineEvents(clone);
            _cart.Add(clone);
        }

        // Blank stored values fall back to 'Cash Sale' and '0', so a new session shows the same
        // defaults as ClearSale.
        CustomerNameBox.Text = string.IsNullOrWhiteSpace(target.CustomerName) ? "Cash Sale" : target.CustomerName;
        CustomerPhoneBox.Text = target.CustomerPhone ?? "";
        CustomerAddressBox.Text = target.CustomerAddress ?? "";
        UpdateCustomerDisplayCard();

        DiscountBox.Text = string.IsNullOrWhiteSpace(target.DiscountText) ? "0" : target.DiscountText;
        TaxBox.Text = string.IsNullOrWhiteSpace(target.TaxText) ? "0" : target.TaxText;
        ReceivedBox.Text = string.IsNullOrWhiteSpace(target.ReceivedText) ? "0" : target.ReceivedText;
        // The payment index is kept within 0 to 3; SaveSale treats index 3 as credit.
        PaymentMethodCombo.SelectedIndex = Math.Clamp(target.PaymentMethodIndex, 0, 3);
        BillNumberText.Text = $"Bill: {target.BillNumber}";

        _loading = prevLoading;
        RenderTabsBar();
        UpdateCartCountAndEmptyState();
        UpdateTotals();
    }

    /// <summary>
    /// Rebuilds every tab control from _sessions each time, so tab order follows the list and
    /// adding or closing a tab needs only a redraw. The active tab is drawn with a thicker bottom
    /// border and bold text.
    /// </summary>
    private void RenderTabsBar()
    {
        if (TabsPanel == null) return;
        TabsPanel.Children.Clear();

        for (int i = 0; i < _sessions.Count; i++)
        {
            var session = _sessions[i];
            bool isActive = ReferenceEquals(session, _activeSession);

            var tabBorder = new Border
            {
                Background = isActive ? new SolidColorBrush(Color.FromRgb(255, 247, 237)) : Brushes.White,
                BorderBrush = isActive ? new SolidColorBrush(Color.FromRgb(247, 110, 13)) : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1, 1, 1, isActive ? 2.5 : 1),
                CornerRadius = new CornerRadius(7, 7, 0, 0),
                Margin = new Thickness(0, 4, 6, 0),
                Padding = new Thickness(12, 6, 8, 6),
                Cursor = Cursors.Hand
            };

            var tabContent = new StackPanel { Orientation = Orientation.Horizontal };
            var lblTitle = new TextBlock
            {
                Text = (i + 1 <= 9 ? $"{session.Title}  [CTRL+{i + 1}]" : session.Title),
                FontSize = 12,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = isActive ? new SolidColorBrush(Color.FromRgb(194, 65, 12)) : new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                VerticalAlignment = VerticalAlignment.Center
            };

            var btnClose = new Button
            {
                Content = "×",
                Width = 20,
                Height = 20,
                Margin = new Thickness(10, 0, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Cursor = Cursors.Hand,
                ToolTip = "Close this billing screen"
            };
            // Each handler captures its own session, so a click acts on that tab even after other
            // tabs are added or removed.
            btnClose.Click += (_, e) =>
            {
                e.Handled = true;
                CloseSessionTab(session);
            };

            // A mouse-up that a child element, such as the close button, has already marked
            // handled does not switch tabs.
            tabBorder.MouseLeftButtonUp += (_, e) =>
            {
                if (!e.Handled) SwitchToSession(session);
            };

            tabContent.Children.Add(lblTitle);
            tabContent.Children.Add(btnClose);
            tabBorder.Child = tabContent;
            TabsPanel.Children.Add(tabBorder);
        }
    }

    /// <summary>
    /// Stores the current screen in its tab and opens a fresh tab. The held bill stays intact and
    /// can be brought back from the tab bar or with Ctrl+1 to Ctrl+5.
    /// </summary>
    private void HoldBillAndCreateNew_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrentUiToActiveSession();
        CreateNewSessionTab(true);
        StatusText.Text = $"Previous bill held in tab. Created {_activeSession?.Title}.";
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// Closes a tab, asking first when it holds lines. The active tab is saved first so that its
    /// line count reflects what is on screen.
    /// </summary>
    private void CloseSessionTab(PosBillingSession session)
    {
        if (ReferenceEquals(session, _activeSession)) SaveCurrentUiToActiveSession();
        if (session.Lines.Count > 0)
        {
            var confirm = MessageBox.Show(
                $"'{session.Title}' has {session.Lines.Count} item(s). Close and discard this billing screen?",
                "Close Billing Screen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
        }

        // The last remaining tab is never removed. It is cleared, given a new bill number by
        // ClearSale, and its stored lines are emptied to match the screen.
        if (_sessions.Count <= 1)
        {
            ClearSale(true);
            session.Lines.Clear();
            RenderTabsBar();
            StatusText.Text = "Billing screen cleared and reset.";
            return;
        }

        int closingIndex = _sessions.IndexOf(session);
        _sessions.Remove(session);
        if (ReferenceEquals(_activeSession, session))
        {
            // The fallback is the tab to the left, or the new first tab when the first one closed.
            // Example: closing the tab at index 2 shows index 1; closing index 0 shows the tab
            // that is now at index 0.
            var fallback = _sessions[Math.Clamp(closingIndex - 1, 0, _sessions.Count - 1)];
            // Clearing _activeSession keeps SwitchToSession from saving the screen into the tab
            // just removed.
            _activeSession = null;
            SwitchToSession(fallback);
        }
        else
        {
            RenderTabsBar();
        }
    }

    /// <summary>
    /// Reads business.json. A missing file keeps the defaults, and an unreadable or invalid one
    /// resets them without a message. The header then shows the business name followed by ' · POS',
    /// or a fixed tagline when no name is set.
    /// </summary>
    private void LoadBusiness()
    {
        try
        {
            if (File.Exists(BusinessFile))
            {
                _business = JsonSerializer.Deserialize<BusinessData>(File.ReadAllText(BusinessFile), _jsonOptions) ?? new();
            }
        }
        catch
        {
            _business = new();
        }

        if (BusinessHeaderText != null)
            BusinessHeaderText.Text = string.IsNullOrWhiteSpace(_business.BusinessName) ? "Fast Checkout · Inventory Linked" : $"{_business.BusinessName} · POS";
    }

    /// <summary>
    /// Reads pos_settings.json; a missing, null or unreadable file leaves the default preferences
    /// in place.
    /// </summary>
    private void LoadPosPreferences()
    {
        try
        {
            if (File.Exists(PosSettingsFile))
            {
                _prefs = JsonSerializer.Deserialize<PosPreferences>(File.ReadAllText(PosSettingsFile), _jsonOptions) ?? new();
            }
        }
        catch
        {
            _prefs = new();
        }
    }

    /// <summary>
    /// Any write failure is ignored, so the settings still apply for this run even when they cannot
    /// be stored.
    /// </summary>
    private void SavePosPreferences()
    {
        try
        {
            Directory.CreateDirectory(_appData);
            File.WriteAllText(PosSettingsFile, JsonSerializer.Serialize(_prefs, _jsonOptions));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pushes preferences onto the screen: column and filter visibility, the tax section, and
    /// button captions that show the current shortcut strings.
    /// </summary>
    private void ApplyPreferencesToUi()
    {
        if (ColItemCode != null) ColItemCode.Visibility = _prefs.ShowItemCodeColumn ? Visibility.Visible : Visibility.Collapsed;
        if (ColMrp != null) ColMrp.Visibility = _prefs.ShowMrpColumn ? Visibility.Visible : Visibility.Collapsed;
        if (ColDiscount != null) ColDiscount.Visibility = _prefs.ShowDiscountColumn ? Visibility.Visible : Visibility.Collapsed;
        if (CategoryFilter != null) CategoryFilter.Visibility = _prefs.ShowCategoryFilter ? Visibility.Visible : Visibility.Collapsed;

        if (TaxInputPanel != null && TaxInputColDef != null && TaxSummaryRowDef != null && TaxSummaryRowGrid != null && QuickTaxBtn != null)
        {
            if (_prefs.ShowTaxField)
            {
                TaxInputPanel.Visibility = Visibility.Visible;
                TaxInputColDef.Width = new GridLength(1, GridUnitType.Star);
                TaxSummaryRowDef.Height = new GridLength(36);
                TaxSummaryRowGrid.Visibility = Visibility.Visible;
                QuickTaxBtn.Visibility = Visibility.Visible;
            }
            else
            {
                // Hiding tax also zeroes TaxBox. The column width and row height go to 0 so the
                // space closes up instead of leaving a gap.
                TaxBox.Text = "0";
                TaxInputPanel.Visibility = Visibility.Collapsed;
                TaxInputColDef.Width = new GridLength(0);
                TaxSummaryRowDef.Height = new GridLength(0);
                TaxSummaryRowGrid.Visibility = Visibility.Collapsed;
                QuickTaxBtn.Visibility = Visibility.Collapsed;
            }
        }

        if (SettingsTopBtn != null) SettingsTopBtn.Content = $"⚙  POS Settings [{_prefs.KeySettings}]";
        if (HoldAndCreateBtn != null) HoldAndCreateBtn.Content = $"+ Hold Bill & Create Another  [{_prefs.KeyHoldBill}]";
        if (ToolbarManualItemBtn != null) ToolbarManualItemBtn.Content = $"+ Manual Item  [{_prefs.KeyManualItem}]";
        if (BottomManualBtn != null) BottomManualBtn.Content = $"+ Add Manual Item  [{_prefs.KeyManualItem}]";
        if (QuickDiscountBtn != null) QuickDiscountBtn.Content = $"％  Add Discount  [{_prefs.KeyDiscount}]";
        if (QuickTaxBtn != null) QuickTaxBtn.Content = $"＋  Add Tax / Charge  [{_prefs.KeyTax}]";
        if (ExactAmountBtn != null) ExactAmountBtn.Content = $"Exact [{_prefs.KeyExactAmount}]";
        if (SelectCustomerBtn != null) SelectCustomerBtn.Content = $"+ Select / Add Customer [{_prefs.KeyCustomer}]";
        if (SavePrintBtn != null) SavePrintBtn.Content = $"🖨  Save & Print [{_prefs.KeySavePrint}]";
        if (SaveBillBtn != null) SaveBillBtn.Content = $"💾  Save Bill [{_prefs.KeySaveBill}]";
        // Totals are recomputed because tax counts only while ShowTaxField is on.
        UpdateTotals();
    }

    /// <summary>
    /// Reads inventory.json as the product list. A missing file gives an empty list. An unreadable
    /// one also gives an empty list, and shows its error message when the status bar exists.
    /// RefreshProducts then rebuilds the dropdown view.
    /// </summary>
    private void LoadInventory()
    {
        try
        {
            _allProducts = File.Exists(InventoryFile)
                ? JsonSerializer.Deserialize<List<ProductItem>>(File.ReadAllText(InventoryFile), _jsonOptions) ?? []
                : [];
        }
        catch (Exception ex)
        {
            _allProducts = [];
            if (StatusText != null) StatusText.Text = $"Inventory could not be loaded: {ex.Message}";
        }
        RefreshProducts();
    }

    /// <summary>
    /// Any failure gives an empty list without a message. EditCustomer_Click calls this each time
    /// it opens, so changes made elsewhere appear.
    /// </summary>
    private void LoadCustomers()
    {
        try
        {
            _allCustomers = File.Exists(CustomersFile)
                ? JsonSerializer.Deserialize<List<CustomerInfo>>(File.ReadAllText(CustomersFile), _jsonOptions) ?? []
                : [];
        }
        catch
        {
            _allCustomers = [];
        }
    }

    /// <summary>
    /// Writes the whole customer list back. Unlike the preferences write, a failure here is shown
    /// to the user.
    /// </summary>
    private void SaveCustomers()
    {
        try
        {
            Directory.CreateDirectory(_appData);
            File.WriteAllText(CustomersFile, JsonSerializer.Serialize(_allCustomers, _jsonOptions));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save customers: " + ex.Message, "POS Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the category choices from the loaded products. Blanks are removed, duplicates are
    /// merged ignoring case with the first spelling found kept, and the rest are sorted ignoring
    /// case after an 'All categories' entry. _loading stops SelectionChanged from refreshing during
    /// the rebuild; the selection returns to 'All categories' and one refresh follows.
    /// </summary>
    private void BuildCategoryFilter()
    {
        if (CategoryFilter == null) return;
        bool prevLoading = _loading;
        _loading = true;
        CategoryFilter.Items.Clear();
        CategoryFilter.Items.Add("All categories");
        foreach (var category in _allProducts.Select(p => p.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
            CategoryFilter.Items.Add(category);
        CategoryFilter.SelectedIndex = 0;
        _loading = prevLoading;
        RefreshProducts();
    }

    /// <summary>
    /// A product matches when the trimmed query is blank or is found, ignoring case, in its name,
    /// barcode, SKU or item code. It must also be in the chosen category, compared ignoring case,
    /// unless the choice is 'All categories'. Matches are sorted by name and only the first 250
    /// reach the dropdown.
    /// </summary>
    private void RefreshProducts()
    {
        if (ProductSearchBox == null || ProductsList == null) return;

        string query = (ProductSearchBox.Text ?? "").Trim();
        string category = CategoryFilter?.SelectedItem?.ToString() ?? "All categories";

        var matches = _allProducts.Where(p =>
            (string.IsNullOrWhiteSpace(query) || Contains(p.Name, query) || Contains(p.Barcode, query) || Contains(p.Sku, query) || Contains(p.ItemCode, query)) &&
            (category == "All categories" || string.Equals(p.Category, category, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Name)
            .Take(250)
            .ToList();

        _visibleProducts.Clear();
        foreach (var item in matches)
        {
            _visibleProducts.Add(item);
        }

        if (SearchPlaceholder != null)
            SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(query) ? Visibility.Visible : Visibility.Collapsed;

        if (DropdownHeaderText != null)
            DropdownHeaderText.Text = $"Showing {_visibleProducts.Count} item(s) — Type to filter, ↑ ↓ arrows to select, Enter to add";

        // The first row is preselected only when nothing is selected, so Enter has a target right
        // after typing.
        if (_visibleProducts.Count > 0 && ProductsList.SelectedIndex < 0)
            ProductsList.SelectedIndex = 0;
    }

    /// <summary>
    /// True when value is non-empty and contains query, ignoring case; a null or empty value never
    /// matches.
    /// </summary>
    private static bool Contains(string value, string query) =>
        !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Refreshes before showing, so the list reflects the current query and category whenever it
    /// appears.
    /// </summary>
    private void OpenSearchDropdown()
    {
        RefreshProducts();
        if (SearchDropdownPanel != null) SearchDropdownPanel.Visibility = Visibility.Visible;
    }

    private void CloseSearchDropdown_Click(object sender, RoutedEventArgs e)
    {
        if (SearchDropdownPanel != null) SearchDropdownPanel.Visibility = Visibility.Collapsed;
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// A mouse press outside both the search box container and the dropdown closes the dropdown; a
    /// press inside either leaves it open.
    /// </summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (SearchDropdownPanel?.Visibility == Visibility.Visible &&
            !SearchInputContainer.IsMouseOver &&
            !SearchDropdownPanel.IsMouseOver)
        {
            SearchDropdownPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Focus and clicks open the dropdown only after loading, so the constructor's setup does not
    /// pop it open.
    /// </summary>
    private void ProductSearchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_loading) OpenSearchDropdown();
    }

    private void ProductSearchBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_loading) OpenSearchDropdown();
    }

    /// <summary>
    /// Each text change refreshes the dropdown and measures typing speed. A change within 35 ms of
    /// the previous keystroke adds to _fastKeystrokeCount, and a slower one resets it to 0. Enter
    /// in the search box later reads this count to judge whether the input came from a scanner.
    /// </summary>
    private void ProductSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        OpenSearchDropdown();

        var now = DateTime.Now;
        if ((now - _lastKeystrokeTime).TotalMilliseconds < 35)
        {
            _fastKeystrokeCount++;
        }
        else
        {
            _fastKeystrokeCount = 0;
        }
        _lastKeystrokeTime = now;
    }

    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        RefreshProducts();
    }

    /// <summary>
    /// Keyboard control of the search dropdown. Up and Down open it if it is closed and move the
    /// selection between the first and last rows without wrapping. Escape is handled here only
    /// while the dropdown is open; otherwise it goes on to the window handler.
    /// </summary>
    private void ProductSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            OpenSearchDropdown();
            if (_visibleProducts.Count > 0)
            {
                int nextIndex = Math.Min(_visibleProducts.Count - 1, ProductsList.SelectedIndex + 1);
                ProductsList.SelectedIndex = nextIndex;
                ProductsList.ScrollIntoView(ProductsList.SelectedItem);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            OpenSearchDropdown();
            if (_visibleProducts.Count > 0)
            {
                int prevIndex = Math.Max(0, ProductsList.SelectedIndex - 1);
                ProductsList.SelectedIndex = prevIndex;
                ProductsList.ScrollIntoView(ProductsList.SelectedItem);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (SearchDropdownPanel.Visibility == Visibility.Visible)
            {
                SearchDropdownPanel.Visibility = Visibility.Collapsed;
                e.Handled = true;
                return;
            }
        }

        else if (e.Key == Key.Enter)
        {
            string query = (ProductSearchBox.Text ?? "").Trim();
            // Input counts as scanned when at least 3 changes came under 35 ms apart and the query
            // has 4 or more characters. This only affects the badge, and the count is reset on
            // every Enter.
            bool isScannerInput = _fastKeystrokeCount >= 3 && query.Length >= 4;

            if (isScannerInput)
            {
                UpdateScannerBadge(true, query);
            }
            _fastKeystrokeCount = 0;

            // An exact code match wins over the highlighted row. Barcode is checked first, then
            // SKU, then item code, each ignoring case, so a scanned code adds its own product even
            // when the dropdown highlights another.
            ProductItem? exactMatch = null;
            if (!string.IsNullOrWhiteSpace(query))
            {
                exactMatch = _allProducts.FirstOrDefault(p => string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase))
                    ?? _allProducts.FirstOrDefault(p => string.Equals(p.Sku, query, StringComparison.OrdinalIgnoreCase))
                    ?? _allProducts.FirstOrDefault(p => string.Equals(p.ItemCode, query, StringComparison.OrdinalIgnoreCase));
            }

            // Without an exact match, the highlighted row is used, then the first visible row, so
            // a partial name followed by Enter adds the top result.
            var selectedProduct = ProductsList.SelectedItem as ProductItem
                ?? _visibleProducts.FirstOrDefault();

            var productToAdd = exactMatch ?? selectedProduct;
            if (productToAdd != null)
            {
                AddProduct(productToAdd);
                ProductSearchBox.Clear();
                SearchDropdownPanel.Visibility = Visibility.Collapsed;
                ProductSearchBox.Focus();
            }
            else
            {
                StatusText.Text = "No matching inventory item. Click '+ Manual Item' to add a custom item.";
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicking a dropdown row adds the product bound to that row and resets the search the same
    /// way Enter does.
    /// </summary>
    private void ProductDropdownItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ProductItem product)
        {
            AddProduct(product);
            ProductSearchBox.Clear();
            SearchDropdownPanel.Visibility = Visibility.Collapsed;
            ProductSearchBox.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Button form of Enter. Unlike the Enter path, it also accepts an exact name match. It takes
    /// the first product matching any of the four fields instead of checking barcode before SKU
    /// before item code.
    /// </summary>
    private void AddSearchResult_Click(object sender, RoutedEventArgs e)
    {
        string query = (ProductSearchBox.Text ?? "").Trim();
        ProductItem? exactMatch = null;
        if (!string.IsNullOrWhiteSpace(query))
        {
            exactMatch = _allProducts.FirstOrDefault(p =>
                string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Sku, query, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.ItemCode, query, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Name, query, StringComparison.OrdinalIgnoreCase));
        }

        // With nothing to add, the dropdown is reopened with a hint instead of showing a message
        // box.
        var result = exactMatch ?? ProductsList.SelectedItem as ProductItem ?? _visibleProducts.FirstOrDefault();
        if (result == null)
        {
            OpenSearchDropdown();
            StatusText.Text = "Select an item from the dropdown or click '+ Add Manual Item'.";
            ProductSearchBox.Focus();
            return;
        }

        AddProduct(result);
        ProductSearchBox.Clear();
        SearchDropdownPanel.Visibility = Visibility.Collapsed;
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// Adds one unit of a product, merging into a line already in the cart. Lines match by
    /// ProductId, ignoring case, when both sides have an id; when either side lacks one, they match
    /// by name ignoring case. Example: a manual line named 'pen' with no id absorbs an inventory
    /// product 'Pen' with id '7'.
    /// </summary>
    private void AddProduct(ProductItem? product)
    {
        if (product == null) return;
        var existing = _cart.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(product.Id) && !string.IsNullOrWhiteSpace(x.ProductId) &&
             string.Equals(x.ProductId, product.Id, StringComparison.OrdinalIgnoreCase)) ||
            ((string.IsNullOrWhiteSpace(product.Id) || string.IsNullOrWhiteSpace(x.ProductId)) &&
             string.Equals(x.Name, product.Name, StringComparison.OrdinalIgnoreCase)));

        if (existing != null)
        {
            existing.Quantity += 1;
            CartGrid.SelectedItem = existing;
            CartGrid.ScrollIntoView(existing);
        }
        else
        {
            // A new line takes the first non-blank of item code, SKU and barcode as its code. Its
            // MRP falls back to the price when MRP is 0 or less.
            var line = new PosCartLine
            {
                ProductId = product.Id,
                Name = product.Name,
                ItemCode = !string.IsNullOrWhiteSpace(product.ItemCode) ? product.ItemCode : (!string.IsNullOrWhiteSpace(product.Sku) ? product.Sku : product.Barcode),
                Mrp = product.Mrp > 0 ? product.Mrp : product.Price,
                UnitPrice = product.Price,
                Quantity = 1
            };
            HookLineEvents(line);
            _cart.Add(line);
            CartGrid.SelectedItem = line;
            CartGrid.ScrollIntoView(line);
        }

        // Each added or merged product refreshes totals, updates the status bar and plays the
        // system beep.
        UpdateTotals();
        if (StatusText != null) StatusText.Text = $"Added '{product.Name}' to bill.";
        System.Media.SystemSounds.Beep.Play();
    }

    /// <summary>
    /// Every line placed in _cart must pass through here, or edits to its quantity, price or
    /// discount would not update counts and totals. The handler belongs to one line object, so each
    /// clone made by CloneLine needs its own hook.
    /// </summary>
    private void HookLineEvents(PosCartLine line)
    {
        line.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PosCartLine.Quantity) or nameof(PosCartLine.UnitPrice) or nameof(PosCartLine.DiscountPercent) or nameof(PosCartLine.LineTotal))
            {
                UpdateCartCountAndEmptyState();
                UpdateTotals();
            }
        };
    }

    /// <summary>
    /// Opens the manual-item form with the current search text as the name, price 0, quantity 1, no
    /// code and no discount.
    /// </summary>
    private void OpenManualItemModal_Click(object sender, RoutedEventArgs e)
    {
        if (SearchDropdownPanel != null) SearchDropdownPanel.Visibility = Visibility.Collapsed;
        ManualNameBox.Text = (ProductSearchBox.Text ?? "").Trim();
        ManualPriceBox.Text = "0";
        ManualQtyBox.Text = "1";
        ManualCodeBox.Text = "";
        ManualDiscountBox.Text = "0";

        ManualItemModalOverlay.Visibility = Visibility.Visible;
        ManualNameBox.Focus();
        ManualNameBox.SelectAll();
    }

    private void CloseManualItemModal_Click(object sender, RoutedEventArgs e)
    {
        ManualItemModalOverlay.Visibility = Visibility.Collapsed;
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// Adds a custom line with no ProductId, so stock updates can match it to inventory only by
    /// name.
    /// </summary>
    private void ConfirmManualItem_Click(object sender, RoutedEventArgs e)
    {
        string name = (ManualNameBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Please enter an item name or description.", "Manual Item", MessageBoxButton.OK, MessageBoxImage.Warning);
            ManualNameBox.Focus();
            return;
        }

        // TryParse uses the current culture and leaves 0 on failure. Example: price 'abc',
        // quantity '-2' and discount '150' end up as price 0, quantity 1 and discount 100 after
        // the checks below.
        decimal.TryParse(ManualPriceBox.Text, out decimal price);
        decimal.TryParse(ManualQtyBox.Text, out decimal qty);
        decimal.TryParse(ManualDiscountBox.Text, out decimal discount);

        // Quantity 0 or below becomes 1, price below 0 becomes 0, and discount is clamped to 0 to
        // 100.
        if (qty <= 0) qty = 1;

        var line = new PosCartLine
        {
            ProductId = "",
            Name = name,
            ItemCode = (ManualCodeBox.Text ?? "").Trim(),
            Mrp = Math.Max(0, price),
            UnitPrice = Math.Max(0, price),
            Quantity = qty,
            DiscountPercent = Math.Clamp(discount, 0m, 100m)
        };

        HookLineEvents(line);
        _cart.Add(line);
        CartGrid.SelectedItem = line;
        CartGrid.ScrollIntoView(line);

        ManualItemModalOverlay.Visibility = Visibility.Collapsed;
        ProductSearchBox.Clear();
        StatusText.Text = $"Added manual item '{name}'.";
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// Adds an empty line and opens the grid's second column for editing so the user can type at
    /// once. Lines still without a name are left out when the bill is saved.
    /// </summary>
    private void AddBlankRow_Click(object sender, RoutedEventArgs e)
    {
        var line = new PosCartLine
        {
            ProductId = "",
            Name = "",
            ItemCode = "",
            Mrp = 0,
            UnitPrice = 0,
            Quantity = 1
        };
        HookLineEvents(line);
        _cart.Add(line);
        CartGrid.SelectedItem = line;
        CartGrid.ScrollIntoView(line);
        CartGrid.Focus();

        // BeginEdit edits the current cell, so CurrentCell is set first.
        CartGrid.CurrentCell = new DataGridCellInfo(line, CartGrid.Columns[1]);
        CartGrid.BeginEdit();
    }

    /// <summary>
    /// The row's delete button carries that row's line as its DataContext.
    /// </summary>
    private void DeleteRowButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PosCartLine line)
        {
            _cart.Remove(line);
            UpdateTotals();
            StatusText.Text = "Item row removed.";
        }
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is PosCartLine line)
        {
            _cart.Remove(line);
            UpdateTotals();
            StatusText.Text = "Selected item removed.";
        }
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the line. Totals are therefore
    /// recomputed later, at Background priority, after the binding has written the value.
    /// </summary>
    private void CartGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateTotals();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Delete removes the selected row only when focus is not in a TextBox, so Delete while editing
    /// a cell still deletes text.
    /// </summary>
    private void CartGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && !(Keyboard.FocusedElement is TextBox))
        {
            RemoveSelected_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Total quantity rounds each line up and counts negatives as 0. Example: quantities 0.25 and 2
    /// show Total Qty 3. Row numbers are rewritten 1 to n after every change, since removing a line
    /// shifts the rest.
    /// </summary>
    private void UpdateCartCountAndEmptyState()
    {
        if (CartCountText == null) return;
        int totalQty = _cart.Sum(i => Math.Max(0, (int)Math.Ceiling(i.Quantity)));
        CartCountText.Text = $"Total Qty: {totalQty}  |  Line Items: {_cart.Count}";

        // Update row numbers dynamically
        for (int i = 0; i < _cart.Count; i++)
        {
            _cart[i].RowNumber = i + 1;
        }

        if (EmptyStateOverlay != null)
            EmptyStateOverlay.Visibility = _cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reads a non-negative amount from a box. It tries the invariant culture with any number style
    /// first, then the current culture; blank, unparsable and negative input all give 0. Example:
    /// '1,250.50' reads as 1250.50, and '-20' reads as 0.
    /// </summary>
    private static decimal ReadMoney(TextBox? box)
    {
        if (box == null || string.IsNullOrWhiteSpace(box.Text)) return 0m;
        return decimal.TryParse(box.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) || decimal.TryParse(box.Text.Trim(), out value)
            ? Math.Max(0m, value) : 0m;
    }

    /// <summary>
    /// The discount, tax and received boxes call this. It does nothing while code is filling
    /// controls or while UpdateTotals itself is writing.
    /// </summary>
    private void Totals_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_loading && !_updatingTotals) UpdateTotals();
    }

    /// <summary>
    /// Discount is capped at the subtotal, tax counts only while the tax field is shown, and the
    /// total never drops below 0. Example: subtotal 500, discount 600 and tax 18 give discount 500
    /// and total 18; received 20 then shows 2.00 change.
    /// </summary>
    private void UpdateTotals()
    {
        if (SubtotalText == null || TaxDisplayText == null || GrandTotalText == null || ChangeText == null || DiscountBox == null || TaxBox == null || ReceivedBox == null)
            return;

        var subtotal = _cart.Sum(i => i.LineTotal);
        var discount = Math.Min(subtotal, ReadMoney(DiscountBox));
        var tax = _prefs.ShowTaxField ? ReadMoney(TaxBox) : 0m;
        var grand = Math.Max(0, subtotal - discount + tax);
        var received = ReadMoney(ReceivedBox);

        // Amounts are formatted as currency with the en-IN culture, whatever the machine's own
        // culture is.
        var culture = CultureInfo.GetCultureInfo("en-IN");
        _updatingTotals = true;
        SubtotalText.Text = subtotal.ToString("C2", culture);
        TaxDisplayText.Text = tax.ToString("C2", culture);
        GrandTotalText.Text = grand.ToString("C2", culture);

        // A received amount equal to the total shows a change of 0. Below the total, the label
        // switches to Balance Due and shows the shortfall.
        if (received >= grand)
        {
            if (ChangeOrBalanceLabel != null) ChangeOrBalanceLabel.Text = "Change to Return";
            ChangeText.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
            ChangeText.Text = (received - grand).ToString("C2", culture);
        }
        else
        {
            if (ChangeOrBalanceLabel != null) ChangeOrBalanceLabel.Text = "Balance Due";
            ChangeText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            ChangeText.Text = (grand - received).ToString("C2", culture);
        }
        _updatingTotals = false;
    }

    /// <summary>
    /// Puts the current total into ReceivedBox, using the same formula as UpdateTotals, so the bill
    /// shows neither change nor balance.
    /// </summary>
    private void ExactAmount_Click(object sender, RoutedEventArgs e)
    {
        var subtotal = _cart.Sum(i => i.LineTotal);
        var tax = _prefs.ShowTaxField ? ReadMoney(TaxBox) : 0m;
        var grand = Math.Max(0, subtotal - Math.Min(subtotal, ReadMoney(DiscountBox)) + tax);
        ReceivedBox.Text = grand.ToString("0.00");
        ReceivedBox.Focus();
        ReceivedBox.SelectAll();
    }

    /// <summary>
    /// Opens the customer form with customers freshly read from disk. 'Cash Sale' is shown as an
    /// empty name, so applying the form without typing keeps the sale as a cash sale.
    /// </summary>
    private void EditCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (SearchDropdownPanel != null) SearchDropdownPanel.Visibility = Visibility.Collapsed;
        LoadCustomers();
        CustomerModalList.ItemsSource = _allCustomers;
        CustomerModalSearchBox.Clear();
        ModalCustomerNameBox.Text = CustomerNameBox.Text == "Cash Sale" ? "" : CustomerNameBox.Text;
        ModalCustomerPhoneBox.Text = CustomerPhoneBox.Text;
        ModalCustomerAddressBox.Text = CustomerAddressBox.Text;
        CustomerModalOverlay.Visibility = Visibility.Visible;
        CustomerModalSearchBox.Focus();
    }

    /// <summary>
    /// Filters the saved customers to those whose name, phone or address contains the query,
    /// ignoring case; a blank query shows all of them.
    /// </summary>
    private void CustomerModalSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        string query = (CustomerModalSearchBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            CustomerModalList.ItemsSource = _allCustomers;
        }
        else
        {
            CustomerModalList.ItemsSource = _allCustomers.Where(c =>
                Contains(c.Name, query) || Contains(c.Phone, query) || Contains(c.Address, query)).ToList();
        }
    }

    /// <summary>
    /// Picking a saved customer applies it at once and closes the form, without writing anything to
    /// disk.
    /// </summary>
    private void CustomerModalList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerModalList.SelectedItem is CustomerInfo selected)
        {
            CustomerNameBox.Text = string.IsNullOrWhiteSpace(selected.Name) ? "Cash Sale" : selected.Name.Trim();
            CustomerPhoneBox.Text = selected.Phone ?? "";
            CustomerAddressBox.Text = selected.Address ?? "";
            UpdateCustomerDisplayCard();
            CustomerModalOverlay.Visibility = Visibility.Collapsed;
            StatusText.Text = $"Selected customer: {CustomerNameBox.Text}";
        }
    }

    /// <summary>
    /// Applies the typed customer and stores it unless the name is blank or 'Cash Sale'. An
    /// existing record matches by name ignoring case, or by phone when a phone is given; a match
    /// gets the new phone and address but keeps its old name. Example: a new name typed with the
    /// phone of a saved customer updates that customer's record instead of adding a new one.
    /// </summary>
    private void ApplyCustomerModal_Click(object sender, RoutedEventArgs e)
    {
        string name = (ModalCustomerNameBox.Text ?? "").Trim();
        string phone = (ModalCustomerPhoneBox.Text ?? "").Trim();
        string address = (ModalCustomerAddressBox.Text ?? "").Trim();

        CustomerNameBox.Text = string.IsNullOrWhiteSpace(name) ? "Cash Sale" : name;
        CustomerPhoneBox.Text = phone;
        CustomerAddressBox.Text = address;

        if (!string.IsNullOrWhiteSpace(name) && !name.Equals("Cash Sale", StringComparison.OrdinalIgnoreCase))
        {
            var existing = _allCustomers.FirstOrDefault(c =>
                string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(phone) && string.Equals(c.Phone, phone, StringComparison.OrdinalIgnoreCase)));

            if (existing != null)
            {
                existing.Phone = phone;
                existing.Address = address;
            }
            else
            {
                _allCustomers.Add(new CustomerInfo { Name = name, Phone = phone, Address = address });
            }
            SaveCustomers();
        }

        UpdateCustomerDisplayCard();
        CustomerModalOverlay.Visibility = Visibility.Collapsed;
        StatusText.Text = $"Customer set to: {CustomerNameBox.Text}";
    }

    /// <summary>
    /// Closes the form; details already chosen from the list stay applied.
    /// </summary>
    private void CloseCustomerModal_Click(object sender, RoutedEventArgs e)
    {
        CustomerModalOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the sale to the walk-in default.
    /// </summary>
    private void ClearCustomer_Click(object sender, RoutedEventArgs e)
    {
        CustomerNameBox.Text = "Cash Sale";
        CustomerPhoneBox.Clear();
        CustomerAddressBox.Clear();
        UpdateCustomerDisplayCard();
    }

    /// <summary>
    /// Shows the name, or 'Cash Sale' when it is blank, and below it the phone and address joined
    /// by ' · '. With neither, it shows a walk-in hint.
    /// </summary>
    private void UpdateCustomerDisplayCard()
    {
        if (CustomerDisplayLabel == null || CustomerSubLabel == null) return;
        string name = string.IsNullOrWhiteSpace(CustomerNameBox.Text) ? "Cash Sale" : CustomerNameBox.Text.Trim();
        CustomerDisplayLabel.Text = name;

        var detailsList = new List<string>();
        if (!string.IsNullOrWhiteSpace(CustomerPhoneBox.Text)) detailsList.Add($"📞 {CustomerPhoneBox.Text.Trim()}");
        if (!string.IsNullOrWhiteSpace(CustomerAddressBox.Text)) detailsList.Add($"{CustomerAddressBox.Text.Trim()}");

        CustomerSubLabel.Text = detailsList.Count > 0 ? string.Join(" · ", detailsList) : "Walk-in customer (Click to select saved customer)";
    }

    private void SaveBill_Click(object sender, RoutedEventArgs e) => SaveSale(false);
    private void SavePrint_Click(object sender, RoutedEventArgs e) => SaveSale(true);

    /// <summary>
    /// async void because it runs from buttons and shortcuts. All local steps run before the first
    /// await. An exception in any local step is shown by the outer catch, and the steps after it
    /// are skipped.
    /// </summary>
    private async void SaveSale(bool printRequested)
    {
        try
        {
            // Commits a cell or row still in edit mode, so its typed value is in the line before
            // the lines are read.
            CartGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            CartGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Lines with a blank name or a quantity of 0 or less are left off the bill; they stay
            // in the cart until it is cleared.
            var lines = _cart.Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.Quantity > 0).ToList();
            if (lines.Count == 0)
            {
                MessageBox.Show("Scan or add at least one item before saving the bill.", "Cart is Empty", MessageBoxButton.OK, MessageBoxImage.Warning);
                ProductSearchBox.Focus();
                return;
            }

            var subtotal = lines.Sum(i => i.LineTotal);
            var discount = Math.Min(subtotal, ReadMoney(DiscountBox));
            var tax = _prefs.ShowTaxField ? ReadMoney(TaxBox) : 0m;
            var grand = Math.Max(0, subtotal - discount + tax);
            var received = ReadMoney(ReceivedBox);
            // Index 3 of the payment list is credit. For credit, neither the auto-fill nor the
            // partial-payment question below applies.
            bool isCreditPayment = PaymentMethodCombo.SelectedIndex == 3;

            // On a non-credit sale, a received amount of 0 is taken as exact payment and becomes
            // the total. A positive amount below the total needs confirmation, and answering No
            // stops the save before anything is written.
            if (received == 0 && !isCreditPayment)
            {
                received = grand;
                ReceivedBox.Text = grand.ToString("0.00");
            }
            else if (received < grand && !isCreditPayment)
            {
                var confirm = MessageBox.Show("Received amount is less than the bill total. Save with Balance Due?", "Partial Payment", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            string billNo = _activeSession?.BillNumber ?? $"POS-{DateTime.Now:yyyyMMdd-HHmmss}";
            // Characters not allowed in file names become '_', so a number taken from an edited
            // bill still forms a valid file name.
            string safeName = string.Concat(billNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string path = Path.Combine(PosBillsFolder, safeName + ".json");
            // If a file with this bill number already exists and is not the bill opened for edit,
            // a new number with milliseconds is made instead. Only one retry is done, and the new
            // name is not checked again.
            if (File.Exists(path) && billNo != _editBillNumber)
            {
                billNo = $"POS-{DateTime.Now:yyyyMMdd-HHmmss-fff}";
                safeName = string.Concat(billNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                path = Path.Combine(PosBillsFolder, safeName + ".json");
            }

            // Each item stores the rate after its line discount, rounded to 2 places, and notes
            // the discount in its description. Example: 200 at 12.5% becomes price 175.00 with
            // '(12.5% off)' added to the name. For the amounts, a total of 450 with 500 received
            // stores paid 450 and balance 0; with 300 received it stores paid 300 and balance 150.
            var bill = new BillData
            {
                BillNumber = billNo,
                BillDate = DateTime.Now,
                Business = _business,
                CustomerName = string.IsNullOrWhiteSpace(CustomerNameBox.Text) ? "Cash Sale" : CustomerNameBox.Text.Trim(),
                CustomerPhone = CustomerPhoneBox.Text.Trim(),
                CustomerAddress = CustomerAddressBox.Text.Trim(),
                Items = lines.Select(i => new BillItem
                {
                    Description = i.DiscountPercent > 0 ? $"{i.Name} ({i.DiscountPercent:0.##}% off)" : i.Name,
                    Quantity = i.Quantity,
                    Price = Math.Round(i.UnitPrice * (1 - i.DiscountPercent / 100m), 2)
                }).ToList(),
                SubTotal = subtotal,
                Tax = tax,
                Discount = discount,
                GrandTotal = grand,
                PaidAmount = Math.Min(received, grand),
                BalanceDue = Math.Max(0, grand - received)
            };

            // The same serialized text goes to both folders, so the two copies are identical.
            string posJson = JsonSerializer.Serialize(bill, _jsonOptions);
            Directory.CreateDirectory(PosBillsFolder);
            Directory.CreateDirectory(MainBillsFolder);

            // 1. Save to POS folder as individual file (Atomic)
            string posTempPath = path + ".tmp";
            // Writing a .tmp file and moving it over the target replaces the .json in one step; a
            // failed write leaves the previous file in place.
            File.WriteAllText(posTempPath, posJson);
            File.Move(posTempPath, path, true);

            // 2. Save to local POS database JSON file immediately.
            // Important: this must not depend on the online API, otherwise any cloud/DB error loses the bill.
            AppendToPosDatabaseFile(bill);

            // 3. Save to main Bills folder as JSON file (Atomic)
            string mainBillPath = Path.Combine(MainBillsFolder, safeName + ".json");
            // The main Bills copy uses the same file name as the POS copy.
            string mainTempPath = mainBillPath + ".tmp";
            File.WriteAllText(mainTempPath, posJson);
            File.Move(mainTempPath, mainBillPath, true);

            // 4. Update inventory stock automatically. A bill saved over the one opened for edit
            // takes only what its opened lines had not already taken.
            UpdateInventoryStock(lines, billNo == _editBillNumber ? _editBillLines : []);

            // Recorded before the sync, so the print modal can print this bill even if the sync
            // throws.
            _lastSavedBill = bill;

            // 5. Automatically sync to the online database.
            // This is best-effort after the local save is already complete.
            bool onlineSaved = false;
            try
            {
                // InventoryId is the ProductId only when that parses as a positive integer,
                // otherwise null. The barcode comes from the product with that id and is empty for
                // manual lines. Tax percent and tax amount are sent as 0 on every line.
                var onlineItems = lines.Select(i =>
                {
                    var productMatch = _allProducts.FirstOrDefault(p => string.Equals(p.Id, i.ProductId, StringComparison.OrdinalIgnoreCase));
                    return new PosOnlineItem
                    {
                        InventoryId = int.TryParse(i.ProductId, out int pId) && pId > 0 ? pId : null,
                        ItemName = i.Name,
                        ItemCode = i.ItemCode ?? "",
                        Barcode = productMatch?.Barcode ?? "",
                        Quantity = i.Quantity,
                        Mrp = i.Mrp,
                        Rate = i.UnitPrice,
                        DiscountPercent = i.DiscountPercent,
                        TaxPercent = 0m,
                        TaxAmount = 0m,
                        Amount = i.LineTotal
                    };
                }).ToList();

                // The payment method is sent as the selected item's ToString() text, or 'Cash'
                // when nothing is selected.
                string paymentMethod = PaymentMethodCombo.SelectedItem?.ToString() ?? "Cash";
                // Clearing also gives the active tab a new bill number. The next sale in this tab
                // then cannot reuse the number just saved. It is done before the sync is awaited,
                // so a second save or a tab switch meanwhile finds this sale already cleared.
                ClearSale(true);
                onlineSaved = await CloudSyncService.SavePosBillOnlineAsync(bill, onlineItems, paymentMethod);
            }
            catch (Exception cloudEx)
            {
                // A sync exception is logged with the bill number and the full exception text. If
                // logging also fails, that failure is ignored, because the bill is already saved
                // locally.
                try
                {
                    File.AppendAllText(Path.Combine(_appData, "pos_sync_error.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Bill {billNo}: {cloudEx}{Environment.NewLine}");
                }
                catch { }
            }

            StatusText.Text = onlineSaved
                ? $"POS Bill {billNo} saved locally and synced to online POS + Bills tables."
                : $"POS Bill {billNo} saved locally. Online sync failed/pending; see pos_sync_error.log.";
            // Reloads inventory so the dropdown shows the stock written by UpdateInventoryStock.
            // Rebuilding the categories also resets the filter to 'All categories'.
            LoadInventory();
            BuildCategoryFilter();

            // When printing was requested, preference 1, 2 or 3 prints at once and skips the
            // format modal. In every other case, including each plain Save Bill, the modal opens
            // with this bill's number and total.
            if (printRequested)
            {
                if (_prefs.DefaultPrintBehavior == 1) // 2 Inch
                {
                    PrintThermalDirectly(bill, 58);
                    return;
                }
                else if (_prefs.DefaultPrintBehavior == 2) // 3 Inch
                {
                    PrintThermalDirectly(bill, 80);
                    return;
                }
                else if (_prefs.DefaultPrintBehavior == 3) // A4
                {
                    PrintA4Directly(bill, 1);
                    return;
                }
            }

            var culture = CultureInfo.GetCultureInfo("en-IN");
            PrintModalSubtext!.Text = $"POS Bill {bill.BillNumber} ({bill.GrandTotal.ToString("C2", culture)}) saved to POS Database! Select print format:";
            PrintModalOverlay!.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to save this sale.\n\n" + ex.Message, "POS Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Keeps pos_bills_db.json as one JSON array of all POS bills. The whole file is read, the bill
    /// replaces an entry with the same number (ignoring case) or is appended, and the whole list is
    /// written back through a temp file. Failures are logged and rethrown, so SaveSale stops before
    /// writing the main Bills copy or updating stock.
    /// </summary>
    private void AppendToPosDatabaseFile(BillData bill)
    {
        try
        {
            List<BillData> posBills = new List<BillData>();
            if (File.Exists(PosBillsDatabaseFile))
            {
                posBills = JsonSerializer.Deserialize<List<BillData>>(File.ReadAllText(PosBillsDatabaseFile), _jsonOptions) ?? new List<BillData>();
            }

            var existingIndex = posBills.FindIndex(x => string.Equals(x.BillNumber, bill.BillNumber, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                posBills[existingIndex] = bill;
            }
            else
            {
                posBills.Add(bill);
            }

            string tempPath = PosBillsDatabaseFile + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(posBills, _jsonOptions));
            File.Move(tempPath, PosBillsDatabaseFile, true);
        }
        catch (Exception ex)
        {
            try
            {
                File.AppendAllText(Path.Combine(_appData, "pos_sync_error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Local POS database write failed: {ex}{Environment.NewLine}");
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// The format modal's thermal buttons act on _lastSavedBill and close the modal before
    /// printing.
    /// </summary>
    private void PrintThermal2Inch_Click(object sender, RoutedEventArgs e)
    {
        if (_lastSavedBill == null) return;
        PrintModalOverlay!.Visibility = Visibility.Collapsed;
        PrintThermalDirectly(_lastSavedBill, 58);
    }

    private void PrintThermal3Inch_Click(object sender, RoutedEventArgs e)
    {
        if (_lastSavedBill == null) return;
        PrintModalOverlay!.Visibility = Visibility.Collapsed;
        PrintThermalDirectly(_lastSavedBill, 80);
    }

    /// <summary>
    /// Builds a receipt as a FlowDocument and sends it to the printer. Widths of 75 mm or more use
    /// the wide layout and narrower ones the narrow layout; 80 and 58 are the two widths used here.
    /// </summary>
    private void PrintThermalDirectly(BillData bill, int paperWidthMm)
    {
        try
        {
            PrintDialog printDialog = new PrintDialog();

            // A named preferred printer is looked up among the local queues by name, ignoring
            // case. If it is not found or the lookup throws, the dialog keeps its default printer.
            if (!string.IsNullOrWhiteSpace(_prefs.PreferredPrinterName) &&
                !_prefs.PreferredPrinterName.Equals("Default Windows Printer", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var server = new System.Printing.LocalPrintServer();
                    var queue = server.GetPrintQueues().FirstOrDefault(q =>
                        string.Equals(q.Name, _prefs.PreferredPrinterName, StringComparison.OrdinalIgnoreCase));
                    if (queue != null)
                    {
                        printDialog.PrintQueue = queue;
                    }
                }
                catch { }
            }

            // Silent mode prints without a dialog; otherwise cancelling the dialog prints nothing.
            if (!_prefs.SilentThermalPrint)
            {
                if (printDialog.ShowDialog() != true) return;
            }

            // Page width in device-independent pixels. Example: at 80 mm the page is 295 wide and
            // the table text width is 295 − 20 = 275, so the columns are 143, 44 and 88 (52%, 16%
            // and 32%). At 58 mm the same split of 212 − 12 = 200 gives 104, 32 and 64.
            double docWidthPx = paperWidthMm >= 75 ? 295 : 212;
            double fontSize = paperWidthMm >= 75 ? 10.5 : 9.0;
            // The currency symbol defaults to ₹ when the business has none.
            var currency = string.IsNullOrWhiteSpace(_business.CurrencySymbol) ? "₹" : _business.CurrencySymbol;

            FlowDocument doc = new FlowDocument
            {
                PageWidth = docWidthPx,
                ColumnWidth = docWidthPx,
                PagePadding = new Thickness(paperWidthMm >= 75 ? 10 : 6, 8, paperWidthMm >= 75 ? 10 : 6, 14),
                FontFamily = new FontFamily("Consolas"),
                FontSize = fontSize
            };

            // Adds a centred paragraph; used for the header, the title and the closing line.
            void AddCenteredText(string text, double size, FontWeight weight)
            {
                var p = new Paragraph(new Run(text))
                {
                    FontSize = size,
                    FontWeight = weight,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 1, 0, 2)
                };
                doc.Blocks.Add(p);
            }

            // A dashed divider: 38 dashes on wide paper, 28 on narrow paper.
            void AddDivider()
            {
                var d = new Paragraph(new Run(new string('-', paperWidthMm >= 75 ? 38 : 28)))
                {
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                doc.Blocks.Add(d);
            }

            AddCenteredText(string.IsNullOrWhiteSpace(_business.BusinessName) ? "Bill Book POS" : _business.BusinessName, fontSize + 3, FontWeights.Bold);
            if (!string.IsNullOrWhiteSpace(_business.Address)) AddCenteredText(_business.Address, fontSize - 1, FontWeights.Normal);
            if (!string.IsNullOrWhiteSpace(_business.ContactNumber)) AddCenteredText($"Ph: {_business.ContactNumber}", fontSize - 1, FontWeights.Normal);
            AddDivider();
            AddCenteredText("TAX INVOICE / POS RECEIPT", fontSize, FontWeights.Bold);

            var meta = new Paragraph(new Run(
                $"Bill No : {bill.BillNumber}\n" +
                $"Date    : {bill.BillDate:dd-MM-yyyy HH:mm}\n" +
                $"Customer: {bill.CustomerName}"))
            {
                Margin = new Thickness(0, 2, 0, 2)
            };
            doc.Blocks.Add(meta);

            AddDivider();

            var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
            double tableTextWidth = docWidthPx - (paperWidthMm >= 75 ? 20 : 12);
            table.Columns.Add(new TableColumn { Width = new GridLength(tableTextWidth * 0.52) });
            table.Columns.Add(new TableColumn { Width = new GridLength(tableTextWidth * 0.16) });
            table.Columns.Add(new TableColumn { Width = new GridLength(tableTextWidth * 0.32) });

            var rowGroup = new TableRowGroup();
            var headerRow = new TableRow();
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("ITEM")) { Margin = new Thickness(0) }) { FontWeight = FontWeights.Bold });
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("QTY")) { Margin = new Thickness(0), TextAlignment = TextAlignment.Right }) { FontWeight = FontWeights.Bold });
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("AMT")) { Margin = new Thickness(0), TextAlignment = TextAlignment.Right }) { FontWeight = FontWeights.Bold });
            rowGroup.Rows.Add(headerRow);

            // The amount column shows each item's Total; descriptions already carry any '% off'
            // note added when the bill was saved.
            foreach (var item in bill.Items)
            {
                var row = new TableRow();
                row.Cells.Add(new TableCell(new Paragraph(new Run(item.Description)) { Margin = new Thickness(0, 2, 2, 2) }));
                row.Cells.Add(new TableCell(new Paragraph(new Run(item.Quantity.ToString("0.##"))) { Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Right }));
                row.Cells.Add(new TableCell(new Paragraph(new Run(item.Total.ToString("0.00"))) { Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Right }));
                rowGroup.Rows.Add(row);
            }
            table.RowGroups.Add(rowGroup);
            doc.Blocks.Add(table);

            AddDivider();

            // Discount, tax and balance lines print only when above 0; subtotal, total and paid
            // always print.
            var totalsP = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 2) };
            totalsP.Inlines.Add(new Run($"Subtotal : {currency}{bill.SubTotal:0.00}\n"));
            if (bill.Discount > 0) totalsP.Inlines.Add(new Run($"Discount : -{currency}{bill.Discount:0.00}\n"));
            if (bill.Tax > 0) totalsP.Inlines.Add(new Run($"Tax/Chg  : {currency}{bill.Tax:0.00}\n"));
            totalsP.Inlines.Add(new Bold(new Run($"TOTAL    : {currency}{bill.GrandTotal:0.00}\n")));
            totalsP.Inlines.Add(new Run($"Paid     : {currency}{bill.PaidAmount:0.00}\n"));
            if (bill.BalanceDue > 0) totalsP.Inlines.Add(new Bold(new Run($"Bal Due  : {currency}{bill.BalanceDue:0.00}")));
            doc.Blocks.Add(totalsP);

            AddDivider();
            AddCenteredText("Thank you for shopping with us!", fontSize, FontWeights.Bold);

            // The print job is named after the bill number.
            printDialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, $"POS_Receipt_{bill.BillNumber}");
            StatusText.Text = $"Printed {paperWidthMm}mm receipt directly to printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Direct thermal print failed: " + ex.Message, "Printer Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The A4 template number is the selector's index plus 1, or 1 when there is no selector.
    /// </summary>
    private void PrintA4_Click(object sender, RoutedEventArgs e)
    {
        if (_lastSavedBill == null) return;
        PrintModalOverlay!.Visibility = Visibility.Collapsed;
        int templateId = (PosTemplateSelector?.SelectedIndex ?? 0) + 1;
        PrintA4Directly(_lastSavedBill, templateId);
    }

    /// <summary>
    /// Writes the A4 invoice as a PDF in the temp folder, named by bill number, then hands it to
    /// the shell to open with the default handler for .pdf files.
    /// </summary>
    private void PrintA4Directly(BillData bill, int templateId)
    {
        try
        {
            string tempPdfPath = Path.Combine(Path.GetTempPath(), $"POS_Invoice_{bill.BillNumber}.pdf");
            InvoicePdfGenerator.GenerateA4(tempPdfPath, _business, bill.BillNumber, bill.BillDate, bill.CustomerName, bill.CustomerPhone, bill.CustomerAddress, bill.Items, bill.SubTotal, bill.Tax, bill.Discount, bill.GrandTotal, bill.PaidAmount, templateId);
            Process.Start(new ProcessStartInfo { FileName = tempPdfPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("A4 print error: " + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClosePrintModal_Click(object sender, RoutedEventArgs e)
    {
        PrintModalOverlay!.Visibility = Visibility.Collapsed;
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// Fills the settings form from _prefs. The printer list is the default entry plus every local
    /// print queue; if listing fails, only the default entry remains. A saved printer that is not
    /// in the list falls back to the default entry.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (SearchDropdownPanel != null) SearchDropdownPanel.Visibility = Visibility.Collapsed;

        SetPrinterNameCombo.Items.Clear();
        SetPrinterNameCombo.Items.Add("Default Windows Printer");
        try
        {
            using var server = new System.Printing.LocalPrintServer();
            foreach (var queue in server.GetPrintQueues())
            {
                SetPrinterNameCombo.Items.Add(queue.Name);
            }
        }
        catch { }
        SetPrinterNameCombo.SelectedItem = SetPrinterNameCombo.Items.Contains(_prefs.PreferredPrinterName) ? _prefs.PreferredPrinterName : "Default Windows Printer";

        SetDefaultPrintBehaviorCombo.SelectedIndex = Math.Clamp(_prefs.DefaultPrintBehavior, 0, 3);
        SetSilentThermalCheck.IsChecked = _prefs.SilentThermalPrint;

        SetShowItemCodeCheck.IsChecked = _prefs.ShowItemCodeColumn;
        SetShowMrpCheck.IsChecked = _prefs.ShowMrpColumn;
        SetShowItemDiscCheck.IsChecked = _prefs.ShowDiscountColumn;
        SetShowCategoryFilterCheck.IsChecked = _prefs.ShowCategoryFilter;
        SetShowTaxFieldCheck.IsChecked = _prefs.ShowTaxField;

        KeySearchBox.Text = _prefs.KeySearch;
        KeySavePrintBox.Text = _prefs.KeySavePrint;
        KeySaveBillBox.Text = _prefs.KeySaveBill;
        KeyCustomerBox.Text = _prefs.KeyCustomer;
        KeyExactAmountBox.Text = _prefs.KeyExactAmount;
        KeyDiscountBox.Text = _prefs.KeyDiscount;
        KeyTaxBox.Text = _prefs.KeyTax;
        KeyManualItemBox.Text = _prefs.KeyManualItem;
        KeyHoldBillBox.Text = _prefs.KeyHoldBill;
        KeySettingsBox.Text = _prefs.KeySettings;

        PosSettingsModalOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Records a shortcut typed into a capture box. Every key is marked handled, so none of them is
    /// typed as text. Lone modifier keys and Escape are ignored, so the box keeps its value until a
    /// full combination is pressed. Alt combinations arrive as Key.System with the real key in
    /// SystemKey. Example: Ctrl+Shift+S is stored as 'CTRL + SHIFT + S'.
    /// </summary>
    private void ShortcutCaptureBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        Key actualKey = e.Key == Key.System ? e.SystemKey : e.Key;

        if (actualKey == Key.LWin || actualKey == Key.RWin || actualKey == Key.LeftAlt || actualKey == Key.RightAlt || actualKey == Key.LeftCtrl || actualKey == Key.RightCtrl || actualKey == Key.LeftShift || actualKey == Key.RightShift)
            return;

        if (actualKey == Key.Escape) return;

        var parts = new List<string>();
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("CTRL");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("ALT");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("SHIFT");
        parts.Add(actualKey.ToString().ToUpperInvariant());

        var textBox = sender as TextBox;
        if (textBox != null)
        {
            textBox.Text = string.Join(" + ", parts);
        }
    }

    /// <summary>
    /// Puts the default shortcut strings of a fresh PosPreferences into the boxes; nothing is saved
    /// until the form's save button is used.
    /// </summary>
    private void ResetDefaultShortcuts_Click(object sender, RoutedEventArgs e)
    {
        var defaults = new PosPreferences();
        KeySearchBox.Text = defaults.KeySearch;
        KeySavePrintBox.Text = defaults.KeySavePrint;
        KeySaveBillBox.Text = defaults.KeySaveBill;
        KeyCustomerBox.Text = defaults.KeyCustomer;
        KeyExactAmountBox.Text = defaults.KeyExactAmount;
        KeyDiscountBox.Text = defaults.KeyDiscount;
        KeyTaxBox.Text = defaults.KeyTax;
        KeyManualItemBox.Text = defaults.KeyManualItem;
        KeyHoldBillBox.Text = defaults.KeyHoldBill;
        KeySettingsBox.Text = defaults.KeySettings;
    }

    /// <summary>
    /// Copies the form into _prefs, saves it and applies it. Shortcut strings are trimmed and
    /// stored as typed. PosBilling_PreviewKeyDown compares them, ignoring case, to FormatKeyEvent's
    /// output, so only strings in that form ever match a key press.
    /// </summary>
    private void SavePosSettingsModal_Click(object sender, RoutedEventArgs e)
    {
        _prefs.DefaultPrintBehavior = Math.Clamp(SetDefaultPrintBehaviorCombo.SelectedIndex, 0, 3);
        _prefs.PreferredPrinterName = SetPrinterNameCombo.SelectedItem?.ToString() ?? "Default Windows Printer";
        _prefs.SilentThermalPrint = SetSilentThermalCheck.IsChecked == true;

        _prefs.ShowItemCodeColumn = SetShowItemCodeCheck.IsChecked == true;
        _prefs.ShowMrpColumn = SetShowMrpCheck.IsChecked == true;
        _prefs.ShowDiscountColumn = SetShowItemDiscCheck.IsChecked == true;
        _prefs.ShowCategoryFilter = SetShowCategoryFilterCheck.IsChecked == true;
        _prefs.ShowTaxField = SetShowTaxFieldCheck.IsChecked == true;

        _prefs.KeySearch = KeySearchBox.Text.Trim();
        _prefs.KeySavePrint = KeySavePrintBox.Text.Trim();
        _prefs.KeySaveBill = KeySaveBillBox.Text.Trim();
        _prefs.KeyCustomer = KeyCustomerBox.Text.Trim();
        _prefs.KeyExactAmount = KeyExactAmountBox.Text.Trim();
        _prefs.KeyDiscount = KeyDiscountBox.Text.Trim();
        _prefs.KeyTax = KeyTaxBox.Text.Trim();
        _prefs.KeyManualItem = KeyManualItemBox.Text.Trim();
        _prefs.KeyHoldBill = KeyHoldBillBox.Text.Trim();
        _prefs.KeySettings = KeySettingsBox.Text.Trim();

        SavePosPreferences();
        ApplyPreferencesToUi();
        PosSettingsModalOverlay.Visibility = Visibility.Collapsed;
        StatusText.Text = "POS Settings & custom shortcut keys saved.";
        ProductSearchBox.Focus();
    }

    private void ClosePosSettingsModal_Click(object sender, RoutedEventArgs e)
    {
        PosSettingsModalOverlay.Visibility = Visibility.Collapsed;
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// Rewrites inventory.json row by row as raw JSON so that fields ProductItem does not model are
    /// kept. Stock is cut by the rounded-up quantity, less that of the lines already taken, and
    /// never goes below 0.
    /// </summary>
    private void UpdateInventoryStock(List<PosCartLine> lines, List<PosCartLine> alreadyTaken)
    {
        if (!File.Exists(InventoryFile)) return;
        try
        {
            string json = File.ReadAllText(InventoryFile);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A file whose root is not an array is left untouched.
            if (root.ValueKind != JsonValueKind.Array) return;

            var updatedRows = new List<Dictionary<string, object>>();
            foreach (var item in root.EnumerateArray())
            {
                // Each row becomes a dictionary of raw JSON values, so every field is written back
                // unchanged except Stock.
                var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(item.GetRawText(), _jsonOptions) ?? new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                string name = GetJsonString(dict, "Name");
                string id = GetJsonString(dict, "Id");

                // Counts units of this product in a line list. A line matches by ProductId when it
                // has one, otherwise by name ignoring case, and each line's quantity is rounded
                // up. Example: quantities 1.5 and 2 count as 4.
                int Sold(List<PosCartLine> from) => from
                    .Where(i => (!string.IsNullOrWhiteSpace(i.ProductId) && string.Equals(i.ProductId, id, StringComparison.OrdinalIgnoreCase)) ||
                                (string.IsNullOrWhiteSpace(i.ProductId) && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)))
                    .Sum(i => (int)Math.Ceiling(i.Quantity));
                // A second save of an edited bill with fewer units gives 0 or less and leaves
                // stock as it is. Example: opened with 3 and saved with 5, a stock of 10 becomes
                // 8.
                var soldQty = Sold(lines) - Sold(alreadyTaken);

                if (soldQty > 0)
                {
                    int currentStock = GetJsonInt(dict, "Stock");
                    int newStock = Math.Max(0, currentStock - soldQty);
                    // The new value is parsed from its text and cloned, so the element no longer
                    // depends on the JsonDocument it came from.
                    dict["Stock"] = JsonDocument.Parse(newStock.ToString()).RootElement.Clone();
                }
                updatedRows.Add(dict.ToDictionary(k => k.Key, v => (object)v.Value));
            }
            // Written with new options, so property names keep the spelling they were read with
            // and the output is indented.
            File.WriteAllText(InventoryFile, JsonSerializer.Serialize(updatedRows, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // A stock failure only warns; the bill files already written stay.
            MessageBox.Show("Bill saved, but stock update failed: " + ex.Message, "POS Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Looks the key up ignoring case. A missing key yields a default JsonElement of kind
    /// Undefined, so missing and non-string values both give an empty string.
    /// </summary>
    private static string GetJsonString(Dictionary<string, JsonElement> row, string key)
    {
        var value = row.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }

    /// <summary>
    /// A missing key, a non-number, a fraction or a value outside the int range all give 0.
    /// Example: a stock of 12.5 reads as 0.
    /// </summary>
    private static int GetJsonInt(Dictionary<string, JsonElement> row, string key)
    {
        var value = row.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int i) ? i : 0;
    }

    /// <summary>
    /// Copies the editable values of a line. RowNumber and event handlers are not copied;
    /// HookLineEvents and UpdateCartCountAndEmptyState restore them once the clone is in the cart.
    /// </summary>
    private static PosCartLine CloneLine(PosCartLine line) => new()
    {
        ProductId = line.ProductId,
        Name = line.Name,
        ItemCode = line.ItemCode,
        Mrp = line.Mrp,
        UnitPrice = line.UnitPrice,
        DiscountPercent = line.DiscountPercent,
        Quantity = line.Quantity
    };

    /// <summary>
    /// Empties the screen back to a cash sale with zero amounts and the first payment method. With
    /// newNumber, the active tab also gets a new time-based bill number.
    /// </summary>
    private void ClearSale(bool newNumber)
    {
        _cart.Clear();
        CustomerNameBox.Text = "Cash Sale";
        CustomerPhoneBox.Clear();
        CustomerAddressBox.Clear();
        UpdateCustomerDisplayCard();
        DiscountBox.Text = "0";
        TaxBox.Text = "0";
        ReceivedBox.Text = "0";
        PaymentMethodCombo.SelectedIndex = 0;
        if (newNumber && _activeSession != null)
        {
            _activeSession.BillNumber = $"POS-{DateTime.Now:yyyyMMdd-HHmmss}";
            BillNumberText.Text = $"Bill: {_activeSession.BillNumber}";
        }
        UpdateCartCountAndEmptyState();
        UpdateTotals();
    }

    /// <summary>
    /// Opens the inventory window modally, then reloads products and categories so that changes
    /// show in search.
    /// </summary>
    private void NewItem_Click(object sender, RoutedEventArgs e)
    {
        new InventoryWindow { Owner = this }.ShowDialog();
        LoadInventory();
        BuildCategoryFilter();
        ProductSearchBox.Focus();
    }

    /// <summary>
    /// The P, Q and D shortcuts and their buttons edit the selected cart line through
    /// PromptDecimal. With no selection, the first row is selected and the grid focused instead,
    /// and the key must be pressed again.
    /// </summary>
    private void ChangePrice_Click(object sender, RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is not PosCartLine line)
        {
            SelectCartRow();
            return;
        }

        if (PromptDecimal("Enter selling price (₹)", line.UnitPrice, out var value))
        {
            line.UnitPrice = value;
            UpdateTotals();
        }
    }

    /// <summary>
    /// Quantity must be above 0; entering 0 closes the prompt without a change.
    /// </summary>
    private void ChangeQty_Click(object sender, RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is not PosCartLine line)
        {
            SelectCartRow();
            return;
        }

        if (PromptDecimal("Enter quantity", line.Quantity, out var value) && value > 0)
        {
            line.Quantity = value;
            UpdateTotals();
        }
    }

    /// <summary>
    /// Discount is clamped to at most 100; PromptDecimal already refuses negatives.
    /// </summary>
    private void ChangeDiscount_Click(object sender, RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is not PosCartLine line)
        {
            SelectCartRow();
            return;
        }

        if (PromptDecimal("Enter item discount percentage (0–100)", line.DiscountPercent, out var value))
        {
            line.DiscountPercent = Math.Clamp(value, 0m, 100m);
            UpdateTotals();
        }
    }

    /// <summary>
    /// Only moves focus into the discount box with its text selected, ready to be typed over.
    /// </summary>
    private void AddDiscount_Click(object sender, RoutedEventArgs e)
    {
        DiscountBox.Focus();
        DiscountBox.SelectAll();
    }

    /// <summary>
    /// Does nothing while the tax field is hidden.
    /// </summary>
    private void AddCharge_Click(object sender, RoutedEventArgs e)
    {
        if (!_prefs.ShowTaxField) return;
        TaxBox.Focus();
        TaxBox.SelectAll();
    }

    /// <summary>
    /// Clears the lines only; customer, amounts and bill number stay.
    /// </summary>
    private void ClearAllItems_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0) return;
        var confirm = MessageBox.Show(
            "Remove all items from this bill?",
            "Clear Bill", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm == MessageBoxResult.Yes) { _cart.Clear(); UpdateTotals(); }
    }

    /// <summary>
    /// The guide shows the current shortcut strings, so edited shortcuts appear here too.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            $"1. Click the Search Box or press [{_prefs.KeySearch}] to search and filter products.\n" +
            $"2. Use Up/Down arrow keys in the dropdown list and press Enter to add.\n" +
            $"3. Click '+ Manual Item [{_prefs.KeyManualItem}]' or '+ Blank Editable Row' for custom items.\n" +
            $"4. Click '⚙ POS Settings [{_prefs.KeySettings}]' to customize columns, direct printing, and shortcut keys.\n" +
            $"5. All POS bills are saved separately in %AppData%\\BillBook\\PosBills.",
            "POS Billing Guide", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Selects the first row for the item shortcuts, or explains that the cart is empty.
    /// </summary>
    private void SelectCartRow()
    {
        if (_cart.Count == 0)
        {
            MessageBox.Show("Add an item to the bill first.", "POS Billing", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        CartGrid.SelectedIndex = 0;
        CartGrid.Focus();
    }

    /// <summary>
    /// Asks for a non-negative decimal in a small modal window, and Enter presses Apply because it
    /// is the default button. Invalid or negative text shows a warning and keeps the window open.
    /// Closing the window returns false and leaves value at current. The 'Input' and 'OrangeButton'
    /// styles must exist as resources, since FindResource throws when a key is missing.
    /// </summary>
    private bool PromptDecimal(string title, decimal current, out decimal value)
    {
        value = current;
        decimal resultValue = current;

        var dialog = new Window
        {
            Title = title,
            Width = 340,
            Height = 165,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        var input = new TextBox
        {
            Text = current.ToString("0.##"),
            Style = (Style)FindResource("Input"),
            Height = 38,
            FontSize = 14
        };
        var apply = new Button
        {
            Content = "Apply",
            Height = 38,
            Margin = new Thickness(0, 12, 0, 0),
            Style = (Style)FindResource("OrangeButton"),
            IsDefault = true
        };

        apply.Click += (_, __) =>
        {
            if (decimal.TryParse(input.Text, out var parsed) && parsed >= 0)
            {
                resultValue = parsed;
                dialog.DialogResult = true;
            }
            else
            {
                MessageBox.Show(dialog, "Enter a valid non-negative number.", "Invalid Value", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };

        panel.Children.Add(input);
        panel.Children.Add(apply);
        dialog.Content = panel;
        dialog.Loaded += (_, __) => { input.Focus(); input.SelectAll(); };

        var result = dialog.ShowDialog() == true;
        if (result) value = resultValue;
        return result;
    }

    /// <summary>
    /// Shows a new dashboard and makes it the application's main window before this one closes.
    /// Held tabs and the current screen are not saved.
    /// </summary>
    private void ExitPos_Click(object sender, RoutedEventArgs e)
    {
        var dashboard = new Dashboard();
        Application.Current.MainWindow = dashboard;
        dashboard.Show();
        Close();
    }

    /// <summary>
    /// Formats pressed keys and modifier keys into a human-readable string (e.g. "CTRL + S", "ALT + N", "F2").
    /// </summary>
    private static string FormatKeyEvent(KeyEventArgs e)
    {
        // Produces the same format as ShortcutCaptureBox_PreviewKeyDown, which is what lets a key
        // press equal a stored shortcut string.
        Key actualKey = e.Key == Key.System ? e.SystemKey : e.Key;
        var parts = new List<string>();
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("CTRL");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("ALT");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("SHIFT");
        parts.Add(actualKey.ToString().ToUpperInvariant());
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Window-wide key handling, in priority order. The settings form blocks everything but Escape;
    /// Escape closes the topmost open overlay; keys outside text boxes feed the scanner buffer;
    /// then custom shortcuts, fixed Ctrl keys, and plain P, Q and D for the selected line. The
    /// first step that handles the key returns.
    /// </summary>
    private void PosBilling_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While settings are open, no shortcut runs, so keys pressed in the capture boxes do not
        // trigger the actions they name.
        if (PosSettingsModalOverlay.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape)
            {
                PosSettingsModalOverlay.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
            return;
        }

        // Print, Customer & Manual Modals Escape key
        if (e.Key == Key.Escape)
        {
            // Each press of Escape closes one overlay, checked in this order: print, customer,
            // manual item, then the dropdown.
            if (PrintModalOverlay.Visibility == Visibility.Visible)
            {
                PrintModalOverlay.Visibility = Visibility.Collapsed;
                e.Handled = true;
                return;
            }
            else if (CustomerModalOverlay.Visibility == Visibility.Visible)
            {
                CustomerModalOverlay.Visibility = Visibility.Collapsed;
                e.Handled = true;
                return;
            }
            else if (ManualItemModalOverlay.Visibility == Visibility.Visible)
            {
                ManualItemModalOverlay.Visibility = Visibility.Collapsed;
                e.Handled = true;
                return;
            }
            else if (SearchDropdownPanel.Visibility == Visibility.Visible)
            {
                SearchDropdownPanel.Visibility = Visibility.Collapsed;
                e.Handled = true;
                return;
            }
        }

        // Editable cells and the search boxes are TextBoxes, so this flag keeps shortcut letters
        // and the scanner buffer from reacting while the user types.
        bool isTextInputFocused = Keyboard.FocusedElement is TextBox;

        // Track barcode scanner speed (only when not typing)
        if (!isTextInputFocused && Keyboard.Modifiers == ModifierKeys.None)
        {
            var now = DateTime.Now;
            // A gap of over 60 ms since the last key starts a new buffer, so only fast bursts
            // build a code. Example: 8 digits sent a few ms apart and then Enter give an
            // 8-character code, while slow typing never holds more than one character.
            if ((now - _lastKeystrokeTime).TotalMilliseconds > 60)
            {
                _scannerBuffer = "";
            }
            _lastKeystrokeTime = now;

            // Enter completes a scan only with 4 or more buffered characters; a shorter Enter
            // falls through to the shortcut checks.
            if (e.Key == Key.Enter && _scannerBuffer.Length >= 4)
            {
                string scanned = _scannerBuffer;
                _scannerBuffer = "";
                OnGlobalBarcodeScanned(scanned);
                e.Handled = true;
                return;
            }
            else
            {
                // Only digits and letters are buffered; other keys add nothing but still reset the
                // timing.
                string ch = GetCharFromKey(e.Key);
                if (!string.IsNullOrEmpty(ch))
                {
                    _scannerBuffer += ch;
                }
            }
        }

        // Custom shortcuts are compared before the fixed Ctrl keys, so a custom shortcut equal to
        // one of those keys takes its place.
        string keyStr = FormatKeyEvent(e);

        // Custom shortcuts matching
        if (string.Equals(keyStr, _prefs.KeySearch, StringComparison.OrdinalIgnoreCase))
        {
            ProductSearchBox.Focus();
            OpenSearchDropdown();
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeySavePrint, StringComparison.OrdinalIgnoreCase))
        {
            SavePrint_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeySaveBill, StringComparison.OrdinalIgnoreCase))
        {
            SaveBill_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeyCustomer, StringComparison.OrdinalIgnoreCase))
        {
            EditCustomer_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeyExactAmount, StringComparison.OrdinalIgnoreCase))
        {
            ExactAmount_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeyDiscount, StringComparison.OrdinalIgnoreCase))
        {
            AddDiscount_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeyTax, StringComparison.OrdinalIgnoreCase))
        {
            AddCharge_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeyManualItem, StringComparison.OrdinalIgnoreCase))
        {
            OpenManualItemModal_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeyHoldBill, StringComparison.OrdinalIgnoreCase))
        {
            HoldBillAndCreateNew_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (string.Equals(keyStr, _prefs.KeySettings, StringComparison.OrdinalIgnoreCase))
        {
            Settings_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // Any other Ctrl combination ends here unhandled. Ctrl+C with a TextBox focused is also
        // left to the box, so copying still works.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.Q: ExitPos_Click(this, new RoutedEventArgs()); e.Handled = true; return;
                case Key.I: NewItem_Click(this, new RoutedEventArgs()); e.Handled = true; return;
                case Key.C:
                    if (isTextInputFocused) return;
                    ClearAllItems_Click(this, new RoutedEventArgs()); e.Handled = true; return;

                // Ctrl+1 to Ctrl+5 tab switching
                case Key.D1: case Key.NumPad1: SelectTabByIndex(0); e.Handled = true; return;
                case Key.D2: case Key.NumPad2: SelectTabByIndex(1); e.Handled = true; return;
                case Key.D3: case Key.NumPad3: SelectTabByIndex(2); e.Handled = true; return;
                case Key.D4: case Key.NumPad4: SelectTabByIndex(3); e.Handled = true; return;
                case Key.D5: case Key.NumPad5: SelectTabByIndex(4); e.Handled = true; return;
            }
            return;
        }

        // Cart item shortcuts
        if (!isTextInputFocused && Keyboard.Modifiers == ModifierKeys.None)
        {
            // P, Q and D also run with an empty cart; the handlers then show the message to add an
            // item first.
            switch (e.Key)
            {
                case Key.P: ChangePrice_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.Q: ChangeQty_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.D: ChangeDiscount_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            }
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored, as with Ctrl+4 when there are three tabs.
    /// </summary>
    private void SelectTabByIndex(int index)
    {
        if (index >= 0 && index < _sessions.Count)
        {
            SwitchToSession(_sessions[index]);
        }
    }

    /// <summary>
    /// Matches barcode, SKU or item code, ignoring case, in a single pass, so the first product
    /// matching any of them wins. The badge shows the code whether or not a product is found.
    /// </summary>
    private void OnGlobalBarcodeScanned(string barcode)
    {
        var product = _allProducts.FirstOrDefault(p =>
            string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.Sku, barcode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.ItemCode, barcode, StringComparison.OrdinalIgnoreCase));

        UpdateScannerBadge(true, barcode);

        if (product != null)
        {
            AddProduct(product);
        }
        else
        {
            StatusText.Text = $"Scanned barcode '{barcode}' not found in inventory.";
        }
    }

    /// <summary>
    /// Main-row and keypad digits give '0' to '9' from their offset in the Key enum, and letters
    /// give their uppercase enum name. Example: Key.D7 and Key.NumPad7 both give '7', and Key.B
    /// gives 'B'. Shift is not read, so buffered letters are always uppercase.
    /// </summary>
    private static string GetCharFromKey(Key key)
    {
        if (key >= Key.D0 && key <= Key.D9) return ((int)key - (int)Key.D0).ToString();
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return ((int)key - (int)Key.NumPad0).ToString();
        if (key >= Key.A && key <= Key.Z) return key.ToString();
        return "";
    }
}
