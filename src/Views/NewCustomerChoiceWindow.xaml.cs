/*
 * Asks how to add a new customer. Quick Add and Full store "Quick" or "Full" in Choice and close
 * with a true result. Back closes with false and leaves Choice empty.
 */
using System.Windows;

namespace IxvoLor.App.Views;

public partial class NewCustomerChoiceWindow : Window
{
    public string Choice { get; private set; } = "";

    public NewCustomerChoiceWindow(string customerName)
    {
        InitializeComponent();
        // A blank name shows the word "Customer".
        CustomerText.Text = string.IsNullOrWhiteSpace(customerName)
            ? "Customer"
            : customerName.Trim();
    }

    private void QuickAdd_Click(object sender, RoutedEventArgs e)
    {
        Choice = "Quick";
        DialogResult = true;
    }

    private void Full_Click(object sender, RoutedEventArgs e)
    {
        Choice = "Full";
        DialogResult = true;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
