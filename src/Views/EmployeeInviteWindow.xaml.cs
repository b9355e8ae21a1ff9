/*
 * Generates a time-limited onboarding access code for one employee. It displays the code with its
 * expiry time and copies it to the clipboard on request. The generated code is kept in _code, so
 * Copy has nothing to copy until a Create succeeds.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class EmployeeInviteWindow : Window
{
    private readonly string _employeeId;
    private string _code = "";

    public EmployeeInviteWindow(string employeeId)
    {
        InitializeComponent();
        _employeeId = employeeId;
    }

    /// <summary>
    /// Reads the chosen combo text: text starting with "3 " gives 3 days and text starting with "14
    /// " gives 14. Anything else, or no selection, gives 7.
    /// </summary>
    private int Days() => ((DaysBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "7").StartsWith("3 ") ? 3 : ((DaysBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "").StartsWith("14 ") ? 14 : 7;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var invite = EmployeeCenterService.CreateOnboardingInvite(_employeeId, Days());
            _code = invite.AccessCode;
            CodeText.Text = Format(_code);
            ExpiresText.Text = $"Expires: {invite.ExpiresAt}";
            CopyButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kiosk Access", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A 16-character code is split into four blocks, for example "ABCDEFGHIJKLMNOP" becomes
    /// "ABCD-EFGH-IJKL-MNOP". Codes of any other length are returned unchanged.
    /// </summary>
    private static string Format(string code)
        => code.Length == 16 ? $"{code[..4]}-{code[4..8]}-{code[8..12]}-{code[12..]}" : code;

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Before a successful Create, _code is empty, so clicking Copy does nothing.
        if (!string.IsNullOrWhiteSpace(_code)) Clipboard.SetText(Format(_code));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
