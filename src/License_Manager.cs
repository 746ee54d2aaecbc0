/*
 * Defines the data records the app binds to and stores, and a static licence manager that
 * activates, checks and keeps a licence tied to this machine. The record types carry display
 * brushes worked out from their status strings on every read. ActivateOnline posts the key and a
 * hardware id to a server and, on a "success" reply, writes a LicenseData record encrypted for the
 * current Windows user; the other local checks decrypt and read that file back. GetHardwareId
 * hashes the machine GUID, so the id saved at activation can be compared with the live one later.
 * Network helpers return null or false on any failure instead of throwing, and activation steps
 * are appended to a text log.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Media;

namespace Bill_Book_Auto_Calculate
{
    #region Models
    /// <summary>
    /// Four display strings default to empty so bindings never see null; the accent brush defaults
    /// to Orange.
    /// </summary>
    public class KpiItem
    {
        public string Title { get; set; } = "";
        public string Value { get; set; } = "";
        public string Sub { get; set; } = "";
        public string Icon { get; set; } = "";
        public Brush Accent { get; set; } = Brushes.Orange;
    }

    /// <summary>
    /// The balance fields are plain stored values with no computation here, so whatever fills them
    /// must keep CurrentBalance in step with OpeningBalance, TotalIn and TotalOut.
    /// </summary>
    public class LedgerAccount
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "Cash";
        public decimal OpeningBalance { get; set; }
        public decimal TotalIn { get; set; }
        public decimal TotalOut { get; set; }
        public decimal CurrentBalance { get; set; }
        public string DisplayName { get; set; } = "";
    }

    /// <summary>
    /// FlowType decides every computed member, and each comparison ignores case. For example,
    /// FlowType "income" with Amount 500 gives CreditIn 500 and DebitOut 0.
    /// </summary>
    public class CashbookEntry
    {
        public string EntryId { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Today;
        public string AccountId { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string FlowType { get; set; } = "Income";
        public string Category { get; set; } = "";
        public string PartyName { get; set; } = "";
        public decimal Amount { get; set; }
        public string Notes { get; set; } = "";
        public decimal RunningBalance { get; set; }
        public bool IsSystemGenerated { get; set; }
        public decimal CreditIn => FlowType.Equals("Income", StringComparison.OrdinalIgnoreCase) ? Amount : 0;
        /// <summary>
        /// A FlowType that is neither "Income" nor "Expense" gives 0 for both CreditIn and
        /// DebitOut.
        /// </summary>
        public decimal DebitOut => FlowType.Equals("Expense", StringComparison.OrdinalIgnoreCase) ? Amount : 0;
        /// <summary>
        /// Any value other than Income, including "Expense" or an unknown word, is labelled as a
        /// debit.
        /// </summary>
        public string FlowLabel => FlowType.Equals("Income", StringComparison.OrdinalIgnoreCase) ? "CREDIT (IN)" : "DEBIT (OUT)";
        // The badge brushes are display only; System.Text.Json cannot write a Brush.
        [JsonIgnore]
        public Brush BadgeBg => FlowType.Equals("Income", StringComparison.OrdinalIgnoreCase) ? new SolidColorBrush(Color.FromRgb(236, 253, 245)) : new SolidColorBrush(Color.FromRgb(254, 242, 242));
        [JsonIgnore]
        public Brush BadgeColor => FlowType.Equals("Income", StringComparison.OrdinalIgnoreCase) ? new SolidColorBrush(Color.FromRgb(4, 120, 87)) : new SolidColorBrush(Color.FromRgb(220, 38, 38));
    }

    /// <summary>
    /// The brush properties below compare strings exactly and case-sensitively, and each read
    /// builds a new brush object.
    /// </summary>
    public class LedgerEntry
    {
        public DateTime Date { get; set; }
        public string TransactionType { get; set; } = "";
        public string ReferenceNumber { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Balance { get; set; }
        public string PaymentStatus { get; set; } = "";
        /// <summary>
        /// Only the three listed type names get their own pair of brushes; anything else, such as
        /// "invoice" in lower case, takes the last arm.
        /// </summary>
        public Brush TypeBg => TransactionType switch
        {
            "Invoice" => new SolidColorBrush(Color.FromRgb(255, 247, 237)),
            "Payment" => new SolidColorBrush(Color.FromRgb(236, 253, 245)),
            "Income (Credit)" => new SolidColorBrush(Color.FromRgb(239, 246, 255)),
            _ => new SolidColorBrush(Color.FromRgb(254, 242, 242))
        };
        public Brush TypeColor => TransactionType switch
        {
            "Invoice" => new SolidColorBrush(Color.FromRgb(194, 65, 12)),
            "Payment" => new SolidColorBrush(Color.FromRgb(4, 120, 87)),
            "Income (Credit)" => new SolidColorBrush(Color.FromRgb(29, 78, 216)),
            _ => new SolidColorBrush(Color.FromRgb(185, 28, 28))
        };
        /// <summary>
        /// "Paid" and "Received" share one pair of brushes; an empty or unknown status takes the
        /// neutral default arm.
        /// </summary>
        public Brush StatusBg => PaymentStatus switch
        {
            "Paid" or "Received" => new SolidColorBrush(Color.FromRgb(236, 253, 245)),
            "Partial" => new SolidColorBrush(Color.FromRgb(254, 249, 195)),
            "Pending" => new SolidColorBrush(Color.FromRgb(255, 247, 237)),
            _ => new SolidColorBrush(Color.FromRgb(241, 245, 249))
        };
        public Brush StatusColor => PaymentStatus switch
        {
            "Paid" or "Received" => new SolidColorBrush(Color.FromRgb(4, 120, 87)),
            "Partial" => new SolidColorBrush(Color.FromRgb(161, 98, 7)),
            "Pending" => new SolidColorBrush(Color.FromRgb(194, 65, 12)),
            _ => new SolidColorBrush(Color.FromRgb(71, 85, 105))
        };
    }

    /// <summary>
    /// All totals are filled in by the caller, and CollectedPct is a double while the money fields
    /// are decimal.
    /// </summary>
    public class CustomerBalance
    {
        public string CustomerName { get; set; } = "";
        public int TotalInvoices { get; set; }
        public decimal TotalSales { get; set; }
        public decimal TotalPayments { get; set; }
        public decimal OutstandingBalance { get; set; }
        public string Status { get; set; } = "";
        public double CollectedPct { get; set; }
        public DateTime LastTransaction { get; set; }
        /// <summary>
        /// Any Status other than "Paid" or "Partial", including an empty one, gets the same brush
        /// as an unpaid balance.
        /// </summary>
        public Brush StatusBg => Status switch
        {
            "Paid" => new SolidColorBrush(Color.FromRgb(236, 253, 245)),
            "Partial" => new SolidColorBrush(Color.FromRgb(254, 249, 195)),
            _ => new SolidColorBrush(Color.FromRgb(254, 242, 242))
        };
        public Brush StatusColor => Status switch
        {
            "Paid" => new SolidColorBrush(Color.FromRgb(4, 120, 87)),
            "Partial" => new SolidColorBrush(Color.FromRgb(161, 98, 7)),
            _ => new SolidColorBrush(Color.FromRgb(220, 38, 38))
        };
    }

    public class PaymentData
    {
        public string PaymentId { get; set; } = "";
        public DateTime PaymentDate { get; set; }
        public string CustomerName { get; set; } = "";
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string ReferenceNumber { get; set; } = "";
        public string Notes { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
    }

    /// <summary>
    /// Used both for the encrypted local file and for licences built from server replies; every
    /// path in this file stores its dates in UTC.
    /// </summary>
    public class LicenseData
    {
        public string LicenseKey { get; set; }
        public string Email { get; set; }
        public string PlanType { get; set; }
        public string PlanDuration { get; set; }
        public DateTime ActivatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string HardwareId { get; set; }
        public bool IsUsed { get; set; }
    }

    /// <summary>
    /// ExpiresAt is kept as raw text, not as a DateTime.
    /// </summary>
    public class ApiResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public string ExpiresAt { get; set; }
        public LicenseData License { get; set; }
    }
    #endregion

    #region LicenseManager
    /// <summary>
    /// Holds no cached state: every local check reads and decrypts the licence file again, so a
    /// save or delete is seen at once.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Resolves to BillBook\license.dat under the roaming application data folder; SaveLicense
        /// creates the folder when it does not exist.
        /// </summary>
        private static readonly string LicenseFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BillBook", "license.dat");

        /// <summary>
        /// Activation is a JSON POST; the other three endpoints are called with GET and
        /// query-string parameters.
        /// </summary>
        private const string ActivationUrl = "https://licensing.example/activate.php";
        private const string LicenseInfoUrl = "https://licensing.example/license-info.php";
        private const string GetByHwidUrl = "https://licensing.example/get-license-by-hwid.php";
        private const string ValidateUrl = "https://licensing.example/validate.php";

        /// <summary>
        /// Both conditions must hold: the stored expiry has not passed and the stored hardware id
        /// equals the one computed now. A missing file, a file that cannot be decrypted and bad
        /// JSON all give false.
        /// </summary>
        public static bool HasValidLicense()
        {
            if (!File.Exists(LicenseFile)) return false;
            try
            {
                var license = LoadLicense();
                return license.ExpiresAt >= DateTime.UtcNow && license.HardwareId == GetHardwareId();
            }
            catch { return false; }
        }

        /// <summary>
        /// Treats a missing or unreadable file as expired and, unlike HasValidLicense, does not
        /// compare hardware ids.
        /// </summary>
        public static bool IsLicenseExpired()
        {
            if (!File.Exists(LicenseFile)) return true;
            try
            {
                var license = LoadLicense();
                return license.ExpiresAt < DateTime.UtcNow;
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns true only for a readable licence whose PlanDuration is exactly "demo" and whose
        /// expiry has passed; a missing or unreadable file gives false.
        /// </summary>
        public static bool IsDemoExpired()
        {
            if (!File.Exists(LicenseFile)) return false;
            try
            {
                var license = LoadLicense();
                return license.PlanDuration == "demo" && license.ExpiresAt < DateTime.UtcNow;
            }
            catch { return false; }
        }

        /// <summary>
        /// A valid local licence grants access without a network; otherwise access depends only on
        /// whether the network check succeeds.
        /// </summary>
        public static async Task<bool> CanAccessAppAsync()
        {
            if (HasValidLicense())
                return true;
            return await IsInternetAvailable();
        }

        /// <summary>
        /// Uses a 5-second timeout; a timeout, an exception or a non-success status code all give
        /// false.
        /// </summary>
        public static async Task<bool> IsInternetAvailable()
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var response = await client.GetAsync("https://www.google.com");
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sends the key, this machine's hardware id and a platform tag, then branches on the
        /// reply's "status" string. Only "success" writes the local file; every other status, bad
        /// JSON or network error logs a message and returns false, leaving any existing file
        /// untouched.
        /// </summary>
        public static async Task<bool> ActivateOnline(string licenseKey)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

                var requestData = new
                {
                    license_key = licenseKey,
                    hardware_id = GetHardwareId(),
                    platform = "desktop"
                };

                var json = JsonSerializer.Serialize(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(ActivationUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // The raw reply is logged before any parsing, so even replies that later fail to
                // parse are recorded.
                SaveError($"Activation Response: {responseString}");

                if (string.IsNullOrWhiteSpace(responseString))
                {
                    SaveError("Empty response from server");
                    return false;
                }

                // A body that is not valid JSON throws JsonException, which the matching catch
                // below logs.
                using var doc = JsonDocument.Parse(responseString);
                var root = doc.RootElement;

                if (!root.TryGetProperty("status", out var statusProp))
                {
                    SaveError("No status field in response");
                    return false;
                }

                // A status that is not a JSON string makes GetString throw; the general catch at
                // the end handles that.
                var status = statusProp.GetString() ?? "";

                switch (status)
                {
                    case "invalid_key":
                        SaveError("Invalid license key");
                        return false;
                    case "used_on_another_device":
                        SaveError("License already activated on another device");
                        return false;
                    case "hwid_mismatch":
                        SaveError("Hardware ID mismatch - license reserved for another device");
                        return false;
                    case "expired":
                        SaveError("License has expired");
                        return false;
                    case "invalid_request":
                        SaveError("Invalid request: " + GetJsonProperty(root, "message"));
                        return false;
                    case "error":
                        SaveError("Server error: " + GetJsonProperty(root, "message"));
                        return false;
                    case "success":
                        if (!root.TryGetProperty("expires_at", out var expiresProp))
                        {
                            SaveError("No expires_at field in response");
                            return false;
                        }

                        var expiresStr = expiresProp.GetString();
                        if (string.IsNullOrEmpty(expiresStr))
                        {
                            SaveError("Empty expires_at value");
                            return false;
                        }

                        DateTime expires;
                        try
                        {
                            // A timestamp with no offset is read as local time and shifted by this
                            // machine's UTC offset; one with an offset is converted to UTC.
                            expires = DateTime.Parse(expiresStr).ToUniversalTime();
                        }
                        catch (Exception ex)
                        {
                            SaveError($"Failed to parse expires_at: {ex.Message}");
                            return false;
                        }

                        // A missing email stays null, while missing plan fields default to "basic"
                        // and "month". A field that is present but holds JSON null yields null.
                        string email = root.TryGetProperty("email", out var emailProp) ? emailProp.GetString() : null;
                        string planType = root.TryGetProperty("plan_type", out var planProp) ? planProp.GetString() : "basic";
                        string planDuration = root.TryGetProperty("plan_duration", out var durationProp) ? durationProp.GetString() : "month";

                        // The hardware id is computed again at save time, and HasValidLicense
                        // later compares against this stored value.
                        SaveLicense(new LicenseData
                        {
                            LicenseKey = licenseKey,
                            Email = email,
                            PlanType = planType,
                            PlanDuration = planDuration,
                            ActivatedAt = DateTime.UtcNow,
                            ExpiresAt = expires,
                            HardwareId = GetHardwareId(),
                            IsUsed = true
                        });

                        SaveError("License activated and saved successfully");
                        return true;
                    default:
                        SaveError($"Unknown status: {status}");
                        return false;
                }
            }
            catch (HttpRequestException ex)
            {
                SaveError($"Network error: {ex.Message}");
                return false;
            }
            catch (JsonException ex)
            {
                SaveError($"JSON parsing error: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                SaveError($"Unexpected error: {ex.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Looks up a key on the server without touching the local file. Returns null for a
        /// non-success status, a reply without "license_key", or any exception.
        /// </summary>
        public static async Task<LicenseData> GetLicenseInfo(string licenseKey)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var url = $"{LicenseInfoUrl}?key={licenseKey}";

                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                    return null;

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("license_key", out _))
                {
                    return new LicenseData
                    {
                        LicenseKey = GetJsonProperty(root, "license_key"),
                        Email = GetJsonProperty(root, "email"),
                        PlanType = GetJsonProperty(root, "plan_type"),
                        PlanDuration = GetJsonProperty(root, "plan_duration"),
                        ActivatedAt = ParseDateTime(GetJsonProperty(root, "activated_at")),
                        ExpiresAt = ParseDateTime(GetJsonProperty(root, "expires_at")),
                        HardwareId = GetJsonProperty(root, "hardware_id"),
                        IsUsed = GetJsonProperty(root, "is_used") == "1"
                    };
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries up to maxAttempts times, each with a fresh client and a 10-second timeout. With
        /// the default of 10, the worst case is about 10 × (10 s + 2 s) = 120 s. A maxAttempts of 0
        /// or less returns null at once.
        /// </summary>
        public static async Task<LicenseData> PollForLicenseKey(string hwid, int maxAttempts = 10)
        {
            for (int i = 0; i < maxAttempts; i++)
            {
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    var url = $"{GetByHwidUrl}?hwid={Uri.EscapeDataString(hwid)}&platform=desktop";

                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;

                        // "success" must be a JSON boolean; any other kind makes GetBoolean throw,
                        // and that attempt counts as a failure.
                        if (root.TryGetProperty("success", out var success) && success.GetBoolean() &&
                            root.TryGetProperty("license", out var license))
                        {
                            return new LicenseData
                            {
                                LicenseKey = GetJsonProperty(license, "license_key"),
                                Email = GetJsonProperty(license, "email"),
                                PlanType = GetJsonProperty(license, "plan_type"),
                                PlanDuration = GetJsonProperty(license, "plan_duration"),
                                ActivatedAt = ParseDateTime(GetJsonProperty(license, "activated_at")),
                                ExpiresAt = ParseDateTime(GetJsonProperty(license, "expires_at")),
                                HardwareId = GetJsonProperty(license, "hardware_id"),
                                IsUsed = GetJsonProperty(license, "is_used") == "1"
                            };
                        }
                    }
                }
                catch (Exception) { }

                // The 2-second wait also follows the last failed attempt, but never runs when only
                // one attempt is allowed.
                if (maxAttempts > 1)
                    await Task.Delay(2000);
            }
            return null;
        }

        /// <summary>
        /// Trusts only the server's "valid" boolean. A non-success status, a missing field or any
        /// exception gives false, and the local file is never changed.
        /// </summary>
        public static async Task<bool> ValidateLicense(string licenseKey)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var hwid = GetHardwareId();
                // The hardware id is escaped because its Base64 form can contain '+', '/' and '='.
                var url = $"{ValidateUrl}?key={licenseKey}&hwid={Uri.EscapeDataString(hwid)}&platform=desktop";

                var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("valid", out var valid))
                        return valid.GetBoolean();
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a multi-line summary from the local file, or returns a fixed message when the
        /// file is missing or unreadable.
        /// </summary>
        public static string GetLicenseInfoFormatted()
        {
            if (!File.Exists(LicenseFile))
                return "No license found.";

            try
            {
                var license = LoadLicense();
                // TimeSpan.Days cuts toward zero: 1.9 days left shows 1, and half a day either
                // side of expiry shows 0.
                var daysLeft = (license.ExpiresAt - DateTime.UtcNow).Days;

                var sb = new StringBuilder();
                // The heading uses PlanType in upper case, or STANDARD when it is null, unless the
                // duration is lifetime or demo.
                string planType = license.PlanType?.ToUpper() ?? "STANDARD";
                if (license.PlanDuration == "lifetime")
                    planType = "LIFETIME";
                else if (license.PlanDuration == "demo")
                    planType = "DEMO";

                sb.AppendLine($"{planType} LICENSE");
                sb.AppendLine("=======================");
                sb.AppendLine($"Email: {license.Email ?? "N/A"}");
                sb.AppendLine($"License Key: {MaskKey(license.LicenseKey)}");
                // This line shows PlanType as stored, not the heading text chosen above.
                sb.AppendLine($"Plan: {license.PlanType ?? "N/A"} ({GetPlanDurationDisplay(license.PlanDuration)})");
                sb.AppendLine($"Activated On: {license.ActivatedAt:dd-MMM-yyyy}");

                // For lifetime plans the stored ExpiresAt is never shown.
                if (license.PlanDuration == "lifetime")
                {
                    sb.AppendLine($"Expires: Never");
                    sb.AppendLine($"Status: Active (Lifetime)");
                }
                else
                {
                    sb.AppendLine($"Expires On: {license.ExpiresAt:dd-MMM-yyyy}");
                    sb.AppendLine($"Days Remaining: {daysLeft}");
                    // Status reads Active only when at least one whole day remains.
                    sb.AppendLine($"Status: {(daysLeft > 0 ? "Active" : "Expired")}");
                }

                return sb.ToString();
            }
            catch { return "Error reading license information."; }
        }

        /// <summary>
        /// Maps the stored duration codes to labels; null or unknown codes give "N/A".
        /// </summary>
        private static string GetPlanDurationDisplay(string duration)
        {
            return duration switch
            {
                "demo" => "10 Days Trial",
                "month" => "Monthly",
                "year" => "Yearly",
                "lifetime" => "Lifetime",
                _ => "N/A"
            };
        }

        /// <summary>
        /// Reads MachineGuid from the registry, hashes its UTF-8 bytes with SHA-256 and returns the
        /// 32-byte hash as 44 Base64 characters. It gives the same value on every call on the same
        /// machine.
        /// </summary>
        public static string GetHardwareId()
        {
            // Registry.GetValue returns the "" default when the value is missing and null when the
            // key is missing; only null becomes "UNKNOWN".
            string machineGuid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString() ?? "UNKNOWN";
            byte[] bytes = Encoding.UTF8.GetBytes(machineGuid);
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(bytes);
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Does nothing when no file exists.
        /// </summary>
        public static void RemoveLicense()
        {
            if (File.Exists(LicenseFile))
                File.Delete(LicenseFile);
        }

        /// <summary>
        /// Returns null for a missing or unreadable file and does not check expiry or hardware id.
        /// </summary>
        public static LicenseData GetLocalLicense()
        {
            if (!File.Exists(LicenseFile))
                return null;
            try { return LoadLicense(); }
            catch { return null; }
        }

        /// <summary>
        /// Keeps the first and last four characters, so "ABCD1234EFGH" becomes "ABCD****EFGH"; keys
        /// shorter than 8 characters show only "****".
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 8)
                return "****";
            return key.Substring(0, 4) + "****" + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Overwrites any earlier licence. The CurrentUser scope means only the same Windows user
        /// can decrypt the file later. No extra entropy is passed.
        /// </summary>
        private static void SaveLicense(LicenseData license)
        {
            var dir = Path.GetDirectoryName(LicenseFile);
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(license);
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(LicenseFile, bytes);
        }

        /// <summary>
        /// Throws when the file is missing, cannot be decrypted or holds bad JSON; every caller
        /// wraps it in a catch.
        /// </summary>
        private static LicenseData LoadLicense()
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(LicenseFile), null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<LicenseData>(json);
        }

        /// <summary>
        /// Appends a line stamped with local time, and records success messages as well as errors.
        /// Any write failure is ignored, so logging never breaks activation.
        /// </summary>
        private static void SaveError(string error)
        {
            try
            {
                var logPath = Path.Combine(Path.GetTempPath(), "license_error.txt");
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {error}\n");
            }
            catch { }
        }

        /// <summary>
        /// Handles only string and number values; booleans, null and missing fields give "".
        /// GetInt32 throws on a number that is not a whole Int32, such as 1.5, and the callers'
        /// catches handle that.
        /// </summary>
        private static string GetJsonProperty(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                    return prop.GetString() ?? "";
                if (prop.ValueKind == JsonValueKind.Number)
                    return prop.GetInt32().ToString();
            }
            return "";
        }

        /// <summary>
        /// Empty or unparseable text falls back to the current UTC time, so a reply without
        /// "expires_at" yields a licence that expires at once.
        /// </summary>
        private static DateTime ParseDateTime(string dateString)
        {
            if (DateTime.TryParse(dateString, out var dt))
                return dt.ToUniversalTime();
            return DateTime.UtcNow;
        }
    }
    #endregion
}
