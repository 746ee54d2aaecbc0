using System.ComponentModel;

namespace Bill_Book_Auto_Calculate
{
    // --- INVENTORY MODELS ---
    public class InventoryItem : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        
        public decimal Price { get; set; }
        public string Barcode { get; set; } = "";
        public int Stock { get; set; }
        /// <summary>
        /// Equality counts as low: Stock 5 with AlertLevel 5 gives IsLowStock true, and Stock 6
        /// gives false.
        /// </summary>
        public int AlertLevel { get; set; } = 5;
        
        // This checks if current stock is less than or equal to alert level
        public bool IsLowStock => Stock <= AlertLevel;

        // Required for UI to update when values change
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The setters shown never call this, so bindings are only told of a change when something
        /// calls it.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
