/*
 * Bindable bill line: every setter raises change notice for itself and for the computed Total, so
 * bound views refresh the total. For example, Quantity 3 and Price 2.50 give a Total of 7.50. The
 * defaults (quantity 1, price 0) give 0, and a null description is stored as "".
 */
using System.ComponentModel;

public class BillItem : INotifyPropertyChanged
{
    private string _description = "";
    private decimal _quantity = 1;
    private decimal _price;

    public string Description
    {
        get => _description;
        set
        {
            _description = value ?? "";
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(Total));
        }
    }

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            _quantity = value;
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(Total));
        }
    }

    public decimal Price
    {
        get => _price;
        set
        {
            _price = value;
            OnPropertyChanged(nameof(Price));
            OnPropertyChanged(nameof(Total));
        }
    }

    public decimal Total => Quantity * Price;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
