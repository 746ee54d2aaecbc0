/*
 * Checks ProductItem's derived stock flags and stock value, and that negative stock and money
 * values read back as zero.
 */
using Bill_Book_Auto_Calculate;

namespace BillBook.Tests;

public class InventoryTests
{
    /// <summary>
    /// At a price of 2.5, stock 10 against threshold 10 is low, because at or under counts, and is
    /// worth 25. Stock 0 is out of stock but not low. A zero threshold flags nothing as low.
    /// </summary>
    [Theory]
    [InlineData(0, 10, false, true, 0)]
    [InlineData(1, 10, true, false, 2.5)]
    [InlineData(10, 10, true, false, 25)]
    [InlineData(11, 10, false, false, 27.5)]
    [InlineData(5, 0, false, false, 12.5)]
    public void StockFlagsAndValue(int stock, int threshold, bool low, bool outOf, double value)
    {
        var p = new ProductItem { Price = 2.5m, Stock = stock, LowStockThreshold = threshold };
        Assert.Equal((low, outOf, (decimal)value), (p.IsLowStock, p.IsOutOfStock, p.StockValue));
    }

    [Fact]
    public void NegativeStockAndPrices_ClampToZero()
    {
        var p = new ProductItem { Stock = -3, Price = -1m, Mrp = -2m, CostPrice = -4m };
        Assert.Equal((0, 0m, 0m, 0m, true), (p.Stock, p.Price, p.Mrp, p.CostPrice, p.IsOutOfStock));
    }
}
