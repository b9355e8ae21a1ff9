/*
 * Asks for a backup recovery credential and closes the dialog with a true result only after
 * BackupRecoveryCredentialService.ValidateFormat accepts the entered text. Pressing Enter in the
 * box and clicking the button both run the same Unlock path.
 */
#nullable enable
using System;
using System.Windows;
using System.Windows.Input;

namespace IxvoLor.App.Views;

public partial class BackupRecoveryPinWindow : Window
{
    /// <summary>
    /// An alias that returns exactly the value stored in RecoveryCredential.
    /// </summary>
    public string RecoveryPin => RecoveryCredential;
    public string RecoveryCredential { get; private set; } = "";

    public BackupRecoveryPinWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => PinBox.Focus();
    }

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Unlock();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => Unlock();

    private void Unlock()
    {
        try
        {
            IxvoLor.App.Services.BackupRecoveryCredentialService.ValidateFormat(PinBox.Password);
            RecoveryCredential = PinBox.Password;
            // This runs after the credential is stored, because setting DialogResult closes the
            // dialog.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // When validation throws, its message is shown, the text is selected for retyping and
            // the dialog stays open.
            ErrorText.Text = ex.Message;
            PinBox.SelectAll();
            PinBox.Focus();
        }
    }
}
