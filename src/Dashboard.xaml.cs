using System.Windows;
using System.Windows.Controls;

namespace Bill_Book_Auto_Calculate;

/// <summary>
/// The start window once setup is complete. Each button opens its module as the main window and
/// closes the dashboard, as CustomerWindow's sidebar does.
/// </summary>
public partial class Dashboard : Window
{
    public Dashboard()
    {
        InitializeComponent();
    }

    private void Module_Click(object sender, RoutedEventArgs e)
    {
        Window module = ((Button)sender).Tag switch
        {
            "CreateBill" => new CreateBillWindow(),
            "ManageBills" => new ManageBillWindow(),
            "PosBilling" => new PosBilling(),
            "ManagePos" => new PosManageWindow(),
            "Parties" => new CustomerWindow(),
            "Inventory" => new InventoryWindow(),
            "Ledger" => new LedgerWindow(),
            "Reports" => new ReportsWindow(),
            _ => new SettingsWindow()
        };
        Application.Current.MainWindow = module;
        module.Show();
        Close();
    }
}
