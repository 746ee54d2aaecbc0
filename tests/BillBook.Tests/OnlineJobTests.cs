/*
 * Drives CloudSyncService's online calls against the in-process BillBookServer listening on
 * BILLBOOK_SERVER. StubServer is an xUnit class fixture, so one server and one signed-up account
 * are shared by every test in OnlineJobTests. Each test's constructor rewrites business.json and
 * mode.json so CloudSyncService finds the shop's email and mode on disk. Results are checked
 * through CloudSyncService fetches, direct posts to the service paths, or the fixture's PosBill.
 * The server's data lives on across tests, so each test keeps to its own bill numbers and item
 * names.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bill_Book_Auto_Calculate;
using BillBook.Stubs;
using Item = Bill_Book_Auto_Calculate.BillItem;

namespace BillBook.Tests;

/// <summary>
/// Starts the local web service replacement on BILLBOOK_SERVER and signs up one account on it,
/// as MainWindow's sign-up does.
/// </summary>
public sealed class StubServer : IDisposable
{
    public const string Email = "owner@shop.test";
    /// <summary>
    /// Paths are appended after a slash, so the variable is expected to hold the origin without a
    /// trailing slash.
    /// </summary>
    public static readonly string Origin = Environment.GetEnvironmentVariable("BILLBOOK_SERVER")!;
    /// <summary>
    /// One HttpClient serves every post, since HttpClient is meant to be reused.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly BillBookServer _server = new(Origin + "/");

    public StubServer()
    {
        // The listener has to be running before the sign-up post. A constructor cannot await, so
        // the post is waited on synchronously, and its reply is not checked.
        _server.Start();
        Post("api/reg/signup.php", new
        {
            fullName = "Shop Owner", email = Email, password = "secret123", phone = "9800000000", provider = "email", plan = "free",
            business_name = "Sharma Stores", business_address = "MG Road", business_contact = "9800000000", currency = "INR"
        }).GetAwaiter().GetResult();
    }

    public static async Task<JsonElement> Post(string path, object body)
    {
        using var response = await Http.PostAsJsonAsync(Origin + "/" + path, body);
        // The body is parsed whatever the status code, so a 404 for an unknown path still returns
        // the server's JSON failure object.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Reads the POS record exactly as the server stored it, because no service path sends it back.
    /// </summary>
    public JsonObject? PosBill(string number) => _server.PosBill(Email, number);

    public void Dispose() => _server.Dispose();
}

/// <summary>
/// The online jobs, through CloudSyncService as the windows call it, for a user set up online as
/// MainWindow leaves business.json and mode.json.
/// </summary>
[Collection("AppData")]
public class OnlineJobTests : IClassFixture<StubServer>
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly StubServer _stub;

    /// <summary>
    /// xUnit creates a new instance for every test, so the setup files are rewritten before each
    /// one. This undoes anything an earlier test changed.
    /// </summary>
    public OnlineJobTests(StubServer stub)
    {
        _stub = stub;
        WriteSetup(StubServer.Email, "online");
    }

    private static void WriteSetup(string email, string mode)
    {
        Directory.CreateDirectory(TestHome.AppData);
        // Only the email ties these files to the account StubServer signed up, and LocalId is left
        // empty.
        File.WriteAllText(Path.Combine(TestHome.AppData, "business.json"), JsonSerializer.Serialize(new BusinessData
        {
            BusinessName = "Sharma Stores", Address = "MG Road", ContactNumber = "9800000000", Email = email,
            CurrencyName = "Indian Rupee", CurrencySymbol = "₹", CurrencyCode = "INR", LocalId = ""
        }, Indented));
        // The mode here decides whether CloudSyncService talks to the server at all;
        // OfflineWithEmail_SendsNothing switches it to offline.
        File.WriteAllText(Path.Combine(TestHome.AppData, "mode.json"), JsonSerializer.Serialize(new ModeData { Mode = mode, UpdatedAtUtc = DateTime.UtcNow }, Indented));
    }

    /// <summary>
    /// The totals agree with the lines: 2 × 60 + 90 = 210, and paying 100 leaves 110 due.
    /// </summary>
    private static BillData Bill(string number) => new()
    {
        BillNumber = number,
        BillDate = new DateTime(2026, 4, 1),
        CustomerName = "Ravi Kumar",
        CustomerPhone = "9876543210",
        Items = [new Item { Description = "Rice", Quantity = 2, Price = 60m }, new Item { Description = "Dal", Quantity = 1, Price = 90m }],
        SubTotal = 210m,
        GrandTotal = 210m,
        PaidAmount = 100m,
        BalanceDue = 110m
    };

    /// <summary>
    /// Fetched bills land as AppData/Bills/&lt;number&gt;.json, so these tests check what the fetch
    /// wrote to disk.
    /// </summary>
    private static BillData ReadLocalBill(string number) =>
        JsonSerializer.Deserialize<BillData>(File.ReadAllText(Path.Combine(TestHome.AppData, "Bills", number + ".json")))!;

    [Fact]
    public async Task FetchAndSyncRemoteBills_WritesServerBillsIntoBillsFolder()
    {
        // Posted straight to the service with user_id 0. That id names no user, so the server
        // falls back to the email to find the account.
        await StubServer.Post("api/createbill/add_bill.php", new
        {
            action = "create_bill", user_id = 0, email = StubServer.Email, bill_number = "WEB-7", bill_date = "2026-03-02",
            customer_name = "Meera", customer_contact = "9811111111", subtotal = 200m, tax = 0m, discount = 0m,
            grand_total = 200m, paid_amount = 50m, balance_due = 150m, items = new[] { new { name = "Tea", quantity = 4, rate = 50m } }
        });

        await CloudSyncService.FetchAndSyncRemoteBillsAsync();

        var bill = ReadLocalBill("WEB-7");
        // The server's bill_date string must come back as a DateTime, and the line's name,
        // quantity and rate as Description, Quantity and Price.
        Assert.Equal(("Meera", new DateTime(2026, 3, 2), 200m, 50m, 150m), (bill.CustomerName, bill.BillDate, bill.GrandTotal, bill.PaidAmount, bill.BalanceDue));
        var item = Assert.Single(bill.Items);
        Assert.Equal(("Tea", 4m, 50m), (item.Description, item.Quantity, item.Price));
    }

    [Fact]
    public async Task SaveBill_CreateThenUpdate_IsReadBackByTheBillFetch()
    {
        var bill = Bill("INV-2001");
        // A fractional quantity checks that quantities survive the round trip as decimals rather
        // than being cut to whole numbers.
        bill.Items[0].Quantity = 1.5m;
        Assert.True(await CloudSyncService.SaveOrUpdateBillOnlineAsync(bill, isEdit: false));
        bill.PaidAmount = 210m;
        bill.BalanceDue = 0m;
        // The second save, marked as an edit, must replace the first under the same number rather
        // than add a bill. The fetch should then show 210 paid and nothing due, with both lines
        // kept in order.
        Assert.True(await CloudSyncService.SaveOrUpdateBillOnlineAsync(bill, isEdit: true));

        await CloudSyncService.FetchAndSyncRemoteBillsAsync();

        var back = ReadLocalBill("INV-2001");
        Assert.Equal(("Ravi Kumar", 210m, 0m), (back.CustomerName, back.PaidAmount, back.BalanceDue));
        Assert.Equal(["Rice", "Dal"], back.Items.Select(i => i.Description));
        Assert.Equal([1.5m, 1m], back.Items.Select(i => i.Quantity));
    }

    [Fact]
    public async Task PosBill_IsSavedThenDeletedWithItsStandardBill()
    {
        var bill = Bill("POS-20260401-101500-123");
        // A discount of 21 on the 210 subtotal is 10 percent, which is the discount_percent the
        // stored POS record must carry.
        bill.Discount = 21m;
        bill.Tax = 9.45m;
        var lines = new List<PosOnlineItem>
        {
            new() { ItemName = "Rice", Quantity = 2, Rate = 60m, Mrp = 60m, Amount = 120m },
            new() { ItemName = "Dal", Quantity = 1, Rate = 90m, Mrp = 90m, Amount = 90m }
        };

        Assert.True(await CloudSyncService.SavePosBillOnlineAsync(bill, lines, "Cash"));
        // The number must also be among the standard bills. The server's POS path stores only the
        // POS record, so the POS save has to create the standard bill as well.
        Assert.Contains(bill.BillNumber, (await CloudSyncService.GetRemoteBillNumbersAsync())!);
        Assert.Equal(10m, _stub.PosBill(bill.BillNumber)!["discount_percent"]!.GetValue<decimal>());

        // The server's delete_pos_bill removes both the POS record and the standard bill, so the
        // number must then be gone from the remote list.
        Assert.True(await CloudSyncService.DeletePosBillOnlineAsync(bill.BillNumber));
        Assert.DoesNotContain(bill.BillNumber, (await CloudSyncService.GetRemoteBillNumbersAsync())!);
    }

    [Fact]
    public async Task DeleteBill_RemovesItOnline_AndSucceedsForABillTheServerLacks()
    {
        Assert.True(await CloudSyncService.SaveOrUpdateBillOnlineAsync(Bill("INV-3001"), isEdit: false));

        Assert.True(await CloudSyncService.DeleteBillOnlineAsync("INV-3001"));
        Assert.DoesNotContain("INV-3001", (await CloudSyncService.GetRemoteBillNumbersAsync())!);
        // For an unknown number the server answers success with deleted false, and that still has
        // to count as done.
        Assert.True(await CloudSyncService.DeleteBillOnlineAsync("LOCAL-ONLY-9"));
    }

    [Fact]
    public async Task FetchCustomers_ReturnsThePushedParties()
    {
        // CustomerWindow pushes a new party this way.
        await StubServer.Post("api/add_customer.php", new { user_email = StubServer.Email, name = "Anita Desai", phone = "9822222222", device_timestamp = 1 });

        var customers = await CloudSyncService.FetchCustomersOnlineAsync();

        Assert.Contains(customers, c => c.Name == "Anita Desai" && c.Phone == "9822222222");
    }

    [Fact]
    public async Task InventoryItem_IsAddedUpdatedFetchedAndDeleted()
    {
        var soap = new ProductItem { Name = "Soap", Barcode = "8901030", Price = 25m, Stock = 40 };
        // The server hands back the new item's numeric id, which must come through as a string
        // that parses as an int.
        string? id = await CloudSyncService.AddInventoryItemOnlineAsync(soap);
        Assert.True(int.TryParse(id, out _));

        // The fetched id is set on the item so the update targets the same record, and the update
        // returns that id again.
        soap.Id = id!;
        soap.Stock = 30;
        Assert.Equal(id, await CloudSyncService.UpdateInventoryItemOnlineAsync(soap));
        // The predicate form of Single requires exactly one fetched item with this id.
        var online = Assert.Single(await CloudSyncService.FetchInventoryOnlineAsync(), p => p.Id == id);
        Assert.Equal(("Soap", "8901030", 25m, 30), (online.Name, online.Barcode, online.Price, online.Stock));

        // After the delete, no fetched item may carry the id.
        Assert.True(await CloudSyncService.DeleteInventoryItemOnlineAsync(id!));
        Assert.DoesNotContain(await CloudSyncService.FetchInventoryOnlineAsync(), p => p.Id == id);
    }

    [Fact]
    public async Task LowStock_ListsItemsAtOrUnderTheThreshold()
    {
        // Salt at 3 is under threshold 10 and Sugar at 50 is over it. Items left by earlier tests
        // may also be listed, so the test checks membership rather than the whole list.
        await CloudSyncService.AddInventoryItemOnlineAsync(new ProductItem { Name = "Salt", Price = 20m, Stock = 3 });
        await CloudSyncService.AddInventoryItemOnlineAsync(new ProductItem { Name = "Sugar", Price = 45m, Stock = 50 });

        var low = await CloudSyncService.FetchLowStockOnlineAsync(10);

        // Each low-stock entry is compared as a (name, quantity, rate) tuple.
        Assert.Contains(("Salt", 3, 20m), low);
        Assert.DoesNotContain(low, l => l.Name == "Sugar");
    }

    [Fact]
    public async Task AccountAndPlanInfo_AreWrittenToTheUserCache()
    {
        // The fetch must write online_user_cache.json. Its values come from the fixture's sign-up
        // and the server's fixed free, active plan.
        await CloudSyncService.FetchUserAndLicenseOnlineAsync();

        using var cache = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestHome.AppData, "online_user_cache.json")));
        var root = cache.RootElement;
        // UserId is only checked as positive, because the server numbers users from 1.
        Assert.True(root.GetProperty("UserId").GetInt32() > 0);
        Assert.Equal("Shop Owner", root.GetProperty("Name").GetString());
        Assert.Equal("Sharma Stores", root.GetProperty("BusinessName").GetString());
        Assert.Equal("free", root.GetProperty("PlanType").GetString());
        Assert.True(root.GetProperty("IsActive").GetBoolean());
    }

    [Fact]
    public async Task PhoneScannerPage_CodeIsPolledOnce()
    {
        // The GET must return the form page. The POST then sends the code as the form field code,
        // which queues it for this user.
        string url = CloudSyncService.GetMobileScannerUrl(await CloudSyncService.GetUserIdAsync());
        using var http = new HttpClient();
        Assert.Contains("<form", await http.GetStringAsync(url));
        (await http.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = "8901234567890" }))).Dispose();

        // Each queued code goes to one poll only, so the second poll finds nothing and yields
        // null.
        Assert.Equal("8901234567890", await CloudSyncService.PollMobileBarcodeAsync());
        Assert.Null(await CloudSyncService.PollMobileBarcodeAsync());
    }

    [Fact]
    public async Task OfflineWithEmail_SendsNothing()
    {
        // An offline setup whose form saved an email into business.json.
        WriteSetup(StubServer.Email, "offline");
        try
        {
            // Even with an email on file, offline mode must make IsOnlineEnabled false, make the
            // save return false and leave the customer fetch empty.
            Assert.False(CloudSyncService.IsOnlineEnabled());
            Assert.False(await CloudSyncService.SaveOrUpdateBillOnlineAsync(Bill("OFF-1"), isEdit: false));
            Assert.Empty(await CloudSyncService.FetchCustomersOnlineAsync());
        }
        finally
        {
            // Restored in finally so a failing assertion cannot leave the shared setup offline.
            WriteSetup(StubServer.Email, "online");
        }

        // Asks the server directly, bypassing CloudSyncService, to show that OFF-1 never reached
        // it.
        var bills = await StubServer.Post("api/get_user_bills.php", new { action = "get_user_bills", email = StubServer.Email, user_id = 0 });
        Assert.DoesNotContain(bills.GetProperty("bills").EnumerateArray(), b => b.GetProperty("bill_number").GetString() == "OFF-1");
    }
}
