namespace Bill_Book_Auto_Calculate;

/// <summary>
/// One open or held POS bill tab, kept in memory only.
/// </summary>
public class PosBillingSession
{
    public int TabId { get; set; }
    public string? BillNumber { get; set; }
    public string? Title { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerAddress { get; set; }
    public string? DiscountText { get; set; }
    public string? TaxText { get; set; }
    public string? ReceivedText { get; set; }
    /// <summary>
    /// 0 is Cash.
    /// </summary>
    public int PaymentMethodIndex { get; set; }
    /// <summary>
    /// Starts empty: a new tab is switched to before any line is stored.
    /// </summary>
    public List<PosCartLine> Lines { get; set; } = [];
}
