/*
 * A bindable inventory record for one product. Each setter normalizes its input (null strings
 * become empty, a blank category or unit falls back to a default, and negative numbers are clamped
 * to zero) and then raises PropertyChanged for itself and for each computed property that reads
 * it, so bound views refresh their derived columns too. The computed properties carry JsonIgnore,
 * so serialization writes only the stored values.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Bill_Book_Auto_Calculate
{
    public class ProductItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string, and the Id setter substitutes another GUID
        /// when given null, so Id is never null.
        /// </summary>
        private string _id = Guid.NewGuid().ToString();
        private string _name = "";
        private string _barcode = "";
        private string _itemCode = "";
        private string _sku = "";
        private string _category = "General";
        private string _unit = "PCS";
        private decimal _price = 0;
        private decimal _mrp = 0;
        private decimal _costPrice = 0;
        private int _stock = 0;
        private int _lowStockThreshold = 10;
        private DateTime _lastUpdated = DateTime.Now;

        public string Id
        {
            get => _id;
            set { _id = value ?? Guid.NewGuid().ToString(); OnPropertyChanged(nameof(Id)); }
        }
        public string Name
        {
            get => _name;
            set { _name = value ?? ""; OnPropertyChanged(nameof(Name)); }
        }
        public string Barcode
        {
            get => _barcode;
            set { _barcode = value ?? ""; OnPropertyChanged(nameof(Barcode)); OnPropertyChanged(nameof(BarcodeDisplay)); }
        }
        public string ItemCode
        {
            get => _itemCode;
            set { _itemCode = value ?? ""; OnPropertyChanged(nameof(ItemCode)); OnPropertyChanged(nameof(ItemCodeDisplay)); }
        }
        public string Sku
        {
            get => _sku;
            // Sku also notifies ItemCodeDisplay because that display falls back to Sku whenever
            // ItemCode is blank.
            set { _sku = value ?? ""; OnPropertyChanged(nameof(Sku)); OnPropertyChanged(nameof(ItemCodeDisplay)); }
        }
        public string Category
        {
            get => _category;
            set { _category = string.IsNullOrWhiteSpace(value) ? "General" : value; OnPropertyChanged(nameof(Category)); OnPropertyChanged(nameof(CategoryDisplay)); }
        }
        public string Unit
        {
            get => _unit;
            set { _unit = string.IsNullOrWhiteSpace(value) ? "PCS" : value; OnPropertyChanged(nameof(Unit)); OnPropertyChanged(nameof(StockWithUnitDisplay)); }
        }
        public decimal Price
        {
            get => _price;
            // Price notifies MrpDisplay because MrpDisplay shows Price whenever Mrp is zero.
            set { _price = Math.Max(0, value); OnPropertyChanged(nameof(Price)); OnPropertyChanged(nameof(StockValue)); OnPropertyChanged(nameof(StockValueDisplay)); OnPropertyChanged(nameof(MrpDisplay)); }
        }
        public decimal Mrp
        {
            get => _mrp;
            set { _mrp = Math.Max(0, value); OnPropertyChanged(nameof(Mrp)); OnPropertyChanged(nameof(MrpDisplay)); }
        }
        public decimal CostPrice
        {
            get => _costPrice;
            set { _costPrice = Math.Max(0, value); OnPropertyChanged(nameof(CostPrice)); }
        }
        public int Stock
        {
            get => _stock;
            // A negative value is stored as zero, e.g. -5 becomes 0, which makes IsOutOfStock true
            // and IsLowStock false.
            set { _stock = Math.Max(0, value); OnPropertyChanged(nameof(Stock)); OnPropertyChanged(nameof(StockWithUnitDisplay)); OnPropertyChanged(nameof(StockValue)); OnPropertyChanged(nameof(StockValueDisplay)); OnPropertyChanged(nameof(IsLowStock)); OnPropertyChanged(nameof(IsOutOfStock)); }
        }
        public int LowStockThreshold
        {
            get => _lowStockThreshold;
            set { _lowStockThreshold = Math.Max(0, value); OnPropertyChanged(nameof(LowStockThreshold)); OnPropertyChanged(nameof(IsLowStock)); }
        }
        public DateTime LastUpdated
        {
            get => _lastUpdated;
            // No other setter here touches LastUpdated, so it keeps its construction time unless
            // it is assigned explicitly.
            set { _lastUpdated = value; OnPropertyChanged(nameof(LastUpdated)); }
        }

        [JsonIgnore]
        public bool IsLowStock => Stock > 0 && Stock <= LowStockThreshold;
        [JsonIgnore]
        public bool IsOutOfStock => Stock <= 0;

        [JsonIgnore]
        public string CategoryDisplay => string.IsNullOrWhiteSpace(Category) ? "General" : Category;
        [JsonIgnore]
        public string ItemCodeDisplay => string.IsNullOrWhiteSpace(ItemCode) ? (string.IsNullOrWhiteSpace(Sku) ? "—" : Sku) : ItemCode;
        [JsonIgnore]
        public string BarcodeDisplay => string.IsNullOrWhiteSpace(Barcode) ? "—" : Barcode;
        /// <summary>
        /// Falls back to Price when Mrp is zero, e.g. Mrp 0 and Price 49.5 gives "₹ 49.50", using
        /// current-culture grouping.
        /// </summary>
        [JsonIgnore]
        public string MrpDisplay => $"₹ {((Mrp > 0) ? Mrp : Price):N2}";
        [JsonIgnore]
        public string StockWithUnitDisplay => $"{Stock} {(string.IsNullOrWhiteSpace(Unit) ? "PCS" : Unit)}";
        /// <summary>
        /// For example, Price 12.50 with Stock 4 gives 50.00.
        /// </summary>
        [JsonIgnore]
        public decimal StockValue => Price * Math.Max(0, Stock);
        [JsonIgnore]
        public string StockValueDisplay => $"₹ {StockValue:N2}";

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises the event under the given property name and does nothing when there are no
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
