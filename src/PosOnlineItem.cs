namespace Bill_Book_Auto_Calculate;

/// <summary>
/// One POS line as CloudSyncService.SavePosBillOnlineAsync uploads it.
/// </summary>
public class PosOnlineItem
{
    /// <summary>
    /// Null when the line is not an inventory item with an online id.
    /// </summary>
    public int? InventoryId { get; set; }
    public string ItemName { get; set; } = "";
    public string ItemCode { get; set; } = "";
    public string Barcode { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Mrp { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Amount { get; set; }
}
