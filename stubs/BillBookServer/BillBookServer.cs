// The local replacement of the program's web service. One HttpListener serves the paths of its
// three hosts (accounts, billing API, settings service) from an in-memory store: users by email,
// their business profile, bills, POS bills, customers, inventory and a barcode queue per user.
// Sign-up, sign-in and plans are a plain stand-in: every user is on the active "free" plan and
// nothing here reports a paid plan or a licence.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BillBook.Stubs;

public sealed class BillBookServer : IDisposable
{
    private sealed class User
    {
        public int Id;
        public string Email = "", Password = "", Name = "", Phone = "", LocalId = Guid.NewGuid().ToString("N");
        public string BusinessName = "", BusinessAddress = "", BusinessContact = "", Currency = "INR";
        public readonly Dictionary<string, JsonObject> Bills = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, JsonObject> PosBills = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(string Name, string Phone)> Customers = [];
        public readonly List<Item> Items = [];
        public readonly Queue<string> Scans = new();
    }

    private sealed class Item
    {
        public int Id, Stock;
        public string Name = "", Barcode = "";
        public decimal Rate;
    }

    // The bill fields echoed by get_user_bills; the rest of a saved bill (terms, currency, ...)
    // is kept but not sent back.
    private static readonly string[] BillFields =
        ["bill_number", "bill_date", "customer_name", "customer_contact", "subtotal", "tax", "discount", "grand_total", "paid_amount", "balance_due", "items"];

    private readonly HttpListener _listener = new();
    private readonly List<User> _users = [];
    private readonly object _lock = new();
    private int _nextItemId;

    public BillBookServer(string prefix) => _listener.Prefixes.Add(prefix);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// The POS bill a user saved under this number, as it was sent; the service itself never sends
    /// it back, so the tests read it here.
    /// </summary>
    public JsonObject? PosBill(string email, string number)
    {
        lock (_lock) return ByEmail(email)?.PosBills.GetValueOrDefault(number)?.DeepClone() as JsonObject;
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath.Trim('/');
        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        int status = 200;
        string text, type = "application/json";
        lock (_lock)
        {
            if (path == "api/calculator_api.php" && request.QueryString["scanner"] == "1")
            {
                text = ScannerPage(request.QueryString["uid"], request.HttpMethod == "POST" ? body : null);
                type = "text/html";
            }
            else
            {
                JsonObject? answer;
                try { answer = Route(path, JsonNode.Parse(body) as JsonObject ?? []); }
                catch (JsonException) { answer = Fail("Invalid JSON body"); }
                if (answer == null)
                {
                    status = 404;
                    answer = Fail("Unknown endpoint: " + path);
                }
                text = answer.ToJsonString();
            }
        }

        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private JsonObject? Route(string path, JsonObject req) => path switch
    {
        "api/reg/get_user_info.php" => UserInfo(req, symbol: true),
        "api/createbill/get_user_info.php" => UserInfo(req, symbol: false),
        "api/reg/signup.php" => SignUp(req),
        "api/reg/login.php" => SignIn(req),
        "save_business.php" => SaveBusiness(req, "businessName", "businessAddress", "businessContact"),
        "api/createbill/update_user_settings.php" => SaveBusiness(req, "business_name", "business_address", "business_contact"),
        "api/calculator_api.php" => Str(req, "action") switch
        {
            "sync_all" => WithUser(ByEmail(Str(req, "email")), SyncAll),
            "poll_barcode" => WithUser(ById(Int(req, "user_id")), PollBarcode),
            _ => Fail("Unknown action")
        },
        "api/createbill/get_customers.php" or "api/inventory/get_inventory_items.php" => WithUser(Find(req), SyncAll),
        "api/get_user_bills.php" => WithUser(Find(req), u => Ok(new JsonObject { ["bills"] = new JsonArray(u.Bills.Values.Select(Echo).ToArray()) })),
        "api/createbill/add_bill.php" => WithUser(Find(req), u => SaveBill(u, req, create: true)),
        "api/createbill/update_bill.php" => WithUser(Find(req), u => SaveBill(u, req, create: false)),
        "api/createbill/delete_bill.php" => WithUser(Find(req), u => Ok(new JsonObject { ["deleted"] = u.Bills.Remove(Str(req, "bill_number")) })),
        "api/pos/save_pos_bill.php" => WithUser(Find(req), u => SavePosBill(u, req)),
        "api/pos/delete_pos_bill.php" => WithUser(Find(req), u => DeletePosBill(u, Str(req, "bill_number"))),
        "api/add_customer.php" => WithUser(ByEmail(Str(req, "user_email")), u => AddCustomer(u, Str(req, "name"), Str(req, "phone"))),
        "api/inventory/add_inventory_item.php" => WithUser(ByEmail(Str(req, "email")), u => AddItem(u, req)),
        "api/inventory/update_inventory_item.php" => WithUser(ByEmail(Str(req, "email")), u => UpdateItem(u, req)),
        "api/inventory/delete_inventory_item.php" => WithUser(ByEmail(Str(req, "email")), u => u.Items.RemoveAll(i => i.Id == Int(req, "id")) > 0 ? Ok() : Fail("Item not found")),
        "api/inventory/get_low_stock.php" => WithUser(ById(Int(req, "user_id")), u => LowStock(u, req)),
        _ => null
    };

    // ── Accounts ─────────────────────────────────────────────────────────────

    private JsonObject SignUp(JsonObject req)
    {
        string email = Str(req, "email").Trim();
        if (email.Length == 0 || Str(req, "password").Length == 0)
            return Fail("Email and password are required");
        if (ByEmail(email) != null)
            return Fail("This email is already registered");

        var user = new User
        {
            Id = _users.Count + 1,
            Email = email,
            Password = Str(req, "password"),
            Name = Str(req, "fullName"),
            Phone = Str(req, "phone"),
            BusinessName = Str(req, "business_name"),
            BusinessAddress = Str(req, "business_address"),
            BusinessContact = Str(req, "business_contact"),
            Currency = Or(Str(req, "currency"), "INR")
        };
        _users.Add(user);
        return Ok(new JsonObject { ["message"] = "Account created", ["user"] = new JsonObject { ["localId"] = user.LocalId } });
    }

    private JsonObject SignIn(JsonObject req)
    {
        var user = ByEmail(Str(req, "email"));
        if (user == null) return Fail("User not found");
        if (user.Password != Str(req, "password")) return Fail("Wrong password");
        return Ok(new JsonObject { ["user"] = new JsonObject { ["localId"] = user.LocalId } });
    }

    /// <summary>
    /// The accounts host reads the currency as a symbol, the settings service as a code.
    /// </summary>
    private JsonObject UserInfo(JsonObject req, bool symbol) => WithUser(ByEmail(Str(req, "email")), u => Ok(new JsonObject
    {
        ["user"] = new JsonObject
        {
            ["email"] = u.Email,
            ["name"] = u.Name,
            ["business_name"] = u.BusinessName,
            ["business_address"] = u.BusinessAddress,
            ["business_contact"] = u.BusinessContact,
            ["currency"] = symbol ? Symbol(u.Currency) : u.Currency
        }
    }));

    private JsonObject SaveBusiness(JsonObject req, string nameKey, string addressKey, string contactKey) => WithUser(ByEmail(Str(req, "email")), u =>
    {
        u.BusinessName = Str(req, nameKey);
        u.BusinessAddress = Str(req, addressKey);
        u.BusinessContact = Str(req, contactKey);
        u.Currency = Or(Str(req, "currency"), u.Currency);
        return Ok(new JsonObject { ["updated_fields"] = new JsonArray("business_name", "business_address", "business_contact", "currency") });
    });

    private JsonObject SyncAll(User u) => Ok(new JsonObject
    {
        ["user"] = new JsonObject
        {
            ["id"] = u.Id,
            ["name"] = u.Name,
            ["email"] = u.Email,
            ["phone"] = u.Phone,
            ["plan_type"] = "free",
            ["is_active"] = true,
            ["plan_expiry_date"] = null,
            ["business_name"] = u.BusinessName,
            ["business_address"] = u.BusinessAddress,
            ["business_contact"] = u.BusinessContact,
            ["currency"] = u.Currency,
            ["pdf_theme"] = "defaultTemplate"
        },
        ["overview"] = new JsonObject { ["total_bills"] = u.Bills.Count },
        ["customers"] = new JsonArray(u.Customers.Select(c => (JsonNode)new JsonObject { ["name"] = c.Name, ["phone"] = c.Phone }).ToArray()),
        ["items"] = new JsonArray(u.Items.Select(i => (JsonNode)new JsonObject
        {
            ["id"] = i.Id, ["itemName"] = i.Name, ["barcode"] = i.Barcode, ["rate"] = i.Rate, ["stock"] = i.Stock
        }).ToArray())
    });

    // ── Bills ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Create and update are both upserts by bill number. A bill that is new to the server lowers
    /// the stock of its items, matched by barcode, else by name.
    /// </summary>
    private static JsonObject SaveBill(User u, JsonObject req, bool create)
    {
        string number = Str(req, "bill_number").Trim();
        if (number.Length == 0) return Fail("bill_number is required");

        if (create && !u.Bills.ContainsKey(number) && req["items"] is JsonArray items)
        {
            foreach (var line in items.OfType<JsonObject>())
            {
                string barcode = Str(line, "barcode"), name = Str(line, "name");
                var item = u.Items.FirstOrDefault(i => barcode.Length > 0 && i.Barcode == barcode)
                           ?? u.Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (item != null) item.Stock = Math.Max(0, item.Stock - Int(line, "quantity"));
            }
        }
        u.Bills[number] = (JsonObject)req.DeepClone();
        return Ok(new JsonObject { ["bill_number"] = number });
    }

    private static JsonNode Echo(JsonObject bill)
    {
        var copy = new JsonObject();
        foreach (string key in BillFields)
            if (bill[key] is { } value) copy[key] = value.DeepClone();
        return copy;
    }

    /// <summary>
    /// The standard bill was already saved (and the stock lowered) by add_bill; the POS record
    /// only keeps the header and lines.
    /// </summary>
    private static JsonObject SavePosBill(User u, JsonObject req)
    {
        string number = Str(req, "bill_number").Trim();
        if (number.Length == 0) return Fail("bill_number is required");
        u.PosBills[number] = (JsonObject)req.DeepClone();
        return Ok();
    }

    private static JsonObject DeletePosBill(User u, string number)
    {
        u.PosBills.Remove(number);
        u.Bills.Remove(number);
        return Ok(new JsonObject { ["message"] = "Deleted from bills, pos_billing and pos_billing_items" });
    }

    // ── Customers and inventory ──────────────────────────────────────────────

    private static JsonObject AddCustomer(User u, string name, string phone)
    {
        if (string.IsNullOrWhiteSpace(name)) return Fail("name is required");
        if (u.Customers.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) && c.Phone == phone))
            return Ok(new JsonObject { ["duplicate"] = true });
        u.Customers.Add((name.Trim(), phone));
        return Ok();
    }

    private JsonObject AddItem(User u, JsonObject req)
    {
        if (string.IsNullOrWhiteSpace(Str(req, "item"))) return Fail("item is required");
        var item = new Item { Id = ++_nextItemId };
        Fill(item, req);
        u.Items.Add(item);
        return Ok(new JsonObject { ["item"] = new JsonObject { ["id"] = item.Id } });
    }

    private static JsonObject UpdateItem(User u, JsonObject req)
    {
        var item = u.Items.FirstOrDefault(i => i.Id == Int(req, "id"));
        if (item == null) return Fail("Item not found");
        Fill(item, req);
        return Ok();
    }

    private static void Fill(Item item, JsonObject req)
    {
        item.Name = Str(req, "item").Trim();
        item.Barcode = Str(req, "barcode").Trim();
        item.Rate = Dec(req, "price");
        item.Stock = Int(req, "quantity");
    }

    private static JsonObject LowStock(User u, JsonObject req)
    {
        int threshold = req["threshold"] == null ? 10 : Int(req, "threshold");
        return Ok(new JsonObject
        {
            ["low_stock_items"] = new JsonArray(u.Items.Where(i => i.Stock <= threshold)
                .Select(i => (JsonNode)new JsonObject { ["itemName"] = i.Name, ["quantity"] = i.Stock, ["rate"] = i.Rate }).ToArray())
        });
    }

    // ── Phone scanner ────────────────────────────────────────────────────────

    private static JsonObject PollBarcode(User u) =>
        u.Scans.TryDequeue(out var code) ? Ok(new JsonObject { ["barcode"] = code }) : Fail("No barcode waiting");

    /// <summary>
    /// GET shows a form; its POST (form field "code") queues the code for the user's next poll.
    /// </summary>
    private string ScannerPage(string? uid, string? form)
    {
        var user = ById(int.TryParse(uid, out int id) ? id : 0);
        if (user == null) return "<!DOCTYPE html><p>Unknown scanner link.</p>";

        string note = "";
        string code = form == null ? "" : (System.Web.HttpUtility.ParseQueryString(form)["code"] ?? "").Trim();
        if (code.Length > 0)
        {
            user.Scans.Enqueue(code);
            note = "<p>Sent: " + WebUtility.HtmlEncode(code) + "</p>";
        }
        return "<!DOCTYPE html><html><head><meta name=\"viewport\" content=\"width=device-width\"><title>Bill Book scanner</title></head><body>" +
               "<form method=\"post\"><input name=\"code\" autofocus autocomplete=\"off\" placeholder=\"Barcode\"> <button>Send</button></form>" +
               note + "</body></html>";
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private User? ByEmail(string email) =>
        _users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    private User? ById(int id) => _users.FirstOrDefault(u => u.Id == id);

    /// <summary>
    /// The user_id when it names a user, else the email (the program may send user_id 0).
    /// </summary>
    private User? Find(JsonObject req) => ById(Int(req, "user_id")) ?? ByEmail(Str(req, "email"));

    private static JsonObject WithUser(User? user, Func<User, JsonObject> action) =>
        user == null ? Fail("User not found") : action(user);

    private static JsonObject Ok(JsonObject? fields = null)
    {
        fields ??= new JsonObject();
        fields["success"] = true;
        return fields;
    }

    private static JsonObject Fail(string message) => new() { ["success"] = false, ["message"] = message };

    private static string Str(JsonObject o, string key) => o[key] is JsonValue v ? v.ToString() : "";

    private static decimal Dec(JsonObject o, string key) =>
        decimal.TryParse(Str(o, key), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private static int Int(JsonObject o, string key) => (int)Dec(o, key);

    private static string Or(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static string Symbol(string code) => code switch
    {
        "USD" => "$", "EUR" => "€", "GBP" => "£", "AED" => "د.إ", _ => "₹"
    };
}
