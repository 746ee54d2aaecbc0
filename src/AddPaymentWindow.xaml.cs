/*
 * Dialog that records one customer payment as a JSON file and, when the payment is linked to an
 * invoice, updates that invoice's paid and balance figures. Customers load from customers.json
 * once the window has loaded. Picking a search suggestion fills in the name and phone, then loads
 * that customer's unpaid bills into InvoiceCombo. Item 0 of InvoiceCombo is always the unlinked
 * entry, so combo index i matches PendingBills[i - 1], and the two lists are rebuilt together. A
 * gray search box foreground marks placeholder text, which the search handler ignores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bill_Book_Auto_Calculate;

public partial class AddPaymentWindow : Window
{
    /// <summary>
    /// All data files live in a BillBook folder under the user's roaming application data.
    /// </summary>
    private static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BillBook");

    private static readonly string CustomersFile = Path.Combine(AppDataFolder, "customers.json");
    private static readonly string BillsFolder = Path.Combine(AppDataFolder, "Bills");
    private static readonly string PaymentsFolder = Path.Combine(AppDataFolder, "Payments");

    /// <summary>
    /// Stays empty if customers.json is missing, blank or cannot be parsed.
    /// </summary>
    private List<CustomerInfo> AllCustomers = [];
    /// <summary>
    /// Kept in step with InvoiceCombo: bill n here is combo item n + 1.
    /// </summary>
    private List<BillData> PendingBills = [];

    public AddPaymentWindow()
    {
        InitializeComponent();
        
        // The placeholder is set before the window has loaded, so TextChanged returns early on
        // IsLoaded and does not search for it.
        CustomerSearchBox.Text = "Search customer...";
        CustomerSearchBox.Foreground = Brushes.Gray;
        
        Loaded += (_, __) =>
        {
            // Deferred to Loaded so the named controls are ready; the date defaults to today and
            // the method to the first item.
            LoadCustomers();
            PaymentDatePicker.SelectedDate = DateTime.Now;
            PaymentMethodCombo.SelectedIndex = 0;
        };
    }

    private void LoadCustomers()
    {
        // A read or parse error leaves an empty list instead of stopping the window from opening.
        Directory.CreateDirectory(AppDataFolder);

        if (File.Exists(CustomersFile))
        {
            try
            {
                var json = File.ReadAllText(CustomersFile);
                if (!string.IsNullOrWhiteSpace(json))
                    AllCustomers = JsonSerializer.Deserialize<List<CustomerInfo>>(json) ?? [];
            }
            catch
            {
                AllCustomers = [];
            }
        }
    }

    private void LoadPendingBills(string customerName)
    {
        // Both lists are cleared together and the unlinked entry is added first, which keeps the
        // index offset; a blank name leaves only that entry.
        PendingBills.Clear();
        InvoiceCombo.Items.Clear();
        InvoiceCombo.Items.Add("Not linked to invoice");

        if (string.IsNullOrWhiteSpace(customerName))
            return;

        // GetFiles throws on a missing folder, so the folder is created first.
        Directory.CreateDirectory(BillsFolder);

        var billFiles = Directory.GetFiles(BillsFolder, "*.json");
        foreach (var billFile in billFiles)
        {
            // A file that fails to read or parse is skipped, so one bad bill does not hide the
            // rest.
            try
            {
                var json = File.ReadAllText(billFile);
                var bill = JsonSerializer.Deserialize<BillData>(json);
                
                // The name match ignores case, and only bills still owing money are listed.
                // Example: if the customer has bills with balances 0 and 250, only the second is
                // listed, at combo index 1.
                if (bill != null && 
                    bill.CustomerName?.Equals(customerName, StringComparison.OrdinalIgnoreCase) == true &&
                    bill.BalanceDue > 0)
                {
                    PendingBills.Add(bill);
                    InvoiceCombo.Items.Add($"{bill.BillNumber} - Balance: ₹{bill.BalanceDue:0.00}");
                }
            }
            catch { }
        }

        // Selecting the unlinked entry triggers Invoice_SelectionChanged, which clears the amount.
        InvoiceCombo.SelectedIndex = 0;
    }

    private void CustomerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores the event raised while XAML initializes, before the controls and customers are
        // ready.
        if (!IsLoaded)
            return;

        if (CustomerSearchBox is null || CustomerSuggestions is null)
            return;
        // A gray foreground means the placeholder is showing, so its text is not a search term.
        if (CustomerSearchBox.Foreground == Brushes.Gray)
            return;

        // Lowercasing both sides makes the substring match on name or phone case-insensitive; at
        // most 10 hits are shown.
        var search = CustomerSearchBox.Text.ToLower();
        CustomerSuggestions.Items.Clear();

        if (string.IsNullOrWhiteSpace(search))
        {
            CustomerSuggestions.Visibility = Visibility.Collapsed;
            return;
        }

        var matchedCustomers = AllCustomers
            .Where(c => c.Name?.ToLower().Contains(search) == true || c.Phone?.ToLower().Contains(search) == true)
            .Take(10);

        foreach (var customer in matchedCustomers)
        {
            CustomerSuggestions.Items.Add($"{customer.Name} - {customer.Phone}");
        }

        CustomerSuggestions.Visibility = CustomerSuggestions.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CustomerSearch_GotFocus(object sender, RoutedEventArgs e)
    {
        // Clears only the placeholder, so text the user has typed stays when the box gets focus.
        if (CustomerSearchBox.Text == "Search customer..." && CustomerSearchBox.Foreground == Brushes.Gray)
        {
            CustomerSearchBox.Text = "";
            CustomerSearchBox.Foreground = Brushes.Black;
        }
    }

    private void CustomerSuggestion_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerSuggestions.SelectedItem == null)
            return;

        var selected = CustomerSuggestions.SelectedItem.ToString();
        // Suggestions read "Name - Phone", so the part before the first " - " is looked up by
        // exact name.
        var customerName = selected.Split(" - ")[0].Trim();

        var customer = AllCustomers.FirstOrDefault(c => c.Name == customerName);
        if (customer != null)
        {
            CustomerNameBox.Text = customer.Name ?? "";
            CustomerPhoneBox.Text = customer.Phone ?? "";
            LoadPendingBills(customer.Name ?? "");
        }

        // The box goes back to the placeholder until it is focused again.
        CustomerSuggestions.Visibility = Visibility.Collapsed;
        CustomerSearchBox.Text = "Search customer...";
        CustomerSearchBox.Foreground = Brushes.Gray;
    }

    private void Invoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 is the unlinked entry, and -1 occurs while the items are rebuilt; both clear the
        // amount.
        if (InvoiceCombo.SelectedIndex <= 0)
        {
            AmountBox.Text = "";
            return;
        }

        var bill = PendingBills[InvoiceCombo.SelectedIndex - 1];
        // Prefills the full outstanding balance, which the user can edit before saving. Example: a
        // balance of 250 gives "250.00".
        AmountBox.Text = bill.BalanceDue.ToString("0.00");
    }

    private void SavePayment_Click(object sender, RoutedEventArgs e)
    {
        // Validation
        if (string.IsNullOrWhiteSpace(CustomerNameBox.Text))
        {
            MessageBox.Show("Please enter customer name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            CustomerNameBox.Focus();
            return;
        }

        // Rejects text that does not parse, and rejects zero or negative amounts.
        if (!decimal.TryParse(AmountBox.Text, out decimal amount) || amount <= 0)
        {
            MessageBox.Show("Please enter a valid amount.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            AmountBox.Focus();
            return;
        }

        if (PaymentDatePicker.SelectedDate == null)
        {
            MessageBox.Show("Please select payment date.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (PaymentMethodCombo.SelectedIndex < 0)
        {
            MessageBox.Show("Please select payment method.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Example of an id: a payment saved on 5 March 2024 with random number 4821 gets
        // PAY-20240305-4821. Random.Next(1000, 9999) gives 1000 to 9998; a number already used
        // that day is drawn again, so an earlier payment file is never overwritten.
        try
        {
            // Generate payment ID
            string paymentId;
            do paymentId = $"PAY-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}";
            while (File.Exists(Path.Combine(PaymentsFolder, $"{paymentId}.json")));

            // Create payment object
            var payment = new PaymentData
            {
                PaymentId = paymentId,
                PaymentDate = PaymentDatePicker.SelectedDate.Value,
                CustomerName = CustomerNameBox.Text.Trim(),
                CustomerPhone = CustomerPhoneBox.Text.Trim(),
                Amount = amount,
                PaymentMethod = (PaymentMethodCombo.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Cash",
                ReferenceNumber = ReferenceNumberBox.Text.Trim(),
                InvoiceNumber = InvoiceCombo.SelectedIndex > 0 ? PendingBills[InvoiceCombo.SelectedIndex - 1].BillNumber : "",
                Notes = NotesBox.Text.Trim()
            };

            // Save JSON file
            Directory.CreateDirectory(PaymentsFolder);
            // The payment file is written before the bill is changed, so a failure while updating
            // the bill still leaves the payment saved.
            var paymentPath = Path.Combine(PaymentsFolder, $"{paymentId}.json");
            var paymentJson = JsonSerializer.Serialize(payment, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(paymentPath, paymentJson);

            // Update invoice if linked
            if (InvoiceCombo.SelectedIndex > 0)
            {
                var bill = PendingBills[InvoiceCombo.SelectedIndex - 1];
                // Example: a GrandTotal of 1000 with 400 already paid and a new payment of 250
                // gives PaidAmount 650 and BalanceDue 350.
                bill.PaidAmount += amount;
                bill.BalanceDue = bill.GrandTotal - bill.PaidAmount;

                // The updated bill is written to a file named after its bill number in the Bills
                // folder.
                var billPath = Path.Combine(BillsFolder, $"{bill.BillNumber}.json");
                var billJson = JsonSerializer.Serialize(bill, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(billPath, billJson);
            }

            // Reports success to the ShowDialog caller. Any IO or serialization error above shows
            // a message instead and leaves the window open.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error saving payment: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Reports cancellation; nothing is written.
        DialogResult = false;
        Close();
    }
}
