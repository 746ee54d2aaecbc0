using System.ComponentModel;

namespace Bill_Book_Auto_Calculate;

/// <summary>
/// One row of the POS cart, never saved as it is. LineTotal is derived, so the setters of its
/// inputs also raise LineTotal, which the POS totals listen to.
/// </summary>
public class PosCartLine : INotifyPropertyChanged
{
    private string _name = "";
    private string _itemCode = "";
    private decimal _mrp;
    private decimal _unitPrice;
    private decimal _quantity;
    private decimal _discountPercent;
    private int _rowNumber;

    /// <summary>
    /// The inventory Id, or "" for a line not taken from inventory.
    /// </summary>
    public string ProductId { get; set; } = "";
    public string Name
    {
        get => _name;
        set { _name = value ?? ""; OnPropertyChanged(nameof(Name)); }
    }
    public string ItemCode
    {
        get => _itemCode;
        set { _itemCode = value ?? ""; OnPropertyChanged(nameof(ItemCode)); }
    }
    public decimal Mrp
    {
        get => _mrp;
        set { _mrp = value; OnPropertyChanged(nameof(Mrp)); }
    }
    public decimal UnitPrice
    {
        get => _unitPrice;
        set { _unitPrice = value; OnPropertyChanged(nameof(UnitPrice)); OnPropertyChanged(nameof(LineTotal)); }
    }
    public decimal Quantity
    {
        get => _quantity;
        set { _quantity = value; OnPropertyChanged(nameof(Quantity)); OnPropertyChanged(nameof(LineTotal)); }
    }
    public decimal DiscountPercent
    {
        get => _discountPercent;
        set { _discountPercent = value; OnPropertyChanged(nameof(DiscountPercent)); OnPropertyChanged(nameof(LineTotal)); }
    }
    public int RowNumber
    {
        get => _rowNumber;
        set { _rowNumber = value; OnPropertyChanged(nameof(RowNumber)); }
    }

    /// <summary>
    /// The same price rule as the saved bill: quantity 2 at 50 with 10% off gives 90.
    /// </summary>
    public decimal LineTotal => Quantity * UnitPrice * (1 - DiscountPercent / 100m);

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
