/*
 * Runs the bill-editing window. The bill lines live in an observable collection bound to the grid,
 * and subtotal, discount, percentage taxes, total and balance are recomputed whenever lines or
 * amount boxes change. The bill is saved as indented JSON under the per-user application data
 * folder. Products reach the bill from a fast-keystroke scanner detector, a manual barcode box, a
 * polled phone camera, the quick-add list or the search boxes; the first three go through
 * OnBarcodeScanned and the last two through AddProductToInvoice. Customers, inventory and tax rows
 * are read from and written back to JSON files beside the bills, and when online mode is enabled
 * they are merged with data fetched through CloudSyncService. Saving checks the free-plan invoice
 * limit first, then writes the file, updates customers and, depending on the online result,
 * reduces local stock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Bill_Book_Auto_Calculate
{
    public partial class CreateBillWindow : Window
    {
        /// <summary>
        /// Lines of the open bill, bound to ItemsGrid. Adding, removing or clearing lines
        /// recomputes the totals through the CollectionChanged handler. Code that fills a row
        /// appends a blank one when the last row is in use, so there is a place to type the next
        /// item.
        /// </summary>
        private readonly ObservableCollection<BillItem> Items = new();
        /// <summary>
        /// Mirror of AllCustomers. LoadCustomers rebuilds it and the online merge adds to it, but
        /// the customer list control is bound to AllCustomers or a filtered copy, not to this
        /// collection.
        /// </summary>
        private readonly ObservableCollection<CustomerInfo> SavedCustomers = new();
        /// <summary>
        /// Master customer list written to customers.json. It is a plain List with no change
        /// notifications, so every place that changes it rebinds CustomerList by setting
        /// ItemsSource to null and back, which makes the control show the new contents.
        /// </summary>
        private List<CustomerInfo> AllCustomers = new();
        /// <summary>
        /// Contents of the quick-add product list: at most 200 products matching the current search
        /// text, rebuilt from AllProducts by RefreshQuickAddList.
        /// </summary>
        private ObservableCollection<ProductItem> InventoryProducts = new();
        /// <summary>
        /// Full inventory from inventory.json. Barcode and name lookups and stock reduction all use
        /// this list, and the online merge updates it in place.
        /// </summary>
        private List<ProductItem> AllProducts = new();

        private BusinessData Business = new();
        /// <summary>
        /// Path of the bill file being edited. When it is non-empty, a save overwrites that file
        /// and skips the free-plan limit. It is cleared after a successful save or a failed load,
        /// which puts the window back in new-bill mode.
        /// </summary>
        private string _editBillFilePath;
        /// <summary>
        /// Number used in the default name of a new tax row. Only AddTax_Click raises it, and it
        /// starts at zero for each window; rows loaded from taxes.json do not raise it.
        /// </summary>
        private int _taxCount = 0;
        /// <summary>
        /// Text box that had focus when the current fast key burst began. Its text is put back
        /// after a detected scan, so the characters the scanner typed into it are removed.
        /// </summary>
        private TextBox _scannerStartTextBox;

        /// <summary>
        /// Characters of the current key burst. It is reset when the gap between keys exceeds 90 ms
        /// and when Enter is pressed.
        /// </summary>
        private string _scannerBuffer = "";
        /// <summary>
        /// Time of the previous key. Starting at MinValue makes the first gap huge, so the first
        /// key always starts a new burst.
        /// </summary>
        private DateTime _lastKeyTime = DateTime.MinValue;
        /// <summary>
        /// Text of _scannerStartTextBox at the moment the burst began, restored when the burst
        /// turns out to be a scan.
        /// </summary>
        private string _textBoxSnapshotBeforeScan = "";

        /// <summary>
        /// BillBook folder under the roaming application data folder; every file this window reads
        /// or writes lives here or in Bills below it.
        /// </summary>
        private static readonly string AppDataFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BillBook");

        private static readonly string BillsFolder =
            Path.Combine(AppDataFolder, "Bills");

        private static readonly string CustomersFile =
            Path.Combine(AppDataFolder, "customers.json");

        private static readonly string InventoryFile =
            Path.Combine(AppDataFolder, "inventory.json");

        private static readonly string TaxesFile =
            Path.Combine(AppDataFolder, "taxes.json");

        /// <summary>
        /// Re-entrancy guard for SaveBillAsync. The save awaits the online call, so a second click
        /// during that await would start another write. The guard is cleared in finally on every
        /// exit after it is set.
        /// </summary>
        private bool _isSavingBill;
        /// <summary>
        /// Set true only when the online save is confirmed. SaveFab_Click reads it after
        /// SaveBillAsync returns to choose between the success and the local-only message.
        /// </summary>
        private bool _lastBillSyncedOnline;
        /// <summary>
        /// Stays null while online mode is off. OpenScannerModal_Click creates it later if online
        /// mode has since been enabled, and the Closed handler stops it.
        /// </summary>
        private DispatcherTimer? _mobileScannerTimer;
        /// <summary>
        /// Prevents overlapping polls when one request takes longer than the 1.2 second timer
        /// interval.
        /// </summary>
        private bool _isPollingBarcode;
        /// <summary>
        /// Online user id. Zero or less means it is not known yet. The background task in
        /// LoadBusiness fills it, or the first QR load does.
        /// </summary>
        private int _resolvedOnlineUserId;
        /// <summary>
        /// One client is shared by all windows. The 10 second timeout makes a slow QR download end
        /// in the catch block instead of waiting indefinitely.
        /// </summary>
        private static readonly HttpClient _qrHttp =
            new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Last barcode that was added to the bill, and when. Together they drop a repeat of the
        /// same code within one second. Only accepted scans set them, so an unknown code warns
        /// again on each scan.
        /// </summary>
        private string _lastAcceptedBarcode = "";
        private DateTime _lastAcceptedBarcodeAt = DateTime.MinValue;

        /// <summary>
        /// Saved-invoice count at which a free plan blocks new bills. The check is count &lt;
        /// limit, so with 3 saved invoices the next new one is blocked.
        /// </summary>
        private const int FreeInvoiceLimit = 3;

        /// <summary>
        /// One tax row as stored in taxes.json. Rate is a percentage: 18 adds 18% of the billable
        /// amount.
        /// </summary>
        public class TaxModel
        {
            public string Name { get; set; } = "";
            public decimal Rate { get; set; }
        }

        /// <summary>
        /// Binds the collections, then loads business data, customers, inventory, a fresh bill
        /// number and saved tax rows, and finally wires the handlers. All of this runs inside one
        /// try, so an exception is logged and shown, and the steps after it are skipped.
        /// </summary>
        public CreateBillWindow()
        {
            try
            {
                InitializeComponent();
                ItemsGrid.ItemsSource = Items;
                ProductsList.ItemsSource = InventoryProducts;
                CustomerList.ItemsSource = AllCustomers;

                LoadBusiness();
                LoadCustomers();
                LoadInventory();
                GenerateBillNumber();

                LoadSavedTaxes();
                AddEmptyRows(1);

                // Subscribed after the first blank row is added. Later adds, removals and clears
                // of lines recompute the totals. Edits to a property inside a line do not raise
                // CollectionChanged; the cell-edit handler below covers those.
                Items.CollectionChanged += (_, _) => SafeUpdateTotal();
                PreviewKeyDown += Window_PreviewKeyDown;
                ItemsGrid.PreviewMouseLeftButtonDown += ItemsGrid_PreviewMouseLeftButtonDown;
                Closed += (_, _) => _mobileScannerTimer?.Stop();

                if (ProductSearchBox != null)
                {
                    ProductSearchBox.GotFocus += (s, e) =>
                    {
                        if (IsPlaceholderSearch(ProductSearchBox.Text))
                        {
                            ProductSearchBox.Text = "";
                            ProductSearchBox.Foreground = Brushes.Black;
                        }
                    };
                }

                // CellEditEnding fires before the edited value is written to the item. The check
                // is therefore queued at Background priority so it runs after the commit. It then
                // sees the new value and appends a blank row once the last row has a description
                // or a price.
                ItemsGrid.CellEditEnding += (s, e) =>
                {
                    if (e.EditAction == DataGridEditAction.Commit)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var lastItem = Items.LastOrDefault();

                            if (lastItem != null)
                            {
                                if (!string.IsNullOrWhiteSpace(lastItem.Description) ||
                                    lastItem.Price > 0)
                                {
                                    Items.Add(new BillItem
                                    {
                                        Description = "",
                                        Quantity = 1,
                                        Price = 0
                                    });
                                }
                            }

                            SafeUpdateTotal();

                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                };

                InvoiceDatePicker.SelectedDate = DateTime.Now;
                SafeUpdateTotal();

                // Start listening for phone-camera barcode scans once the window is ready
                StartMobileBarcodePolling();

                // Real-time license check
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // This lambda runs on a thread-pool thread, so the message box and window
                        // switch are marshalled with Dispatcher.Invoke. The activation window
                        // becomes the application's main window before this one closes.
                        bool canAccess = await LicenseManager.CanAccessAppAsync();
                        if (!canAccess)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show("License not activated.\nPlease activate to continue.",
                                    "Activation Required",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                var win = new ActivationWindow();
                                if (Application.Current != null) Application.Current.MainWindow = win;
                                win.Show();
                                this.Close();
                            });
                        }
                    }
                    catch (Exception ex) { LogCrash(ex); }
                });
            }
            catch (Exception ex) { LogCrash(ex); }
        }

        /// <summary>
        /// Runs the parameterless constructor first, so the generated bill number and the blank row
        /// exist before the file's values replace them. The edit path is set before loading so that
        /// a failed load can clear it again.
        /// </summary>
        public CreateBillWindow(string billFilePath) : this()
        {
            _editBillFilePath = billFilePath;
            LoadBillForEdit(billFilePath);
            Loaded += (_, _) => SafeUpdateTotal();
        }

        /// <summary>
        /// Appends a timestamped full exception to crash_log.txt, then shows the message and the
        /// log path. Dispatcher.Invoke lets the background license task call it too. Any failure
        /// while logging is swallowed, so a call from a catch block cannot throw again.
        /// </summary>
        private void LogCrash(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                string logPath = Path.Combine(AppDataFolder, "crash_log.txt");
                File.AppendAllText(logPath, $"[{DateTime.Now}] CRASH:\n{ex.ToString()}\n\n");
                Dispatcher.Invoke(() => MessageBox.Show($"Error: {ex.Message}\nLog: {logPath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error));
            }
            catch { }
        }

        /// <summary>
        /// Treats empty or whitespace text and text starting with either search prompt (any case,
        /// after trimming) as no query. For example, "  search products..." counts as a placeholder
        /// and "Sugar" does not.
        /// </summary>
        private static bool IsPlaceholderSearch(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            string trimmed = text.Trim();
            return trimmed.StartsWith("Search products", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Search item", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles a barcode arriving from any source (USB scanner, manual entry,
        /// or phone camera). Adds the product to the bill if found in inventory,
        /// otherwise warns the user that the barcode isn't registered.
        /// </summary>
        public void OnBarcodeScanned(string barcode, string source = "Scanner")
        {
            if (string.IsNullOrWhiteSpace(barcode)) return;
            barcode = barcode.Trim();

            DateTime now = DateTime.UtcNow;
            // A repeat of the last accepted code within 1000 ms is ignored, compared without case.
            // For example, a code accepted at 0 s and seen again at 0.4 s is dropped, while the
            // same code at 1.2 s raises the line's quantity by one.
            if (string.Equals(_lastAcceptedBarcode, barcode, StringComparison.OrdinalIgnoreCase) &&
                (now - _lastAcceptedBarcodeAt).TotalMilliseconds < 1000)
            {
                UpdateScannerFeedback($"Duplicate scan ignored: {barcode}", matched: false);
                return;
            }

            // Stored barcodes are trimmed before comparing, and the first matching product in
            // AllProducts wins if several share a code.
            var product = AllProducts.FirstOrDefault(p =>
                !string.IsNullOrWhiteSpace(p.Barcode) &&
                string.Equals(p.Barcode.Trim(), barcode, StringComparison.OrdinalIgnoreCase));

            // Primary identity: Barcode. Fallback (last resort): exact product name.
            if (product == null)
            {
                product = AllProducts.FirstOrDefault(p =>
                    !string.IsNullOrWhiteSpace(p.Name) &&
                    string.Equals(p.Name.Trim(), barcode, StringComparison.OrdinalIgnoreCase));
            }

            // An unknown code plays the error sound and shows a warning. It is not recorded as
            // last accepted, so scanning it again warns again.
            if (product == null)
            {
                System.Media.SystemSounds.Hand.Play();
                UpdateScannerFeedback($"Not in Inventory ({source}): {barcode}", matched: false);
                return;
            }

            _lastAcceptedBarcode = barcode;
            _lastAcceptedBarcodeAt = now;
            System.Media.SystemSounds.Beep.Play();

            // A cell still in edit is committed first, so the grid refresh below never runs
            // inside an open edit.
            ItemsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
            ItemsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

            // Match existing bill lines by Name only.
            var existing = Items.FirstOrDefault(i =>
                string.Equals(i.Description, product.Name, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                // A product already on the bill gets its quantity raised instead of a second line.
                // Two scans give one line with quantity 2, and the price already on that line is
                // kept.
                existing.Quantity += 1;
            }
            else
            {
                // A row with a blank description and zero price counts as empty, usually the
                // trailing row. Reusing it keeps blank rows from piling up in the middle of the
                // bill.
                var emptyRow = Items.FirstOrDefault(i =>
                    string.IsNullOrWhiteSpace(i.Description) && i.Price == 0);

                if (emptyRow != null)
                {
                    emptyRow.Description = product.Name;
                    emptyRow.Price = product.Price;
                    emptyRow.Quantity = 1;
                }
                else
                {
                    Items.Add(new BillItem
                    {
                        Description = product.Name,
                        Quantity = 1,
                        Price = product.Price
                    });
                }
            }

            // Keeps one blank row at the end after the product is placed, so the next typed item
            // has a row.
            var lastItem = Items.LastOrDefault();
            if (lastItem != null && (!string.IsNullOrWhiteSpace(lastItem.Description) || lastItem.Price > 0))
            {
                Items.Add(new BillItem { Description = "", Quantity = 1, Price = 0 });
            }

            UpdateScannerFeedback($"Added ({source}): {product.Name} [{barcode}]", matched: true);
            SafeUpdateTotal();
            // Redraws the grid so rows changed in place, such as a raised quantity, show their new
            // values.
            ItemsGrid?.Items.Refresh();
        }

        /// <summary>Updates the header indicator and the scanner-modal status line.</summary>
        private void UpdateScannerFeedback(string message, bool matched)
        {
            if (ScannerStatusLabel != null)
            {
                ScannerStatusLabel.Text = message;
                ScannerStatusLabel.Foreground = new SolidColorBrush(
                    matched ? Color.FromRgb(4, 120, 87) : Color.FromRgb(180, 83, 9));
            }
            if (ScannerStatusDot != null)
            {
                ScannerStatusDot.Fill = new SolidColorBrush(
                    matched ? Color.FromRgb(16, 185, 129) : Color.FromRgb(245, 158, 11));
            }
            if (ScannerStatusBadge != null)
            {
                ScannerStatusBadge.Background = new SolidColorBrush(
                    matched ? Color.FromRgb(236, 253, 245) : Color.FromRgb(254, 243, 199));
                ScannerStatusBadge.BorderBrush = new SolidColorBrush(
                    matched ? Color.FromRgb(167, 243, 208) : Color.FromRgb(253, 230, 138));
            }
            if (MobilePollStatusText != null)
            {
                MobilePollStatusText.Text = matched ? "✔ " + message : "⚠ " + message;
                MobilePollStatusText.Foreground = new SolidColorBrush(
                    matched ? Color.FromRgb(4, 120, 87) : Color.FromRgb(180, 83, 9));
            }
            if (MobilePollStatusBorder != null)
            {
                MobilePollStatusBorder.Background = new SolidColorBrush(
                    matched ? Color.FromRgb(236, 253, 245) : Color.FromRgb(254, 243, 199));
                MobilePollStatusBorder.BorderBrush = new SolidColorBrush(
                    matched ? Color.FromRgb(167, 243, 208) : Color.FromRgb(253, 230, 138));
            }
        }

        /// <summary>
        /// Detects rapid keystrokes coming from a barcode scanner (which types fast and ends
        /// with Enter). Ignores normal typing when the user pauses more than 90ms per key.
        /// Manual barcode input fields are excluded so the user can type by hand.
        /// </summary>
        private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (Keyboard.FocusedElement == ManualBarcodeInputBox)
                return;

            // The gap since the previous key decides whether this key continues a burst. A gap
            // over 90 ms starts a new burst, empties the buffer, and records the focused text box
            // and its text. For example, keys at 0, 20 and 45 ms form one burst, and a key at 200
            // ms starts another.
            DateTime now = DateTime.Now;
            double elapsed = (now - _lastKeyTime).TotalMilliseconds;
            _lastKeyTime = now;

            if (elapsed > 90)
            {
                _scannerBuffer = "";

                if (Keyboard.FocusedElement is TextBox activeTextBox)
                {
                    _scannerStartTextBox = activeTextBox;
                    _textBoxSnapshotBeforeScan = activeTextBox.Text ?? "";
                }
                else
                {
                    _scannerStartTextBox = null;
                    _textBoxSnapshotBeforeScan = "";
                }
            }

            // Enter ends a scan only when the buffer holds at least four characters and Enter came
            // within 120 ms of the previous key. Digits typed by hand 300 ms apart reset the
            // buffer on each key, so it holds one character and the Enter just clears it and
            // passes on.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                if (_scannerBuffer.Length >= 4 && elapsed <= 120)
                {
                    string scannedBarcode = _scannerBuffer;
                    _scannerBuffer = "";

                    // A scanner types into the focused text box as well, so the box gets back the
                    // text it had before the burst, with the caret at the end. This happens only
                    // if focus is still on that box.
                    if (_scannerStartTextBox != null && Keyboard.FocusedElement == _scannerStartTextBox)
                    {
                        _scannerStartTextBox.Text = _textBoxSnapshotBeforeScan;
                        _scannerStartTextBox.CaretIndex = _scannerStartTextBox.Text.Length;
                    }

                    OnBarcodeScanned(scannedBarcode, "USB Scanner");
                    // Marking Enter handled keeps the focused control from also acting on it.
                    e.Handled = true;
                }
                else
                {
                    _scannerBuffer = "";
                }

                return;
            }

            // Keys outside the mapping, such as Shift or punctuation, add nothing to the buffer
            // but still update the timing above.
            string character = GetCharFromKey(e.Key);

            if (!string.IsNullOrEmpty(character))
            {
                _scannerBuffer += character;

                // Outside a text box the key is swallowed so scanner keystrokes do not act on
                // other controls. Inside a text box they go through and are removed later by the
                // snapshot restore.
                if (!(Keyboard.FocusedElement is TextBox))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Relies on D0–D9, NumPad0–NumPad9 and A–Z being contiguous in the Key enum. Key.D7 gives
        /// "7", NumPad3 gives "3" and Key.Q gives "Q"; letters come out in upper case whatever the
        /// Shift state. Both minus keys give "-" and every other key gives an empty string.
        /// </summary>
        private string GetCharFromKey(Key key)
        {
            if (key >= Key.D0 && key <= Key.D9)
            {
                return ((int)key - (int)Key.D0).ToString();
            }

            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return ((int)key - (int)Key.NumPad0).ToString();
            }

            if (key >= Key.A && key <= Key.Z)
            {
                return key.ToString();
            }

            if (key == Key.OemMinus || key == Key.Subtract)
            {
                return "-";
            }

            return "";
        }

        // ==========================================================
        // PHONE CAMERA BARCODE
        // ==========================================================

        private void StartMobileBarcodePolling()
        {
            // Polling happens only in online mode; offline, the phone camera path stays idle and
            // only keyboard and manual input add items.
            if (!CloudSyncService.IsOnlineEnabled()) return;

            _mobileScannerTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1200)
            };
            // DispatcherTimer ticks on the UI thread. The async handler returns at its first
            // await, so the window stays responsive while a poll request is outstanding.
            _mobileScannerTimer.Tick += async (_, _) => await PollMobileCameraOnceAsync();
            _mobileScannerTimer.Start();
        }

        private async Task PollMobileCameraOnceAsync()
        {
            // A tick that arrives while a poll is still running is skipped, not queued.
            if (_isPollingBarcode || !CloudSyncService.IsOnlineEnabled()) return;

            _isPollingBarcode = true;
            try
            {
                string? scannedBarcode = await CloudSyncService.PollMobileBarcodeAsync();

                if (!string.IsNullOrWhiteSpace(scannedBarcode))
                {
                    // Dispatcher.Invoke keeps OnBarcodeScanned on the UI thread, whichever thread
                    // the await resumed on.
                    Dispatcher.Invoke(() => OnBarcodeScanned(scannedBarcode, "Phone Cam"));
                }
            }
            catch
            {
                // Offline / temporarily unreachable - keep the modal usable, it auto-resumes.
            }
            finally
            {
                _isPollingBarcode = false;
            }
        }

        /// <summary>
        /// Focusing the manual box matters: while it has focus, the burst detector returns early,
        /// so a USB scanner types straight into the box and its Enter runs the manual add. Polling
        /// starts here if online mode was enabled after the window opened.
        /// </summary>
        private async void OpenScannerModal_Click(object sender, RoutedEventArgs e)
        {
            ScannerModalOverlay.Visibility = Visibility.Visible;
            ManualBarcodeInputBox?.Focus();

            if (_mobileScannerTimer == null && CloudSyncService.IsOnlineEnabled())
            {
                StartMobileBarcodePolling();
            }

            await LoadMobileScannerQrAsync();
        }

        private void CloseScannerModal_Click(object sender, RoutedEventArgs e)
        {
            ScannerModalOverlay.Visibility = Visibility.Collapsed;
        }

        private void ManualBarcodeInputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                TriggerManualBarcodeAdd();
                e.Handled = true;
            }
        }

        private void ManualBarcodeAdd_Click(object sender, RoutedEventArgs e)
        {
            TriggerManualBarcodeAdd();
        }

        /// <summary>
        /// The code goes through the same path as scans. The box is then cleared and refocused for
        /// the next code, whether or not the product was found.
        /// </summary>
        private void TriggerManualBarcodeAdd()
        {
            string entered = (ManualBarcodeInputBox?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(entered)) return;

            OnBarcodeScanned(entered, "Hardware/Manual");

            if (ManualBarcodeInputBox != null)
            {
                ManualBarcodeInputBox.Clear();
                ManualBarcodeInputBox.Focus();
            }
        }

        private async Task LoadMobileScannerQrAsync()
        {
            try
            {
                // The user id is looked up once and reused on later openings of the modal.
                if (_resolvedOnlineUserId <= 0)
                {
                    _resolvedOnlineUserId = await CloudSyncService.GetUserIdAsync();
                }

                string scannerUrl = CloudSyncService.GetMobileScannerUrl(_resolvedOnlineUserId);

                // The scanner URL is shown even when no user id is known.
                if (MobileScannerUrlBox != null)
                    MobileScannerUrlBox.Text = scannerUrl;

                if (_resolvedOnlineUserId <= 0)
                {
                    if (QrLoadingText != null)
                        QrLoadingText.Text = "Sign in to Online Mode to link Phone Camera.";
                    if (MobilePollStatusText != null)
                        MobilePollStatusText.Text = "Offline Mode: Hardware USB/Bluetooth Scanner is active.";
                    return;
                }

                if (QrLoadingText != null) QrLoadingText.Text = "Loading QR Code...";

                // The scanner URL is escaped so its own query characters stay inside the data
                // parameter of the QR image request.
                string qrUrl =
                    "https://api.qrserver.com/v1/create-qr-code/?size=220x220&margin=6&data=" +
                    Uri.EscapeDataString(scannerUrl);

                byte[] bytes = await _qrHttp.GetByteArrayAsync(qrUrl);

                using var qrStream = new MemoryStream(bytes);
                var image = new BitmapImage();
                // OnLoad makes the bitmap read every byte during EndInit, so disposing the stream
                // when the method ends does not break the image. Freeze makes the image read-only
                // and usable from any thread.
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = qrStream;
                image.EndInit();
                image.Freeze();

                if (MobileScannerQrImage != null)
                    MobileScannerQrImage.Source = image;

                if (QrLoadingText != null)
                    QrLoadingText.Visibility = Visibility.Collapsed;

                if (MobilePollStatusText != null)
                    MobilePollStatusText.Text = $"Listening for phone camera scans (User ID #{_resolvedOnlineUserId})...";
            }
            catch
            {
                // Manual barcode entry still works if the QR image could not be loaded.
                if (QrLoadingText != null)
                    QrLoadingText.Text = "Open the URL on the right in your phone browser.";
            }
        }

        private void CopyScannerUrl_Click(object sender, RoutedEventArgs e)
        {
            // Copies the URL only when the box has text, and confirms in the modal status line.
            string url = MobileScannerUrlBox?.Text ?? "";
            if (!string.IsNullOrWhiteSpace(url))
            {
                Clipboard.SetText(url);
                if (MobilePollStatusText != null)
                    MobilePollStatusText.Text = "✔ Scanner link copied! Open it in your phone browser.";
            }
        }

        private void OpenScannerUrlInBrowser_Click(object sender, RoutedEventArgs e)
        {
            string url = MobileScannerUrlBox?.Text ?? "";
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    // UseShellExecute hands the URL to the shell, which opens it in the default
                    // browser. Errors are ignored.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens the phone scanner page served from this computer on the local Wi-Fi; its codes
        /// come back through OnBarcodeScanned.
        /// </summary>
        private void OpenLocalWifiScanner_Click(object sender, RoutedEventArgs e)
        {
            new MobileScanWindow(this) { Owner = this }.Show();
        }

        /// <summary>
        /// Creates the folder first, so the later writes have somewhere to go. A missing file
        /// leaves AllCustomers as it was, and an unreadable file replaces it with an empty list.
        /// The mirror and the list control are then rebuilt, and an online merge starts in the
        /// background without being awaited.
        /// </summary>
        private void LoadCustomers()
        {
            Directory.CreateDirectory(AppDataFolder);

            if (File.Exists(CustomersFile))
            {
                try
                {
                    string json = File.ReadAllText(CustomersFile);
                    AllCustomers = JsonSerializer.Deserialize<List<CustomerInfo>>(json) ?? new List<CustomerInfo>();
                }
                catch
                {
                    AllCustomers = new List<CustomerInfo>();
                }
            }

            SavedCustomers.Clear();
            foreach (CustomerInfo customer in AllCustomers)
            {
                SavedCustomers.Add(customer);
            }

            if (CustomerList != null)
            {
                CustomerList.ItemsSource = null;
                CustomerList.ItemsSource = AllCustomers;
            }

            if (CloudSyncService.IsOnlineEnabled())
            {
                _ = SyncCustomersFromOnlineAsync();
            }
        }

        /// <summary>
        /// Merges customers fetched online into the local list on the UI thread. A match is the
        /// same name in any case, or the same phone when the online entry has one. A new customer
        /// is added with an empty address. An existing one only gains a phone if it had none, so a
        /// local entry without a phone and an online entry with the same name in other case ends
        /// with the online phone. The file is written only if something changed.
        /// </summary>
        private async Task SyncCustomersFromOnlineAsync()
        {
            var onlineCustomers = await CloudSyncService.FetchCustomersOnlineAsync();
            if (onlineCustomers.Count == 0) return;

            Dispatcher.Invoke(() =>
            {
                bool changed = false;

                foreach (var onlineCustomer in onlineCustomers)
                {
                    if (string.IsNullOrWhiteSpace(onlineCustomer.Name)) continue;

                    var existing = AllCustomers.FirstOrDefault(c =>
                        string.Equals(c.Name, onlineCustomer.Name, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(onlineCustomer.Phone) &&
                         string.Equals(c.Phone, onlineCustomer.Phone, StringComparison.OrdinalIgnoreCase)));

                    if (existing == null)
                    {
                        var newCustomer = new CustomerInfo
                        {
                            Name = onlineCustomer.Name,
                            Phone = onlineCustomer.Phone ?? "",
                            Address = ""
                        };

                        AllCustomers.Add(newCustomer);
                        SavedCustomers.Add(newCustomer);
                        changed = true;
                    }
                    else if (string.IsNullOrWhiteSpace(existing.Phone) &&
                             !string.IsNullOrWhiteSpace(onlineCustomer.Phone))
                    {
                        existing.Phone = onlineCustomer.Phone;
                        changed = true;
                    }
                }

                if (changed)
                {
                    SaveCustomers();
                }

                if (CustomerList != null)
                {
                    CustomerList.ItemsSource = null;
                    CustomerList.ItemsSource = AllCustomers;
                }
            });
        }

        /// <summary>
        /// Writes the whole list as indented JSON. A failure is shown to the user, not thrown, so
        /// callers continue.
        /// </summary>
        private void SaveCustomers()
        {
            try
            {
                File.WriteAllText(
                    CustomersFile,
                    JsonSerializer.Serialize(
                        AllCustomers,
                        new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save customers: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the customer picker with the grey prompt text and the full list, and refreshes
        /// from online in the background.
        /// </summary>
        private void AddCustomer_Click(object sender, RoutedEventArgs e)
        {
            CustomerModalOverlay.Visibility = Visibility.Visible;
            CustomerSearchBox.Text = "Search customer...";
            CustomerSearchBox.Foreground = Brushes.Gray;
            CustomerList.ItemsSource = null;
            CustomerList.ItemsSource = AllCustomers;

            if (CloudSyncService.IsOnlineEnabled())
            {
                _ = SyncCustomersFromOnlineAsync();
            }
        }

        private void CloseCustomerModal_Click(object sender, RoutedEventArgs e)
        {
            CustomerModalOverlay.Visibility = Visibility.Collapsed;
        }

        private void CustomerSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            if (CustomerSearchBox == null) return;
            // The prompt is cleared only when both the text and the grey foreground match, so the
            // prompt words typed by the user in black stay as they are.
            if (CustomerSearchBox.Text == "Search customer..." &&
                CustomerSearchBox.Foreground == Brushes.Gray)
            {
                CustomerSearchBox.Text = "";
                CustomerSearchBox.Foreground = Brushes.Black;
            }
        }

        private void CustomerSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (CustomerSearchBox == null || CustomerList == null) return;

            // Ignores the prompt state so the list is not filtered by the prompt words.
            if (CustomerSearchBox.Foreground == Brushes.Gray ||
                CustomerSearchBox.Text == "Search customer...")
            {
                return;
            }

            string searchText = (CustomerSearchBox.Text ?? "").Trim().ToLower();

            if (string.IsNullOrEmpty(searchText))
            {
                CustomerList.ItemsSource = AllCustomers;
                return;
            }

            // Lowercase substring match on name or phone. For example, "98" matches every customer
            // whose phone contains 98. An empty query shows everyone.
            var filtered = AllCustomers
                .Where(c => (c.Name?.ToLower().Contains(searchText) ?? false) ||
                            (c.Phone?.ToLower().Contains(searchText) ?? false))
                .ToList();

            CustomerList.ItemsSource = filtered;
        }

        private void CustomerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a customer fills the three customer fields and closes the picker.
            if (CustomerList.SelectedItem is CustomerInfo selectedCustomer)
            {
                CustomerName.Text = selectedCustomer.Name;
                CustomerPhone.Text = selectedCustomer.Phone;
                CustomerAddress.Text = selectedCustomer.Address;
                CustomerModalOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void LoadSavedTaxes()
        {
            // A missing file leaves no tax rows. A read or parse error is ignored the same way.
            if (!File.Exists(TaxesFile)) return;

            try
            {
                string json = File.ReadAllText(TaxesFile);
                var taxes = JsonSerializer.Deserialize<List<TaxModel>>(json);

                if (taxes != null)
                {
                    foreach (var tax in taxes)
                    {
                        // Each saved entry becomes a row with its name and rate.
                        AddTaxRow(tax.Name, tax.Rate);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the saved list from the rows on screen, reading child 0 as the name and child 1
        /// as the rate. A row whose rate does not parse, such as an empty box or "abc", is left out
        /// of the file but stays on screen. The file is rewritten on every keystroke in a tax box,
        /// and write errors are ignored.
        /// </summary>
        private void SaveTaxesToFile()
        {
            List<TaxModel> taxes = new List<TaxModel>();

            foreach (var child in DynamicTaxPanel.Children)
            {
                if (child is Grid g &&
                    g.Children[0] is TextBox nameBox &&
                    g.Children[1] is TextBox rateBox &&
                    decimal.TryParse(rateBox.Text, out decimal rate))
                {
                    taxes.Add(new TaxModel
                    {
                        Name = nameBox.Text,
                        Rate = rate
                    });
                }
            }

            try
            {
                File.WriteAllText(
                    TaxesFile,
                    JsonSerializer.Serialize(
                        taxes,
                        new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        private void AddTax_Click(object sender, RoutedEventArgs e)
        {
            // A new row is named "Tax N %" with rate 0 and saved right away; a zero rate leaves
            // the totals unchanged.
            _taxCount++;
            AddTaxRow($"Tax {_taxCount} %", 0);
            SaveTaxesToFile();
        }

        private void AddTaxRow(string name, decimal rate)
        {
            // Three columns: the name stretches, the rate is 60 wide and the remove button is 20
            // wide.
            var taxGrid = new Grid { Margin = new Thickness(0, 5, 0, 5) };

            taxGrid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            taxGrid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(60) });

            taxGrid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(20) });

            // Text is set in the initializers before the TextChanged handlers are attached, so
            // building rows from taxes.json does not write the file back.
            var nameBox = new TextBox
            {
                Text = name,
                Style = (Style)FindResource("ModernTextBox"),
                Margin = new Thickness(0, 0, 5, 0)
            };

            var rateBox = new TextBox
            {
                Text = rate.ToString(),
                Style = (Style)FindResource("ModernTextBox"),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };

            var removeBtn = new Button
            {
                Content = "✕",
                Background = Brushes.Transparent,
                Foreground = Brushes.Red,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            removeBtn.Click += (s, ev) =>
            {
                // Removing a row recomputes the totals and rewrites taxes.json without it.
                DynamicTaxPanel.Children.Remove(taxGrid);
                SafeUpdateTotal();
                SaveTaxesToFile();
            };

            nameBox.TextChanged += (s, ev) =>
            {
                SafeUpdateTotal();
                SaveTaxesToFile();
            };

            rateBox.TextChanged += (s, ev) =>
            {
                SafeUpdateTotal();
                SaveTaxesToFile();
            };

            Grid.SetColumn(nameBox, 0);
            Grid.SetColumn(rateBox, 1);
            Grid.SetColumn(removeBtn, 2);

            // The order of these adds is relied on: SaveTaxesToFile and GetTotalTax read child 0
            // as the name and child 1 as the rate.
            taxGrid.Children.Add(nameBox);
            taxGrid.Children.Add(rateBox);
            taxGrid.Children.Add(removeBtn);

            DynamicTaxPanel.Children.Add(taxGrid);
        }

        /// <summary>
        /// Every rate is a percentage of the same base, and the results are added, not compounded.
        /// Rates 9 and 9 on a base of 1000 give 90 + 90 = 180. A rate that does not parse counts as
        /// 0.
        /// </summary>
        private decimal GetTotalTax(decimal subtotal)
        {
            decimal total = 0;

            foreach (var child in DynamicTaxPanel.Children)
            {
                if (child is Grid g && g.Children[1] is TextBox rateBox)
                {
                    decimal.TryParse(rateBox.Text, out decimal rate);
                    total += subtotal * (rate / 100);
                }
            }

            return total;
        }

        private void AddEmptyRows(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Items.Add(new BillItem
                {
                    Description = "",
                    Quantity = 1,
                    Price = 0
                });
            }
        }

        /// <summary>
        /// Called from every place that changes lines or amounts; the actual computation is in
        /// UpdateTotals.
        /// </summary>
        private void SafeUpdateTotal()
        {
            // The totals are not computed before the window has loaded, so calls made from the
            // constructor do nothing; a bill opened for edit computes them once it has loaded.
            if (!IsLoaded ||
                SubtotalText == null ||
                TotalText == null ||
                BalanceText == null)
            {
                return;
            }

            UpdateTotals();
        }

        private void UpdateTotals()
        {
            // Boxes that do not parse count as 0, and a negative discount is treated as 0.
            // Example: subtotal 1200, discount 200 gives billable 1000; an 18% tax gives 180,
            // total 1180; paid 500 gives balance 680. A discount of 1500 on 1200 gives billable 0.
            // Balance is not floored here, so overpayment shows as negative.
            decimal subtotal = Items?.Sum(i => i.Total) ?? 0;

            decimal.TryParse(DiscountBox?.Text, out decimal discount);
            decimal.TryParse(PaidBox?.Text, out decimal paid);

            decimal billable = Math.Max(0, subtotal - Math.Max(0, discount));
            decimal taxTotal = GetTotalTax(billable);
            decimal total = billable + taxTotal;
            decimal balance = total - paid;

            // Uses the business currency symbol, or ₹ when the business has none.
            string currency = string.IsNullOrWhiteSpace(Business?.CurrencySymbol)
                ? "₹"
                : Business.CurrencySymbol;

            if (SubtotalText != null)
                SubtotalText.Text = $"{currency}{subtotal:0.00}";

            if (TotalText != null)
                TotalText.Text = $"{currency}{total:0.00}";

            if (BalanceText != null)
                BalanceText.Text = $"{currency}{balance:0.00}";
        }

        private void MarkPaid_Click(object sender, RoutedEventArgs e)
        {
            if (TotalText == null || PaidBox == null) return;

            string currencySymbol = string.IsNullOrWhiteSpace(Business?.CurrencySymbol)
                ? "₹"
                : Business.CurrencySymbol;

            // Copies the displayed total into the paid box by stripping the currency symbol, ₹ and
            // commas. "₹1180.00" becomes 1180.00, so the paid box shows "1180.00" and the balance
            // becomes 0. If the cleaned text does not parse, nothing changes.
            string cleanText = (TotalText.Text ?? "")
                .Replace(currencySymbol, "")
                .Replace("₹", "")
                .Replace(",", "")
                .Trim();

            if (decimal.TryParse(cleanText, out decimal total))
            {
                PaidBox.Text = total.ToString("0.00");
                SafeUpdateTotal();
            }
        }

        /// <summary>
        /// Makes one click start editing. A hit test finds the element under the pointer, and
        /// FindVisualParent walks up to its DataGridCell. A cell that is neither read-only nor
        /// already editing becomes current and enters edit. Marking the click handled stops the
        /// grid from spending it on selection. Other clicks pass through unchanged.
        /// </summary>
        private void ItemsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var grid = sender as DataGrid;

            if (grid == null)
                return;

            var hit = VisualTreeHelper.HitTest(grid, e.GetPosition(grid));

            if (hit?.VisualHit == null)
                return;

            var cell = FindVisualParent<DataGridCell>(hit.VisualHit);

            if (cell == null || cell.IsEditing || cell.IsReadOnly)
                return;

            grid.CurrentCell = new DataGridCellInfo(cell);
            grid.BeginEdit();
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree from child to the nearest T, or null.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            // The starting element itself is returned if it is already a T.
            while (child != null && child is not T)
                child = VisualTreeHelper.GetParent(child);
            return child as T;
        }

        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            Items.Add(new BillItem
            {
                Description = "",
                Quantity = 1,
                Price = 0
            });
        }

        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            // Each row's delete button has that row's BillItem as its DataContext. Removing the
            // only row leaves the grid with no rows.
            if ((sender as Button)?.DataContext is BillItem item)
            {
                Items.Remove(item);
                SafeUpdateTotal();
            }
        }

        private void Totals_Changed(object sender, RoutedEventArgs e)
        {
            SafeUpdateTotal();
        }

        private void LoadBillForEdit(string filePath)
        {
            try
            {
                // A missing file or a null result returns quietly, leaving the new-bill defaults
                // on screen while the edit path stays set.
                if (!File.Exists(filePath)) return;

                var json = File.ReadAllText(filePath);
                var bill = JsonSerializer.Deserialize<BillData>(json);

                if (bill == null) return;

                BillNumberBox.Text = bill.BillNumber;
                InvoiceDatePicker.SelectedDate = bill.BillDate;

                CustomerName.Text = bill.CustomerName;
                CustomerPhone.Text = bill.CustomerPhone;
                CustomerAddress.Text = bill.CustomerAddress;
                DiscountBox.Text = bill.Discount.ToString();
                PaidBox.Text = bill.PaidAmount.ToString();

                // The file's items become the grid rows as they are. A blank row is added only
                // when the file had none.
                Items.Clear();

                if (bill.Items != null)
                {
                    foreach (var item in bill.Items)
                    {
                        Items.Add(item);
                    }
                }

                while (Items.Count < 1)
                {
                    AddEmptyRows(1);
                }

                SafeUpdateTotal();
            }
            catch (Exception ex)
            {
                // A bill that cannot be read is not saved over: the window goes back to new-bill
                // mode.
                _editBillFilePath = null;
                LogCrash(ex);
            }
        }

        private void SaveCustomerData()
        {
            // Prompt texts count as empty, and without a real name nothing is saved.
            string name = CustomerName?.Text?.Trim();
            if (string.IsNullOrEmpty(name) || name == "Customer Name") return;

            string phone = CustomerPhone?.Text?.Trim() ?? "";
            if (phone == "Phone Number") phone = "";

            string address = CustomerAddress?.Text?.Trim() ?? "";
            if (address == "Address") address = "";

            // A match is the same name, or the same phone when one was entered, both compared
            // without case. A matched entry gets its phone and address overwritten, even with
            // empty values, and keeps its name. Otherwise a new customer is appended. Reloading
            // afterwards reads the file just written and, in online mode, starts another merge.
            var existing = AllCustomers.FirstOrDefault(c =>
                (c.Name?.Equals(name, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (!string.IsNullOrEmpty(phone) && (c.Phone?.Equals(phone, StringComparison.OrdinalIgnoreCase) ?? false)));

            if (existing != null)
            {
                existing.Phone = phone;
                existing.Address = address;
            }
            else
            {
                AllCustomers.Add(new CustomerInfo
                {
                    Name = name,
                    Phone = phone,
                    Address = address
                });
            }

            SaveCustomers();
            LoadCustomers();
        }

        /// <summary>
        /// Decides whether the free-invoice limit applies. It reads the "Plan:" and "Expires…"
        /// lines from the formatted license text and fills gaps from the cached online user.
        /// Lifetime and expired plans, and plans naming a paid tier, return false. Blank, free,
        /// demo, trial, unlicensed or no-plan values return true, any other plan name returns
        /// false, and an exception returns true. For example, "Plan: Free Trial" gives true and
        /// "Plan: Pro Monthly" gives false.
        /// </summary>
        private bool IsFreeOrUnlicensedPlanForCreateWindow()
        {
            try
            {
                string info = string.Empty;
                try { info = LicenseManager.GetLicenseInfoFormatted() ?? string.Empty; } catch { }

                string planVal = string.Empty;
                string expiryVal = string.Empty;

                // For "Expires At: x" and "Expires On: x" the value starts after the first colon.
                foreach (string rawLine in info.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("Plan:", StringComparison.OrdinalIgnoreCase))
                        planVal = line.Substring("Plan:".Length).Trim();
                    else if (line.StartsWith("Expires:", StringComparison.OrdinalIgnoreCase) ||
                             line.StartsWith("Expires At:", StringComparison.OrdinalIgnoreCase) ||
                             line.StartsWith("Expires On:", StringComparison.OrdinalIgnoreCase))
                        expiryVal = line.Substring(line.IndexOf(':') + 1).Trim();
                }

                CloudSyncService.OnlineUserSyncResult cachedUser = null;
                try { cachedUser = CloudSyncService.LoadCachedUserInfo(); } catch { }

                // Use synced online data when local text is stale!
                if (string.IsNullOrWhiteSpace(planVal) || planVal.Contains("No Active Plan", StringComparison.OrdinalIgnoreCase) || planVal.Contains("free", StringComparison.OrdinalIgnoreCase) || planVal.Contains("unlicensed", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(cachedUser?.PlanType))
                        planVal = cachedUser.PlanType;
                }

                if (string.IsNullOrWhiteSpace(expiryVal))
                {
                    if (!string.IsNullOrWhiteSpace(cachedUser?.PlanExpiryDate))
                        expiryVal = cachedUser.PlanExpiryDate;
                }

                // Lifetime means "lifetime" in the plan, "Lifetime" anywhere in the license text,
                // or a premium plan with no expiry whose cached user has a license key.
                bool isLifetime = planVal.Contains("lifetime", StringComparison.OrdinalIgnoreCase) ||
                                 (planVal.Contains("premium", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(expiryVal) && !string.IsNullOrWhiteSpace(cachedUser?.LicenseKey)) ||
                                 info.Contains("Lifetime", StringComparison.OrdinalIgnoreCase);

                DateTime expiryDate = default;
                bool hasValidExpiryString = !string.IsNullOrWhiteSpace(expiryVal) &&
                                            DateTime.TryParse(expiryVal, out expiryDate);

                // Expired means "Expired" in the license text, a parseable expiry date before
                // today, or a cached user marked inactive; a lifetime plan is never expired.
                bool isExpired = !isLifetime && (info.Contains("Expired", StringComparison.OrdinalIgnoreCase) ||
                                (hasValidExpiryString && expiryDate.Date < DateTime.Today) ||
                                (cachedUser != null && !cachedUser.IsActive));

                if (isLifetime || isExpired)
                    return false;

                // Paid plans (Basic, Premium, Pro, Monthly, Yearly) are never limited.
                if (planVal.Contains("premium", StringComparison.OrdinalIgnoreCase) ||
                    planVal.Contains("pro", StringComparison.OrdinalIgnoreCase) ||
                    planVal.Contains("basic", StringComparison.OrdinalIgnoreCase) ||
                    planVal.Contains("monthly", StringComparison.OrdinalIgnoreCase) ||
                    planVal.Contains("yearly", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return string.IsNullOrWhiteSpace(planVal) ||
                       planVal.Contains("free", StringComparison.OrdinalIgnoreCase) ||
                       planVal.Contains("demo", StringComparison.OrdinalIgnoreCase) ||
                       planVal.Contains("trial", StringComparison.OrdinalIgnoreCase) ||
                       planVal.Contains("unlicensed", StringComparison.OrdinalIgnoreCase) ||
                       planVal.Contains("No Active Plan", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Counts saved sales invoices. Bills numbered with the "POS-" prefix are skipped,
        /// duplicate numbers count once, each bill without a number counts separately, and
        /// unreadable files are skipped. Files for INV-1, a copy of INV-1, POS-5 and one unnumbered
        /// bill give 1 + 1 = 2. In online mode with a cached user, the larger of this and the
        /// online count is used. Any outer error gives 0.
        /// </summary>
        private int GetSavedSalesInvoiceCountForCreateWindow()
        {
            try
            {
                var uniqueBillNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int missingNumberCount = 0;

                if (Directory.Exists(BillsFolder))
                {
                    foreach (string file in Directory.GetFiles(BillsFolder, "*.json"))
                    {
                        try
                        {
                            var bill = JsonSerializer.Deserialize<BillData>(File.ReadAllText(file));
                            if (bill == null) continue;
                            if (!string.IsNullOrWhiteSpace(bill.BillNumber) &&
                                bill.BillNumber.StartsWith("POS-", StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (string.IsNullOrWhiteSpace(bill.BillNumber))
                                missingNumberCount++;
                            else
                                uniqueBillNumbers.Add(bill.BillNumber);
                        }
                        catch (Exception) { }
                    }
                }

                int localCount = uniqueBillNumbers.Count + missingNumberCount;

                try
                {
                    var cachedUser = CloudSyncService.LoadCachedUserInfo();
                    if (AppMode.IsOnline && cachedUser != null)
                    {
                        return Math.Max(localCount, cachedUser.OnlineBillsCount);
                    }
                }
                catch { }

                return localCount;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Edits are never blocked, and plans outside the free tier pass. A free plan passes while
        /// the count is under the limit. Otherwise the user is asked; Yes opens SettingsWindow as
        /// the main window and closes this one. Either answer returns false, so nothing is saved.
        /// </summary>
        private bool ConfirmFreeInvoiceLimitIfReached(bool isEditingExisting)
        {
            if (isEditingExisting)
                return true;

            if (!IsFreeOrUnlicensedPlanForCreateWindow())
                return true;

            int savedInvoiceCount = GetSavedSalesInvoiceCountForCreateWindow();
            if (savedInvoiceCount < FreeInvoiceLimit)
                return true;

            string message =
                "You have reached the free limit of 3 invoices. Upgrade your plan to continue creating invoices. " +
                "Your existing invoices will remain available in Manage Bills.\n\n" +
                "Would you like to open Plans now?";

            var result = MessageBox.Show(message, "Free Invoice Limit Reached",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                var win = new SettingsWindow();
                Application.Current.MainWindow = win;
                win.Show();
                Close();
            }

            return false;
        }

        /// <summary>
        /// Order: re-entrancy guard, free-limit check, commit open edits, filter lines, validate
        /// amounts, compute totals, write the file, update customers, then the online save or stock
        /// reduction, and reset to a new number. Returns true once the local file is written, even
        /// when the online save was not confirmed.
        /// </summary>
        private async Task<bool> SaveBillAsync()
        {
            if (_isSavingBill) return false;

            bool isEditingExisting = !string.IsNullOrEmpty(_editBillFilePath);

            if (!ConfirmFreeInvoiceLimitIfReached(isEditingExisting))
                return false;

            // Committing first makes a value still being typed in a cell part of the saved lines.
            ItemsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
            ItemsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

            // Only rows with an actual item name (or an explicit quantity/price) are saved.
            var nonEmptyItems = Items
                .Where(i => !string.IsNullOrWhiteSpace(i.Description) ||
                            i.Quantity > 1 || i.Price > 0)
                .ToList();

            if (nonEmptyItems.Count == 0)
            {
                MessageBox.Show("Please add at least one item.",
                    "No Items", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Set only after the checks that return early, so those returns do not leave the flag
            // stuck.
            _isSavingBill = true;
            _lastBillSyncedOnline = false;

            try
            {
                Directory.CreateDirectory(BillsFolder);

                decimal subtotal = nonEmptyItems.Sum(i => i.Total);

                decimal.TryParse(DiscountBox?.Text, out decimal discount);
                decimal.TryParse(PaidBox?.Text, out decimal paid);

                // Unlike the on-screen totals, which treat a negative discount as 0, negative
                // values here stop the save.
                if (discount < 0 || paid < 0)
                {
                    MessageBox.Show("Discount and paid amount cannot be negative.",
                        "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                decimal billable = Math.Max(0, subtotal - discount);
                decimal taxTotal = GetTotalTax(billable);

                decimal grandTotal = billable + taxTotal;

                string customerName = CustomerName?.Text?.Trim() ?? "";
                if (customerName == "Customer Name") customerName = "";

                string customerPhone = CustomerPhone?.Text?.Trim() ?? "";
                if (customerPhone == "Phone Number") customerPhone = "";

                string customerAddress = CustomerAddress?.Text?.Trim() ?? "";
                if (customerAddress == "Address") customerAddress = "";

                // The fallback number is used only when the box itself is missing. An empty box
                // saves with an empty number, which SafeFileName turns into Invoice.json.
                var bill = new BillData
                {
                    BillNumber = BillNumberBox?.Text ?? $"INV-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant()}",

                    BillDate = InvoiceDatePicker?.SelectedDate ?? DateTime.Now,

                    Business = Business,
                    CustomerName = customerName,
                    CustomerPhone = customerPhone,
                    CustomerAddress = customerAddress,

                    Items = nonEmptyItems,
                    SubTotal = subtotal,
                    Tax = taxTotal,
                    GrandTotal = grandTotal,

                    Discount = discount,
                    PaidAmount = paid,
                    BalanceDue = Math.Max(0, grandTotal - paid)
                };

                // An edited bill is written back to its original file, even if its number was
                // changed on screen.
                string billPath = !string.IsNullOrEmpty(_editBillFilePath)
                    ? _editBillFilePath
                    : Path.Combine(BillsFolder, SafeFileName(bill.BillNumber) + ".json");

                File.WriteAllText(
                    billPath,
                    JsonSerializer.Serialize(
                        bill,
                        new JsonSerializerOptions { WriteIndented = true }));

                SaveCustomerData();

                if (CloudSyncService.IsOnlineEnabled())
                {
                    // isEditingExisting tells the online save whether this bill is an update.
                    // After a confirmed save, customers and inventory are refreshed from online in
                    // the background.
                    bool onlineSaved =
                        await CloudSyncService.SaveOrUpdateBillOnlineAsync(bill, isEditingExisting);

                    if (onlineSaved)
                    {
                        _lastBillSyncedOnline = true;
                        _ = SyncCustomersFromOnlineAsync();
                        _ = SyncInventoryFromOnlineAsync();
                    }
                    else
                    {
                        // The invoice is already written to local disk; local stock is
                        // reduced only when the online save was not confirmed.
                        ReduceInventoryStock(nonEmptyItems);

                        MessageBox.Show(
                            "Invoice saved locally, but the online database did not confirm the save. It has NOT been confirmed online. Check %AppData%\\BillBook\\sync_error.log before retrying.",
                            "Online Sync Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // In offline mode, stock is always reduced locally. The returned choice is not
                    // used here, so answering No to the low-stock prompt leaves stock unchanged
                    // while the bill stays saved.
                    ReduceInventoryStock(nonEmptyItems);
                }

                // The window switches to new-bill mode with a fresh number. Lines and customer
                // fields stay on screen, so saving again creates another bill with the same lines.
                _editBillFilePath = null;

                GenerateBillNumber();

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save invoice: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _isSavingBill = false;
            }
        }

        /// <summary>
        /// async void because it is an event handler. The message depends on the mode and on
        /// whether the online save was confirmed.
        /// </summary>
        private async void SaveFab_Click(object sender, RoutedEventArgs e)
        {
            bool savedLocally = await SaveBillAsync();
            if (!savedLocally) return;

            if (CloudSyncService.IsOnlineEnabled() && !_lastBillSyncedOnline)
            {
                MessageBox.Show("Invoice saved on this computer only. Online database save was not confirmed. Check %AppData%\\BillBook\\sync_error.log and retry after fixing the reported server error.", "Saved Locally Only", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(
                CloudSyncService.IsOnlineEnabled()
                    ? "Invoice saved successfully to the online database."
                    : "Invoice saved successfully on this computer.",
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void LoadBusiness()
        {
            // A missing file keeps the default business, and an unreadable one resets to it. The
            // header shows the business name or a placeholder.
            var file = Path.Combine(AppDataFolder, "business.json");

            if (File.Exists(file))
            {
                try
                {
                    Business = JsonSerializer
                        .Deserialize<BusinessData>(File.ReadAllText(file)) ?? new BusinessData();
                }
                catch
                {
                    Business = new BusinessData();
                }
            }

            if (BusinessInfoText != null)
            {
                BusinessInfoText.Text =
                    $"{Business.BusinessName ?? "Business Name"} | {Business.ContactNumber}";
            }

            if (ShopNameText != null)
                ShopNameText.Text = Business.BusinessName ?? "Your Business";

            if (CloudSyncService.IsOnlineEnabled())
            {
                // Runs on a thread-pool thread. It resolves the online user id for the QR link and
                // pulls remote bills, without waiting before the window continues.
                _ = Task.Run(async () =>
                {
                    _resolvedOnlineUserId = await CloudSyncService.GetUserIdAsync();
                    await CloudSyncService.FetchAndSyncRemoteBillsAsync();
                });
            }
        }

        private void LoadInventory()
        {
            // Same load rules as customers: a missing file keeps the current list and an
            // unreadable one empties it. The quick-add list is rebuilt before the online merge
            // starts.
            Directory.CreateDirectory(AppDataFolder);

            if (File.Exists(InventoryFile))
            {
                try
                {
                    var json = File.ReadAllText(InventoryFile);
                    AllProducts = JsonSerializer.Deserialize<List<ProductItem>>(json) ?? new List<ProductItem>();
                }
                catch
                {
                    AllProducts = new List<ProductItem>();
                }
            }

            RefreshQuickAddList();

            // Merge live inventory from the cloud.
            if (CloudSyncService.IsOnlineEnabled())
            {
                _ = SyncInventoryFromOnlineAsync();
            }
        }

        private void RefreshQuickAddList()
        {
            if (InventoryProducts == null) return;

            // The search box's prompt counts as no filter.
            string search = (ProductSearchBox?.Text ?? string.Empty).Trim();
            if (IsPlaceholderSearch(search))
                search = string.Empty;

            InventoryProducts.Clear();

            // Case-insensitive substring match on name or barcode; "mil" finds "Milk" and any
            // barcode containing "mil". Only the first 200 results are shown.
            IEnumerable<ProductItem> source = string.IsNullOrWhiteSpace(search)
                ? AllProducts
                : AllProducts.Where(p =>
                    (!string.IsNullOrWhiteSpace(p.Name) && p.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrWhiteSpace(p.Barcode) && p.Barcode.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));

            foreach (var p in source.Take(200))
                InventoryProducts.Add(p);
        }

        /// <summary>
        /// Merges online inventory into AllProducts on the UI thread. The first local product with
        /// the same id, the same barcode (when the online item has one) or the same name is
        /// updated: id, price and stock are overwritten, and MRP is set to the online price. The
        /// barcode is replaced only when the online item has one. Unmatched online items are
        /// appended. The file and quick-add list are refreshed whenever anything was fetched.
        /// </summary>
        private async Task SyncInventoryFromOnlineAsync()
        {
            var onlineItems = await CloudSyncService.FetchInventoryOnlineAsync();
            if (onlineItems.Count == 0) return;

            Dispatcher.Invoke(() =>
            {
                foreach (var onlineItem in onlineItems)
                {
                    var existing = AllProducts.FirstOrDefault(p =>
                        p.Id == onlineItem.Id ||
                        (!string.IsNullOrWhiteSpace(onlineItem.Barcode) && string.Equals(p.Barcode, onlineItem.Barcode, StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(p.Name, onlineItem.Name, StringComparison.OrdinalIgnoreCase));

                    if (existing != null)
                    {
                        existing.Id = onlineItem.Id;
                        existing.Price = onlineItem.Price;
                        existing.Mrp = onlineItem.Price;
                        existing.Stock = onlineItem.Stock;
                        if (!string.IsNullOrWhiteSpace(onlineItem.Barcode))
                            existing.Barcode = onlineItem.Barcode;
                    }
                    else
                    {
                        var newItem = new ProductItem
                        {
                            Id = onlineItem.Id,
                            Name = onlineItem.Name,
                            Barcode = onlineItem.Barcode,
                            Price = onlineItem.Price,
                            Mrp = onlineItem.Price,
                            Stock = onlineItem.Stock
                        };
                        AllProducts.Add(newItem);
                    }
                }

                SaveInventory();
                RefreshQuickAddList();
            });
        }

        private void SaveInventory()
        {
            try
            {
                File.WriteAllText(
                    InventoryFile,
                    JsonSerializer.Serialize(
                        AllProducts,
                        new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save inventory: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Returns false when the user chose to cancel because of insufficient stock.
        private bool ReduceInventoryStock(List<BillItem> items)
        {
            // Works in two passes. The first checks every line against stock and builds the
            // planned reduction per product, matching products by name and ignoring lines with no
            // matching product. The second applies the reductions unless the user declines.
            var shortages = new List<string>();
            var pendingReductions = new Dictionary<ProductItem, int>();

            foreach (var item in items)
            {
                var product = AllProducts.FirstOrDefault(p =>
                    string.Equals(p.Name, item.Description, StringComparison.OrdinalIgnoreCase));

                if (product != null)
                {
                    // Quantity is cut to a whole number for stock, so 2.7 units takes 2 from
                    // stock. Lines of the same product add up.
                    int requiredQty = (int)item.Quantity + pendingReductions.GetValueOrDefault(product);
                    if (product.Stock < requiredQty)
                    {
                        shortages.Add($"{product.Name} (Available: {product.Stock}, Required: {requiredQty})");
                    }
                    else
                    {
                        pendingReductions[product] = requiredQty;
                    }
                }
            }

            if (shortages.Count > 0)
            {
                string list = string.Join("\n", shortages);
                string msg = "Insufficient stock:\n\n" + list + "\n\nProceed anyway?";

                var choice = MessageBox.Show(msg, "Low Stock", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (choice == MessageBoxResult.No)
                    return false;
            }

            foreach (var kvp in pendingReductions)
            {
                // Stock never goes below zero.
                kvp.Key.Stock = Math.Max(0, kvp.Key.Stock - kvp.Value);
            }

            SaveInventory();
            RefreshQuickAddList();
            return true;
        }

        private void ProductsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Intentionally left with no single-click behavior.
        }

        private void ProductSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ProductSearchBox == null || InventoryProducts == null) return;
            // Rebuilds the quick-add list from the current text on every change.
            RefreshQuickAddList();
        }

        private void ProductSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || ProductSearchBox == null) return;

            string query = (ProductSearchBox.Text ?? string.Empty).Trim();
            if (IsPlaceholderSearch(query)) return;

            // Only Enter acts. An exact barcode match is tried first, then an exact name match,
            // both without case. On a match the product is added and the text selected so the next
            // entry replaces it. Otherwise an error sound and a message follow.
            ProductItem? match = AllProducts.FirstOrDefault(p => string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                match = AllProducts.FirstOrDefault(p => string.Equals(p.Name, query, StringComparison.OrdinalIgnoreCase));

            if (match != null)
            {
                AddProductToInvoice(match);
                ProductSearchBox.SelectAll();
                e.Handled = true;
                return;
            }

            // Nothing matched: make the Enter press feel intentional (no silent no-op).
            SystemSounds.Hand.Play();
            MessageBox.Show("No matching product was found. Search by exact name or barcode, or add the product to Inventory first.", "Product Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
            ProductSearchBox.SelectAll();
            e.Handled = true;
        }

        private void AddProductToInvoice(ProductItem product)
        {
            // A product already on the bill gets one more unit. Otherwise the first empty row is
            // filled, or a new row is added. Unlike OnBarcodeScanned, no extra blank row is
            // appended and the grid is not refreshed.
            if (product == null) return;

            // One product row = one bill line, identified by Name.
            var existingItem = Items.FirstOrDefault(i =>
                string.Equals(i.Description, product.Name, StringComparison.OrdinalIgnoreCase));

            if (existingItem != null)
            {
                existingItem.Quantity += 1;
            }
            else
            {
                var emptyRow = Items.FirstOrDefault(i => string.IsNullOrWhiteSpace(i.Description) && i.Price == 0);

                if (emptyRow != null)
                {
                    emptyRow.Description = product.Name;
                    emptyRow.Price = product.Price;
                    emptyRow.Quantity = 1;
                }
                else
                {
                    Items.Add(new BillItem
                    {
                        Description = product.Name,
                        Quantity = 1,
                        Price = product.Price
                    });
                }
            }

            SafeUpdateTotal();
            SystemSounds.Beep.Play();
        }

        private void ProductQuickAdd_Click(object sender, RoutedEventArgs e)
        {
            // Each quick-add button has its product as DataContext.
            if ((sender as Button)?.DataContext is ProductItem pickedProduct)
            {
                AddProductToInvoice(pickedProduct);
            }
        }

        private void InvoiceItemSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (InvoiceItemSearchBox == null || ProductSearchBox == null) return;

            string text = InvoiceItemSearchBox.Text ?? string.Empty;
            // Copies this box's text into ProductSearchBox, whose own TextChanged then filters the
            // quick-add list. The equality check avoids setting the same text again.
            if (!string.Equals(ProductSearchBox.Text, text, StringComparison.Ordinal))
            {
                ProductSearchBox.Text = text;
            }
        }

        private void InvoiceItemSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            AddFirstSearchMatch();
            e.Handled = true;
        }

        private void InvoiceItemSearchAdd_Click(object sender, RoutedEventArgs e)
        {
            AddFirstSearchMatch();
        }

        /// <summary>
        /// Adds only an exact barcode match, or failing that an exact name match, not the first
        /// entry of the filtered list. The box keeps focus with its text selected for the next
        /// search.
        /// </summary>
        private void AddFirstSearchMatch()
        {
            if (InvoiceItemSearchBox == null) return;

            string query = (InvoiceItemSearchBox.Text ?? string.Empty).Trim();
            if (IsPlaceholderSearch(query)) return;

            ProductItem? match = AllProducts.FirstOrDefault(p => string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase))
                               ?? AllProducts.FirstOrDefault(p => string.Equals(p.Name, query, StringComparison.OrdinalIgnoreCase));

            if (match == null)
            {
                MessageBox.Show("No matching inventory item was found. Add the product to Inventory first.", "Product Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AddProductToInvoice(match);
            InvoiceItemSearchBox.SelectAll();
            InvoiceItemSearchBox.Focus();
        }

        private void PrintFab_Click(object sender, RoutedEventArgs e)
        {
            ModalOverlay.Visibility = Visibility.Visible;
        }

        private void CloseModal_Click(object sender, RoutedEventArgs e)
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
        }

        private void PrintThermal2Inch_Click(object sender, RoutedEventArgs e)
        {
            // CloseModal_Click ignores its arguments, so nulls just hide the print chooser.
            CloseModal_Click(null, null);
            ExportThermalReceiptPdf("2inch");
        }

        private void PrintThermal3Inch_Click(object sender, RoutedEventArgs e)
        {
            CloseModal_Click(null, null);
            ExportThermalReceiptPdf("3inch");
        }

        private void PrintA4_Click(object sender, RoutedEventArgs e)
        {
            CloseModal_Click(null, null);
            try
            {
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

                // The template number is the selector's zero-based index plus one. Only lines with
                // a description are printed, and the totals are computed as on screen. The PDF
                // goes to the temp folder under a name built from the invoice number, so printing
                // the same number again replaces the earlier file, which is then opened with the
                // default viewer.
                int templateId = (TemplateSelector?.SelectedIndex ?? 0) + 1;
                string invoiceNo = BillNumberBox?.Text ?? "Invoice";
                string tempPath = Path.Combine(Path.GetTempPath(), "Invoice_" + SafeFileName(invoiceNo) + ".pdf");
                var validItems = Items.Where(i => !string.IsNullOrWhiteSpace(i.Description)).ToList();

                decimal subtotal = validItems.Sum(i => i.Total);
                decimal.TryParse(DiscountBox?.Text, out decimal discount);
                decimal.TryParse(PaidBox?.Text, out decimal paid);
                decimal billable = Math.Max(0, subtotal - Math.Max(0, discount));
                decimal taxTotal = GetTotalTax(billable);
                decimal total = billable + taxTotal;

                InvoicePdfGenerator.GenerateA4(tempPath, Business, invoiceNo, InvoiceDatePicker?.SelectedDate ?? DateTime.Now,
                    CustomerName?.Text ?? "Customer", CustomerPhone?.Text ?? "", CustomerAddress?.Text ?? "",
                    validItems, subtotal, taxTotal, discount, total, paid, templateId);

                Process.Start(new ProcessStartInfo { FileName = tempPath, UseShellExecute = true });
            }
            catch (Exception ex) { LogCrash(ex); }
        }

        private void ExportThermalReceiptPdf(string size)
        {
            try
            {
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

                // Printing needs at least one line with a description. The width value passed is
                // 80 for "3inch" and 58 for anything else, and the file name includes the size so
                // both receipt sizes can exist side by side.
                var validItems = Items.Where(i => !string.IsNullOrWhiteSpace(i.Description)).ToList();
                if (validItems.Count == 0)
                {
                    MessageBox.Show("Add at least one item before printing.", "Nothing to Print", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                decimal subtotal = validItems.Sum(i => i.Total);
                decimal.TryParse(DiscountBox?.Text, out decimal discount);
                decimal.TryParse(PaidBox?.Text, out decimal paid);
                decimal billable = Math.Max(0, subtotal - Math.Max(0, discount));
                decimal taxTotal = GetTotalTax(billable);
                decimal total = billable + taxTotal;
                decimal balance = total - paid;
                string invoiceNo = BillNumberBox?.Text ?? "Invoice";
                string tempPath = Path.Combine(Path.GetTempPath(), $"Thermal_{SafeFileName(invoiceNo)}_{size}.pdf");

                InvoicePdfGenerator.GenerateThermal(tempPath, Business, invoiceNo, InvoiceDatePicker?.SelectedDate ?? DateTime.Now,
                    CustomerName?.Text ?? string.Empty, CustomerPhone?.Text ?? string.Empty, CustomerAddress?.Text ?? string.Empty,
                    validItems, subtotal, taxTotal, discount, total, paid, balance, size == "3inch" ? 80 : 58, TermsBox?.Text ?? string.Empty);

                Process.Start(new ProcessStartInfo { FileName = tempPath, UseShellExecute = true });
            }
            catch (Exception ex) { LogCrash(ex); }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with an underscore; "INV/12:3"
        /// becomes "INV_12_3", and a blank value becomes "Invoice".
        /// </summary>
        private static string SafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Invoice";
            foreach (char ch in Path.GetInvalidFileNameChars()) value = value.Replace(ch, '_');
            return value;
        }


        private void CreateNewBill_Click(object sender, RoutedEventArgs e)
        {
            // After confirmation, the customer fields are reset to the prompt texts that the save
            // code treats as empty. The amounts go back to zero, a single blank row is added, and
            // a new number and today's date are set. Tax rows are kept.
            if (MessageBox.Show("Create new bill? Unsaved changes lost.",
                "New Bill", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Items.Clear();
                CustomerName.Text = "Customer Name";
                CustomerPhone.Text = "Phone Number";
                CustomerAddress.Text = "Address";
                DiscountBox.Text = "0";
                PaidBox.Text = "0";
                AddEmptyRows(1);
                GenerateBillNumber();
                InvoiceDatePicker.SelectedDate = DateTime.Now;
                SafeUpdateTotal();
            }
        }

        private void GoToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // The dashboard becomes the main window before this window closes.
            var dashboard = new Dashboard();
            if (Application.Current != null) Application.Current.MainWindow = dashboard;
            dashboard.Show();
            Close();
        }

        private void CreateNew_Click(object sender, RoutedEventArgs e)
        {
            // Starts a completely fresh window instead of resetting this one, so every file is
            // reloaded.
            var win = new CreateBillWindow();
            if (Application.Current != null) Application.Current.MainWindow = win;
            win.Show();
            Close();
        }

        private void GenerateBillNumber()
        {
            // When the bill number box is missing, no number is generated.
            if (BillNumberBox != null)
            {
                // Random.Next excludes its upper bound, so the suffix runs from 1000 to 9998. A
                // number whose bill file already exists is picked again, so no saved bill is
                // overwritten by a new one.
                do
                {
                    BillNumberBox.Text = $"INV-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}";
                }
                while (File.Exists(Path.Combine(BillsFolder, SafeFileName(BillNumberBox.Text) + ".json")));
            }
        }

        private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
        }

        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
