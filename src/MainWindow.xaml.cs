/*
 * Runs a first-run setup window: the user picks offline or online mode. Offline, business details
 * are written to a JSON file under the roaming application-data folder. Online, the user enters an
 * email, the server is asked whether that email has an account, and the user then signs in or
 * signs up through remote JSON endpoints. The lookup result, held in _emailLookupCompleted and
 * _emailExists, decides which panel is shown and whether the sign-in or create-account handler
 * proceeds. Both online paths end in CompleteOnlineSetupAsync, which merges cloud values into the
 * form, saves locally, uploads the profile, starts a background sync and opens the dashboard.
 */
using System.Text;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;

namespace Bill_Book_Auto_Calculate;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user roaming folder that holds both the business profile file and the mode file; it is
    /// created on demand before each write.
    /// </summary>
    private static readonly string AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BillBook");
    private static readonly string DataFile = Path.Combine(AppDataDirectory, "business.json");
    private static readonly string ModeFile = Path.Combine(AppDataDirectory, "mode.json");

    // API Endpoints; BILLBOOK_SERVER (an origin such as http://127.0.0.1:5080) replaces the host.
    private static readonly string AccountsHost = Environment.GetEnvironmentVariable("BILLBOOK_SERVER") ?? "https://accounts.example";
    /// <summary>
    /// Every endpoint is built from AccountsHost once, when the type is initialised, so changing
    /// the environment variable takes effect only on the next launch.
    /// </summary>
    private static readonly string GetUserInfoUrl = AccountsHost + "/api/reg/get_user_info.php";
    private static readonly string LoginUrl = AccountsHost + "/api/reg/login.php";
    private static readonly string SignupUrl = AccountsHost + "/api/reg/signup.php";
    private static readonly string SaveProfileUrl = AccountsHost + "/save_business.php";
    
    // Shared HttpClient instance
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>
    /// Set only after a lookup has returned a usable answer, and reset whenever the email text
    /// changes; sign-in and sign-up both refuse to run until it is true.
    /// </summary>
    private bool _emailLookupCompleted;
    /// <summary>
    /// Meaningful only while _emailLookupCompleted is true: true routes the user to sign-in, false
    /// routes them to account creation.
    /// </summary>
    private bool _emailExists;
    /// <summary>
    /// Guards the async void click handlers: while one is awaiting the network, another click can
    /// still reach a handler, and this flag makes that handler return at once.
    /// </summary>
    private bool _isBusy;
    private bool _isOfflineMode = true;

    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it writes into the named controls; a missing or
        // unreadable file just leaves the form empty.
        LoadLocalData();
    }

    /// <summary>
    /// Creates and configures the HttpClient with a 15-second timeout.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // A single client shared by every request; the 15-second timeout applies to each request,
        // and an expiry surfaces as TaskCanceledException in the handlers.
        return new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestHeaders =
            {
                Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") }
            }
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void SelectOffline_Click(object sender, RoutedEventArgs e)
    {
        // SaveMode updates the in-memory mode before it attempts the file write, so the mode
        // changes even if the write fails.
        _isOfflineMode = true;
        SaveMode("offline");
        ModeSelectionView.Visibility = Visibility.Collapsed;
        OnlineSetupView.Visibility = Visibility.Collapsed;
        OfflineSetupView.Visibility = Visibility.Visible;

        // Focus the first form field once the view has switched
        Dispatcher.BeginInvoke(new Action(() => BusinessName.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void SelectOnline_Click(object sender, RoutedEventArgs e)
    {
        _isOfflineMode = false;
        SaveMode("online");
        ModeSelectionView.Visibility = Visibility.Collapsed;
        OfflineSetupView.Visibility = Visibility.Collapsed;
        OnlineSetupView.Visibility = Visibility.Visible;
        OnlineEmail.Focus();
    }

    private void BackToModeSelection_Click(object sender, RoutedEventArgs e)
    {
        OfflineSetupView.Visibility = Visibility.Collapsed;
        OnlineSetupView.Visibility = Visibility.Collapsed;
        ModeSelectionView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Prefills both the offline form and the online form from the same saved profile, so switching
    /// modes shows the same values.
    /// </summary>
    private void LoadLocalData()
    {
        try
        {
            if (!File.Exists(DataFile))
            {
                return;
            }

            BusinessData? data = JsonSerializer.Deserialize<BusinessData>(File.ReadAllText(DataFile));
            if (data is null)
            {
                return;
            }

            BusinessName.Text = data.BusinessName ?? "";
            BusinessAddress.Text = data.Address ?? "";
            ContactNumber.Text = data.ContactNumber ?? "";
            Email.Text = data.Email ?? "";
            // CurrencyCode is tried first; when it is null, the stored symbol is passed instead,
            // and SelectCurrency can still match it against an item's Tag or Content.
            SelectCurrency(CurrencyBox, data.CurrencyCode ?? data.CurrencySymbol);

            OnlineEmail.Text = data.Email ?? "";
            OnlineBusinessName.Text = data.BusinessName ?? "";
            OnlineBusinessAddress.Text = data.Address ?? "";
            OnlineBusinessContact.Text = data.ContactNumber ?? "";
            SelectCurrency(OnlineCurrencyBox, data.CurrencyCode ?? data.CurrencySymbol);
        }
        catch
        {
            // A corrupt local file gives the new-user setup form.
        }
    }

    /// <summary>
    /// Selects the first item whose Tag or Content equals the value, ignoring case. A null box, a
    /// blank value or no match leaves the current selection untouched. For example, with an item
    /// whose Tag is "USD", the value "usd" selects it.
    /// </summary>
    private void SelectCurrency(ComboBox? box, string? value)
    {
        if (box is null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (!string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            box.SelectedItem = item;
            return;
        }

        // Exact, case-sensitive Tag comparison.
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag?.ToString() == value)
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// The mode file holds the chosen mode and a UTC timestamp as indented JSON; it is rewritten on
    /// every call.
    /// </summary>
    private void SaveMode(string mode)
    {
        AppMode.Current = mode;
        try
        {
            Directory.CreateDirectory(AppDataDirectory);
            File.WriteAllText(ModeFile, JsonSerializer.Serialize(new ModeData
            {
                Mode = mode,
                UpdatedAtUtc = DateTime.UtcNow
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // Ignore mode save failures so the setup process is not interrupted.
        }
    }

    /// <summary>
    /// Any edit to the email makes an earlier lookup stale, so both flags are cleared and both
    /// panels are hidden until Continue is pressed again.
    /// </summary>
    private void OnlineEmail_TextChanged(object sender, TextChangedEventArgs e)
    {
        _emailLookupCompleted = false;
        _emailExists = false;
        // The null checks matter because this handler can fire while the XAML is still loading,
        // before later-named elements have been assigned.
        if (ExistingAccountPanel is not null) ExistingAccountPanel.Visibility = Visibility.Collapsed;
        if (NewAccountPanel is not null) NewAccountPanel.Visibility = Visibility.Collapsed;
        if (OnlineStatusText is not null)
        {
            SetOnlineStatus("Enter your email, then select Continue with Email.", false);
        }
    }

    /// <summary>
    /// Looks up the email and shows either the sign-in panel or the new-account panel; any other
    /// reply leaves both panels hidden and the flags unset.
    /// </summary>
    private async void CheckEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }
        string email = OnlineEmail.Text?.Trim() ?? "";
        if (!IsValidEmail(email))
        {
            SetOnlineStatus("Enter a valid email address.", true);
            OnlineEmail.Focus();
            return;
        }

        SetBusy(true, CheckEmailButton);
        try
        {
            var result = await PostJsonAsync(GetUserInfoUrl, new { email = email });
            // An HTML error page or a malformed body comes back with IsJson false; only the HTTP
            // status can be reported in that case.
            if (!(result.IsJson && result.Json is not null))
            {
                SetOnlineStatus("The user lookup endpoint returned a non-JSON response (HTTP " + result.StatusCode + "). Check the PHP URL/server configuration.", true);
                return;
            }

            var root = result.Json.RootElement;
            bool success = GetBool(root, "success");
            // An account counts as found only when "success" is true and a "user" member is
            // present; the member's contents are not checked here.
            bool userFound = success && TryGetProperty(root, "user", out var user);

            if (userFound)
            {
                _emailExists = true;
                _emailLookupCompleted = true;
                ExistingAccountPanel.Visibility = Visibility.Visible;
                NewAccountPanel.Visibility = Visibility.Collapsed;
                SetOnlineStatus("Account found. Enter your password to sign in.", false);
                OnlinePassword.Focus();
                return;
            }

            string msg = GetString(root, "message", "");
            // A missing account is recognised from the server's message text, so a message worded
            // differently ends up in the generic error branch below.
            if (msg.Contains("user not found", StringComparison.OrdinalIgnoreCase) || msg.Contains("no user found", StringComparison.OrdinalIgnoreCase))
            {
                _emailExists = false;
                _emailLookupCompleted = true;
                ExistingAccountPanel.Visibility = Visibility.Collapsed;
                NewAccountPanel.Visibility = Visibility.Visible;
                SetOnlineStatus("No account was found for this email. Complete the form to create one.", false);
                return;
            }

            // If the server sent no message, the HTTP status is shown instead, e.g. "(HTTP 500)".
            SetOnlineStatus(string.IsNullOrWhiteSpace(msg) ? "The server could not check this email (HTTP " + result.StatusCode + "). Please try again." : msg, true);
        }
        catch (TaskCanceledException)
        {
            SetOnlineStatus("The server took too long to respond. Your local data is safe; please try again.", true);
        }
        catch (HttpRequestException)
        {
            SetOnlineStatus("Internet connection unavailable. Your local data is safe. Connect to the internet and try again.", true);
        }
        catch (Exception ex)
        {
            SetOnlineStatus("Could not check the email: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false, CheckEmailButton);
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }
        string email = OnlineEmail.Text?.Trim() ?? "";
        string password = OnlinePassword.Password ?? "";

        // Sign-in is allowed only after a lookup has confirmed that the account exists.
        if (!_emailLookupCompleted || !_emailExists)
        {
            SetOnlineStatus("Check the email address first.", true);
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            SetOnlineStatus("Enter your password.", true);
            OnlinePassword.Focus();
            return;
        }

        SetBusy(true, SignInButton);
        try
        {
            // The device id and name go with the credentials so the server can associate the login
            // with this machine.
            var payload = new { email, password, device_id = GetDeviceId(), device_name = GetDeviceName() };
            var result = await PostJsonAsync(LoginUrl, payload);
            if (!(result.IsJson && result.Json is not null))
            {
                SetOnlineStatus("Login endpoint returned HTML or invalid JSON (HTTP " + result.StatusCode + "). Check api/reg/login.php.", true);
                return;
            }

            var root = result.Json.RootElement;
            if (!GetBool(root, "success"))
            {
                SetOnlineStatus(GetString(root, "message", "Sign in failed. Check your email and password."), true);
                return;
            }

            // Reads user.localId from the reply; if either level is missing, an empty string is
            // passed on and stored as the local id.
            string localId = GetNestedString(root, "user", "localId");
            // This call is inside the try, so any failure in the setup step, including a local
            // file write error, is shown as "Sign in failed: …".
            await CompleteOnlineSetupAsync(email, localId, false);
        }
        catch (TaskCanceledException)
        {
            SetOnlineStatus("Login timed out. Your local data is safe; please try again.", true);
        }
        catch (HttpRequestException)
        {
            SetOnlineStatus("Could not connect to the login server. Your local data is safe.", true);
        }
        catch (Exception ex)
        {
            SetOnlineStatus("Sign in failed: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false, SignInButton);
        }
    }

    private async void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }
        string email = OnlineEmail.Text?.Trim() ?? "";
        string name = OnlineName.Text?.Trim() ?? "";
        string password = CreatePassword.Password ?? "";

        // Creation requires a completed lookup that found no account; the checks below then run in
        // field order and stop at the first failing field.
        if (!_emailLookupCompleted || _emailExists)
        {
            SetOnlineStatus("Check an unused email address before creating an account.", true);
            return;
        }
        if (!IsValidEmail(email))
        {
            SetOnlineStatus("Enter a valid email address.", true);
            return;
        }
        if (name.Length < 2)
        {
            SetOnlineStatus("Enter your full name (at least 2 characters).", true);
            OnlineName.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(OnlineBusinessName.Text))
        {
            SetOnlineStatus("Enter your business name.", true);
            OnlineBusinessName.Focus();
            return;
        }
        // The only password rule enforced on the client side is a length of at least 8 characters.
        if (password.Length < 8)
        {
            SetOnlineStatus("Use a password with at least 8 characters.", true);
            CreatePassword.Focus();
            return;
        }

        SetBusy(true, CreateAccountButton);
        try
        {
            // Field names here follow the signup endpoint's JSON keys, and the currency sent is
            // the selected item's Tag, or "INR" if nothing is selected.
            var payload = new
            {
                fullName = name,
                email,
                password,
                phone = OnlinePhone.Text?.Trim() ?? string.Empty,
                provider = "email",
                plan = "free",
                device_id = GetDeviceId(),
                device_name = GetDeviceName(),
                business_name = OnlineBusinessName.Text?.Trim() ?? string.Empty,
                business_address = OnlineBusinessAddress.Text?.Trim() ?? string.Empty,
                business_contact = OnlineBusinessContact.Text?.Trim() ?? string.Empty,
                currency = GetSelectedCurrencyCode(OnlineCurrencyBox)
            };

            var result = await PostJsonAsync(SignupUrl, payload);
            if (!(result.IsJson && result.Json is not null))
            {
                SetOnlineStatus("Signup endpoint returned HTML or invalid JSON (HTTP " + result.StatusCode + "). Check api/reg/signup.php.", true);
                return;
            }

            var root = result.Json.RootElement;
            if (!GetBool(root, "success"))
            {
                string msg = GetString(root, "message", "Account creation failed.");
                // If the server reports the email as already registered, the state is switched as
                // though the lookup had found the account, so the user can sign in without looking
                // the email up again.
                if (msg.Contains("already registered", StringComparison.OrdinalIgnoreCase))
                {
                    _emailExists = true;
                    _emailLookupCompleted = true;
                    NewAccountPanel.Visibility = Visibility.Collapsed;
                    ExistingAccountPanel.Visibility = Visibility.Visible;
                    SetOnlineStatus("This email is already registered. Sign in with your password instead.", true);
                    return;
                }
                SetOnlineStatus(msg, true);
                return;
            }

            string localId = GetNestedString(root, "user", "localId");
            await CompleteOnlineSetupAsync(email, localId, true);
        }
        catch (TaskCanceledException)
        {
            SetOnlineStatus("Signup timed out. Your local data is safe; please try again.", true);
        }
        catch (HttpRequestException)
        {
            SetOnlineStatus("Could not connect to the signup server. Your local data is safe.", true);
        }
        catch (Exception ex)
        {
            SetOnlineStatus("Account creation failed: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false, CreateAccountButton);
        }
    }

    /// <summary>
    /// Merges any cloud profile values into the form values, saves the profile locally, then
    /// uploads it. It then starts a sync in the background and replaces this window with the
    /// dashboard. The created flag skips the cloud fetch for a new account, since that account's
    /// details came from this form.
    /// </summary>
    private async Task CompleteOnlineSetupAsync(string email, string localId, bool created)
    {
        // Cleared before anything else so that data cached for a previous identity cannot reach
        // the sync started below.
        CloudSyncService.ClearCache(); // Clear stale cache from previous identity
        string bName = OnlineBusinessName.Text?.Trim() ?? string.Empty;
        string bAddress = OnlineBusinessAddress.Text?.Trim() ?? string.Empty;
        string bContact = OnlineBusinessContact.Text?.Trim() ?? string.Empty;
        string currencyCode = GetSelectedCurrencyCode(OnlineCurrencyBox);
        string currencySymbol = GetSelectedCurrencySymbol(OnlineCurrencyBox);
        string currencyName = (OnlineCurrencyBox?.SelectedItem as ComboBoxItem)?.Content?.ToString()!;

        // ── SYNC FROM CLOUD ON LOGIN ──────────────────────────────────────────
        // If this is an existing login (not a new account), fetch the user's
        // business details from the cloud database and populate the form fields.
        // This ensures that when the user logs back in on a new device, their
        // saved business name, address, contact, and currency are already filled in.
        if (!created)
        {
            try
            {
                var getResult = await PostJsonAsync(GetUserInfoUrl, new { email });
                if (getResult.IsJson && getResult.Json is not null)
                {
                    var getRoot = getResult.Json.RootElement;
                    if (GetBool(getRoot, "success") && TryGetProperty(getRoot, "user", out var cloudUser))
                    {
                        // Only overwrite form fields if the cloud has non-empty, non-default values.
                        // This preserves any data the user may have typed locally before logging in.
                        string cloudBizName    = GetString(cloudUser, "business_name", "");
                        string cloudBizAddress = GetString(cloudUser, "business_address", "");
                        string cloudBizContact = GetString(cloudUser, "business_contact", "");
                        string cloudCurrency   = GetString(cloudUser, "currency", "");

                        // Cloud values replace the form values only when they are not blank and
                        // not one of the placeholder strings; the form value is kept otherwise.
                        if (!string.IsNullOrWhiteSpace(cloudBizName)    && cloudBizName    != "Your Company") bName    = cloudBizName;
                        if (!string.IsNullOrWhiteSpace(cloudBizAddress) && cloudBizAddress != "Your Address")  bAddress = cloudBizAddress;
                        if (!string.IsNullOrWhiteSpace(cloudBizContact) && cloudBizContact != "Your Contact")  bContact = cloudBizContact;

                        // The cloud sends the stored currency code (sign-up sends a code), which
                        // selects its item in the online box; anything else is taken as a symbol.
                        if (!string.IsNullOrWhiteSpace(cloudCurrency))
                        {
                            SelectCurrency(OnlineCurrencyBox, cloudCurrency);
                            // If SelectCurrency found no item, the selection is unchanged and its
                            // code will not match, so the value falls to the symbol branch. For
                            // example, "usd" matches the Tag "USD" and takes the box's values,
                            // while "$" with no matching item becomes symbol "$" and code "USD".
                            if (string.Equals(GetSelectedCurrencyCode(OnlineCurrencyBox), cloudCurrency, StringComparison.OrdinalIgnoreCase))
                            {
                                currencyCode   = GetSelectedCurrencyCode(OnlineCurrencyBox);
                                currencySymbol = GetSelectedCurrencySymbol(OnlineCurrencyBox);
                                currencyName   = (OnlineCurrencyBox?.SelectedItem as ComboBoxItem)?.Content?.ToString()!;
                            }
                            else
                            {
                                currencySymbol = cloudCurrency;
                                // An unrecognised symbol maps to "INR" in SymbolToCurrencyCode.
                                currencyCode   = SymbolToCurrencyCode(currencySymbol);
                            }
                        }
                    }
                }
            }
            catch
            {
                // If the business fetch fails, silently fall back to
                // the values already in the form fields.
            }
        }

        // Save business data locally using the (now cloud-synced) values
        BusinessData userData = new()
        {
            BusinessName   = string.IsNullOrWhiteSpace(bName) ? (BusinessName.Text?.Trim() ?? "") : bName,
            Address        = bAddress,
            ContactNumber  = bContact,
            Email          = email,
            CurrencyName   = currencyName,
            CurrencySymbol = currencySymbol,
            CurrencyCode   = currencyCode,
            LocalId        = localId
        };
        // The local save is not wrapped in its own try, so a write failure stops setup here and is
        // reported by the calling handler.
        SaveBusinessLocally(userData);
        SaveMode("online");
        SetOnlineStatus(created
            ? "Account created. Business details saved on this computer."
            : "Signed in. Business details loaded and saved on this computer.", false);

        // Attempt to sync the business profile to our custom API
        bool uploaded = await TryUploadBusinessAsync(userData);
        // A failed upload does not block setup: the profile is already saved locally and the
        // dashboard still opens.
        if (!uploaded)
        {
            SetOnlineStatus("Signed in successfully. Local data is safe; cloud business sync is pending because the save endpoint did not return valid success JSON.", false);
        }

        // Launch background cloud sync in a fresh Task.Run so the UI thread
        // is NOT blocked while we call FetchUserAndLicenseOnlineAsync and
        // FetchAndSyncRemoteBillsAsync, which are pure network operations.
        _ = Task.Run(async () =>
        {
            await CloudSyncService.FetchUserAndLicenseOnlineAsync();
            await CloudSyncService.FetchAndSyncRemoteBillsAsync();
        });

        OpenDashboard();
    }

    /// <summary>
    /// Succeeds only for a JSON body with a 2xx status that has either "success": true or "status":
    /// "success" (case-insensitive). For example, 201 with {"status":"Success"} returns true. Any
    /// exception, including a timeout, returns false.
    /// </summary>
    private async Task<bool> TryUploadBusinessAsync(BusinessData data)
    {
        try
        {
            var payload = new
            {
                email = data.Email,
                localId = data.LocalId,
                device_id = GetDeviceId(),
                device_name = GetDeviceName(),
                businessName = data.BusinessName,
                businessAddress = data.Address,
                businessContact = data.ContactNumber,
                currency = data.CurrencyCode,
                currencySymbol = data.CurrencySymbol
            };
            var result = await PostJsonAsync(SaveProfileUrl, payload);
            if (!(result.IsJson && result.Json is not null) || result.StatusCode < 200 || result.StatusCode >= 300)
            {
                return false;
            }
            var root = result.Json.RootElement;
            return GetBool(root, "success") || string.Equals(GetString(root, "status", ""), "success", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Offline save: only the business name is required, and the profile is written without any
    /// network call.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(BusinessName.Text))
        {
            SetStatus("Please enter your business name.", true);
            BusinessName.Focus();
            return;
        }
        var selectedCurrency = CurrencyBox?.SelectedItem as ComboBoxItem;
        BusinessData data = new()
        {
            BusinessName = BusinessName.Text.Trim(),
            Address = BusinessAddress.Text?.Trim() ?? "",
            ContactNumber = ContactNumber.Text?.Trim() ?? "",
            Email = Email.Text?.Trim() ?? "",
            CurrencyName = selectedCurrency?.Content?.ToString()!,
            CurrencySymbol = selectedCurrency?.Tag?.ToString()!,
            CurrencyCode = SymbolToCurrencyCode(selectedCurrency?.Tag?.ToString()!)
        };
        SaveBusinessLocally(data);
        SaveMode("offline");
        SetStatus("Saved locally ✔", false);
        // The short delay leaves the confirmation visible before this window closes.
        await Task.Delay(200);
        OpenDashboard();
    }

    /// <summary>
    /// Overwrites the whole profile file with indented JSON; write exceptions propagate to the
    /// caller.
    /// </summary>
    private static void SaveBusinessLocally(BusinessData data)
    {
        Directory.CreateDirectory(AppDataDirectory);
        File.WriteAllText(DataFile, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void OpenDashboard()
    {
        var dashboard = new Dashboard();
        if (Application.Current is not null)
        {
            // Making the dashboard the application's main window before Close means that closing
            // this window is not treated as closing the main window.
            Application.Current.MainWindow = dashboard;
        }
        dashboard.Show();
        Close();
    }

    /// <summary>
    /// Non-success HTTP statuses do not throw: the status is always returned, so callers can report
    /// it. Network failures and timeouts propagate as exceptions.
    /// </summary>
    private async Task<ApiResult> PostJsonAsync(string url, object payload)
    {
        using StringContent content = new(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync(url, content);
        // A leading byte-order mark or whitespace would make the brace check below fail on
        // otherwise valid JSON, so both are stripped first.
        string body = (await response.Content.ReadAsStringAsync()).TrimStart('\uFEFF',' ','\t','\r','\n');
        if (body.StartsWith("{") || body.StartsWith("["))
        {
            // A body that starts like JSON but fails to parse is reported the same way as a
            // non-JSON body.
            try { return new ApiResult((int)response.StatusCode, true, JsonDocument.Parse(body)); }
            catch (JsonException) { }
        }
        return new ApiResult((int)response.StatusCode, false, null);
    }

    /// <summary>
    /// Returns false rather than throwing when the element is not an object, so lookups on arrays,
    /// strings or a default element are harmless.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value))
        {
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Accepts a JSON true or a string that bool.TryParse reads as true: "true" and "True" both
    /// count, while 1 or "yes" do not.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
        => TryGetProperty(element, name, out var value) && (value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out bool result) && result));

    /// <summary>
    /// Only string values are read; a number or null under that name gives the fallback.
    /// </summary>
    private static string GetString(JsonElement element, string name, string fallback = "")
        => TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    private static string GetNestedString(JsonElement root, string parent, string name)
        => TryGetProperty(root, parent, out var child) ? GetString(child, name) : string.Empty;

    private static bool IsValidEmail(string email)
        => Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");

    /// <summary>
    /// The selected item's Tag is treated as the currency code; with no selection, "INR" is
    /// returned.
    /// </summary>
    private static string GetSelectedCurrencyCode(ComboBox? box)
        => (box?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "INR";

    private static string GetSelectedCurrencySymbol(ComboBox? box)
    {
        string code = GetSelectedCurrencyCode(box);
        // Codes outside the five listed fall back to the rupee symbol, the same as "INR".
        return code switch
        {
            "INR" => "₹",
            "USD" => "$",
            "EUR" => "€",
            "GBP" => "£",
            "AED" => "د.إ",
            _ => "₹"
        };
    }

    private static string SymbolToCurrencyCode(string symbol)
        => symbol switch { "₹" => "INR", "$" => "USD", "€" => "EUR", "£" => "GBP", "د.إ" => "AED", _ => "INR" };

    /// <summary>
    /// Derives a stable id for this machine and user without storing anything. SHA-256 gives 32
    /// bytes; BitConverter writes them as 95 characters of hex pairs joined by dashes; removing the
    /// dashes leaves 64 hex digits, and the first 40 are kept.
    /// </summary>
    private string GetDeviceId()
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
        return BitConverter.ToString(hash).Replace("-", "").Substring(0, 40);
    }

    private string GetDeviceName()
    {
        return Environment.MachineName;
    }

    /// <summary>
    /// All three online action buttons are toggled together, whichever one started the request.
    /// </summary>
    private void SetBusy(bool busy, Button? button)
    {
        _isBusy = busy;
        if (button is not null) button.IsEnabled = !busy;
        if (CheckEmailButton is not null) CheckEmailButton.IsEnabled = !busy;
        if (SignInButton is not null) SignInButton.IsEnabled = !busy;
        if (CreateAccountButton is not null) CreateAccountButton.IsEnabled = !busy;
    }

    private void SetOnlineStatus(string message, bool isError)
    {
        if (OnlineStatusText is null || OnlineStatusContainer is null) return;
        OnlineStatusText.Text = message;
        // One pair of text and background brushes is used for errors and a neutral pair for
        // everything else.
        OnlineStatusText.Foreground = new SolidColorBrush(isError ? Color.FromRgb(220, 38, 38) : Color.FromRgb(71, 85, 105));
        OnlineStatusContainer.Background = new SolidColorBrush(isError ? Color.FromRgb(254, 226, 226) : Color.FromRgb(241, 245, 249));
    }

    /// <summary>
    /// Offline counterpart of SetOnlineStatus; non-error messages use a separate success pair of
    /// colours.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        if (StatusText is null || OfflineStatusContainer is null)
        {
            return;
        }

        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(isError ? Color.FromRgb(220, 38, 38) : Color.FromRgb(22, 163, 74));
        OfflineStatusContainer.Background = new SolidColorBrush(isError ? Color.FromRgb(254, 226, 226) : Color.FromRgb(220, 252, 231));
    }

    /// <summary>
    /// Clears the password, name and phone fields and the lookup state, but keeps the email and
    /// business fields, so the user can run the email check again.
    /// </summary>
    private void ResetOnlineFlow_Click(object sender, RoutedEventArgs e)
    {
        OnlinePassword?.Clear();
        CreatePassword?.Clear();
        OnlinePhone?.Clear();
        OnlineName?.Clear();
        if (ExistingAccountPanel is not null) ExistingAccountPanel.Visibility = Visibility.Collapsed;
        if (NewAccountPanel is not null) NewAccountPanel.Visibility = Visibility.Collapsed;
        _emailLookupCompleted = false;
        _emailExists = false;
        SetOnlineStatus("Enter your email address to continue.", false);
    }

}
