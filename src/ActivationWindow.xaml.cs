/*
 * Handles licence activation and the purchase flow for the app. Activate_Click checks connectivity
 * and looks up the key's plan. It turns away a demo key if the demo was already claimed, activates
 * the key online, and then replaces this window with the Dashboard. Buy_Click builds a payment URL
 * carrying the hardware id and offers browser choices. Opening a browser starts a DispatcherTimer
 * that polls for a purchased key; a found key is put into KeyBox and Activate_Click is run on it.
 * The poll state lives in _pollTimer and _pollAttempts, and every exit path stops the timer.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace Bill_Book_Auto_Calculate
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// A new timer is created by each StartPollingForLicense call and stays null until the
        /// first one. It is stopped on success, on timeout, by StopPolling_Click, by CloseBtn_Click
        /// and in OnClosed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _pollTimer;
        /// <summary>
        /// Counts ticks since the last StartPollingForLicense call, which resets it to 0.
        /// </summary>
        private int _pollAttempts;
        /// <summary>
        /// With the 2-second interval, 60 attempts give roughly 120 seconds before the timeout
        /// panel appears.
        /// </summary>
        private const int MaxPollAttempts = 60;

        public ActivationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chooses the colour pair in SetStatus; Info has no case of its own and takes the default
        /// branch.
        /// </summary>
        private enum StatusKind
        {
            Info,
            Success,
            Error,
            Warning
        }

        /// <summary>
        /// Focus is set at once and again through the dispatcher at Input priority, so it also
        /// holds once pending input and layout work has run. The caret goes after any existing
        /// text, so for "ABC" the caret index is 3.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            FocusManager.SetFocusedElement(this, KeyBox);
            Dispatcher.BeginInvoke(() =>
            {
                KeyBox.Focus();
                Keyboard.Focus(KeyBox);
                KeyBox.CaretIndex = KeyBox.Text?.Length ?? 0;
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void KeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {

        }

        private void KeyBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs both from the button and directly from a polling tick with a fresh RoutedEventArgs.
        /// Being async void, any exception after an await is raised on the dispatcher rather than
        /// returned to the caller.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed, so an entry of only spaces counts as empty and gets the warning.
            string key = KeyBox.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(key))
            {
                SetStatus("Please enter an activation key", StatusKind.Warning);
                KeyBox.Focus();
                return;
            }

            // The overlay stays up through the plan check and the activation, and each early
            // return below hides it first.
            ShowLoading("Checking internet connection...");

            // Check internet
            bool online = await LicenseManager.IsInternetAvailable();
            if (!online)
            {
                HideLoading();
                SetStatus("No internet connection. Please check your network.", StatusKind.Error);
                return;
            }

            // Check if this is a demo plan key and if demo was already used
            SetStatus("Checking license plan...", StatusKind.Info);
            // The plan is looked up before activation so a reused demo key is rejected before it
            // is registered. A null result skips the demo check and goes straight to activation.
            // The plan comparison ignores case, so "Demo" also matches.
            var licenseInfo = await LicenseManager.GetLicenseInfo(key);
            if (licenseInfo != null && string.Equals(licenseInfo.PlanType, "demo", StringComparison.OrdinalIgnoreCase))
            {
                if (PlansWindow.HasUsedDemoAlready())
                {
                    HideLoading();
                    SetStatus("You have already claimed the Demo Plan. You cannot claim the Demo Plan again. Please choose a paid plan.", StatusKind.Error);
                    MessageBox.Show(
                        "You have already claimed or activated the Demo Plan. You cannot claim it again. Please use a paid plan.",
                        "Demo Plan Already Used", MessageBoxButton.OK, MessageBoxImage.Warning);
                    KeyBox.Focus();
                    return;
                }
            }

            SetStatus("Activating license...", StatusKind.Info);

            // Online only: validate and register
            bool success = await LicenseManager.ActivateOnline(key);

            // Hidden before the result is checked, so the overlay goes away on both outcomes.
            HideLoading();

            if (!success)
            {
                SetStatus("Invalid or already used license key", StatusKind.Error);
                return;
            }

            // If demo plan was activated, mark it as used
            licenseInfo = await LicenseManager.GetLicenseInfo(key);
            if (licenseInfo != null && string.Equals(licenseInfo.PlanType, "demo", StringComparison.OrdinalIgnoreCase))
            {
                PlansWindow.MarkDemoAsUsed();
            }

            // Show success briefly then open main app
            if (licenseInfo != null)
            {
                SetStatus($"License Activated! Plan: {licenseInfo.PlanType} ({licenseInfo.PlanDuration}) | Expires: {licenseInfo.ExpiresAt:yyyy-MM-dd}", StatusKind.Success);
            }
            else
            {
                SetStatus("License activated successfully!", StatusKind.Success);
            }

            // A 1.5-second pause keeps the success message readable before the window is replaced.
            await System.Threading.Tasks.Task.Delay(1500);

            var main = new Dashboard();
            // The dashboard becomes the main window and is shown before this window closes, so the
            // switch never leaves the application without an open window.
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }

        /// <summary>
        /// Only connectivity is checked here, and the overlay is hidden before the browser choice
        /// is shown.
        /// </summary>
        private async void Buy_Click(object sender, RoutedEventArgs e)
        {
            ShowLoading("Checking internet connection...");

            // Check internet connection
            bool online = await LicenseManager.IsInternetAvailable();
            if (!online)
            {
                HideLoading();
                SetStatus("No internet connection. Please check your network and try again.", StatusKind.Error);
                return;
            }

            HideLoading();

            // The same hardware id is escaped with Uri.EscapeDataString for the query string and
            // passed on unescaped for polling.
            string hwid = LicenseManager.GetHardwareId();
            // Use the PHP payment page with HWID parameter for auto-fill
            string purchaseUrl = $"https://store.example/pay.php?hwid={Uri.EscapeDataString(hwid)}";

            // Show browser selection panel
            ShowBrowserSelection(purchaseUrl, hwid);
        }

        /// <summary>
        /// Swaps the activation panel for the browser panel. Each browser button is enabled only
        /// when GetInstalledBrowsers found its executable; otherwise it is disabled and dimmed to
        /// half opacity. The click lambdas capture the URL and hardware id of this call.
        /// </summary>
        private void ShowBrowserSelection(string paymentUrl, string hwid)
        {
            ActivationPanel.Visibility = Visibility.Collapsed;
            BrowserSelectionPanel.Visibility = Visibility.Visible;

            // Get installed browsers
            var browsers = GetInstalledBrowsers();

            // Set up button handlers
            DefaultBrowserBtn.Click += (s, e) => OpenInBrowser(paymentUrl, hwid, null);
            
            if (browsers.Chrome != null)
            {
                ChromeBtn.IsEnabled = true;
                ChromeBtn.Click += (s, e) => OpenInBrowser(paymentUrl, hwid, browsers.Chrome);
            }
            else
            {
                ChromeBtn.IsEnabled = false;
                ChromeBtn.Opacity = 0.5;
            }

            if (browsers.Firefox != null)
            {
                FirefoxBtn.IsEnabled = true;
                FirefoxBtn.Click += (s, e) => OpenInBrowser(paymentUrl, hwid, browsers.Firefox);
            }
            else
            {
                FirefoxBtn.IsEnabled = false;
                FirefoxBtn.Opacity = 0.5;
            }

            if (browsers.Edge != null)
            {
                EdgeBtn.IsEnabled = true;
                EdgeBtn.Click += (s, e) => OpenInBrowser(paymentUrl, hwid, browsers.Edge);
            }
            else
            {
                EdgeBtn.IsEnabled = false;
                EdgeBtn.Opacity = 0.5;
            }

            // The label reverts after 2 seconds. ContinueWith runs on a thread-pool thread, so
            // Dispatcher.Invoke is needed to change the button on the UI thread.
            CopyUrlBtn.Click += (s, e) =>
            {
                Clipboard.SetText(paymentUrl);
                CopyUrlBtn.Content = "Copied!";
                System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => CopyUrlBtn.Content = "📋  Copy URL");
                });
            };

            // Cancelling returns to the activation panel without starting any polling.
            CancelBrowserBtn.Click += (s, e) =>
            {
                BrowserSelectionPanel.Visibility = Visibility.Collapsed;
                ActivationPanel.Visibility = Visibility.Visible;
                SetStatus("Payment cancelled. Click 'Buy License' when ready.", StatusKind.Error);
                KeyBox.Focus();
            };
        }

        /// <summary>
        /// An empty or null path uses shell execution on the URL itself, letting the system's
        /// default handler open it. A given path starts that executable with the URL as its
        /// argument, without the shell. Polling starts only if Process.Start did not throw, and
        /// both outcomes restore the activation panel.
        /// </summary>
        private void OpenInBrowser(string paymentUrl, string hwid, string? browserPath)
        {
            try
            {
                if (string.IsNullOrEmpty(browserPath))
                {
                    // Use default browser
                    Process.Start(new ProcessStartInfo { FileName = paymentUrl, UseShellExecute = true });
                }
                else
                {
                    // Use specific browser
                    Process.Start(new ProcessStartInfo { FileName = browserPath, Arguments = paymentUrl, UseShellExecute = false });
                }

                BrowserSelectionPanel.Visibility = Visibility.Collapsed;
                ActivationPanel.Visibility = Visibility.Visible;
                SetStatus("Payment page opened. Complete payment and return here.", StatusKind.Warning);
                StartPollingForLicense(hwid);
            }
            catch (Exception ex)
            {
                SetStatus($"Failed to open browser: {ex.Message}", StatusKind.Error);
                BrowserSelectionPanel.Visibility = Visibility.Collapsed;
                ActivationPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Probes fixed install locations in order, and the first file that exists wins for each
        /// browser. Chrome also checks the per-user local application data folder. A browser with
        /// no match stays null.
        /// </summary>
        private BrowserPaths GetInstalledBrowsers()
        {
            var result = new BrowserPaths();

            // Chrome
            var chromePaths = new[]
            {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Google\Chrome\Application\chrome.exe"
            };
            foreach (var path in chromePaths)
            {
                if (File.Exists(path))
                {
                    result.Chrome = path;
                    break;
                }
            }

            // Firefox
            var firefoxPaths = new[]
            {
                @"C:\Program Files\Mozilla Firefox\firefox.exe",
                @"C:\Program Files (x86)\Mozilla Firefox\firefox.exe"
            };
            foreach (var path in firefoxPaths)
            {
                if (File.Exists(path))
                {
                    result.Firefox = path;
                    break;
                }
            }

            // Edge
            var edgePaths = new[]
            {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };
            foreach (var path in edgePaths)
            {
                if (File.Exists(path))
                {
                    result.Edge = path;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Holds the executable path for each browser; null means it was not found.
        /// </summary>
        private class BrowserPaths
        {
            public string? Chrome { get; set; }
            public string? Firefox { get; set; }
            public string? Edge { get; set; }
        }

        /// <summary>
        /// Resets the attempt count, shows the polling overlay and creates a timer that ticks every
        /// 2 seconds. Each tick makes one PollForLicenseKey request for this hardware id. A result
        /// counts only if it is non-null with a non-empty key.
        /// </summary>
        private void StartPollingForLicense(string hwid)
        {
            _pollAttempts = 0;
            ShowPollingOverlay();

            _pollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };

            _pollTimer.Tick += async (s, e) =>
            {
                // Incremented before the request, so a tick whose request throws still counts
                // toward MaxPollAttempts.
                _pollAttempts++;

                PollingStatusText.Text = $"Checking for payment... ({_pollAttempts}/{MaxPollAttempts})";

                try
                {
                    var result = await LicenseManager.PollForLicenseKey(hwid, 1);

                    if (result != null && !string.IsNullOrEmpty(result.LicenseKey))
                    {
                        _pollTimer?.Stop();
                        HidePollingOverlay();

                        KeyBox.Text = result.LicenseKey;
                        // Only the first eight characters are shown; Math.Min keeps a shorter key,
                        // such as one of 5 characters, from making Substring throw.
                        SetStatus($"Payment successful! License: {result.LicenseKey.Substring(0, Math.Min(8, result.LicenseKey.Length))}... | Plan: {result.PlanType} ({result.PlanDuration})", StatusKind.Success);

                        // After 2 seconds the filled key goes through the normal Activate_Click
                        // path, including the demo check.
                        await System.Threading.Tasks.Task.Delay(2000);
                        Activate_Click(this, new RoutedEventArgs());
                        return;
                    }

                    // The limit is checked only after a response without a key, so the last tick
                    // still gets its chance to succeed.
                    if (_pollAttempts >= MaxPollAttempts)
                    {
                        _pollTimer?.Stop();
                        HidePollingOverlay();
                        SetStatus("Payment verification timed out. Check your email for the license key or click 'Continue Waiting' to retry.", StatusKind.Warning);
                        ShowTimeoutPanel();
                    }
                }
                catch (Exception)
                {
                    // Silent fail
                }
            };

            _pollTimer.Start();
        }

        /// <summary>
        /// "Continue Waiting" reads the hardware id again and restarts polling from attempt 0.
        /// "Enter manually" hides the panel and puts keyboard focus in KeyBox.
        /// </summary>
        private void ShowTimeoutPanel()
        {
            TimeoutPanel.Visibility = Visibility.Visible;

            ContinueWaitingBtn.Click += (s, e) =>
            {
                TimeoutPanel.Visibility = Visibility.Collapsed;
                string hwid = LicenseManager.GetHardwareId();
                StartPollingForLicense(hwid);
            };

            EnterManuallyBtn.Click += (s, e) =>
            {
                TimeoutPanel.Visibility = Visibility.Collapsed;
                SetStatus("Enter your license key manually if received via email.", StatusKind.Info);
                KeyBox.Focus();
                Keyboard.Focus(KeyBox);
            };
        }

        /// <summary>
        /// Acts only while the timer is running; otherwise the click does nothing.
        /// </summary>
        private void StopPolling_Click(object sender, RoutedEventArgs e)
        {
            if (_pollTimer != null && _pollTimer.IsEnabled)
            {
                _pollTimer.Stop();
                HidePollingOverlay();
                SetStatus("Payment verification cancelled. Enter license key manually if received.", StatusKind.Error);
                KeyBox.Focus();
            }
        }

        /// <summary>
        /// Shuts down the whole application instead of only closing this window.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clean up timer before closing
            if (_pollTimer != null && _pollTimer.IsEnabled)
            {
                _pollTimer.Stop();
            }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Opens the link's URI through the shell, so the system's registered handler receives it.
        /// If the launch throws, a message with the address is shown instead. Setting Handled stops
        /// the hyperlink from navigating by itself.
        /// </summary>
        private void ContactEmail_Click(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                MessageBox.Show(
                    "Could not open your email app.\n\nPlease email us manually at:\nsupport@store.example",
                    "Contact Us",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Spins the loading icon from 0 to 360 degrees once per second, repeating until
        /// HideLoading passes null to BeginAnimation, which removes the animation.
        /// </summary>
        private void ShowLoading(string message)
        {
            LoadingText.Text = message;
            LoadingOverlay.Visibility = Visibility.Visible;
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            LoadingRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void HideLoading()
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            LoadingRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        /// <summary>
        /// Same spinner scheme as ShowLoading, but on the polling overlay's own rotation, so the
        /// two overlays animate independently.
        /// </summary>
        private void ShowPollingOverlay()
        {
            PollingOverlay.Visibility = Visibility.Visible;
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            PollingRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void HidePollingOverlay()
        {
            PollingOverlay.Visibility = Visibility.Collapsed;
            PollingRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        /// <summary>
        /// Stops the timer so no tick runs against controls of a window that has closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_pollTimer != null && _pollTimer.IsEnabled)
            {
                _pollTimer.Stop();
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Each call replaces the text and sets both the text colour and the container background,
        /// creating new brushes every time.
        /// </summary>
        private void SetStatus(string message, StatusKind kind)
        {
            StatusText.Text = message;

            switch (kind)
            {
                case StatusKind.Success:
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                    StatusContainer.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                    break;
                case StatusKind.Error:
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    StatusContainer.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    break;
                case StatusKind.Warning:
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    StatusContainer.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                    break;
                default:
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                    StatusContainer.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
                    break;
            }
        }
    }
}
