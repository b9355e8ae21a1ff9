/*
 * Shows the stored California UI rate text when the window loads, and on Save parses the typed
 * number, passes it to PayrollEmployerTaxSettingsService.SaveCaliforniaUiRate and closes the
 * dialog.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class PayrollTaxSettingsWindow : Window
{
    public PayrollTaxSettingsWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => CaUiRate.Text = PayrollEmployerTaxSettingsService.GetCaliforniaUiRateText();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only parsing is checked here; the number goes on as typed, as a percentage such as
            // 3.4.
            if (!double.TryParse(CaUiRate.Text, out var rate))
                throw new InvalidOperationException("Enter the California UI rate as a percentage, for example 3.4.");

            PayrollEmployerTaxSettingsService.SaveCaliforniaUiRate(rate);
            // Setting DialogResult closes a window opened with ShowDialog; on any error the window
            // stays open.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll Tax Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
