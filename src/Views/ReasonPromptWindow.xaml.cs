/*
 * Asks for a free-text reason and returns it through Reason only when the user continues with
 * enough text.
 */
using System.Windows;

namespace IxvoLor.App.Views;

public partial class ReasonPromptWindow : Window
{
    public string Reason { get; private set; } = "";
    public ReasonPromptWindow(string title, string prompt)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        var reason = ReasonBox.Text.Trim();
        // Checked after trimming, so "  ok  " is rejected and "late" is accepted.
        if (reason.Length < 3)
        {
            MessageBox.Show("Enter a short reason before continuing.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Reason = reason;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
