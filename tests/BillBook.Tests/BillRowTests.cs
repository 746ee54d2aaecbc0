/*
 * Checks what the bill list rows work out from a BillData: the payment status of a managed bill,
 * the bill it writes back after an edit, and the customer label and payment status of a POS row.
 */
using Bill_Book_Auto_Calculate;

namespace BillBook.Tests;

public class BillRowTests
{
    /// <summary>
    /// Each row gives a grand total, an amount paid and the expected status. Paying more than the
    /// total still counts as PAID, and 99.99 of 100 counts as PARTIAL. The amounts are passed as
    /// doubles and cast, because attribute arguments cannot be decimals.
    /// </summary>
    [Theory]
    [InlineData(100, 100, "PAID")]
    [InlineData(100, 120, "PAID")]
    [InlineData(100, 40, "PARTIAL")]
    [InlineData(100, 99.99, "PARTIAL")]
    [InlineData(100, 0, "UNPAID")]
    public void ManageBill_Status(double total, double paid, string status) =>
        Assert.Equal(status, new BillViewModel(new BillData { GrandTotal = (decimal)total, PaidAmount = (decimal)paid }, "b.json").Status);

    [Fact]
    public void ManageBill_ToBillDataCarriesTheEditAndKeepsTheRest()
    {
        var bill = new BillData { BillNumber = "B7", CustomerName = "Asha", CustomerPhone = "98", Tax = 18m, GrandTotal = 500m, PaidAmount = 100m, BalanceDue = 400m };
        // Only PaidAmount is edited. BalanceDue still comes back as 200, the 500 total less the
        // new 300 paid, not the stored 400.
        var saved = new BillViewModel(bill, "b.json") { PaidAmount = 300m }.ToBillData();
        Assert.Equal((300m, 200m, 500m, 18m, "B7", "Asha", "98"),
            (saved.PaidAmount, saved.BalanceDue, saved.GrandTotal, saved.Tax, saved.BillNumber, saved.CustomerName, saved.CustomerPhone));
    }

    /// <summary>
    /// A blank or null name falls back to Cash Sale, and a blank phone adds no bracketed number.
    /// </summary>
    [Theory]
    [InlineData("Asha", "98", "Asha (98)")]
    [InlineData("Asha", " ", "Asha")]
    [InlineData(" ", "98", "Cash Sale (98)")]
    [InlineData(null, null, "Cash Sale")]
    public void PosRow_CustomerDisplay(string? name, string? phone, string shown) =>
        Assert.Equal(shown, new PosBillRowViewModel(new BillData { CustomerName = name, CustomerPhone = phone }, "b.json").CustomerDisplay);

    /// <summary>
    /// A zero or negative balance reads Paid, and any amount still due, even 0.01, reads Due.
    /// </summary>
    [Theory]
    [InlineData(0, "Paid")]
    [InlineData(-5, "Paid")]
    [InlineData(0.01, "Due")]
    public void PosRow_PaymentStatusFollowsBalanceDue(double due, string status) =>
        Assert.Equal(status, new PosBillRowViewModel(new BillData { GrandTotal = 100m, BalanceDue = (decimal)due }, "b.json").PaymentStatus);
}
