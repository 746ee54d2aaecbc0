/*
 * Shows the plan cards, lets the user pick one, and runs the purchase inside an embedded WebView2
 * browser until a license key comes back. The constructor and the Loaded handler decide whether
 * the demo card is offered. They check a marker file, the formatted license info, the cached
 * license snapshot and an online lookup by hardware ID. Every selection goes through
 * HighlightSelectedPlanCard, which stores _selectedPlan; checkout, page prefill and the fallback
 * expiry all read that field. A key arrives either from a payment-complete URL seen by the WebView
 * events or from a three-second poll, and both paths feed FinalizeAndActivateLicenseAsync, which
 * _isActivating guards.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Bill_Book_Auto_Calculate
{
    public partial class PlansWindow : Window
    {
        /// <summary>
        /// Read once in the constructor. It is sent in the payment page query string and used as
        /// the polling key, so a server-side payment can be matched to this machine.
        /// </summary>
        private readonly string _hwid;
        /// <summary>
        /// The initializer is overwritten by CheckAndHandleDemoPlanVisibility in the constructor
        /// before the first highlight.
        /// </summary>
        private string _selectedPlan = "yearly"; // default selection
        /// <summary>
        /// Null until checkout starts. It is stopped on activation, cancel, the close button and
        /// window closing.
        /// </summary>
        private DispatcherTimer? _backgroundPollTimer;
        /// <summary>
        /// Set before the first await in FinalizeAndActivateLicenseAsync and cleared only when
        /// activation throws, so a later key can retry. While it is true, poll ticks and duplicate
        /// URL events return at once.
        /// </summary>
        private bool _isActivating = false;

        public PlansWindow(string initialEmail = "")
        {
            InitializeComponent();
            _hwid = LicenseManager.GetHardwareId();
            BuyerEmailBox.Text = initialEmail;

            // Must run before HighlightSelectedPlanCard so _selectedPlan is already "demo" or
            // "yearly". When the demo was used, highlighting "yearly" avoids showing the
            // already-used message on open.
            CheckAndHandleDemoPlanVisibility();
            HighlightSelectedPlanCard(_selectedPlan);

            // The online and cache checks are async, so they run after load instead of in the
            // constructor, and they may hide the demo card after it is already visible.
            Loaded += PlansWindow_Loaded;
        }

        /// <summary>
        /// Two phases, online and then cache. The first one that finds a demo or trial history
        /// hides the card and returns. Any exception in a phase is swallowed, so a failed lookup
        /// leaves the card as the constructor set it.
        /// </summary>
        private async void PlansWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 1. Try to check online license for this HWID to see if they previously claimed the demo
            try
            {
                if (await LicenseManager.IsInternetAvailable())
                {
                    // A null result means no record was found for this hardware ID, and the method
                    // falls through to the cache phase.
                    var existingRec = await LicenseManager.PollForLicenseKey(_hwid, 1);
                    if (existingRec != null)
                    {
                        // Normalizing first makes "10-Day Trial" and "10 day trial" both
                        // "10daytrial", which matches both "10day" and "trial".
                        string planType = NormalizePlanName(existingRec.PlanType);
                        string duration = NormalizePlanName(existingRec.PlanDuration);
                        if (IsDemoPlan(planType, duration))
                        {
                            MarkDemoAsUsed();
                            HideDemoPlanAndRefreshSelection();
                            return;
                        }
                        else if (!string.IsNullOrWhiteSpace(existingRec.LicenseKey))
                        {
                            // Check license key directly too
                            var info = await LicenseManager.GetLicenseInfo(existingRec.LicenseKey);
                            // When the record's own fields show no demo but it carries a key, the
                            // key's server-side plan details get a second check.
                            if (info != null && IsDemoPlan(NormalizePlanName(info.PlanType), NormalizePlanName(info.PlanDuration)))
                            {
                                MarkDemoAsUsed();
                                HideDemoPlanAndRefreshSelection();
                                return;
                            }
                        }
                    }
                }
            }
            catch { /* Silent catch */ }

            // 2. Try to check cached local license to see if hardware already activated a demo/trial
            try
            {
                // Runs even when the online phase found nothing or the machine is offline.
                var cached = SettingsWindow.LoadCachedLicenseSnapshot();
                if (cached != null)
                {
                    string pType = NormalizePlanName(cached.PlanType);
                    string pDur = NormalizePlanName(cached.PlanDuration);
                    if (IsDemoPlan(pType, pDur))
                    {
                        MarkDemoAsUsed();
                        HideDemoPlanAndRefreshSelection();
                        return;
                    }
                    else if (!string.IsNullOrWhiteSpace(cached.LicenseKey))
                    {
                        // This lookup needs the network too; if it fails, the catch below swallows
                        // the error and the card stays visible.
                        var info = await LicenseManager.GetLicenseInfo(cached.LicenseKey);
                        if (info != null && IsDemoPlan(NormalizePlanName(info.PlanType), NormalizePlanName(info.PlanDuration)))
                        {
                            MarkDemoAsUsed();
                            HideDemoPlanAndRefreshSelection();
                            return;
                        }
                    }
                }
            }
            catch { /* Silent catch */ }
        }

        /// <summary>
        /// Inputs must already be normalized, because the match is an ordinal substring test.
        /// Example: type "pro" with duration "10days" counts as a demo, since "10days" contains
        /// "10day".
        /// </summary>
        private static bool IsDemoPlan(string planType, string duration)
        {
            return planType.Contains("demo", StringComparison.Ordinal) ||
                   planType.Contains("trial", StringComparison.Ordinal) ||
                   planType.Contains("10day", StringComparison.Ordinal) ||
                   duration.Contains("demo", StringComparison.Ordinal) ||
                   duration.Contains("trial", StringComparison.Ordinal) ||
                   duration.Contains("10day", StringComparison.Ordinal);
        }

        /// <summary>
        /// If the demo was the current choice, selection moves to yearly so the pay button never
        /// names a hidden plan. Highlighting again refreshes the banner and button text.
        /// </summary>
        private void HideDemoPlanAndRefreshSelection()
        {
            CardDemo.Visibility = Visibility.Collapsed;
            if (_selectedPlan.Equals("demo", StringComparison.OrdinalIgnoreCase))
            {
                _selectedPlan = "yearly";
            }
            HighlightSelectedPlanCard(_selectedPlan);
        }

        private void CheckAndHandleDemoPlanVisibility()
        {
            if (HasUsedDemoAlready())
            {
                CardDemo.Visibility = Visibility.Collapsed;
                _selectedPlan = "yearly"; // fallback default
            }
            else
            {
                _selectedPlan = "demo"; // default selection for first-time users
            }
        }

        /// <summary>
        /// Checks three sources in order and returns on the first hit. A hit from the info text or
        /// the snapshot also writes the marker file, so later calls stop at the file check. Errors
        /// in each source are swallowed, so an unreadable source counts as "not used". It is called
        /// on every demo click, so it reads disk each time.
        /// </summary>
        public static bool HasUsedDemoAlready()
        {
            try
            {
                if (File.Exists(DemoUsedFile)) return true;
            }
            catch { }

            try
            {
                string info = LicenseManager.GetLicenseInfoFormatted() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    // The whole formatted text is normalized, so "demo" or "trial" anywhere in it
                    // counts, not only in a plan field.
                    string downloaded = NormalizePlanName(info);
                    if (downloaded.Contains("demo", StringComparison.Ordinal) || 
                        downloaded.Contains("trial", StringComparison.Ordinal) || 
                        downloaded.Contains("10daystrial", StringComparison.Ordinal))
                    {
                        MarkDemoAsUsed();
                        return true;
                    }
                }
            }
            catch { }

            try
            {
                var cached = SettingsWindow.LoadCachedLicenseSnapshot();
                if (cached != null)
                {
                    string cachedType = NormalizePlanName(cached.PlanType);
                    string cachedDuration = NormalizePlanName(cached.PlanDuration);
                    if (IsDemoPlan(cachedType, cachedDuration))
                    {
                        MarkDemoAsUsed();
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Null or whitespace gives an empty string, which contains none of the demo markers.
        /// Otherwise the value is trimmed and lowercased, and everything outside a-z and 0-9,
        /// including non-ASCII letters, is dropped: " Yearly-Pro " becomes "yearlypro".
        /// </summary>
        private static string NormalizePlanName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9]", "");
        }

        /// <summary>
        /// Only the file's existence matters to HasUsedDemoAlready; its contents are not read
        /// there. The folder is created first because it may not exist yet, and any failure is
        /// ignored.
        /// </summary>
        public static void MarkDemoAsUsed()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DemoUsedFile)!);
                File.WriteAllText(DemoUsedFile, "{\"used\":true}");
            }
            catch { }
        }

        /// <summary>
        /// The plan key comes from the card's Tag. Clicks where the sender is not a Border or the
        /// Tag is not a string do nothing.
        /// </summary>
        private void PlanCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is string planKey)
            {
                if (planKey.Equals("demo", StringComparison.OrdinalIgnoreCase) && HasUsedDemoAlready())
                {
                    ShowDemoAlreadyUsedMessage();
                    return;
                }
                HighlightSelectedPlanCard(planKey);
            }
        }

        private static void ShowDemoAlreadyUsedMessage()
        {
            MessageBox.Show("You have already claimed or activated the Demo Plan. " +
                            "The Demo Plan can only be used once. Please choose a paid plan.",
                            "Demo Plan Already Used", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The highlight must come first because ProceedCheckout_Click reads _selectedPlan, not
        /// this button's Tag.
        /// </summary>
        private void SelectAndPayButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string planKey)
            {
                if (planKey.Equals("demo", StringComparison.OrdinalIgnoreCase) && HasUsedDemoAlready())
                {
                    ShowDemoAlreadyUsedMessage();
                    return;
                }
                HighlightSelectedPlanCard(planKey);
                ProceedCheckout_Click(sender, e);
            }
        }

        /// <summary>
        /// Every selection path goes through here. A used demo is refused before any state changes,
        /// so the previous selection and borders stay as they were.
        /// </summary>
        private void HighlightSelectedPlanCard(string planKey)
        {
            if (planKey.Equals("demo", StringComparison.OrdinalIgnoreCase) && HasUsedDemoAlready())
            {
                ShowDemoAlreadyUsedMessage();
                return;
            }

            _selectedPlan = planKey;

            // Reset all borders
            ResetCardBorder(CardDemo, "#E2E8F0");
            ResetCardBorder(CardMonthly, "#E2E8F0");
            ResetCardBorder(CardYearly, "#E2E8F0");
            ResetCardBorder(CardLifetime, "#E2E8F0");

            // Keys are matched exactly and case-sensitively here. Any other key shows the yearly
            // card and label, but _selectedPlan keeps the key as given.
            Border activeCard = planKey switch
            {
                "demo" => CardDemo,
                "monthly" => CardMonthly,
                "lifetime" => CardLifetime,
                _ => CardYearly
            };

            activeCard.BorderBrush = new SolidColorBrush(Color.FromRgb(247, 110, 13)); // Brand Accent Orange
            activeCard.BorderThickness = new Thickness(3.0);

            string planName = planKey switch
            {
                "demo" => "Demo Plan (₹45 / 10 Days)",
                "monthly" => "Monthly Plan (₹199 / Month)",
                "lifetime" => "Lifetime Plan (₹4,999 One-Time)",
                _ => "Yearly Pro Plan (₹1,899 / Year)"
            };

            StatusBannerText.Text = $"Selected: {planName}";
            ProceedCheckoutBtn.Content = $"🔒 Pay for {planName} →";
        }

        /// <summary>
        /// A new brush is parsed on each call, so the hex must be a format BrushConverter accepts.
        /// </summary>
        private static void ResetCardBorder(Border b, string hex)
        {
            b.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom(hex);
            b.BorderThickness = new Thickness(1.5);
        }

        /// <summary>
        /// Order: email check, connectivity check, demo recheck, then the view switch and WebView
        /// start. Each early return leaves the plan view showing.
        /// </summary>
        private async void ProceedCheckout_Click(object sender, RoutedEventArgs e)
        {
            string email = BuyerEmailBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(email) || !Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
            {
                BuyerEmailBox.Focus();
                MessageBox.Show("Please enter a valid email address so your license key and payment receipt can be linked.",
                                "Email Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!await LicenseManager.IsInternetAvailable())
            {
                MessageBox.Show("No internet connection detected. Please connect to the internet to complete your purchase.",
                                "Offline", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_selectedPlan.Equals("demo", StringComparison.OrdinalIgnoreCase) && HasUsedDemoAlready())
            {
                ShowDemoAlreadyUsedMessage();
                return;
            }

            // Switch view directly to in-app checkout
            PlansSelectionView.Visibility = Visibility.Collapsed;
            InAppCheckoutContainer.Visibility = Visibility.Visible;
            CheckoutHeaderText.Text = $"Secure In-App Checkout  •  {_selectedPlan.ToUpperInvariant()} PLAN  •  {email}";

            try
            {
                // The WebView2 runtime must be ready before Source is set. Failures here, such as
                // no runtime, land in the catch, which returns to the plan view.
                await PaymentWebView.EnsureCoreWebView2Async();
                
                // Only the hardware ID goes in the URL. The email and plan are injected by script
                // once pay.php finishes loading.
                string url = $"{PaymentPageUrl}?hwid={Uri.EscapeDataString(_hwid)}";
                PaymentWebView.Source = new Uri(url);

                // Polling starts with the page, so a key issued on the server is found even if the
                // browser never shows the completion URL.
                StartBackgroundLicensePolling();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not initialize in-app payment view: {ex.Message}",
                                "WebView2 Error", MessageBoxButton.OK, MessageBoxImage.Error);
                CancelInAppCheckout_Click(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Ignores failed navigations and any page that is not https on the payment host, so key
        /// capture and script injection apply only to that site.
        /// </summary>
        private async void PaymentWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess || PaymentWebView.Source == null)
                return;

            if (!IsPaymentSiteUri(PaymentWebView.Source))
                return;

            string currentUrl = PaymentWebView.Source.ToString();

            // Check if it landed securely on the payment-complete success URL
            if (currentUrl.Contains("payment-complete.php", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(currentUrl);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                string? license = query["license"];

                if (!string.IsNullOrWhiteSpace(license))
                {
                    // Returning here skips the pay.php prefill below for the completion page.
                    await FinalizeAndActivateLicenseAsync(license);
                    return;
                }
            }

            // Check if it's the payment selection page (pay.php) to preselect the user's email and plan
            if (currentUrl.Contains("pay.php", StringComparison.OrdinalIgnoreCase))
            {
                // JSON serialization yields a quoted, escaped JavaScript string literal, so the
                // email can be embedded in the script as is.
                string savedEmail = JsonSerializer.Serialize(BuyerEmailBox.Text.Trim());
                // The key goes inside a double-quoted CSS attribute selector; single quotes are
                // stripped before that.
                string planVal = _selectedPlan.Replace("'", "");

                // The script fills the email field and selects the matching plan element if the
                // page defines selectPlan. After 350 ms it calls payNow unless the page's
                // isProcessing flag is set. Each step is skipped when the page lacks the element
                // or function.
                string jsCode = $@"
                    (function() {{
                        const emailInput = document.getElementById('email');
                        if (emailInput) emailInput.value = {savedEmail};

                        const planEl = document.querySelector('.plan[data-plan=""{planVal}""]');
                        if (planEl && typeof selectPlan === 'function') {{
                            selectPlan(planEl);
                        }}

                        setTimeout(function() {{
                            if (typeof payNow === 'function' && !isProcessing) {{
                                payNow();
                            }}
                        }}, 350);
                    }})();";

                try
                {
                    await PaymentWebView.ExecuteScriptAsync(jsCode);
                }
                catch { /* Silent fail if DOM isn't ready */ }
            }
        }

        /// <summary>
        /// Also watches source changes, which include same-document navigations, for the completion
        /// URL. If both events see the same URL, _isActivating makes the second call return while
        /// the first runs.
        /// </summary>
        private async void PaymentWebView_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (PaymentWebView.Source == null)
                return;

            if (!IsPaymentSiteUri(PaymentWebView.Source))
                return;

            string currentUrl = PaymentWebView.Source.ToString();
            if (currentUrl.Contains("payment-complete.php", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(currentUrl);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                string? license = query["license"];

                if (!string.IsNullOrWhiteSpace(license))
                {
                    await FinalizeAndActivateLicenseAsync(license);
                }
            }
        }

        /// <summary>
        /// Any earlier timer is stopped before it is replaced, so a cancel-and-retry does not leave
        /// two timers polling.
        /// </summary>
        private void StartBackgroundLicensePolling()
        {
            _backgroundPollTimer?.Stop();
            _backgroundPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _backgroundPollTimer.Tick += async (_, __) =>
            {
                // A DispatcherTimer does not wait for an async handler, so a slow poll can overlap
                // the next tick. This flag and the one in FinalizeAndActivateLicenseAsync stop a
                // second activation.
                if (_isActivating) return;
                try
                {
                    var info = await LicenseManager.PollForLicenseKey(_hwid, 1);
                    if (info != null && !string.IsNullOrWhiteSpace(info.LicenseKey))
                    {
                        await FinalizeAndActivateLicenseAsync(info.LicenseKey);
                    }
                }
                catch { /* Silent background poll */ }
            };
            _backgroundPollTimer.Start();
        }

        /// <summary>
        /// Activates online, fetches details, marks the demo if it applies, saves the snapshot,
        /// reports the key, then closes with DialogResult true. On any exception the flag resets
        /// and the key is shown so the user keeps it. The timer is not restarted, so a new attempt
        /// needs another completion URL or a fresh checkout.
        /// </summary>
        private async Task FinalizeAndActivateLicenseAsync(string licenseKey)
        {
            if (_isActivating) return;
            _isActivating = true;

            _backgroundPollTimer?.Stop();
            PollingHintText.Text = "✓ Payment verified! Activating license on this computer...";
            PollingHintText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // emerald green

            try
            {
                // 1. Activate the license online
                await LicenseManager.ActivateOnline(licenseKey);

                // 2. Get full license details to update local expiration/plan
                var licenseData = await LicenseManager.GetLicenseInfo(licenseKey);

                // 3. Update local cache
                string resolvedPlan = licenseData?.PlanType ?? _selectedPlan;
                // When server details are missing, the selected plan key stands in for both the
                // type and the duration.
                if (IsDemoPlan(NormalizePlanName(resolvedPlan), NormalizePlanName(licenseData?.PlanDuration ?? _selectedPlan)))
                {
                    MarkDemoAsUsed();
                }

                // If the server gives no expiry, one is derived from the selected key: "demo"
                // gives today plus 10 days, "monthly" today plus one month, and any other key,
                // including "lifetime", today plus one year.
                SettingsWindow.SaveCachedLicenseSnapshot(new CachedLicenseSnapshot
                {
                    LicenseKey = licenseKey,
                    PlanType = resolvedPlan,
                    PlanDuration = licenseData?.PlanDuration ?? _selectedPlan,
                    ExpiresAt = licenseData?.ExpiresAt ?? (_selectedPlan == "demo" ? DateTime.Today.AddDays(10) : _selectedPlan == "monthly" ? DateTime.Today.AddMonths(1) : DateTime.Today.AddYears(1))
                });

                MessageBox.Show(
                    $"Payment Successful & License Activated!\n\n" +
                    $"License Key: {licenseKey}\n" +
                    $"Plan: {licenseData?.PlanType ?? _selectedPlan.ToUpperInvariant()}",
                    "Upgrade Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Setting DialogResult requires the window to have been opened with ShowDialog;
                // otherwise WPF throws, and the error lands in the catch below.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _isActivating = false;
                MessageBox.Show($"Payment succeeded (Key: {licenseKey}), but local activation encountered an error:\n{ex.Message}",
                                "Activation Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only stops polling and swaps the views back. The WebView keeps its page, and
        /// _isActivating is left unchanged.
        /// </summary>
        private void CancelInAppCheckout_Click(object sender, RoutedEventArgs e)
        {
            _backgroundPollTimer?.Stop();
            InAppCheckoutContainer.Visibility = Visibility.Collapsed;
            PlansSelectionView.Visibility = Visibility.Visible;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _backgroundPollTimer?.Stop();
            Close();
        }

        /// <summary>
        /// Covers closes from the title bar, which bypass Close_Click. Closing the window does not
        /// stop a running DispatcherTimer.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _backgroundPollTimer?.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// Its host is the only host IsPaymentSiteUri accepts.
        /// </summary>
        private const string PaymentPageUrl = "https://payments.example/pay.php";

        /// <summary>
        /// Requires an absolute https URI whose host equals the payment page's host, ignoring case.
        /// Path and port are not compared, so any page on that host passes.
        /// </summary>
        private static bool IsPaymentSiteUri(Uri uri)
        {
            return uri.IsAbsoluteUri &&
                   uri.Scheme == Uri.UriSchemeHttps &&
                   string.Equals(uri.Host, new Uri(PaymentPageUrl).Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Kept under the user's roaming application data folder, so the marker outlives reinstalls
        /// of the app's own files.
        /// </summary>
        private static readonly string DemoUsedFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BillBook", "demo_used.json");
    }
}
