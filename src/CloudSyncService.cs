/*
 * Keeps the desktop bill book in step with a remote billing API through JSON POST requests. It
 * pulls bills, customers, inventory, low-stock lists and the user profile down into local files or
 * lists, and it pushes bill saves, POS sales, deletions and inventory edits up. Every network call
 * goes through PostJsonAsync, which first asks IsOnlineEnabled and then returns a parsed
 * JsonDocument or null. Most callers try several endpoint paths in order until one answers with a
 * truthy success flag. The account is identified by an email read from JSON files in the app-data
 * folder and by a user ID resolved from those files or from the server, both held in static fields
 * until ClearCache runs. Public methods never throw; they report failure as null, false or empty
 * results and append the details to sync_error.log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Bill_Book_Auto_Calculate
{
    public static class CloudSyncService
    {
        // BILLBOOK_SERVER (an origin such as http://127.0.0.1:5080) points the service elsewhere.
        private static readonly string BaseUrl =
            (Environment.GetEnvironmentVariable("BILLBOOK_SERVER") ?? "https://billing-api.example") + "/api/";

        // ── HttpClient (15 s timeout) ─────────────────────────────────────────
        private static readonly HttpClient _http = CreateHttpClient();

        // ── Paths ─────────────────────────────────────────────────────────────
        private static readonly string AppDataFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BillBook");

        /// <summary>
        /// Each synced bill is stored here as one indented JSON file named after its sanitised bill
        /// number, written by FetchAndSyncRemoteBillsAsync.
        /// </summary>
        private static readonly string BillsFolder =
            Path.Combine(AppDataFolder, "Bills");

        /// <summary>
        /// Read only during online bill saves, to look up barcodes for line items by product name;
        /// a missing or unreadable file just leaves the barcodes empty.
        /// </summary>
        private static readonly string InventoryFile =
            Path.Combine(AppDataFolder, "inventory.json");

        /// <summary>
        /// Written by FetchUserAndLicenseOnlineAsync and read back by LoadCachedUserInfo.
        /// GetUserEmail and GetUserIdAsync also scan it, so its Email and UserId properties feed
        /// identity resolution in later sessions.
        /// </summary>
        private static readonly string OnlineUserCacheFile =
            Path.Combine(AppDataFolder, "online_user_cache.json");

        // Full user info fetched from cloud
        public sealed class OnlineUserSyncResult
        {
            /// <summary>
            /// Zero until a profile response supplies an ID.
            /// </summary>
            public int UserId { get; set; }
            public string Name { get; set; } = "";
            public string Email { get; set; } = "";
            public string Phone { get; set; } = "";
            public string BusinessName { get; set; } = "";
            public string BusinessAddress { get; set; } = "";
            public string BusinessContact { get; set; } = "";
            /// <summary>
            /// These defaults are what a fresh result carries. When a response contains a user
            /// object, FetchUserAndLicenseOnlineAsync resets any field that object lacks to the
            /// same fallback.
            /// </summary>
            public string Currency { get; set; } = "INR";
            public string PdfTheme { get; set; } = "defaultTemplate";
            public string PlanType { get; set; } = "free";
            /// <summary>
            /// Replaced only when the response sends it as a JSON string; otherwise the cached
            /// value stays.
            /// </summary>
            public string? PlanExpiryDate { get; set; }
            /// <summary>
            /// Stays true when the response omits is_active.
            /// </summary>
            public bool IsActive { get; set; } = true;
            public string LicenseKey { get; set; } = "";
            /// <summary>
            /// Taken from overview.total_bills in the profile response.
            /// </summary>
            public int OnlineBillsCount { get; set; }
            /// <summary>
            /// Set on every FetchUserAndLicenseOnlineAsync run that reaches the network stage,
            /// whether or not a response succeeded.
            /// </summary>
            public DateTime LastSyncedAt { get; set; } = DateTime.Now;
        }

        // ── In-session user identity — filled once on first call ──────────────
        private static int    _cachedUserId = 0;   // 0 = not yet resolved
        /// <summary>
        /// Together with _cachedUserId above, this holds the session identity as static state
        /// shared by every method. _cachedEmail is only a fallback for when no session file yields
        /// an email. A positive _cachedUserId short-circuits all later ID lookups until ClearCache
        /// resets both fields.
        /// </summary>
        private static string _cachedEmail  = "";

        /// <summary>
        /// Builds the one shared client. Every request gets a 15-second timeout and an Accept
        /// header for JSON, and a timeout surfaces as an exception that PostJsonAsync catches.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout            = TimeSpan.FromSeconds(15),
                DefaultRequestHeaders =
                {
                    Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") }
                }
            };
        }

        // ── Public: flush session cache on logout ─────────────────────────────
        // Lets the next login resolve the new account's user ID instead of
        // inheriting the old one.
        public static void ClearCache()
        {
            // Resetting the ID to 0 makes GetUserIdAsync search the files and the server again;
            // the session files on disk are left untouched.
            _cachedUserId = 0;
            _cachedEmail  = "";
        }

        // ─────────────────────────────────────────────────────────────────────
        // ONLINE MODE CHECK
        // ─────────────────────────────────────────────────────────────────────
        public static bool IsOnlineEnabled()
        {
            // Decides whether network calls are allowed, in three tiers: AppMode.IsOnline wins
            // when true, then an explicit Mode value in mode.json, and last the mere presence of a
            // signed-in email. Any read or parse error in the middle tier falls through to the
            // email check.
            try
            {
                if (AppMode.IsOnline) return true;

                var modeFile = Path.Combine(AppDataFolder, "mode.json");
                if (File.Exists(modeFile))
                {
                    // Both Mode and mode keys are accepted, and Mode is checked first.
                    var json = JsonNode.Parse(File.ReadAllText(modeFile));
                    var mode = json?["Mode"]?.ToString() ?? json?["mode"]?.ToString();
                    if (string.Equals(mode, "online", StringComparison.OrdinalIgnoreCase))
                        return true;
                    // An explicit offline value returns false even when an email exists; any other
                    // value, or none, falls through.
                    if (string.Equals(mode, "offline", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
            catch { /* best-effort */ }

            // For example, with no mode.json and an email in business.json the result is true, so
            // online mode is on by default once someone has signed in.
            return !string.IsNullOrWhiteSpace(GetUserEmail());
        }

        // ─────────────────────────────────────────────────────────────────────
        // USER EMAIL — reads from local session files, caches after first hit
        // Password is NEVER cached — only email and UserId persist in memory.
        // ─────────────────────────────────────────────────────────────────────
        public static string GetUserEmail()
        {
            // Files are checked in this order and the first one with a non-blank email wins, so
            // business.json overrides the rest. mode.json is searched here too, even though
            // IsOnlineEnabled reads its Mode key.
            var sessionFiles = new[]
            {
                "business.json",
                "online_user_cache.json",
                "user.json",
                "session.json",
                "auth.json",
                "mode.json"
            };

            // The files are re-read on every call; the cached email is returned only when none of
            // them yields one.
            foreach (var fileName in sessionFiles)
            {
                var path = Path.Combine(AppDataFolder, fileName);
                if (!File.Exists(path)) continue;

                try
                {
                    var json  = JsonNode.Parse(File.ReadAllText(path));
                    // Accepts Email, email or a nested user.email, in that order.
                    var email = json?["Email"]?.ToString()
                              ?? json?["email"]?.ToString()
                              ?? json?["user"]?["email"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        // Trimmed before caching, so callers that trim again see the same value.
                        _cachedEmail = email.Trim();
                        return _cachedEmail;
                    }
                }
                catch { /* ignore corrupt session files */ }
            }

            // An empty string when nothing has been found this session or after ClearCache; never
            // null.
            return _cachedEmail;
        }

        // ─────────────────────────────────────────────────────────────────────
        // USER ID — local session files first, then a server lookup by email.
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<int> GetUserIdAsync()
        {
            // Return cached ID immediately — zero network overhead from this call
            if (_cachedUserId > 0) return _cachedUserId;

            // Step 1: local files (fastest — no network needed for returning users)
            var idFiles = new[]
            {
                "online_user_cache.json",
                "user.json",
                "session.json",
                "auth.json",
                "business.json"
            };

            // The files are tried in order, and the first positive integer found under UserId,
            // user_id, id or user.id becomes the session ID. online_user_cache.json comes first,
            // so the profile saved by FetchUserAndLicenseOnlineAsync takes precedence. mode.json
            // is not part of this search.
            foreach (var fileName in idFiles)
            {
                var path = Path.Combine(AppDataFolder, fileName);
                if (!File.Exists(path)) continue;

                try
                {
                    var json      = JsonNode.Parse(File.ReadAllText(path));
                    var idText    = json?["UserId"]?.ToString()
                                  ?? json?["user_id"]?.ToString()
                                  ?? json?["id"]?.ToString()
                                  ?? json?["user"]?["id"]?.ToString();

                    // Values such as "abc", "0" or "-3" fail this test, and the search moves on to
                    // the next file.
                    if (int.TryParse(idText, out int id) && id > 0)
                    {
                        _cachedUserId = id;  // persist for rest of session
                        return _cachedUserId;
                    }
                }
                catch { /* ignore */ }
            }

            // Step 2: server lookup by email (called once per session)
            var email = GetUserEmail();
            // Without an email the server cannot be asked. A result of 0 means the ID is still
            // unresolved, so the next call searches again.
            if (string.IsNullOrWhiteSpace(email)) return 0;

            // This is the same sync_all request that FetchUserAndLicenseOnlineAsync sends, and
            // only the first endpoint that answers with a truthy success is used.
            var doc = await PostWithFallbackAsync(
                new[] { "calculator_api.php", "get_user_info.php", "createbill/get_user_info.php", "reg/get_user_info.php" },
                new { action = "sync_all", email });

            try
            {
                if (doc != null && GetBool(doc.RootElement, "success"))
                {
                    if (doc.RootElement.TryGetProperty("user", out var user))
                    {
                        if (user.TryGetProperty("id", out var idProp))
                        {
                            // GetInt accepts a number or a numeric string. A non-numeric id yields
                            // 0; that value is stored but still counts as unresolved, because the
                            // guard at the top requires a value above 0.
                            _cachedUserId = GetInt(idProp, 0);
                            return _cachedUserId;
                        }
                    }
                }
                return 0;
            }
            finally
            {
                // PostWithFallbackAsync hands ownership of the document to its caller, so it is
                // disposed here on every path.
                doc?.Dispose();
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // BARCODE SCANNER URL
        // ─────────────────────────────────────────────────────────────────────
        public static string GetMobileScannerUrl(int userId)
            => $"{BaseUrl}calculator_api.php?scanner=1&uid={userId}";

        // ─────────────────────────────────────────────────────────────────────
        // POLL MOBILE BARCODE
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<string?> PollMobileBarcodeAsync()
        {
            // Polls once for a barcode scanned through the URL from GetMobileScannerUrl. Null
            // covers a missing user ID, a failed or unsuccessful response and a blank barcode, so
            // callers can simply poll again.
            int userId = await GetUserIdAsync();
            if (userId <= 0) return null;

            try
            {
                using var result = await PostJsonAsync("calculator_api.php",
                    new { action = "poll_barcode", user_id = userId });

                if (result != null && GetBool(result.RootElement, "success"))
                {
                    // Trimmed, so a whitespace-only barcode counts as none.
                    var barcode = GetString(result.RootElement, "barcode", "").Trim();
                    if (!string.IsNullOrWhiteSpace(barcode))
                        return barcode;
                }
            }
            catch { /* ignore */ }

            return null;
        }

        // ─────────────────────────────────────────────────────────────────────
        // SHARED HELPER — POST JSON and return first successful response.
        // ─────────────────────────────────────────────────────────────────────
        private static async Task<JsonDocument?> PostWithFallbackAsync(string[] endpoints, object payload)
        {
            // Tries each endpoint in order with the same payload and returns the first document
            // whose success flag GetBool finds truthy. Documents from failing endpoints are
            // disposed at once, and the returned one belongs to the caller. Null means every
            // endpoint failed, returned non-JSON, or the service is offline.
            foreach (var endpoint in endpoints)
            {
                var doc = await PostJsonAsync(endpoint, payload);
                if (doc != null && GetBool(doc.RootElement, "success"))
                    return doc;
                doc?.Dispose();
                // endpoint returned failure/no result — try next
            }
            return null;
        }

        /// <summary>
        /// Returns the parsed body for any JSON reply, even one with a non-2xx status, so callers
        /// must check success themselves and dispose the document. Null covers offline mode,
        /// non-JSON bodies and any exception, including timeouts and malformed JSON; none of these
        /// reach the caller.
        /// </summary>
        public static async Task<JsonDocument?> PostJsonAsync(string endpoint, object payload)
        {
            // Checked on every request, which means the mode and session files are re-read each
            // time.
            if (!IsOnlineEnabled()) return null;

            try
            {
                Directory.CreateDirectory(AppDataFolder);

                var jsonStr = JsonSerializer.Serialize(payload);
                using var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                // TrimStart avoids a doubled slash, since BaseUrl already ends in /api/; for
                // example, "/get_user_bills.php" and "get_user_bills.php" build the same URL.
                using var response = await _http.PostAsync(BaseUrl + endpoint.TrimStart('/'), content);

                var raw = await response.Content.ReadAsStringAsync();
                // A leading byte-order mark or whitespace would make the brace check below fail,
                // so both are stripped first.
                raw = raw.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

                if (!response.IsSuccessStatusCode)
                {
                    // Only the first 1800 characters are logged, and the body is still parsed
                    // below if it looks like JSON.
                    var snippet = raw.Length > 1800 ? raw.Substring(0, 1800) : raw;
                    LogSyncError($"{endpoint} HTTP {(int)response.StatusCode} {response.ReasonPhrase}; response={snippet}");
                }

                // A quick check for an object or array. Anything else, such as an HTML error page,
                // is logged and becomes null. A body that starts with a brace but is not valid
                // JSON throws inside Parse and is caught below.
                if (raw.StartsWith("{") || raw.StartsWith("["))
                {
                    return JsonDocument.Parse(raw);
                }
                else
                {
                    var snippet = raw.Length > 1000 ? raw.Substring(0, 1000) : raw;
                    LogSyncError($"{endpoint} (HTTP {(int)response.StatusCode}) non-JSON response={snippet}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogSyncError(endpoint + ": " + ex.Message);
                return null;
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // SYNC LOG — appends a timestamped line to sync_error.log
        // ─────────────────────────────────────────────────────────────────────
        private static void LogSyncError(string msg)
        {
            // This is the single sync log for successes, summaries and errors alike. Any failure
            // to write is swallowed, so logging can never interrupt a sync.
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                File.AppendAllText(
                    Path.Combine(AppDataFolder, "sync_error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { /* ignore */ }
        }

        // ─────────────────────────────────────────────────────────────────────
        // JSON ELEMENT HELPERS — used for all API response parsing
        // ─────────────────────────────────────────────────────────────────────
        private static bool GetBool(JsonElement el, string propName)
        {
            // Only an object that has the named property can produce true.
            if (el.ValueKind != JsonValueKind.Object ||
                !el.TryGetProperty(propName, out var prop))
                return false;

            // For example, true, 1, "true", "1" and "Success" give true, while false, 0, 2.5,
            // "yes" and null give false. A number must fit an Int32 and be non-zero to count.
            return prop.ValueKind switch
            {
                JsonValueKind.True   => true,
                JsonValueKind.False  => false,
                JsonValueKind.Number => prop.TryGetInt32(out int n) && n != 0,
                JsonValueKind.String => bool.TryParse(prop.GetString(), out bool b)
                                            ? b
                                            : prop.GetString() == "1" ||
                                              string.Equals(prop.GetString(), "success",
                                                            StringComparison.OrdinalIgnoreCase),
                _                    => false
            };
        }

        /// <summary>
        /// A number comes back as its raw JSON text, so an id of 42 becomes "42", and booleans come
        /// back as lowercase words. Null, object and array values, a missing property, or a
        /// non-object element all give the fallback, so callers can pass array entries without
        /// checking their kind.
        /// </summary>
        private static string GetString(JsonElement el, string propName, string fallback = "")
        {
            if (el.ValueKind != JsonValueKind.Object ||
                !el.TryGetProperty(propName, out var prop))
                return fallback;

            return prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString() ?? fallback,
                JsonValueKind.Number => prop.GetRawText(),
                JsonValueKind.True   => "true",
                JsonValueKind.False  => "false",
                _                    => fallback
            };
        }

        /// <summary>
        /// Takes the property value itself rather than its parent. A non-integer number is rounded
        /// to even, so 3.6 gives 4 and 2.5 gives 2. A string must be a plain integer, so "12.0"
        /// gives the fallback.
        /// </summary>
        private static int GetInt(JsonElement prop, int fallback = 0) =>
            prop.ValueKind switch
            {
                JsonValueKind.Number => prop.TryGetInt32(out int n)
                    ? n : (int)Math.Round(prop.GetDouble()),
                JsonValueKind.String => int.TryParse(prop.GetString(), out int n)
                    ? n : fallback,
                _                    => fallback
            };

        /// <summary>
        /// Accepts a number or a string. Strings are parsed with invariant culture and any number
        /// style, so "1,250.50" gives 1250.50 and "(5)" gives -5; anything else gives the fallback.
        /// </summary>
        private static decimal GetDecimal(JsonElement el, string propName, decimal fallback = 0m)
        {
            if (el.ValueKind != JsonValueKind.Object ||
                !el.TryGetProperty(propName, out var prop))
                return fallback;

            return prop.ValueKind switch
            {
                JsonValueKind.Number => prop.TryGetDecimal(out decimal d) ? d : fallback,
                JsonValueKind.String => decimal.TryParse(prop.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : fallback,
                _                    => fallback
            };
        }

        // ─────────────────────────────────────────────────────────────────────
        // FETCH BILLS FROM CLOUD
        //
        // Writes each cloud bill into the local Bills folder, mapped onto
        // BillData: BillNumber, BillDate, CustomerName, CustomerPhone,
        // CustomerAddress, totals and Items.
        //
        // An existing local bill with the same number is updated in place
        // instead of being treated as a brand-new record. Several alias field
        // names are accepted for older API shapes.
        // ─────────────────────────────────────────────────────────────────────
        public static async Task FetchAndSyncRemoteBillsAsync()
        {
            // Both guards only log and return, so a caller cannot tell a skipped sync from a
            // finished one except through sync_error.log.
            if (!IsOnlineEnabled())
            {
                LogSyncError("FetchBills skipped: online mode is disabled.");
                return;
            }

            var email = GetUserEmail()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email))
            {
                LogSyncError("FetchBills skipped: no signed-in account email was found.");
                return;
            }

            try
            {
                // May be 0 when no ID can be resolved; the request is still sent, carrying the
                // email.
                int userId = await GetUserIdAsync();

                // Only a document with a truthy success key comes back from this call. The root is
                // then checked again with the case-insensitive helpers used for the rest of this
                // response.
                using var doc = await PostWithFallbackAsync(
                    new[] { "get_user_bills.php", "createbill/get_user_bills.php" },
                    new { action = "get_user_bills", email, user_id = userId });

                if (doc == null)
                {
                    LogSyncError($"FetchBills failed: neither get_user_bills endpoint returned success. email={email}; user_id={userId}.");
                    return;
                }

                var root = doc.RootElement;
                if (!TryGetPropertyIgnoreCase(root, "success", out var successProp) || !IsTruthy(successProp))
                {
                    LogSyncError("FetchBills failed: endpoint response did not contain success=true. Response=" + Truncate(root.GetRawText(), 1200));
                    return;
                }

                // Bills may sit under bills, invoices, data, data.bills or data.invoices;
                // TryFindBillsArray picks the first that is an array.
                if (!TryFindBillsArray(root, out var billsArray))
                {
                    LogSyncError("FetchBills failed: API returned success=true but no bills array was found. Response=" + Truncate(root.GetRawText(), 1200));
                    return;
                }

                // Created before the loop so every write below can assume the folder exists.
                Directory.CreateDirectory(BillsFolder);

                // received counts bills written to disk, and created and updated split that count
                // by whether the file already existed. skipped counts entries that were not
                // objects or had no usable bill number.
                int received = 0;
                int created  = 0;
                int updated  = 0;
                int skipped  = 0;

                foreach (var remote in billsArray.EnumerateArray())
                {
                    if (remote.ValueKind != JsonValueKind.Object)
                    {
                        skipped++;
                        continue;
                    }

                    // The first non-blank alias wins, and a numeric bill number arrives as its raw
                    // text, so 1024 becomes "1024".
                    var billNo = GetStringAny(remote, "bill_number", "billNumber", "invoice_number", "invoice_no", "bill_id", "billId");
                    if (string.IsNullOrWhiteSpace(billNo))
                    {
                        skipped++;
                        continue;
                    }

                    billNo = billNo.Trim();
                    // Characters not allowed in file names become underscores, and leading or
                    // trailing dots and spaces are cut, so "INV/12" maps to INV_12.json. A number
                    // made only of dots becomes empty and is skipped.
                    var safeName = MakeSafeBillFileName(billNo);
                    if (string.IsNullOrWhiteSpace(safeName))
                    {
                        skipped++;
                        LogSyncError("FetchBills skipped bill with invalid filename. bill_number=" + billNo);
                        continue;
                    }

                    var path = Path.Combine(BillsFolder, safeName + ".json");
                    BillData? existing = null;
                    // An unreadable local file is logged and treated as absent, so the bill is
                    // rebuilt from remote data alone and the file is overwritten.
                    if (File.Exists(path))
                    {
                        try
                        {
                            existing = JsonSerializer.Deserialize<BillData>(File.ReadAllText(path));
                        }
                        catch (Exception ex)
                        {
                            LogSyncError("FetchBills could not read existing local bill '" + billNo + "': " + ex.Message);
                        }
                    }

                    // Each amount falls back to the local bill's value when no alias is present or
                    // parsable, and to 0 for a new bill. Subtotal falls back to the total instead,
                    // so a new bill that sends only a total of 500 gets a subtotal of 500.
                    decimal total    = GetDecimalAny(remote, existing?.GrandTotal ?? 0m, "total", "grand_total", "grandTotal", "amount", "total_amount");
                    decimal paid     = GetDecimalAny(remote, existing?.PaidAmount ?? 0m, "paid", "paid_amount", "paidAmount", "amount_paid");
                    decimal subtotal = GetDecimalAny(remote, existing?.SubTotal ?? total, "subtotal", "sub_total", "subTotal");
                    decimal tax      = GetDecimalAny(remote, existing?.Tax ?? 0m, "tax", "tax_amount", "taxAmount");
                    decimal discount = GetDecimalAny(remote, existing?.Discount ?? 0m, "discount", "discount_amount", "discountAmount");

                    // A blank string means the field was not sent, and it never overwrites a local
                    // value below. terms is an address alias because SaveOrUpdateBillOnlineAsync
                    // uploads the customer address as terms.
                    var customerName    = GetStringAny(remote, "customer_name", "customerName", "name");
                    var customerPhone   = GetStringAny(remote, "customer_contact", "customer_phone", "customerPhone", "phone", "contact");
                    var customerAddress = GetStringAny(remote, "customer_address", "customerAddress", "address", "terms");
                    // DateTime.MinValue marks that no usable date was found, so the local date is
                    // kept unless a parsable remote date arrives.
                    var billDate        = GetDateTimeAny(remote, existing?.BillDate ?? DateTime.MinValue, "date", "bill_date", "billDate", "invoice_date", "created_at", "createdAt");

                    // The existing object is updated in place, so fields this method never
                    // touches, such as the business details, survive the sync.
                    var bill = existing ?? new BillData();
                    bill.BillNumber = billNo;
                    if (!string.IsNullOrWhiteSpace(customerName))
                        bill.CustomerName = customerName;
                    if (!string.IsNullOrWhiteSpace(customerPhone))
                        bill.CustomerPhone = customerPhone;
                    if (!string.IsNullOrWhiteSpace(customerAddress))
                        bill.CustomerAddress = customerAddress;
                    if (billDate != DateTime.MinValue)
                        bill.BillDate = billDate;

                    // Amounts are always assigned, unlike the text fields, because each one has
                    // already resolved to either the remote value or the local one.
                    bill.GrandTotal = total;
                    bill.PaidAmount = paid;
                    bill.SubTotal   = subtotal;
                    bill.Tax        = tax;
                    bill.Discount   = discount;
                    // When no balance alias is sent, the balance is recomputed rather than kept: a
                    // total of 500 with 200 paid gives 300, and 600 paid gives 0 rather than a
                    // negative balance.
                    bill.BalanceDue = GetDecimalAny(remote, Math.Max(0m, total - paid), "balance", "balance_due", "balanceDue", "amount_due");

                    // Items are replaced as a whole, and only when the remote bill carries an
                    // items array; without one, the local items stay. Entries that are not objects
                    // or that lack a description are dropped, and a missing quantity or price
                    // becomes 0.
                    if (TryFindItemsArray(remote, out var itemsArray))
                    {
                        var items = new List<BillItem>();
                        foreach (var remoteItem in itemsArray.EnumerateArray())
                        {
                            if (remoteItem.ValueKind != JsonValueKind.Object) continue;

                            var description = GetStringAny(remoteItem, "description", "item_name", "itemName", "name", "product_name");
                            var quantity    = GetDecimalAny(remoteItem, 0m, "quantity", "qty");
                            var price       = GetDecimalAny(remoteItem, 0m, "price", "rate", "unit_price", "unitPrice");
                            if (!string.IsNullOrWhiteSpace(description))
                                items.Add(new BillItem { Description = description, Quantity = quantity, Price = price });
                        }
                        bill.Items = items;
                    }

                    // The JSON is written to a .tmp file first and then moved over the target, so
                    // an interrupted write leaves the previous bill file intact.
                    var json     = JsonSerializer.Serialize(bill, new JsonSerializerOptions { WriteIndented = true });
                    var tempPath = path + ".tmp";
                    File.WriteAllText(tempPath, json);
                    if (File.Exists(path))
                    {
                        // A move with overwrite replaces the existing file; the plain Move below
                        // throws if a file with that name appeared in the meantime.
                        File.Move(tempPath, path, true);
                        updated++;
                    }
                    else
                    {
                        File.Move(tempPath, path);
                        created++;
                    }
                    received++;
                }

                // The summary goes to the same log as the errors.
                LogSyncError($"FetchBills completed. email={email}; user_id={userId}; received={received}; created={created}; updated={updated}; skipped={skipped}.");
            }
            catch (Exception ex)
            {
                // An exception from any single bill, such as a failed file write, ends the whole
                // loop here. Bills already written stay on disk, and later ones are not processed.
                LogSyncError($"FetchBills exception: {ex}");
            }
        }

        /// <summary>
        /// Returns the first property whose name matches ignoring case, in document order. A
        /// non-object element never matches, so callers can probe nested values without checking
        /// their kind first.
        /// </summary>
        private static bool TryGetPropertyIgnoreCase(
            JsonElement element,
            string name,
            out JsonElement value)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = property.Value;
                        return true;
                    }
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Follows the same rules as GetBool, except that a string must be "1", "true" or "success"
        /// in any case; false, 0 and missing values are not truthy.
        /// </summary>
        private static bool IsTruthy(JsonElement value) =>
            value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.Number => value.TryGetInt32(out int n) && n != 0,
                JsonValueKind.String =>
                    value.GetString() == "1" ||
                    string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value.GetString(), "success", StringComparison.OrdinalIgnoreCase),
                _ => false
            };

        /// <summary>
        /// Checks bills, then invoices, then data itself as an array, then data.bills and
        /// data.invoices, all ignoring case. A property with the right name but the wrong kind is
        /// passed over. For example, {"data":{"Invoices":[...]}} is found by the last check.
        /// </summary>
        private static bool TryFindBillsArray(JsonElement root, out JsonElement array)
        {
            if (TryGetPropertyIgnoreCase(root, "bills", out array) && array.ValueKind == JsonValueKind.Array)
                return true;
            if (TryGetPropertyIgnoreCase(root, "invoices", out array) && array.ValueKind == JsonValueKind.Array)
                return true;
            if (TryGetPropertyIgnoreCase(root, "data", out var dataElement))
            {
                if (dataElement.ValueKind == JsonValueKind.Array)
                {
                    array = dataElement;
                    return true;
                }
                if (TryGetPropertyIgnoreCase(dataElement, "bills", out array) && array.ValueKind == JsonValueKind.Array)
                    return true;
                if (TryGetPropertyIgnoreCase(dataElement, "invoices", out array) && array.ValueKind == JsonValueKind.Array)
                    return true;
            }
            array = default;
            return false;
        }

        /// <summary>
        /// The first alias that holds an array wins. An items property that is null or an object is
        /// skipped, so a later alias can still match.
        /// </summary>
        private static bool TryFindItemsArray(JsonElement bill, out JsonElement array)
        {
            string[] names = { "items", "bill_items", "billItems", "products", "details" };
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(bill, name, out array) && array.ValueKind == JsonValueKind.Array)
                    return true;
            }
            array = default;
            return false;
        }

        /// <summary>
        /// Aliases are tried in order. A string must be non-blank to count and is returned trimmed,
        /// while a number returns its raw text. Booleans, nulls and objects are skipped, and an
        /// empty result means nothing usable was found.
        /// </summary>
        private static string GetStringAny(JsonElement element, params string[] names)
        {
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(element, name, out var value))
                {
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        var text = value.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                            return text.Trim();
                    }
                    else if (value.ValueKind == JsonValueKind.Number)
                    {
                        return value.GetRawText();
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The first alias that parses wins. An alias that is present but unparsable, such as
        /// "n/a", falls through to the next alias rather than straight to the fallback.
        /// </summary>
        private static decimal GetDecimalAny(JsonElement element, decimal fallback, params string[] names)
        {
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(element, name, out var value))
                {
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
                        return number;
                    if (value.ValueKind == JsonValueKind.String &&
                        decimal.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                        return number;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Each alias is read as text, so numeric timestamps arrive as digits. Text that parses as
        /// a date is taken as local time. Otherwise an integer is treated as Unix time:
        /// milliseconds above 100,000,000,000 and seconds at or below it, so 1700000000 is read as
        /// seconds and 1700000000000 as milliseconds. An out-of-range epoch throws, and the loop
        /// moves on to the next alias.
        /// </summary>
        private static DateTime GetDateTimeAny(JsonElement element, DateTime fallback, params string[] names)
        {
            foreach (var name in names)
            {
                var raw = GetStringAny(element, name);
                if (string.IsNullOrWhiteSpace(raw)) continue;

                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                    return parsed;

                if (long.TryParse(raw, out var epoch))
                {
                    try
                    {
                        return epoch > 100000000000
                            ? DateTimeOffset.FromUnixTimeMilliseconds(epoch).LocalDateTime
                            : DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
                    }
                    catch { /* keep fallback */ }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Every character the platform forbids in file names becomes an underscore, slashes and
        /// backslashes are replaced as well, and leading or trailing dots and spaces are trimmed.
        /// The result may be empty, which the caller treats as unusable.
        /// </summary>
        private static string MakeSafeBillFileName(string billNo)
        {
            var safe = billNo.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');
            safe = safe.Replace("/", "_").Replace("\\", "_").Trim('.', ' ');
            return safe;
        }

        // ─────────────────────────────────────────────────────────────────────
        // SYNC HELPER — Truncate
        // Shortens raw responses before they are written to the sync log.
        // ─────────────────────────────────────────────────────────────────────
        private static string Truncate(string value, int maxLength)
        {
            // Null, empty and short strings come back unchanged. Longer ones are cut and marked
            // with three dots, so the result can be up to maxLength plus 3 characters.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength) return value;
            return value.Substring(0, maxLength) + "...";
        }

        // ─────────────────────────────────────────────────────────────────────
        // GetRemoteBillNumbersAsync
        // Returns the bill numbers stored online for this account, so bills
        // that are not yet on the server can be flagged as "Not on Cloud".
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<HashSet<string>?> GetRemoteBillNumbersAsync()
        {
            // Null and an empty set mean different things here: null when the check could not run
            // or failed, and an empty set when a successful response listed no bills.
            if (!IsOnlineEnabled())
            {
                return null;
            }

            var email = GetUserEmail()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            try
            {
                var userId = await GetUserIdAsync();

                using var doc = await PostWithFallbackAsync(
                    new[] { "get_user_bills.php", "createbill/get_user_bills.php" },
                    new { action = "get_user_bills", email, user_id = userId });

                if (doc == null)
                {
                    LogSyncError($"Invoice status check failed: no successful get_user_bills response. email={email}; user_id={userId}.");
                    return null;
                }

                var root = doc.RootElement;

                bool isSuccess = TryGetPropertyIgnoreCase(root, "success", out var successProp)
                                  && IsTruthy(successProp);
                if (!isSuccess)
                {
                    LogSyncError("Invoice status check failed: response did not contain success=true. Response=" + Truncate(root.GetRawText(), 1200));
                    return null;
                }

                if (!TryFindBillsArray(root, out var billsArray))
                {
                    LogSyncError("Invoice status check failed: successful response had no bills array. Response=" + Truncate(root.GetRawText(), 1200));
                    return null;
                }

                // Compared ignoring case, so a local INV-7 matches a remote inv-7.
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var remoteBill in billsArray.EnumerateArray())
                {
                    if (remoteBill.ValueKind != JsonValueKind.Object) continue;
                    // Tolerant alias names for old/new API shapes.
                    var billNo = GetStringAny(remoteBill, "bill_number", "billNumber", "invoice_number", "invoice_no", "bill_id", "billId", "invoice_id", "invoiceId");
                    if (!string.IsNullOrWhiteSpace(billNo)) set.Add(billNo.Trim());
                }

                LogSyncError($"Invoice status check succeeded: online_count={set.Count}; user_id={userId}.");
                return set;
            }
            catch (Exception ex)
            {
                LogSyncError("Invoice status check exception: " + ex.Message);
                return null;
            }
        }


        // ─────────────────────────────────────────────────────────────────────
        // STRICT ONLINE BILL SAVE / UPDATE
        // Each save/update is verified by the server's success flag.
        // ─────────────────────────────────────────────────────────────────────

        public static async Task<bool> SaveOrUpdateBillOnlineAsync(BillData? bill, bool isEdit)
        {
            // Checks run cheapest first: a null bill, offline mode and a missing email each return
            // false with a log line before any file or network work.
            if (bill == null)
            {
                LogSyncError("Bill save cancelled: bill object is null.");
                return false;
            }
            if (!IsOnlineEnabled())
            {
                LogSyncError("Bill save skipped: online mode is disabled.");
                return false;
            }

            string email = GetUserEmail()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email))
            {
                LogSyncError("Bill save failed: no account email was found in local app data.");
                return false;
            }

            // One snapshot of the amounts is used for both validation and payload.
            decimal subtotal = bill.SubTotal;
            decimal tax = bill.Tax;
            decimal discount = bill.Discount;
            decimal total = bill.GrandTotal;
            decimal paid = bill.PaidAmount;
            decimal balance = bill.BalanceDue;
            // Any negative amount rejects the whole save; zero is allowed everywhere.
            if (subtotal < 0m || tax < 0m || discount < 0m || total < 0m || paid < 0m || balance < 0m)
            {
                LogSyncError($"Bill save rejected locally: negative amount. bill={bill.BillNumber}; subtotal={subtotal}; tax={tax}; discount={discount}; total={total}; paid={paid}; balance={balance}");
                return false;
            }

            // A blank bill number gets a generated one. "INV-" (4 characters), a 14-digit
            // timestamp and a dash make 19 characters, and the first 7 hex digits of a GUID bring
            // the total to 26. The generated number is used only in the payload and the logs;
            // bill.BillNumber itself is not changed.
            string billId = string.IsNullOrWhiteSpace(bill.BillNumber)
                ? ("INV-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")).Substring(0, 26)
                : bill.BillNumber.Trim();

            // Inventory is read only to map product names to barcodes; a read failure is logged
            // and the save continues with empty barcodes.
            var localInventory = new List<ProductItem>();
            try
            {
                if (File.Exists(InventoryFile))
                    localInventory = JsonSerializer.Deserialize<List<ProductItem>>(File.ReadAllText(InventoryFile)) ?? new List<ProductItem>();
            }
            catch (Exception ex)
            {
                LogSyncError("Bill save: local inventory could not be read for barcode mapping: " + ex.Message);
            }

            // The tax rate is worked back from the amounts: a subtotal of 1000, a discount of 100
            // and tax of 162 give a base of 900 and a rate of 18.00 percent. A base of zero, as
            // when the discount equals the subtotal, sends a rate of 0.
            decimal taxableBase = Math.Max(0m, subtotal - discount);
            decimal taxRate = taxableBase > 0m
                ? Math.Round(tax / taxableBase * 100m, 2, MidpointRounding.AwayFromZero)
                : 0m;

            // A line needs a description, a quantity above zero and a non-negative price. Other
            // lines are dropped without a log entry, and a bill left with no lines is not sent.
            var cleanItems = (bill.Items ?? new List<BillItem>())
                .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Description) && i.Quantity > 0m && i.Price >= 0m)
                .ToList();
            if (cleanItems.Count == 0)
            {
                LogSyncError("Bill save rejected locally: no valid line items. bill=" + billId);
                return false;
            }

            var itemsPayload = cleanItems.Select(i =>
            {
                // The first inventory product whose name equals the description, ignoring case,
                // supplies the barcode; with no match, an empty barcode is sent.
                var match = localInventory.FirstOrDefault(p =>
                    string.Equals(p.Name, i.Description, StringComparison.OrdinalIgnoreCase));
                return new
                {
                    name = i.Description.Trim(),
                    barcode = match?.Barcode ?? string.Empty,
                    quantity = i.Quantity,
                    rate = i.Price
                };
            }).ToArray();

            // Placeholders fill blank fields. The phone placeholder 0000000000 is the same value
            // FetchCustomersOnlineAsync turns back into an empty phone.
            string customerName = string.IsNullOrWhiteSpace(bill.CustomerName) ? "Walk-in Customer" : bill.CustomerName.Trim();
            string customerContact = string.IsNullOrWhiteSpace(bill.CustomerPhone) ? "0000000000" : bill.CustomerPhone.Trim();
            string currency = string.IsNullOrWhiteSpace(bill.Business?.CurrencyCode) ? "INR" : bill.Business!.CurrencyCode.Trim();
            // The customer address travels as terms, which FetchAndSyncRemoteBillsAsync reads back
            // as an address alias.
            string terms = string.IsNullOrWhiteSpace(bill.CustomerAddress) ? "Created via Bill Book Desktop" : bill.CustomerAddress.Trim();
            // The payload carries the email as well as this ID, which may be 0 when no ID could be
            // resolved.
            int userId = await GetUserIdAsync();

            // bill_number and bill_no carry the same value, so either field name the endpoint
            // reads is filled. A default bill date is sent as today's date, and updated_at_ms is
            // the upload time in Unix milliseconds.
            var payload = new
            {
                action = isEdit ? "update_bill" : "create_bill",
                user_id = userId,
                email,
                bill_number = billId,   // server uses bill_number as bill_id if supplied
                bill_no = billId,
                bill_date = bill.BillDate == default ? DateTime.Now.ToString("yyyy-MM-dd") : bill.BillDate.ToString("yyyy-MM-dd"),
                customer_name = customerName,
                customer_contact = customerContact,
                discount,
                tax_rate = taxRate,
                subtotal,
                tax,
                grand_total = total,
                paid_amount = paid,
                balance_due = balance,
                currency,
                terms,
                updated_at_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                items = itemsPayload
            };

            // Each mode has exactly one endpoint and no fallback; isEdit picks both the action and
            // the script.
            string endpoint = isEdit ? "createbill/update_bill.php" : "createbill/add_bill.php";
            try
            {
                using var doc = await PostJsonAsync(endpoint, payload);
                // Null covers offline mode, network errors and non-JSON replies, all of which
                // PostJsonAsync has already logged.
                if (doc == null)
                {
                    LogSyncError($"Bill save failed: no valid JSON response from {endpoint}; bill_id={billId}.");
                    return false;
                }
                if (GetBool(doc.RootElement, "success"))
                {
                    LogSyncError($"Bill save confirmed by {endpoint}; bill_id={billId}.");
                    return true;
                }
                // A rejection returns false and writes the server's message and status to the log;
                // the caller gets nothing beyond the bool.
                string msg = GetString(doc.RootElement, "message", "Server returned success=false without a message.");
                string status = GetString(doc.RootElement, "status", "unknown");
                LogSyncError($"Bill save rejected by {endpoint}; bill_id={billId}; status={status}; message={msg}");
                return false;
            }
            catch (Exception ex)
            {
                LogSyncError($"Bill save exception; endpoint={endpoint}; bill_id={billId}; error={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Saves a POS sale in two steps: first the ordinary bill, through
        /// SaveOrUpdateBillOnlineAsync as a new bill, and then the POS header and scanned items.
        /// Returns true only when both steps succeed. A false after the first step means the
        /// standard bill exists online but the POS records do not, as the final log line states.
        /// </summary>
        public static async Task<bool> SavePosBillOnlineAsync(BillData? bill, IReadOnlyCollection<PosOnlineItem>? items, string? paymentMode)
        {
            // Rejects the call before any network work when there is no bill or no items. The POS
            // lines come from the items argument, while the standard bill step still uploads
            // bill.Items.
            if (bill == null || items == null || items.Count == 0)
            {
                LogSyncError("POS sync rejected: bill or item list is empty.");
                return false;
            }
            if (!IsOnlineEnabled())
            {
                LogSyncError("POS sync skipped because online mode is disabled. bill=" + bill.BillNumber);
                return false;
            }
            var email = GetUserEmail()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(email))
            {
                LogSyncError("POS sync failed: no signed-in email. bill=" + bill.BillNumber);
                return false;
            }
            // Unlike the standard save, a POS sync requires a positive user ID.
            int userId = await GetUserIdAsync();
            if (userId <= 0)
            {
                LogSyncError("POS sync failed: could not resolve user id. bill=" + bill.BillNumber);
                return false;
            }

            // Public website bill system is primary. This saves into bills + bill_items.
            bool billCreated = await SaveOrUpdateBillOnlineAsync(bill, isEdit: false);
            // Stops here when the standard save fails, so no POS record is written without its
            // bill. Calling this method again after a POS-only failure repeats the create_bill
            // request as well.
            if (!billCreated)
            {
                LogSyncError("POS sync stopped: standard bills API did not confirm save. bill=" + bill.BillNumber);
                return false;
            }

            // Amounts are clamped so the POS payload never carries negatives. The paid amount is
            // capped at the total and the excess becomes change: a total of 450 with 500 paid
            // sends 450 paid and 50 change. Clamp cannot throw here because grandTotal is at least
            // 0.
            decimal subtotal = Math.Max(0m, bill.SubTotal);
            decimal discount = Math.Max(0m, bill.Discount);
            decimal tax = Math.Max(0m, bill.Tax);
            decimal grandTotal = Math.Max(0m, bill.GrandTotal);
            decimal paid = Math.Clamp(bill.PaidAmount, 0m, grandTotal);
            decimal changeReturn = Math.Max(0m, bill.PaidAmount - grandTotal);

            // discount_percent is derived: a subtotal of 1000 with a discount of 50 gives 5.00,
            // and a zero subtotal sends 0. round_off is always 0, payment_status is always
            // completed, and this bill date includes the time of day, unlike the standard save.
            var payload = new
            {
                action = "save_pos_bill",
                user_id = userId,
                email = email,
                bill_number = bill.BillNumber,
                customer_name = string.IsNullOrWhiteSpace(bill.CustomerName) ? "Cash Sale" : bill.CustomerName.Trim(),
                customer_phone = bill.CustomerPhone ?? "",
                bill_date = (bill.BillDate == default ? DateTime.Now : bill.BillDate).ToString("yyyy-MM-dd HH:mm:ss"),
                currency = string.IsNullOrWhiteSpace(bill.Business?.CurrencyCode) ? "INR" : bill.Business!.CurrencyCode.Trim(),
                subtotal,
                discount_amount = discount,
                discount_percent = subtotal > 0m ? Math.Round((discount / subtotal) * 100m, 2) : 0m,
                tax_amount = tax,
                round_off = 0m,
                grand_total = grandTotal,
                paid_amount = paid,
                change_return = changeReturn,
                payment_mode = string.IsNullOrWhiteSpace(paymentMode) ? "Cash" : paymentMode.Trim(),
                payment_status = "completed",
                notes = bill.CustomerAddress ?? "",
                items = items.Select(i => new
                {
                    inventory_id = i.InventoryId,
                    item_name = i.ItemName,
                    item_code = i.ItemCode ?? "",
                    barcode = i.Barcode ?? "",
                    quantity = i.Quantity,
                    mrp = i.Mrp,
                    rate = i.Rate,
                    discount_percent = i.DiscountPercent,
                    tax_percent = i.TaxPercent,
                    tax_amount = i.TaxAmount,
                    amount = i.Amount
                }).ToArray()
            };

            // Try dedicated POS tables first. If this endpoint is absent, retry legacy endpoint.
            var endpoints = new[] { "pos/save_pos_bill.php", "save_pos_bill.php" };
            // The two endpoints are tried in order. A null reply, a rejection or an exception on
            // one moves on to the next, and the first success returns.
            foreach (var endpoint in endpoints)
            {
                try
                {
                    using var doc = await PostJsonAsync(endpoint, payload);
                    if (doc == null)
                    {
                        LogSyncError("POS endpoint returned no valid JSON. endpoint=" + endpoint + "; bill=" + bill.BillNumber);
                        continue;
                    }
                    if (GetBool(doc.RootElement, "success"))
                    {
                        LogSyncError($"POS sync succeeded: bill={bill.BillNumber}; user_id={userId}; POS header/items saved. Standard bill was saved through createbill/add_bill.php.");
                        return true;
                    }
                    string msg = GetString(doc.RootElement, "message", "Server returned success=false.");
                    LogSyncError($"POS endpoint rejected bill={bill.BillNumber}; endpoint={endpoint}; message={msg}");
                }
                catch (Exception ex)
                {
                    LogSyncError($"POS endpoint exception; bill={bill.BillNumber}; endpoint={endpoint}; error={ex}");
                }
            }

            // Reached only when the standard bill was confirmed but no POS endpoint succeeded.
            LogSyncError("PARTIAL POS SYNC: bill=" + bill.BillNumber + " exists in standard bills table, but POS header/items were not confirmed.");
            return false;
        }

        // ─────────────────────────────────────────────────────────────────────
        // ONLINE BILL DELETE - Windows
        // Deletes the given Bill No. from the same account's cloud bills and
        // POS billing tables. Local bill JSON, sync queue and POS scan history
        // are handled by the caller.
        // ─────────────────────────────────────────────────────────────────────

        public static async Task<bool> DeletePosBillOnlineAsync(string billNumber)
        {
            // Guards run in order: offline mode, a blank number, a missing email and then an
            // unresolved user ID, each logged and returning false before any request is sent.
            if (!IsOnlineEnabled())
            {
                LogSyncError("POS delete skipped: online mode is disabled. bill_number=" + billNumber);
                return false;
            }

            // Null becomes empty and surrounding spaces are removed, so "  INV-9 " is deleted as
            // INV-9.
            billNumber = (billNumber ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(billNumber))
            {
                LogSyncError("POS delete rejected: bill number is empty.");
                return false;
            }

            string email = GetUserEmail()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email))
            {
                LogSyncError("POS delete failed: signed-in email not found. bill_number=" + billNumber);
                return false;
            }

            int userId = await GetUserIdAsync();
            if (userId <= 0)
            {
                LogSyncError("POS delete failed: invalid user ID. bill_number=" + billNumber + "; email=" + email);
                return false;
            }

            // device_context and both bill_number and bill_no go with the request, so the endpoint
            // can read whichever field it expects.
            var payload = new
            {
                action = "delete_pos_bill",
                device_context = "windows",
                user_id = userId,
                email,
                bill_number = billNumber,
                bill_no = billNumber
            };

            try
            {
                // A single endpoint with no fallback; a missing script shows up as a null or
                // unsuccessful reply.
                using var doc = await PostJsonAsync("pos/delete_pos_bill.php", payload);
                if (doc == null)
                {
                    LogSyncError("POS delete failed: no valid JSON response. endpoint=pos/delete_pos_bill.php; bill=" + billNumber);
                    return false;
                }

                var root = doc.RootElement;
                // Only a truthy success counts. Any other JSON reply logs its message and up to
                // 1500 characters of the body.
                if (GetBool(root, "success"))
                {
                    LogSyncError($"POS delete succeeded: bill={billNumber}; user_id={userId}; deleted from bills, pos_billing and pos_billing_items.");
                    return true;
                }

                string msg = GetString(root, "message", "Server did not confirm POS bill deletion.");
                LogSyncError($"POS delete rejected: bill={billNumber}; user_id={userId}; message={msg}; response={Truncate(root.GetRawText(), 1500)}");
                return false;
            }
            catch (Exception ex)
            {
                LogSyncError($"POS delete exception: bill={billNumber}; user_id={userId}; error={ex}");
                return false;
            }
        }

        /// <summary>
        /// Deletes the standard bill on the first endpoint that confirms success, after the same
        /// guards as DeletePosBillOnlineAsync.
        /// </summary>
        public static async Task<bool> DeleteBillOnlineAsync(string billNumber)
        {
            if (!IsOnlineEnabled())
            {
                LogSyncError("Delete bill skipped: online mode is disabled. bill_number=" + billNumber);
                return false;
            }

            billNumber = (billNumber ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(billNumber))
            {
                LogSyncError("Delete bill rejected: bill number is empty.");
                return false;
            }

            string email = GetUserEmail()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email))
            {
                LogSyncError("Delete bill failed: signed-in email not found. bill_number=" + billNumber);
                return false;
            }

            int userId = await GetUserIdAsync();
            if (userId <= 0)
            {
                LogSyncError($"Delete bill failed: invalid user ID. " +
                    $"bill_number={billNumber}; email={email}");
                return false;
            }

            var payload = new
            {
                device_context = "windows",
                action = "delete_bill",
                user_id = userId,
                email,
                bill_number = billNumber,
                bill_no = billNumber
            };

            // Each endpoint's success flag is checked instead of trusting HTTP 200.
            var endpoints = new[] { "createbill/delete_bill.php", "delete_bill.php" };
            // A null reply, a rejection or an exception on one endpoint moves on to the next;
            // false comes back only after every endpoint has failed.
            foreach (var endpoint in endpoints)
            {
                try
                {
                    using var doc = await PostJsonAsync(endpoint, payload);
                    if (doc == null)
                    {
                        LogSyncError($"Delete bill: no valid JSON response. " +
                            $"endpoint={endpoint}; user_id={userId}; " +
                            $"bill_number={billNumber}");
                        continue;
                    }

                    var root = doc.RootElement;
                    if (GetBool(root, "success"))
                    {
                        LogSyncError($"Delete bill succeeded. " +
                            $"endpoint={endpoint}; user_id={userId}; " +
                            $"bill_number={billNumber}");
                        return true;
                    }

                    string message = GetString(root, "message", "The server did not confirm the deletion.");
                    string raw = Truncate(root.GetRawText(), 1500);
                    LogSyncError($"Delete bill rejected. " +
                        $"endpoint={endpoint}; user_id={userId}; " +
                        $"bill_number={billNumber}; message={message}; " +
                        $"response={raw}");
                }
                catch (Exception ex)
                {
                    LogSyncError($"Delete bill exception. " +
                        $"endpoint={endpoint}; user_id={userId}; " +
                        $"bill_number={billNumber}; error={ex}");
                }
            }

            LogSyncError($"Delete bill failed on all configured endpoints. " +
                $"user_id={userId}; bill_number={billNumber}; email={email}");
            return false;
        }

        // ─────────────────────────────────────────────────────────────────────
        // FETCH CUSTOMERS
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<List<CustomerInfo>> FetchCustomersOnlineAsync()
        {
            // Always returns a list, which is empty when offline, signed out, or when no endpoint
            // yields a named customer; it never returns null.
            var list = new List<CustomerInfo>();
            if (!IsOnlineEnabled()) return list;

            var email = GetUserEmail();
            if (string.IsNullOrWhiteSpace(email)) return list;

            int userId = await GetUserIdAsync();
            var endpoints = new[] {
                "createbill/get_customers.php", "get_customers.php", "calculator_api.php"
            };

            // Endpoints are tried in order with the sync_all action. The first one that returns at
            // least one named customer ends the search, so a successful but empty list moves on to
            // the next endpoint.
            foreach (var endpoint in endpoints)
            {
                using var doc = await PostJsonAsync(endpoint, new { action = "sync_all", email, user_id = userId });
                if (doc != null && GetBool(doc.RootElement, "success"))
                {
                    if (doc.RootElement.TryGetProperty("customers", out var customersArray)
                        && customersArray.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in customersArray.EnumerateArray())
                        {
                            var name  = GetString(item, "name", "");
                            // contactNumber is preferred over phone.
                            var phone = GetString(item, "contactNumber",
                                          GetString(item, "phone", ""));
                            // Both placeholders become an empty phone, including the 0000000000
                            // that SaveOrUpdateBillOnlineAsync sends for a blank phone.
                            if (phone == "0000000000" || phone == "N/A") phone = "";
                            // Entries without a name are dropped; non-object entries yield no name
                            // and are dropped here too.
                            if (!string.IsNullOrWhiteSpace(name))
                                list.Add(new CustomerInfo { Name = name, Phone = phone });
                        }
                        if (list.Count > 0) return list;
                    }
                }
            }
            return list;
        }

        // ─────────────────────────────────────────────────────────────────────
        // FETCH INVENTORY
        // ProductItem carries Barcode for POS barcode resolution.
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<List<ProductItem>> FetchInventoryOnlineAsync()
        {
            // Returns an empty list rather than null on any failure, and follows the same
            // first-non-empty-endpoint rule as the customer fetch.
            var list = new List<ProductItem>();
            if (!IsOnlineEnabled()) return list;

            var email = GetUserEmail();
            if (string.IsNullOrWhiteSpace(email)) return list;

            int userId = await GetUserIdAsync();
            var endpoints = new[] {
                "inventory/get_inventory_items.php",
                "get_inventory_items.php",
                "calculator_api.php"
            };

            foreach (var endpoint in endpoints)
            {
                using var doc = await PostJsonAsync(endpoint,
                    new { action = "sync_all", email, user_id = userId });

                if (doc != null && GetBool(doc.RootElement, "success"))
                {
                    if (doc.RootElement.TryGetProperty("items", out var itemsArray)
                        && itemsArray.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var foundItem in itemsArray.EnumerateArray())
                        {
                            // A missing id gets a fresh GUID string;
                            // UpdateInventoryItemOnlineAsync treats such non-numeric IDs as new
                            // items and adds them.
                            var id       = GetString(foundItem, "id", Guid.NewGuid().ToString());
                            var name     = GetString(foundItem, "itemName",
                                               GetString(foundItem, "item_name", ""));
                            var barcode  = GetString(foundItem, "barcode", "");
                            // The single rate fills both Price and Mrp.
                            var rate     = GetDecimal(foundItem, "rate", 0m);
                            // Stock goes through GetInt, so 4.6 becomes 5 and a non-numeric value
                            // becomes 0.
                            var stock    = foundItem.TryGetProperty("stock", out var stockProp)
                                           ? GetInt(stockProp, 0) : 0;

                            if (!string.IsNullOrWhiteSpace(name))
                                list.Add(new ProductItem
                                {
                                    Id      = id,
                                    Name    = name,
                                    Barcode = barcode,
                                    Price   = rate,
                                    Mrp     = rate,
                                    Stock   = stock
                                });
                        }
                        if (list.Count > 0) return list;
                    }
                }
            }
            return list;
        }

        // ─────────────────────────────────────────────────────────────────────
        // ADD ITEM
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<string?> AddInventoryItemOnlineAsync(ProductItem item)
        {
            // Returns the server's ID as a string, or null when offline, signed out, when every
            // endpoint failed, or when the reply had no item.id.
            if (!IsOnlineEnabled()) return null;

            var email = GetUserEmail();
            if (string.IsNullOrWhiteSpace(email)) return null;

            // A price of zero or below is sent as 0.01, so adding a free item uploads 0.01 while
            // the local item keeps its own price.
            decimal safePrice = item.Price > 0m ? item.Price : 0.01m; // API: price must be > 0

            var endpoints = new[] { "inventory/add_inventory_item.php", "add_inventory_item.php" };
            // created_at is the current Unix time in seconds, and the item is identified by email
            // alone, with no user ID.
            var payload = new
            {
                email,
                item     = item.Name ?? "",
                barcode  = item.Barcode ?? "",
                price    = safePrice,
                quantity = item.Stock,
                created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            using var doc = await PostWithFallbackAsync(endpoints, payload);
            if (doc != null && GetBool(doc.RootElement, "success"))
            {
                // A numeric id comes back as its text, for example 57 as "57", which
                // UpdateInventoryItemOnlineAsync can later parse.
                if (doc.RootElement.TryGetProperty("item", out var newItem))
                {
                    var serverId = GetString(newItem, "id", "");
                    if (!string.IsNullOrWhiteSpace(serverId))
                        return serverId; // Returns SQL ID as string
                }
            }
            return null;
        }

        // ─────────────────────────────────────────────────────────────────────
        // UPDATE ITEM
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<string?> UpdateInventoryItemOnlineAsync(ProductItem item)
        {
            // Returns the item's own ID on a successful update, the new server ID when it had to
            // add the item instead, and null on failure.
            if (!IsOnlineEnabled()) return null;

            var email = GetUserEmail();
            if (string.IsNullOrWhiteSpace(email)) return null;

            // Only a positive integer ID takes the update path. A GUID, blank or zero ID goes
            // through AddInventoryItemOnlineAsync, and the value returned is then the new server
            // ID rather than item.Id.
            if (int.TryParse(item.Id, out int id) && id > 0)
            {
                var endpoints = new[] { "inventory/update_inventory_item.php", "update_inventory_item.php" };
                // Unlike the add path, the price is sent as it is, with no 0.01 floor.
                var payload = new
                {
                    email,
                    id,
                    item    = item.Name ?? "",
                    barcode = item.Barcode ?? "",
                    price   = item.Price,
                    quantity = item.Stock
                };

                using var doc = await PostWithFallbackAsync(endpoints, payload);
                if (doc != null && GetBool(doc.RootElement, "success"))
                    return item.Id;
            }
            else
            {
                // No valid ID — fallback to ADD
                return await AddInventoryItemOnlineAsync(item);
            }
            return null;
        }

        // ─────────────────────────────────────────────────────────────────────
        // DELETE ITEM
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<bool> DeleteInventoryItemOnlineAsync(string itemId)
        {
            if (!IsOnlineEnabled()) return false;

            var email = GetUserEmail();
            if (string.IsNullOrWhiteSpace(email)) return false;

            // A non-numeric ID returns false without any request; any integer, including 0, is
            // sent.
            if (int.TryParse(itemId, out int id))
            {
                var endpoints = new[] { "inventory/delete_inventory_item.php", "delete_inventory_item.php" };
                var payload = new { email, id };
                using var doc = await PostWithFallbackAsync(endpoints, payload);
                return doc != null && GetBool(doc.RootElement, "success");
            }
            return false;
        }

        // ─────────────────────────────────────────────────────────────────────
        // FETCH LOW STOCK
        // Returns: List<(name, quantity, rate)>
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<List<(string Name, int Quantity, decimal Rate)>> FetchLowStockOnlineAsync(int threshold = 10)
        {
            // Returns (name, quantity, rate) tuples. An empty list covers offline mode, an
            // unresolved user, a failed request and an empty reply alike.
            var list = new List<(string Name, int Quantity, decimal Rate)>();
            if (!IsOnlineEnabled()) return list;

            int userId = await GetUserIdAsync();
            if (userId <= 0) return list;

            var endpoints = new[]
            {
                "inventory/get_low_stock.php",
                "createbill/get_low_stock.php",
                "get_low_stock.php"
            };

            // The account is identified by user ID only, with no email. The threshold is passed
            // through, and this method does no filtering of its own.
            var payload = new { user_id = userId, threshold = threshold };

            using var doc = await PostWithFallbackAsync(endpoints, payload);
            if (doc != null && GetBool(doc.RootElement, "success"))
            {
                if (doc.RootElement.TryGetProperty("low_stock_items", out var itemsArray)
                    && itemsArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var foundItem in itemsArray.EnumerateArray())
                    {
                        var name = GetString(foundItem, "itemName", GetString(foundItem, "item_name", ""));
                        // A missing quantity counts as 0.
                        int qty  = foundItem.TryGetProperty("quantity", out var qtyProp)
                                   ? GetInt(qtyProp, 0) : 0;
                        var rate = GetDecimal(foundItem, "rate", 0m);
                        if (!string.IsNullOrWhiteSpace(name))
                            list.Add((name, qty, rate));
                    }
                }
            }
            return list;
        }

        // ─────────────────────────────────────────────────────────────────────
        // CACHED USER INFO — last profile saved by FetchUserAndLicenseOnlineAsync
        // ─────────────────────────────────────────────────────────────────────
        public static OnlineUserSyncResult? LoadCachedUserInfo()
        {
            // Returns null when the file is missing or cannot be deserialised; no network work is
            // done.
            try
            {
                if (File.Exists(OnlineUserCacheFile))
                    return JsonSerializer.Deserialize<OnlineUserSyncResult>(File.ReadAllText(OnlineUserCacheFile));
            }
            catch { /* ignore corrupt cache */ }
            return null;
        }

        // ─────────────────────────────────────────────────────────────────────
        // FETCH ONLINE USER INFO
        // Syncs the user profile into the local cache so offline mode has
        // current data.
        // ─────────────────────────────────────────────────────────────────────
        public static async Task<OnlineUserSyncResult?> FetchUserAndLicenseOnlineAsync()
        {
            // When offline or signed out, the last cached profile is returned unchanged, or null
            // if there is none.
            if (!IsOnlineEnabled())
                return LoadCachedUserInfo();

            var email = GetUserEmail();
            if (string.IsNullOrWhiteSpace(email))
                return LoadCachedUserInfo();

            // Starting from the cached profile means a failed fetch still returns the last known
            // values. When a user object does arrive, each field it lacks is reset to its default
            // rather than kept from the cache.
            var result = LoadCachedUserInfo() ?? new OnlineUserSyncResult { Email = email };

            try
            {
                // 1. Fetch User Profile
                var endpoints = new[] {
                    "calculator_api.php", "get_user_info.php",
                    "createbill/get_user_info.php", "reg/get_user_info.php"
                };

                // The same request and endpoint order as the server step in GetUserIdAsync.
                using var doc = await PostWithFallbackAsync(endpoints,
                    new { action = "sync_all", email });

                if (doc != null && GetBool(doc.RootElement, "success"))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("user", out var userProp))
                    {
                        if (userProp.TryGetProperty("id", out var idProp))
                        {
                            result.UserId = GetInt(idProp, 0);
                            // A positive ID also seeds the session cache, so later GetUserIdAsync
                            // calls skip their own lookups.
                            if (result.UserId > 0) _cachedUserId = result.UserId;
                        }
                        result.Name = GetString(userProp, "name", "");
                        result.Phone = GetString(userProp, "phone", "");
                        result.PlanType = GetString(userProp, "plan_type", "free");
                        // A missing is_active means active. When present it goes through GetBool,
                        // so 0, "0" or false mark the user inactive.
                        result.IsActive = !userProp.TryGetProperty("is_active", out var activeProp) || GetBool(userProp, "is_active");

                        if (userProp.TryGetProperty("plan_expiry_date", out var expProp) && expProp.ValueKind == JsonValueKind.String)
                            result.PlanExpiryDate = expProp.GetString();

                        result.BusinessName = GetString(userProp, "business_name", "");
                        result.BusinessAddress = GetString(userProp, "business_address", "");
                        result.BusinessContact = GetString(userProp, "business_contact", "");
                        result.Currency = GetString(userProp, "currency", "INR");
                        result.PdfTheme = GetString(userProp, "pdf_theme", "defaultTemplate");
                    }
                    // The bill count is read only when the response has overview.total_bills;
                    // otherwise the cached count stays.
                    if (root.TryGetProperty("overview", out var overview) && overview.TryGetProperty("total_bills", out var countProp))
                    {
                        result.OnlineBillsCount = GetInt(countProp, 0);
                    }
                }

                // Set and saved even when every endpoint failed, so this time marks the last
                // attempt rather than the last successful fetch.
                result.LastSyncedAt = DateTime.Now;

                // Save to local cache
                Directory.CreateDirectory(AppDataFolder);
                // GetUserIdAsync reads an ID from this file before any other, and GetUserEmail
                // reads it too, so saving it keeps the identity available across restarts.
                File.WriteAllText(OnlineUserCacheFile, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                // A failure to write the cache is only logged; the result built so far is still
                // returned.
                LogSyncError("UserSync: " + ex.Message);
            }

            return result;
        }
    }
}
