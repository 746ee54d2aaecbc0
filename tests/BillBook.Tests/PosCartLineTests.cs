/*
 * Tests for the cart line: its discounted total, and the change notices raised when a price input
 * is set.
 */
using Bill_Book_Auto_Calculate;

namespace BillBook.Tests;

public class PosCartLineTests
{
    [Fact]
    public void LineTotal_AppliesQuantityPriceAndDiscount()
    {
        // The total is 3 × 40 = 120, and 25 percent off leaves 90.
        var line = new PosCartLine { Quantity = 3, UnitPrice = 40m, DiscountPercent = 25m };
        Assert.Equal(90m, line.LineTotal);
    }

    [Theory]
    [InlineData(nameof(PosCartLine.Quantity))]
    [InlineData(nameof(PosCartLine.UnitPrice))]
    [InlineData(nameof(PosCartLine.DiscountPercent))]
    public void SettingAPriceInput_RaisesItAndLineTotal(string property)
    {
        var line = new PosCartLine { Quantity = 1, UnitPrice = 10m };
        var raised = new List<string?>();
        line.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Reflection writes the same 5m into whichever input the case names.
        typeof(PosCartLine).GetProperty(property)!.SetValue(line, 5m);

        // Exactly two notices must arrive, in this order: the input itself, then LineTotal.
        Assert.Equal([property, nameof(PosCartLine.LineTotal)], raised);
    }
}
