/*
 * Tests for the invoice report row and the ageing bucket. They check how a bill's grand total and
 * paid amount become collected, balance and status. They also check how a bill's age in days picks
 * its bucket.
 */
using Bill_Book_Auto_Calculate;

namespace BillBook.Tests;

public class ReportsTests
{
    /// <summary>
    /// Collected is capped at the total, so 120 gives a balance of 0. A payment of -5 counts as 0.
    /// A balance of 0.01 already reads PAID, while a payment of 0.01 still reads UNPAID.
    /// </summary>
    [Theory]
    [InlineData(100, 100, 100, 0, "PAID")]
    [InlineData(100, 40, 40, 60, "PARTIAL")]
    [InlineData(100, 0, 0, 100, "UNPAID")]
    [InlineData(100, -5, 0, 100, "UNPAID")]
    [InlineData(100, 99.99, 99.99, 0.01, "PAID")]
    [InlineData(100, 0.01, 0.01, 99.99, "UNPAID")]
    [InlineData(100, 120, 100, 0, "PAID")]
    public void Invoice_CollectedBalanceAndStatus(double total, double paid, double collected, double balance, string status)
    {
        var r = new ReportInvoice(new BillData { GrandTotal = (decimal)total, PaidAmount = (decimal)paid });
        Assert.Equal(((decimal)collected, (decimal)balance, status), (r.Collected, r.Balance, r.Status));
    }

    /// <summary>
    /// Each bill is dated the given number of days before today. The cases pin both ends of each
    /// bucket, 30/31, 60/61 and 90/91.
    /// </summary>
    [Theory]
    [InlineData(30, "0–30 days")]
    [InlineData(31, "31–60 days")]
    [InlineData(60, "31–60 days")]
    [InlineData(61, "61–90 days")]
    [InlineData(90, "61–90 days")]
    [InlineData(91, "90+ days")]
    public void Ageing_BucketEdges(int days, string bucket) =>
        Assert.Equal(bucket, new AgeingReport(new ReportInvoice(new BillData { BillDate = DateTime.Today.AddDays(-days) })).Bucket);
}
