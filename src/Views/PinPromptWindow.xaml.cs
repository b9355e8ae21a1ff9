/*
 * Shows a modal prompt for the management PIN and checks it with ManagementPinService.Verify when
 * Verify is clicked or Enter is pressed. Every accepted or denied attempt goes to AuditService
 * under the caller's area and record key. On success the typed PIN is kept in VerifiedPin and the
 * dialog closes with DialogResult true. On failure it shows an error, clears the box and
 * refocuses. Cancel closes with false.
 */
using IxvoLor.App.Services;
using System.Windows;
using System.Windows.Input;

namespace IxvoLor.App.Views;

public partial class PinPromptWindow : Window
{
    private readonly string _area;
    private readonly string _recordKey;

    public string VerifiedPin { get; private set; } = "";

    public PinPromptWindow(string reason, string area = "Security", string recordKey = "")
    {
        InitializeComponent();
        ReasonText.Text = reason;
        _area = area;
        _recordKey = recordKey;
        Loaded += (_, _) => PinBox.Focus();
    }

    private void Verify_Click(object sender, RoutedEventArgs e) => VerifyPin();
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            VerifyPin();
    }

    private void VerifyPin()
    {
        if (ManagementPinService.Verify(PinBox.Password))
        {
            // VerifiedPin stays empty unless this branch runs, so callers should read it only
            // after DialogResult is true.
            VerifiedPin = PinBox.Password;
            AuditService.Log("PIN VERIFIED", _area, _recordKey, "Management PIN accepted");
            DialogResult = true;
            return;
        }

        AuditService.Log("PIN DENIED", _area, _recordKey, "Invalid Management PIN attempt");

        ErrorText.Text = "Incorrect PIN.";
        PinBox.Clear();
        PinBox.Focus();
    }
}
