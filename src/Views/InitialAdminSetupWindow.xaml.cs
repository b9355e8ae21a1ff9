/*
 * Collects the first administrator's credentials and passes them to
 * UserSecurityService.CreateInitialAdministrator, closing with a true DialogResult on success.
 */
using IxvoLor.App.Services;
using System.Windows;

namespace IxvoLor.App.Views;

public partial class InitialAdminSetupWindow : Window
{
    public InitialAdminSetupWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The height is capped at the work area minus 24 but never below MinHeight.
            MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 24);
            if (Height > MaxHeight)
                Height = MaxHeight;
            UsernameBox.Focus();
        };
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            UserSecurityService.CreateInitialAdministrator(UsernameBox.Text, DisplayNameBox.Text, PasswordBox.Password, ConfirmPasswordBox.Password);
            MessageBox.Show("Administrator account created. Sign in to continue.", "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any exception's message is shown as a warning and the window stays open for another
            // attempt.
            MessageBox.Show(ex.Message, "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
