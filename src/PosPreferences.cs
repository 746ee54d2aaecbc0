namespace Bill_Book_Auto_Calculate;

/// <summary>
/// pos_settings.json. Every column and the tax field start visible, as the window lays them out.
/// Shortcuts are FormatKeyEvent text; the defaults are function keys, which clash with none of the
/// window's built-in keys.
/// </summary>
public class PosPreferences
{
    /// <summary>
    /// 0 asks every time, 1 is 58mm, 2 is 80mm, 3 is A4.
    /// </summary>
    public int DefaultPrintBehavior { get; set; }
    public string PreferredPrinterName { get; set; } = "Default Windows Printer";
    public bool SilentThermalPrint { get; set; }
    public bool ShowItemCodeColumn { get; set; } = true;
    public bool ShowMrpColumn { get; set; } = true;
    public bool ShowDiscountColumn { get; set; } = true;
    public bool ShowCategoryFilter { get; set; } = true;
    public bool ShowTaxField { get; set; } = true;
    public string KeySearch { get; set; } = "F2";
    public string KeyCustomer { get; set; } = "F3";
    public string KeyManualItem { get; set; } = "F4";
    public string KeyDiscount { get; set; } = "F5";
    public string KeyTax { get; set; } = "F6";
    public string KeyExactAmount { get; set; } = "F7";
    public string KeyHoldBill { get; set; } = "F8";
    public string KeySaveBill { get; set; } = "F9";
    public string KeySettings { get; set; } = "F11";
    public string KeySavePrint { get; set; } = "F12";
}
