/*
 * Holds one party's contact details and computed purchase statistics, raising PropertyChanged from
 * each setter so bound views refresh. String setters turn null into empty text, or into "New" for
 * the customer type. Setters whose value feeds a derived display string also notify that display
 * property. The statistics and display strings carry JsonIgnore, so serialization writes only the
 * contact fields, and a deserialized object starts its statistics at zero, null and "New".
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Bill_Book_Auto_Calculate;

/// <summary>
/// Core customer/party identity & financial summary object.
/// </summary>
public class CustomerInfo : INotifyPropertyChanged
{
    // Core Identity & Demographics
    private string _name = "";
    public string Name 
    { 
        get => _name; 
        set { _name = value ?? ""; OnPropertyChanged(nameof(Name)); } 
    }
    private string _phone = "";
    public string Phone 
    { 
        get => _phone; 
        // PhoneDisplay is derived from Phone, so it is notified here too.
        set { _phone = value ?? ""; OnPropertyChanged(nameof(Phone)); OnPropertyChanged(nameof(PhoneDisplay)); } 
    }
    private string _gstin = "";
    public string Gstin 
    { 
        get => _gstin; 
        // Gstin and Address both feed SubInfoDisplay, so each setter raises its change as well;
        // dropping that call would leave bound sub-info text stale.
        set { _gstin = value ?? ""; OnPropertyChanged(nameof(Gstin)); OnPropertyChanged(nameof(SubInfoDisplay)); } 
    }
    private string _email = "";
    public string Email 
    { 
        get => _email; 
        set { _email = value ?? ""; OnPropertyChanged(nameof(Email)); } 
    }
    private string _address = "";
    public string Address 
    { 
        get => _address; 
        set { _address = value ?? ""; OnPropertyChanged(nameof(Address)); OnPropertyChanged(nameof(SubInfoDisplay)); } 
    }
    private string _notes = "";
    public string Notes 
    { 
        get => _notes; 
        set { _notes = value ?? ""; OnPropertyChanged(nameof(Notes)); } 
    }

    // Calculated Customer Statistics (Hidden from JSON when saving)
    private int _billCount = 0;
    /// <summary>
    /// BillCount has no derived display property, so its setter notifies only itself.
    /// </summary>
    [JsonIgnore]
    public int BillCount { get => _billCount; set { _billCount = value; OnPropertyChanged(nameof(BillCount)); } }
    
    private decimal _totalPurchases = 0;
    [JsonIgnore]
    public decimal TotalPurchases { get => _totalPurchases; set { _totalPurchases = value; OnPropertyChanged(nameof(TotalPurchases)); OnPropertyChanged(nameof(TotalPurchasesDisplay)); } }
    
    private decimal _balanceDue = 0;
    [JsonIgnore]
    public decimal BalanceDue { get => _balanceDue; set { _balanceDue = value; OnPropertyChanged(nameof(BalanceDue)); OnPropertyChanged(nameof(BalanceDueDisplay)); } }
    
    private DateTime? _lastPurchaseDate;
    [JsonIgnore]
    public DateTime? LastPurchaseDate 
    { 
        get => _lastPurchaseDate; 
        set { _lastPurchaseDate = value; OnPropertyChanged(nameof(LastPurchaseDate)); OnPropertyChanged(nameof(LastPurchaseDateDisplay)); } 
    }

    /// <summary>
    /// New instances start as "New", and assigning null resets the type to it.
    /// </summary>
    private string _customerType = "New";
    [JsonIgnore]
    public string CustomerType { get => _customerType; set { _customerType = value ?? "New"; OnPropertyChanged(nameof(CustomerType)); } }

    // UI Display Properties
    [JsonIgnore]
    public string PhoneDisplay => string.IsNullOrWhiteSpace(Phone) ? "—" : Phone;
    /// <summary>
    /// A non-blank GSTIN wins over the address; with both blank the text is "Walk-in / Retail
    /// Party".
    /// </summary>
    [JsonIgnore]
    public string SubInfoDisplay => !string.IsNullOrWhiteSpace(Gstin) ? $"GSTIN: {Gstin}" : (string.IsNullOrWhiteSpace(Address) ? "Walk-in / Retail Party" : Address);
    [JsonIgnore]
    public string TotalPurchasesDisplay => $"₹ {TotalPurchases:N2}";
    /// <summary>
    /// Zero and negative balances both show "₹ 0.00", so a credit never appears as a negative
    /// amount.
    /// </summary>
    [JsonIgnore]
    public string BalanceDueDisplay => BalanceDue > 0 ? $"₹ {BalanceDue:N2}" : "₹ 0.00";
    /// <summary>
    /// Uses the current culture for the month name, e.g. "05 Mar 2024".
    /// </summary>
    [JsonIgnore]
    public string LastPurchaseDateDisplay => LastPurchaseDate.HasValue ? LastPurchaseDate.Value.ToString("dd MMM yyyy") : "Never";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no subscribers the event is null, and the call is skipped.
    /// </summary>
    protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
