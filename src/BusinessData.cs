namespace Bill_Book_Auto_Calculate;

/// <summary>
/// The business profile in business.json, written by MainWindow at setup and kept in every saved
/// bill. Text fields start as null, as in ExtendedBusinessSettings, which SettingsWindow writes to
/// the same file.
/// </summary>
public class BusinessData
{
    public string BusinessName { get; set; }
    public string Address { get; set; }
    public string ContactNumber { get; set; }
    public string Email { get; set; }
    public string CurrencyName { get; set; }
    public string CurrencySymbol { get; set; }
    public string CurrencyCode { get; set; }
    /// <summary>
    /// The online account's user.localId; only echoed back to save_business.
    /// </summary>
    public string LocalId { get; set; }
}
