/*
 * Keeps a product inventory in a JSON file under the user's application data folder, shows it in a
 * filtered, sorted grid, and lets the user add, edit, adjust, delete, import and export items.
 * AllProducts is the master list, and each change to it is followed by SaveInventory, which writes
 * the file and refreshes the statistics cards and the stock alert panel. RebuildCategoryLists and
 * ApplyFilters then rebuild the dropdowns and copy the visible subset into FilteredProducts, which
 * the grid is bound to. When CloudSyncService reports online mode, the window merges cloud records
 * into the list on load and pushes each local change afterwards, taking over whatever id the cloud
 * returns. Keys that arrive in quick bursts outside text boxes are collected as a barcode scan and
 * used to find a product or pre-fill a new one.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Bill_Book_Auto_Calculate
{
    public partial class InventoryWindow : Window
    {
        // ========================== STATE ==========================
        private readonly ObservableCollection<ProductItem> FilteredProducts = new ObservableCollection<ProductItem>();
        /// <summary>
        /// Master list of products. ApplyFilters copies references from it into FilteredProducts,
        /// so a product edited through a grid row is the same object held here.
        /// </summary>
        private List<ProductItem> AllProducts = new List<ProductItem>();
        /// <summary>
        /// Business settings read from business.json; only the business name is used here, for the
        /// header text.
        /// </summary>
        private BusinessData Business = new BusinessData();

        /// <summary>
        /// Product whose edit modal is open. EditProduct_Click sets it, and the save and close
        /// buttons of the modal clear it.
        /// </summary>
        private ProductItem? _editingProduct;
        /// <summary>
        /// Product whose stock adjustment modal is open. AdjustStock_Click sets it, and the confirm
        /// and close buttons clear it.
        /// </summary>
        private ProductItem? _adjustingProduct;

        /// <summary>
        /// Characters collected from a key burst. The buffer is reset when more than 100 ms pass
        /// between keys, so separate slow presses never join into one code.
        /// </summary>
        private string scannedBarcode = "";
        /// <summary>
        /// Time of the last completed scan. UpdateScannerStatus treats the scanner as active for 30
        /// seconds after it.
        /// </summary>
        private DateTime lastScanTime = DateTime.MinValue;
        /// <summary>
        /// Time of the previous key press, used to measure the gap between keystrokes.
        /// </summary>
        private DateTime lastKeystrokeTime = DateTime.MinValue;
        /// <summary>
        /// Refreshes the scanner status badge every three seconds; OnClosed stops it.
        /// </summary>
        private DispatcherTimer? scannerCheckTimer;
        /// <summary>
        /// Timer of the message currently shown, kept so that a newer message can stop it.
        /// </summary>
        private DispatcherTimer? _messageTimer;
        private bool isScannerConnected = false;
        /// <summary>
        /// Scans since the window opened. While it is zero, the badge stays in its first "ready"
        /// state.
        /// </summary>
        private int totalScansReceived = 0;
        /// <summary>
        /// True while code rewrites the search box or the filter combos, so their change events
        /// skip ApplyFilters. The code doing the rewrite runs ApplyFilters once when it is done.
        /// </summary>
        private bool _updatingFilters = false;

        /// <summary>
        /// The BillBook folder under the roaming application data folder holds inventory.json,
        /// business.json and any inventory backups.
        /// </summary>
        private static readonly string AppDataFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook");

        private static readonly string InventoryFile = System.IO.Path.Combine(AppDataFolder, "inventory.json");

        /// <summary>
        /// Case-insensitive property names let files with differently cased keys load. Indented
        /// output applies to the saved file and to JSON exports alike.
        /// </summary>
        private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        // ========================== CONSTRUCTOR ==========================
        public InventoryWindow()
        {
            // Business data and inventory load before ItemsSource is set. ApplyFilters inside
            // LoadInventory has already filled FilteredProducts, so the grid shows the filtered
            // list as soon as it is bound.
            InitializeComponent();
            LoadBusiness();
            LoadInventory();
            InitializeScannerMonitoring();
            ProductsGrid.ItemsSource = FilteredProducts;

            // PreviewKeyDown fires at window level before focused child controls see the key,
            // which lets the scan handler collect keys whatever non-text control has focus.
            this.PreviewKeyDown += Window_PreviewKeyDown;
            // Any Owner is assigned after the constructor returns, so the back button label is
            // chosen here. The statistics and alerts also get their first fill here, because a
            // normal load never calls SaveInventory.
            this.Loaded += (_, _) =>
            {
                if (this.Owner != null && BackNavBtn != null)
                {
                    // With an owner, GoToDashboard_Click only closes this window and so returns to
                    // the owner, which is what this label tells the user.
                    BackNavBtn.Content = "←  Return to POS";
                }
                UpdateStockStatistics();
                CheckLowStock();
            };
        }

        // ========================== LOAD / SAVE ==========================
        private void LoadBusiness()
        {
            // A missing, empty or unreadable business.json leaves Business at its default
            // instance.
            string bizFile = System.IO.Path.Combine(AppDataFolder, "business.json");
            if (System.IO.File.Exists(bizFile))
            {
                // Any read or parse error resets Business to defaults instead of stopping the
                // window from opening.
                try
                {
                    string json = System.IO.File.ReadAllText(bizFile);
                    if (!string.IsNullOrWhiteSpace(json))
                        Business = JsonSerializer.Deserialize<BusinessData>(json, _jsonOptions) ?? new BusinessData();
                }
                catch { Business = new BusinessData(); }
            }
            // Guarded because the header text block may not exist yet. A null business name is
            // shown as "Your Business".
            if (BusinessInfoText != null)
            {
                BusinessInfoText.Text = (Business.BusinessName ?? "Your Business") + " · Full-Screen Inventory, Barcodes, MRP, Cost & Stock Control";
            }
        }

        private void LoadInventory()
        {
            // The folder is created first, so the backup copy and later saves always have
            // somewhere to write.
            Directory.CreateDirectory(AppDataFolder);
            if (File.Exists(InventoryFile))
            {
                try
                {
                    string json = File.ReadAllText(InventoryFile);
                    // A whitespace-only file and JSON that deserializes to null both count as an
                    // empty inventory.
                    AllProducts = string.IsNullOrWhiteSpace(json)
                        ? new List<ProductItem>()
                        : JsonSerializer.Deserialize<List<ProductItem>>(json, _jsonOptions) ?? new List<ProductItem>();
                }
                catch (JsonException)
                {
                    // On malformed JSON, the bad file is copied to a backup whose name carries the
                    // current time down to the second. The list then starts empty, and
                    // SaveInventory overwrites inventory.json with an empty array.
                    string backup = System.IO.Path.Combine(AppDataFolder, $"inventory_backup_{DateTime.Now:yyyyMMddHHmmss}.json");
                    File.Copy(InventoryFile, backup, overwrite: true);
                    AllProducts = new List<ProductItem>();
                    SaveInventory();
                }
                catch (Exception ex)
                {
                    // A file that cannot be read now (locked, no access) is not an empty one: the
                    // window goes back before anything is saved over it.
                    MessageBox.Show("The inventory file could not be read: " + ex.Message, "Inventory", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The navigation is queued on the dispatcher so that it runs after the
                    // constructor has finished. The return skips the filtering and cloud steps, so
                    // nothing is ever written over the unreadable file.
                    Dispatcher.InvokeAsync(() => GoToDashboard_Click(this, new RoutedEventArgs()));
                    return;
                }
            }
            else
            {
                // With no file yet, the inventory starts empty; the file is first written on the
                // next save.
                AllProducts = new List<ProductItem>();
            }
            RebuildCategoryLists();
            ApplyFilters();

            // Asynchronous Cloud sync if online mode is active
            if (CloudSyncService.IsOnlineEnabled())
            {
                // Started without awaiting it: the window finishes loading with local data, and
                // the cloud merge updates the list and the grid when it completes.
                _ = SyncInventoryFromCloudAsync();
            }
        }

        /// <summary>
        /// Runs in two phases. First it fetches the cloud inventory and the low-stock list and
        /// merges both into AllProducts on the UI thread. Then it uploads each local item whose Id
        /// does not parse as an integer. Integer ids are treated as cloud record ids; other ids,
        /// such as the GUIDs given by AddProduct_Click, mark items never uploaded.
        /// </summary>
        private async Task SyncInventoryFromCloudAsync()
        {
            if (!CloudSyncService.IsOnlineEnabled())
            {
                return;
            }

            var cloudItems = await CloudSyncService.FetchInventoryOnlineAsync();
            // The low-stock fetch returns pairs of product name and stock count, applied by name
            // below.
            var lowStockCloud = await CloudSyncService.FetchLowStockOnlineAsync(10);

            var unsyncedLocalItems = new List<ProductItem>();

            // All reads and writes of AllProducts run inside Dispatcher.InvokeAsync, so the list
            // and the grid are touched only on the UI thread, whichever thread the awaits above
            // resumed on.
            await Dispatcher.InvokeAsync(() =>
            {
                bool mutated = false;

                foreach (var ci in cloudItems)
                {
                    // Takes the first local product, in list order, that shares the Id, shares a
                    // non-empty barcode, or has the same name; text is compared ignoring case. For
                    // example, local "Tea" with a GUID id matches cloud "tea" with id "42" by
                    // name, and its id becomes "42".
                    var match = AllProducts.FirstOrDefault(p => 
                        p.Id == ci.Id || 
                        (!string.IsNullOrWhiteSpace(ci.Barcode) && string.Equals(p.Barcode, ci.Barcode, StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(p.Name, ci.Name, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        // Cloud values win for id, price and stock. MRP takes the cloud price only
                        // when the local MRP is zero or less, and the barcode is replaced only
                        // when the cloud has one. Cost, category, unit and threshold stay as they
                        // are locally.
                        match.Id = ci.Id; // sync primary key with database record ID
                        match.Price = ci.Price;
                        if (match.Mrp <= 0m) match.Mrp = ci.Price;
                        match.Stock = ci.Stock;
                        if (!string.IsNullOrWhiteSpace(ci.Barcode)) match.Barcode = ci.Barcode;
                        mutated = true;
                    }
                    else
                    {
                        // A cloud record with no local match is added as it is.
                        AllProducts.Add(ci);
                        mutated = true;
                    }
                }

                // Low-stock entries are matched by name only and overwrite stock again wherever it
                // differs from the value just merged.
                foreach (var ls in lowStockCloud)
                {
                    var local = AllProducts.FirstOrDefault(p => string.Equals(p.Name, ls.Item1, StringComparison.OrdinalIgnoreCase));
                    if (local != null && local.Stock != ls.Item2)
                    {
                        local.Stock = ls.Item2;
                        mutated = true;
                    }
                }

                // Computed after the merge, so a local item that just took a numeric cloud id is
                // not uploaded a second time. "42" parses as an integer; a GUID does not.
                unsyncedLocalItems = AllProducts.Where(p => !int.TryParse(p.Id, out _)).ToList();

                // Saving, rebuilding the category lists and refiltering happen only when the merge
                // changed something.
                if (mutated)
                {
                    SaveInventory();
                    RebuildCategoryLists();
                    ApplyFilters();
                }
            });

            if (unsyncedLocalItems.Count > 0)
            {
                bool idUpdated = false;
                foreach (var item in unsyncedLocalItems)
                {
                    // Uploads run one at a time, outside the dispatcher call. A null or empty id
                    // leaves the item with its non-numeric id, so the next sync picks it up again.
                    var newDbId = await CloudSyncService.AddInventoryItemOnlineAsync(item);
                    if (!string.IsNullOrEmpty(newDbId))
                    {
                        // The id is assigned on the UI thread because the grid shows this same
                        // object.
                        await Dispatcher.InvokeAsync(() => item.Id = newDbId);
                        idUpdated = true;
                    }
                }
                if (idUpdated)
                {
                    // A single save after the loop writes all the new ids at once.
                    await Dispatcher.InvokeAsync(() => SaveInventory());
                }
            }
        }


        /// <summary>Rebuilds category filter/edit dropdowns from the current inventory.</summary>
        private void RebuildCategoryLists()
        {
            // Returns until both combos exist. The current filter choice and typed category are
            // captured first, because clearing Items drops them. The guard flag stops each Items
            // change from running ApplyFilters.
            if (CategoryFilterCombo == null || ProductCategoryCombo == null) return;
            _updatingFilters = true;
            string currentFilter = CategoryFilterCombo.SelectedItem?.ToString() ?? "All Categories";
            string currentAdd = ProductCategoryCombo.Text;

            // Get distinct categories and sort alphabetically
            var cats = AllProducts.Select(p => p.Category)
                                 .Where(c => !string.IsNullOrWhiteSpace(c))
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                                 .ToList();

            // Filter Top Panel combo
            CategoryFilterCombo.Items.Clear();
            CategoryFilterCombo.Items.Add("All Categories");
            foreach (string c in cats) CategoryFilterCombo.Items.Add(c);
            // The earlier filter is kept only if an equal string is still among the items.
            // Distinct keeps the first-seen casing, so a filter of "Snacks" falls back to All
            // Categories when only "snacks" remains.
            CategoryFilterCombo.SelectedItem = CategoryFilterCombo.Items.Contains(currentFilter) ? currentFilter : "All Categories";

            // Add Form combo
            ProductCategoryCombo.Items.Clear();
            // "General" always comes first in the add form list. The loop skips it in any casing,
            // so it appears only once.
            ProductCategoryCombo.Items.Add("General");
            foreach (string c in cats.Where(x => !x.Equals("General", StringComparison.OrdinalIgnoreCase))) ProductCategoryCombo.Items.Add(c);
            // The text typed into the editable combo is put back; empty text falls back to
            // General.
            ProductCategoryCombo.Text = string.IsNullOrWhiteSpace(currentAdd) ? "General" : currentAdd;
            _updatingFilters = false;
        }

        // ========================== FILTERS & SORTING ==========================
        private void ApplyFilters()
        {
            // Returns until the grid exists, since change events can fire during
            // InitializeComponent. The placeholder uses the trimmed text, so a box holding only
            // spaces still shows it.
            if (ProductsGrid == null) return;
            string search = SearchBox?.Text?.Trim() ?? "";

            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(search) ? Visibility.Visible : Visibility.Collapsed;

            string selectedCategory = CategoryFilterCombo?.SelectedItem?.ToString() ?? "All Categories";
            // Index 0 shows all items, 1 in stock, 2 low, 3 out of stock. LowStockCard_Click and
            // OutOfStockCard_Click set indices 2 and 3.
            int stockStatus = StockStatusFilterCombo?.SelectedIndex ?? 0;

            var filtered = AllProducts.AsEnumerable();

            // 1. Filter by Category
            if (!string.IsNullOrWhiteSpace(selectedCategory) && selectedCategory != "All Categories")
            {
                filtered = filtered.Where(p => string.Equals(p.Category, selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            // 2. Filter by Stock Status Index
            switch (stockStatus)
            {
                // Stock bands against LowStockThreshold: out is stock of 0 or less, low is 1 up to
                // the threshold, in stock is above it. With threshold 10, stock 0 is out, 7 is low
                // and 11 is in stock; with threshold 0 no item is ever low.
                case 1: // ✓ In Stock Only
                    filtered = filtered.Where(p => p.Stock > p.LowStockThreshold);
                    break;
                case 2: // ⚠ Low Stock Item
                    filtered = filtered.Where(p => p.Stock > 0 && p.Stock <= p.LowStockThreshold);
                    break;
                case 3: // ⛔ Out of Stock Only
                    filtered = filtered.Where(p => p.Stock <= 0);
                    break;
                default: // 0: Show All
                    break;
            }

            // 3. Filter by Search keyword
            if (!string.IsNullOrEmpty(search))
            {
                // A case-insensitive substring match on any of five fields. For example, "ab"
                // matches barcode "XAB12".
                filtered = filtered.Where(p =>
                    Contains(p.Name, search) ||
                    Contains(p.Barcode, search) ||
                    Contains(p.ItemCode, search) ||
                    Contains(p.Sku, search) ||
                    Contains(p.Category, search));
            }

            // The collection is cleared and refilled rather than replaced, so the grid stays bound
            // to the same FilteredProducts instance.
            var items = filtered.OrderBy(p => p.Name).ToList();
            FilteredProducts.Clear();
            foreach (var p in items) FilteredProducts.Add(p);

            // The count shown is the filtered count against the full list, for example "Showing 3
            // of 40 item(s)".
            if (ShowingCountText != null)
                ShowingCountText.Text = $"Showing {FilteredProducts.Count} of {AllProducts.Count} item(s)";
        }

        /// <summary>
        /// A null or empty source never matches. Callers pass a non-empty query; an empty one would
        /// match every non-empty field.
        /// </summary>
        private static bool Contains(string? source, string query) =>
            !string.IsNullOrEmpty(source) && source.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Writes the whole list on each call. Statistics and alerts refresh only after a
        /// successful write. On failure a message is shown and the in-memory list stays as it is,
        /// so the file lags behind the screen until the next successful save.
        /// </summary>
        private void SaveInventory()
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                string json = System.Text.Json.JsonSerializer.Serialize(AllProducts, _jsonOptions);
                File.WriteAllText(InventoryFile, json);
                UpdateStockStatistics();
                CheckLowStock();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving inventory: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// isNew chooses between the add and update calls. Either one returns the cloud record id,
        /// and a null or empty result is treated as failure.
        /// </summary>
        private async Task SyncSingleItemToCloudAsync(ProductItem product, bool isNew)
        {
            if (!CloudSyncService.IsOnlineEnabled() || product == null)
            {
                return;
            }

            try
            {
                string dbId;
                if (isNew)
                {
                    dbId = await CloudSyncService.AddInventoryItemOnlineAsync(product);
                }
                else
                {
                    dbId = await CloudSyncService.UpdateInventoryItemOnlineAsync(product);
                }

                // Fallback for pre-existing records: if add/update failed, fetch cloud inventory and match by name/barcode
                if (string.IsNullOrEmpty(dbId) && isNew)
                {
                    var cloudItems = await CloudSyncService.FetchInventoryOnlineAsync();
                    var existingCloud = cloudItems.FirstOrDefault(ci => 
                        (!string.IsNullOrWhiteSpace(product.Barcode) && string.Equals(ci.Barcode, product.Barcode, StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(ci.Name, product.Name, StringComparison.OrdinalIgnoreCase));

                    if (existingCloud != null && int.TryParse(existingCloud.Id, out _))
                    {
                        await Dispatcher.InvokeAsync(() => product.Id = existingCloud.Id);
                        dbId = await CloudSyncService.UpdateInventoryItemOnlineAsync(product);
                    }
                }

                // The local id is replaced only when the cloud returns a different one, and the
                // save persists it. For example, a GUID becomes "57" after the first upload.
                if (!string.IsNullOrEmpty(dbId) && dbId != product.Id)
                {
                    await Dispatcher.InvokeAsync(() => 
                    {
                        product.Id = dbId;
                        SaveInventory();
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a message on the status line. The local save has already
                // happened by then.
                await Dispatcher.InvokeAsync(() => ShowTemporaryMessage("Saved locally (Cloud sync error: " + ex.Message + ")", false));
            }
        }

        // ========================== BARCODE SCANNING ==========================
        private void InitializeScannerMonitoring()
        {
            // The badge is recomputed every three seconds because "active" expires with time, not
            // only when a scan arrives. The direct call sets the first state at once.
            scannerCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            scannerCheckTimer.Tick += (_, _) => UpdateScannerStatus();
            scannerCheckTimer.Start();
            UpdateScannerStatus();
        }

        private void UpdateScannerStatus()
        {
            if (ScannerStatusText == null || ScannerStatusBorder == null || ScannerStatusDot == null) return;
            // Three states: active when a scan came within the last 30 seconds, idle when scans
            // have come but not recently, ready when none has come yet. For example, one scan 45
            // seconds ago shows idle. At start, lastScanTime is DateTime.MinValue, so the idle
            // span is huge.
            var idle = DateTime.Now - lastScanTime;
            isScannerConnected = idle.TotalSeconds < 30 && totalScansReceived > 0;

            if (isScannerConnected)
            {
                ScannerStatusBorder.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                ScannerStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172));
                ScannerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                ScannerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(20, 83, 45));
                ScannerStatusText.Text = $"Scanner Active ({totalScansReceived} scans)";
            }
            else if (totalScansReceived > 0)
            {
                ScannerStatusBorder.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
                ScannerStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254));
                ScannerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                ScannerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
                ScannerStatusText.Text = "Scanner Idle (Ready)";
            }
            else
            {
                ScannerStatusBorder.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                ScannerStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                ScannerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(217, 119, 6));
                ScannerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14));
                ScannerStatusText.Text = "Scanner: Ready (Scan barcode)";
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the edit modal first, otherwise the adjust modal, and marks the key
            // handled so nothing else reacts to it.
            if (e.Key == Key.Escape)
            {
                if (EditProductModalOverlay.Visibility == Visibility.Visible)
                {
                    EditProductModalOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                    return;
                }
                if (AdjustStockModalOverlay.Visibility == Visibility.Visible)
                {
                    AdjustStockModalOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                    return;
                }
            }

            // While a modal is open or a text box or combo box has focus, keys are left to the
            // user and nothing is collected.
            if (EditProductModalOverlay.Visibility == Visibility.Visible ||
                AdjustStockModalOverlay.Visibility == Visibility.Visible ||
                Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                return;

            DateTime now = DateTime.Now;
            // A gap of more than 100 ms starts a new code, so only a burst of keys under 100 ms
            // apart builds one code.
            if ((now - lastKeystrokeTime).TotalMilliseconds > 100) scannedBarcode = "";
            lastKeystrokeTime = now;

            // Enter ends a code. Codes shorter than three characters are not processed and the key
            // is not marked handled, so Enter still reaches the focused control.
            if (e.Key == Key.Enter)
            {
                if (scannedBarcode.Length >= 3)
                {
                    // The buffer is copied and cleared before processing, so keys arriving
                    // meanwhile start a fresh code.
                    string code = scannedBarcode;
                    scannedBarcode = "";
                    lastScanTime = DateTime.Now;
                    totalScansReceived++;
                    UpdateScannerStatus();
                    ProcessScannedBarcode(code);
                    e.Handled = true;
                }
                return;
            }
            // Only top-row and keypad digits, letters (Key names are uppercase) and minus are
            // collected; other keys are ignored without clearing the buffer. Keys 1, 2, A and
            // Enter in a fast burst give the code "12A".
            if (e.Key >= Key.D0 && e.Key <= Key.D9) scannedBarcode += (e.Key - Key.D0).ToString();
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) scannedBarcode += (e.Key - Key.NumPad0).ToString();
            else if (e.Key >= Key.A && e.Key <= Key.Z) scannedBarcode += e.Key.ToString();
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract) scannedBarcode += "-";
        }

        private void ProcessScannedBarcode(string barcode)
        {
            // Looks for the first product, in list order, whose barcode, item code or SKU equals
            // the code, ignoring case.
            barcode = barcode.Trim();
            if (string.IsNullOrEmpty(barcode)) return;
            System.Media.SystemSounds.Beep.Play();

            var found = AllProducts.FirstOrDefault(p =>
                string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.ItemCode, barcode, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Sku, barcode, StringComparison.OrdinalIgnoreCase));

            if (found != null)
            {
                // Filters are cleared first so the found product is in the grid. UpdateLayout
                // makes the grid lay out its rows before ScrollIntoView runs.
                ClearFilter_Click(this, new RoutedEventArgs());
                ProductsGrid.SelectedItem = found;
                ProductsGrid.UpdateLayout();
                ProductsGrid.ScrollIntoView(found);
                ShowTemporaryMessage($"✓ Found: {found.Name} (Stock: {found.Stock})", true);
            }
            else
            {
                // An unknown code goes into the add form's barcode box, and the name box takes
                // focus.
                ProductBarcodeBox.Text = barcode;
                ProductNameBox.Focus();
                ShowTemporaryMessage($"New barcode '{barcode}' pre-filled in form — enter Product Name & Price to add!", false);
            }
        }

        /// <summary>
        /// success picks between two foreground colours. The text stays visible for five seconds.
        /// </summary>
        private void ShowTemporaryMessage(string message, bool success)
        {
            if (LastScannedText == null) return;
            LastScannedText.Text = message;
            LastScannedText.Foreground = success
                ? new SolidColorBrush(Color.FromRgb(5, 150, 105))
                : new SolidColorBrush(Color.FromRgb(217, 119, 6));
            LastScannedText.Visibility = Visibility.Visible;

            // Each message starts its own 5-second timer, which stops itself after hiding the
            // text; the timer of an earlier message is stopped first, so it cannot hide this one.
            _messageTimer?.Stop();
            // The lambda captures this local timer, so each Tick stops its own instance and never
            // a later one.
            var timer = _messageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) =>
            {
                LastScannedText.Visibility = Visibility.Collapsed;
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Builds a 12-character code: the literal prefix plus nine random digits. Next's upper
        /// bound is exclusive, and the lower bound keeps the first of the nine digits from being
        /// zero. It repeats until no product has that barcode.
        /// </summary>
        private void GenerateBarcode_Click(object sender, RoutedEventArgs e)
        {
            string barcode;
            var rand = new Random();
            do
            {
                barcode = "890" + rand.Next(100000000, 999999999).ToString();
            } while (AllProducts.Any(p => string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase)));

            ProductBarcodeBox.Text = barcode;
            // The item code is filled only when empty, from the last five characters: a code
            // ending in 123456789 gives "SKU-56789".
            if (string.IsNullOrWhiteSpace(ProductItemCodeBox.Text))
            {
                ProductItemCodeBox.Text = "SKU-" + barcode.Substring(barcode.Length - 5);
            }
        }

        // ========================== CRUD OPERATIONS ==========================
        private void ClearAddForm_Click(object sender, RoutedEventArgs e)
        {
            // Resets the add form to cost 0, stock 1, threshold 10, category General and the first
            // unit. Cost 0 and threshold 10 match the fallbacks AddProduct_Click uses.
            ProductNameBox.Clear();
            ProductPriceBox.Clear();
            ProductMrpBox.Clear();
            ProductCostBox.Text = "0";
            ProductStockBox.Text = "1";
            ProductItemCodeBox.Clear();
            ProductBarcodeBox.Clear();
            LowStockThresholdBox.Text = "10";
            ProductCategoryCombo.Text = "General";
            ProductUnitCombo.SelectedIndex = 0;
            ProductNameBox.Focus();
        }

        /// <summary>
        /// Checks the name, price, MRP, cost, stock and barcode uniqueness in that order. The first
        /// failing check shows a message and returns before anything is changed.
        /// </summary>
        private async void AddProduct_Click(object sender, RoutedEventArgs e)
        {
            string name = (ProductNameBox.Text ?? "").Trim();
            string barcode = (ProductBarcodeBox.Text ?? "").Trim();
            string itemCode = (ProductItemCodeBox.Text ?? "").Trim();
            string category = string.IsNullOrWhiteSpace(ProductCategoryCombo.Text) ? "General" : ProductCategoryCombo.Text.Trim();
            // An empty unit becomes PCS; otherwise the unit is uppercased, so "kg" is stored as
            // "KG".
            string unit = string.IsNullOrWhiteSpace(ProductUnitCombo.Text) ? "PCS" : ProductUnitCombo.Text.Trim().ToUpperInvariant();

            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Please enter a product name.", "Missing Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                ProductNameBox.Focus();
                return;
            }
            // decimal.TryParse without a culture argument uses the current culture. The price must
            // parse and be zero or more.
            if (!decimal.TryParse(ProductPriceBox.Text, out decimal price) || price < 0)
            {
                MessageBox.Show("Please enter a valid selling price.", "Invalid Price", MessageBoxButton.OK, MessageBoxImage.Warning);
                ProductPriceBox.Focus();
                return;
            }
            // A blank, unparsable, zero or negative MRP becomes the selling price: price 120 with
            // an empty MRP box stores MRP 120.
            if (!decimal.TryParse(ProductMrpBox.Text, out decimal mrp)) mrp = 0m;
            if (mrp <= 0m) mrp = price;

            // An unparsable cost becomes 0, and a negative one is clamped to 0 in the initializer
            // below.
            if (!decimal.TryParse(ProductCostBox.Text, out decimal cost)) cost = 0m;

            // Stock must be a non-negative integer; it is the one numeric field that blocks the
            // add besides price.
            if (!int.TryParse(ProductStockBox.Text, out int stock) || stock < 0)
            {
                MessageBox.Show("Please enter a valid stock quantity.", "Invalid Stock", MessageBoxButton.OK, MessageBoxImage.Warning);
                ProductStockBox.Focus();
                return;
            }

            // Check duplicate barcode
            if (!string.IsNullOrEmpty(barcode))
            {
                // Uniqueness is checked only for a non-empty barcode; item codes are not checked.
                var existing = AllProducts.FirstOrDefault(p => string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    MessageBox.Show($"Barcode '{barcode}' already belongs to '{existing.Name}'.", "Duplicate Barcode", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // A GUID id marks the item as not yet uploaded, since it is not an integer. ItemCode
            // and Sku get the same value. An unparsable threshold becomes 10, and a negative one
            // becomes 0.
            var newProduct = new ProductItem
            {
                Id = Guid.NewGuid().ToString(),
                Name = name,
                Category = category,
                Unit = unit,
                Price = price,
                Mrp = mrp,
                CostPrice = Math.Max(0m, cost),
                Stock = stock,
                Barcode = barcode,
                ItemCode = itemCode,
                Sku = itemCode,
                LowStockThreshold = int.TryParse(LowStockThresholdBox.Text, out int thr) ? Math.Max(0, thr) : 10,
                LastUpdated = DateTime.Now
            };
            // Added, saved, then the category lists are rebuilt because the item may bring a new
            // category. The item is selected only after refiltering, and the selection shows only
            // if the item passes the current filters.
            AllProducts.Add(newProduct);
            SaveInventory();
            RebuildCategoryLists();
            ApplyFilters();
            ProductsGrid.SelectedItem = newProduct;
            ProductsGrid.ScrollIntoView(newProduct);
            // The form is cleared after the selection. The cloud sync runs last, so the screen
            // updates before any network wait.
            ClearAddForm_Click(sender, e);
            ShowTemporaryMessage($"✓ Added '{name}' to inventory.", true);

            await SyncSingleItemToCloudAsync(newProduct, true);
        }

        /// <summary>Quickly changes a product's stock level by one directly from the grid actions.</summary>
        private async void QuickIncrementStock_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext of the clicked row control is that row's ProductItem. No refilter
            // follows, so the row stays in view even if its stock band changes.
            var product = (sender as FrameworkElement)?.DataContext as ProductItem;
            if (product == null) return;
            product.Stock++;
            product.LastUpdated = DateTime.Now;
            SaveInventory();
            await SyncSingleItemToCloudAsync(product, false);
        }

        private async void QuickDecrementStock_Click(object sender, RoutedEventArgs e)
        {
            var product = (sender as FrameworkElement)?.DataContext as ProductItem;
            if (product == null) return;
            // Decrement stops at zero: stock 0 stays 0.
            product.Stock = Math.Max(0, product.Stock - 1);
            product.LastUpdated = DateTime.Now;
            SaveInventory();
            await SyncSingleItemToCloudAsync(product, false);
        }

        private void EditProduct_Click(object sender, RoutedEventArgs e)
        {
            // Fills the modal from the product. MRP shows the price when unset, and the item code
            // falls back to the SKU. "0.##" drops trailing zeros: 12.50 shows as "12.5".
            var product = (sender as FrameworkElement)?.DataContext as ProductItem;
            if (product == null) return;
            _editingProduct = product;

            EditModalTitleText.Text = $"Edit Item — {product.Name}";
            EditNameBox.Text = product.Name;
            EditCategoryBox.Text = string.IsNullOrWhiteSpace(product.Category) ? "General" : product.Category;
            EditUnitBox.Text = string.IsNullOrWhiteSpace(product.Unit) ? "PCS" : product.Unit;
            EditPriceBox.Text = product.Price.ToString("0.##");
            EditMrpBox.Text = (product.Mrp > 0m ? product.Mrp : product.Price).ToString("0.##");
            EditCostBox.Text = product.CostPrice.ToString("0.##");
            EditStockBox.Text = product.Stock.ToString();
            EditThresholdBox.Text = product.LowStockThreshold.ToString();
            EditItemCodeBox.Text = !string.IsNullOrWhiteSpace(product.ItemCode) ? product.ItemCode : product.Sku;
            EditBarcodeBox.Text = product.Barcode;

            EditProductModalOverlay.Visibility = Visibility.Visible;
            EditNameBox.Focus();
        }

        /// <summary>
        /// Validates the name, price and stock like AddProduct_Click. MRP and cost fall back to 0
        /// when unparsable.
        /// </summary>
        private async void SaveEditProduct_Click(object sender, RoutedEventArgs e)
        {
            if (_editingProduct == null) return;
            string name = (EditNameBox.Text ?? "").Trim();
            string newBarcode = (EditBarcodeBox.Text ?? "").Trim();

            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Please enter a product name.", "Missing Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!decimal.TryParse(EditPriceBox.Text, out decimal price) || price < 0)
            {
                MessageBox.Show("Please enter a valid selling price.", "Invalid Price", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!int.TryParse(EditStockBox.Text, out int stock) || stock < 0)
            {
                MessageBox.Show("Please enter a valid stock quantity.", "Invalid Stock", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!decimal.TryParse(EditMrpBox.Text, out decimal mrp)) mrp = 0m;
            if (!decimal.TryParse(EditCostBox.Text, out decimal cost)) cost = 0m;
            // A failed parse leaves threshold at 0, so a blank threshold box saves 0 and the item
            // never counts as low stock.
            int.TryParse(EditThresholdBox.Text, out int threshold);

            // Duplicate barcode check (excluding current)
            if (!string.IsNullOrEmpty(newBarcode))
            {
                // The duplicate check compares by reference to skip the product being edited.
                var dup = AllProducts.FirstOrDefault(p => p != _editingProduct && string.Equals(p.Barcode, newBarcode, StringComparison.OrdinalIgnoreCase));
                if (dup != null)
                {
                    MessageBox.Show($"Another item ('{dup.Name}') with barcode '{newBarcode}' already exists.", "Duplicate Barcode", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Fields are written in place on the shared object, so the grid row changes without
            // replacing the item.
            _editingProduct.Name = name;
            _editingProduct.Category = string.IsNullOrWhiteSpace(EditCategoryBox.Text) ? "General" : EditCategoryBox.Text.Trim();
            _editingProduct.Unit = string.IsNullOrWhiteSpace(EditUnitBox.Text) ? "PCS" : EditUnitBox.Text.Trim().ToUpperInvariant();
            _editingProduct.Price = price;
            _editingProduct.Mrp = mrp > 0m ? mrp : price;
            _editingProduct.CostPrice = Math.Max(0m, cost);
            _editingProduct.Stock = stock;
            _editingProduct.LowStockThreshold = Math.Max(0, threshold);
            _editingProduct.ItemCode = (EditItemCodeBox.Text ?? "").Trim();
            // Sku always mirrors ItemCode after an edit.
            _editingProduct.Sku = _editingProduct.ItemCode;
            _editingProduct.Barcode = newBarcode;
            _editingProduct.LastUpdated = DateTime.Now;

            // The reference is kept because _editingProduct is cleared before the await.
            var updatedProduct = _editingProduct;
            SaveInventory();
            RebuildCategoryLists();
            ApplyFilters();
            EditProductModalOverlay.Visibility = Visibility.Collapsed;
            _editingProduct = null;

            await SyncSingleItemToCloudAsync(updatedProduct, false);
        }

        private void CloseEditModal_Click(object sender, RoutedEventArgs e)
        {
            // Discards the modal's values; the product is untouched because nothing was written to
            // it before saving.
            EditProductModalOverlay.Visibility = Visibility.Collapsed;
            _editingProduct = null;
        }

        private void AdjustStock_Click(object sender, RoutedEventArgs e)
        {
            // The modal opens with index 0 (add) and quantity 1. SelectAll lets the user type over
            // the 1.
            var product = (sender as FrameworkElement)?.DataContext as ProductItem;
            if (product == null) return;
            _adjustingProduct = product;

            AdjustModalTitleText.Text = $"Adjust Stock — {product.Name}";
            AdjustCurrentStockText.Text = $"Current Stock: {product.Stock} {product.Unit}";
            AdjustTypeCombo.SelectedIndex = 0;
            AdjustQuantityBox.Text = "1";

            AdjustStockModalOverlay.Visibility = Visibility.Visible;
            AdjustQuantityBox.Focus();
            AdjustQuantityBox.SelectAll();
        }

        private async void ConfirmAdjustStock_Click(object sender, RoutedEventArgs e)
        {
            if (_adjustingProduct == null) return;

            // The quantity must be a non-negative integer; the selected mode decides how it is
            // applied.
            if (!int.TryParse(AdjustQuantityBox.Text, out int quantity) || quantity < 0)
            {
                MessageBox.Show("Please enter a valid non-negative integer quantity.", "Invalid Quantity", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Index 0 adds, 1 removes with a floor at zero, 2 sets an exact count. With stock 5,
            // removing 8 gives 0 and setting 8 gives 8. Any other index leaves stock as it is, but
            // the item is still saved and synced.
            switch (AdjustTypeCombo.SelectedIndex)
            {
                case 0: _adjustingProduct.Stock += quantity; break;
                case 1: _adjustingProduct.Stock = Math.Max(0, _adjustingProduct.Stock - quantity); break;
                case 2: _adjustingProduct.Stock = quantity; break;
            }

            _adjustingProduct.LastUpdated = DateTime.Now;
            var updatedProduct = _adjustingProduct;
            SaveInventory();
            // Category lists are not rebuilt, since an adjustment never changes the category.
            ApplyFilters();
            AdjustStockModalOverlay.Visibility = Visibility.Collapsed;
            _adjustingProduct = null;

            await SyncSingleItemToCloudAsync(updatedProduct, false);
        }

        private void CloseAdjustModal_Click(object sender, RoutedEventArgs e)
        {
            AdjustStockModalOverlay.Visibility = Visibility.Collapsed;
            _adjustingProduct = null;
        }

        private async void DeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            var product = (sender as FrameworkElement)?.DataContext as ProductItem;
            if (product == null) return;

            // Only a Yes answer continues; any other result leaves the product in place.
            if (MessageBox.Show($"Are you sure you want to permanently delete '{product.Name}'?",
                "Delete Item", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The id is captured before removal for the cloud delete. The local delete is saved
            // whatever the cloud call later returns.
            string? idToDelete = product.Id;
            AllProducts.Remove(product);
            SaveInventory();
            RebuildCategoryLists();
            ApplyFilters();

            // Asynchronously delete item from the cloud
            if (CloudSyncService.IsOnlineEnabled())
            {
                await CloudSyncService.DeleteInventoryItemOnlineAsync(idToDelete);
            }
        }

        // ========================== EVENT HANDLERS ==========================
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skipped while _updatingFilters is set, so ClearFilter_Click refilters only once.
            if (!_updatingFilters) ApplyFilters();
        }

        private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_updatingFilters) ApplyFilters();
        }

        private void LowStockCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Set Stock Status Filter ComboBox to Index 2: ⚠ Low Stock Item
            StockStatusFilterCombo.SelectedIndex = 2;
        }

        private void OutOfStockCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Set Stock Status Filter ComboBox to Index 3: ⛔ Out of Stock Only
            StockStatusFilterCombo.SelectedIndex = 3;
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // The flag suppresses the events from the three control changes; a single ApplyFilters
            // runs at the end. Index 0 of the category combo is "All Categories", which
            // RebuildCategoryLists always adds first.
            _updatingFilters = true;
            SearchBox.Clear();
            if (CategoryFilterCombo.Items.Count > 0) CategoryFilterCombo.SelectedIndex = 0;
            StockStatusFilterCombo.SelectedIndex = 0;
            _updatingFilters = false;
            ApplyFilters();
        }

        // ========================== STATISTICS & LOW STOCK ==========================
        private void UpdateStockStatistics()
        {
            // Returns until the cards exist. Currency is formatted with the en-IN culture whatever
            // the system culture is.
            if (TotalProductsText == null) return;

            var indianCulture = CultureInfo.GetCultureInfo("en-IN");
            int totalItems = AllProducts.Count;
            // Negative stock counts as zero in both the unit total and the value.
            int totalUnits = AllProducts.Sum(p => Math.Max(0, p.Stock));
            decimal totalValue = AllProducts.Sum(p => p.Price * Math.Max(0, p.Stock));
            // The cost basis uses the cost price, or 75% of the selling price when the cost is
            // zero or less. Price 100, cost 0 and stock 4 give value 400, basis 300 and profit
            // 100. The profit is floored at 0.
            decimal costBasis = AllProducts.Sum(p => (p.CostPrice > 0m ? p.CostPrice : p.Price * 0.75m) * Math.Max(0, p.Stock));
            decimal estimatedProfit = Math.Max(0m, totalValue - costBasis);
            // These use the same low and out bands as ApplyFilters and CheckLowStock.
            int lowCount = AllProducts.Count(p => p.Stock > 0 && p.Stock <= p.LowStockThreshold);
            int outCount = AllProducts.Count(p => p.Stock <= 0);

            TotalProductsText.Text = totalItems.ToString();
            TotalUnitsSubText.Text = $"{totalUnits:N0} total unit(s) in stock";
            TotalValueText.Text = totalValue.ToString("C2", indianCulture);
            EstimatedProfitText.Text = estimatedProfit.ToString("C2", indianCulture);
            CostValueSubText.Text = "Cost Basis: " + costBasis.ToString("C2", indianCulture);
            LowStockCountText.Text = lowCount.ToString();
            OutOfStockText.Text = outCount.ToString();
        }

        private void CheckLowStock()
        {
            // Rebuilt from scratch on each call: the out-of-stock box first, then the low-stock
            // box, and the healthy message only when both lists are empty.
            if (LowStockAlertsPanel == null) return;
            LowStockAlertsPanel.Children.Clear();

            var outOfStock = AllProducts.Where(p => p.Stock <= 0).ToList();
            var lowStock = AllProducts.Where(p => p.Stock > 0 && p.Stock <= p.LowStockThreshold).ToList();

            if (outOfStock.Any())
            {
                LowStockAlertsPanel.Children.Add(CreateAlertBox($"🚨 {outOfStock.Count} Out of Stock", Color.FromRgb(220, 38, 38), outOfStock));
            }
            if (lowStock.Any())
            {
                LowStockAlertsPanel.Children.Add(CreateAlertBox($"⚠ {lowStock.Count} Running Low", Color.FromRgb(217, 119, 6), lowStock));
            }
            if (!outOfStock.Any() && !lowStock.Any())
            {
                LowStockAlertsPanel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(236, 253, 245)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(167, 243, 208)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Child = new TextBlock { Text = "✓ All inventory items are healthy", Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87)), FontWeight = FontWeights.SemiBold, FontSize = 12 }
                });
            }
        }

        /// <summary>
        /// Lists at most four products in list order, then a count of the rest: seven products give
        /// four lines plus "+ 3 more item(s)...". The background and border reuse the title colour
        /// with alpha 22 and 90 out of 255.
        /// </summary>
        private static Border CreateAlertBox(string title, Color color, List<ProductItem> products)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, Foreground = new SolidColorBrush(color), FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });

            foreach (var p in products.Take(4))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = $"• {p.Name} ({p.Stock} {p.Unit})",
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    Margin = new Thickness(4, 1, 0, 1),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            if (products.Count > 4)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = $"+ {products.Count - 4} more item(s)...",
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Margin = new Thickness(4, 3, 0, 0)
                });
            }

            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(22, color.R, color.G, color.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(90, color.R, color.G, color.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = stack
            };
        }

        // ========================== IMPORT / EXPORT ==========================
        private void ImportProducts_Click(object sender, RoutedEventArgs e)
        {
            // Reads a JSON array of products. A null or empty result stops with a message; a read
            // or parse error lands in the catch below.
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Import Inventory JSON", Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var imported = System.Text.Json.JsonSerializer.Deserialize<List<ProductItem>>(File.ReadAllText(dlg.FileName), _jsonOptions);
                if (imported == null || !imported.Any())
                {
                    MessageBox.Show("No valid products found in file.", "Import Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Yes merges into the existing list, No replaces it, and Cancel stops before
                // anything changes.
                var result = MessageBox.Show($"Found {imported.Count} product(s).\n\nYES = Merge/Add to existing inventory\nNO = Replace entire inventory\nCANCEL = Abort",
                    "Import Inventory", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel) return;

                List<string> oldIdsToDelete = new List<string>();
                // Replace mode records the old integer ids for deletion in the cloud, then empties
                // the local list.
                if (result == MessageBoxResult.No)
                {
                    // Track old valid cloud IDs to wipe before replacing all items
                    oldIdsToDelete = AllProducts.Select(p => p.Id).Where(id => int.TryParse(id, out _)).ToList();
                    AllProducts.Clear();
                }

                List<ProductItem> syncedList = new List<ProductItem>();
                foreach (var product in imported)
                {
                    // Imported records with a blank id get a GUID, which marks them as not
                    // uploaded.
                    if (string.IsNullOrWhiteSpace(product.Id)) product.Id = Guid.NewGuid().ToString();

                    // Matches by non-empty barcode or by name, ignoring case. In replace mode the
                    // else branch always runs, so each imported record is added even when two
                    // share a name.
                    var existing = AllProducts.FirstOrDefault(p => 
                        (!string.IsNullOrWhiteSpace(product.Barcode) && string.Equals(p.Barcode, product.Barcode, StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(p.Name, product.Name, StringComparison.OrdinalIgnoreCase));

                    if (existing != null && result == MessageBoxResult.Yes) // Merge
                    {
                        // Merge overwrites prices, stock, category, unit and a non-empty barcode.
                        // Name, item code, SKU and threshold keep the existing values.
                        existing.Price = product.Price;
                        existing.Mrp = product.Mrp > 0m ? product.Mrp : product.Price;
                        existing.CostPrice = product.CostPrice;
                        existing.Stock = product.Stock;
                        existing.Category = product.Category;
                        existing.Unit = product.Unit;
                        if (!string.IsNullOrWhiteSpace(product.Barcode)) existing.Barcode = product.Barcode;
                        syncedList.Add(existing);
                    }
                    else
                    {
                        AllProducts.Add(product);
                        syncedList.Add(product);
                    }
                }

                // Saved and shown locally before any cloud work starts.
                SaveInventory();
                RebuildCategoryLists();
                ApplyFilters();

                if (CloudSyncService.IsOnlineEnabled())
                {
                    // Runs on a thread-pool thread. It deletes the old cloud ids, then sends each
                    // merged or added item through the update call. Id changes and the final
                    // single save go through Dispatcher.Invoke so they run on the UI thread.
                    _ = Task.Run(async () =>
                    {
                        foreach (var oldId in oldIdsToDelete)
                        {
                            await CloudSyncService.DeleteInventoryItemOnlineAsync(oldId);
                        }

                        bool updatedIds = false;
                        foreach (var item in syncedList)
                        {
                            var dbId = await CloudSyncService.UpdateInventoryItemOnlineAsync(item);
                            if (!string.IsNullOrEmpty(dbId) && dbId != item.Id)
                            {
                                Dispatcher.Invoke(() => item.Id = dbId);
                                updatedIds = true;
                            }
                        }

                        if (updatedIds)
                        {
                            Dispatcher.Invoke(() => SaveInventory());
                        }
                    });
                }

                // Reported as soon as the local save is done, without waiting for the cloud work.
                MessageBox.Show($"Imported {imported.Count} product(s) successfully!", "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed: " + ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportProducts_Click(object sender, RoutedEventArgs e)
        {
            // An empty list is not exported; otherwise the whole list, ids included, is written
            // with the same options as the inventory file.
            if (!AllProducts.Any())
            {
                MessageBox.Show("No products to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Export Inventory JSON", Filter = "JSON File (*.json)|*.json", FileName = $"Inventory_{DateTime.Now:yyyyMMdd}.json" };
            if (dlg.ShowDialog() != true) return;

            try
            {
                File.WriteAllText(dlg.FileName, System.Text.Json.JsonSerializer.Serialize(AllProducts, _jsonOptions));
                MessageBox.Show($"Exported {AllProducts.Count} product(s)!", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (!AllProducts.Any())
            {
                MessageBox.Show("No products to export.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Export Inventory CSV Report", Filter = "CSV File (*.csv)|*.csv", FileName = $"Inventory_Report_{DateTime.Now:yyyyMMdd}.csv" };
            if (dlg.ShowDialog() != true) return;

            var sb = new StringBuilder();
            // Rows are sorted by name. The category, item code and stock value columns come from
            // ProductItem's display and computed properties.
            sb.AppendLine("Item Name,Category,Item Code,Barcode,Unit,MRP,Selling Price,Purchase Cost,Stock Qty,Stock Value,Low Stock Threshold");
            // Text fields are wrapped in quotes with embedded quotes doubled, and numbers are
            // written with two decimals.
            foreach (var p in AllProducts.OrderBy(x => x.Name))
            {
                sb.AppendLine($"\"{LedgerWindow.EscapeCsv(p.Name)}\",\"{LedgerWindow.EscapeCsv(p.CategoryDisplay)}\",\"{LedgerWindow.EscapeCsv(p.ItemCodeDisplay)}\",\"{LedgerWindow.EscapeCsv(p.Barcode)}\",\"{LedgerWindow.EscapeCsv(p.Unit)}\",{p.Mrp:0.00},{p.Price:0.00},{p.CostPrice:0.00},{p.Stock},{p.StockValue:0.00},{p.LowStockThreshold}");
            }
            try
            {
                // Encoding.UTF8 writes a byte order mark ahead of the text.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("Inventory CSV report exported successfully!", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ========================== NAVIGATION ==========================
        private void GoToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // With an owner, closing returns to it. Otherwise a new Dashboard becomes the
            // application's main window before this one closes, so the window being closed is
            // never the main window.
            if (this.Owner != null)
            {
                this.Close();
                return;
            }

            var dashboard = new Dashboard();
            Application.Current.MainWindow = dashboard;
            dashboard.Show();
            this.Close();
        }

        private void POS_Click(object sender, RoutedEventArgs e)
        {
            // The owner is reused only when it is a PosBilling window. Under any other owner, a
            // new POS window opens and this one closes.
            if (this.Owner is PosBilling)
            {
                this.Close();
                return;
            }

            var pos = new PosBilling();
            Application.Current.MainWindow = pos;
            pos.Show();
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the scanner status timer so it no longer ticks after the window closes.
            scannerCheckTimer?.Stop();
            base.OnClosed(e);
        }
    }

}
