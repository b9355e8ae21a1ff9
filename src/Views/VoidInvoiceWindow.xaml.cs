/*
 * Voids an invoice after the user gives a reason and confirms. It shows the invoice and its
 * applied amount. Payment reversal is offered only when the invoice has payments, and it is
 * enabled only when all of them can be reversed. A reason of at least three characters is
 * required, and the chosen disposition is passed to InvoiceCorrectionService.VoidInvoice.
 * DialogResult becomes true only after a successful void; any error is shown and the dialog stays
 * open.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class VoidInvoiceWindow : Window
{
    private readonly InvoiceCorrectionInfo _info;

    public VoidInvoiceWindow(InvoiceCorrectionInfo info)
    {
        _info = info;
        InitializeComponent();
        InvoiceText.Text = $"#{info.InvoiceNo}  •  {info.Customer}  •  {info.Amount:C2}";
        AppliedText.Text = info.AppliedAmount.ToString("C2");
        // With no payments the disposition choice has no effect, so the whole options panel is
        // hidden.
        if (!info.HasPayments)
        {
            PaymentOptionsPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The reversal option stays visible but disabled, and the hint text below explains the
            // reason.
            ReversePaymentRadio.IsEnabled = info.CanReverseAllPayments;
            PaymentHintText.Text = info.CanReverseAllPayments
                ? "Keeping the payment as credit leaves the cash on the customer's account. Reverse Payment is appropriate only when the receipt itself was entered by mistake."
                : "Reverse Payment is disabled because at least one receipt is also applied to another invoice. Keep this invoice's applied amount as Customer Credit instead.";
        }
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var reason = ReasonBox.Text.Trim();
            // The length is checked after trimming, so "  ab  " counts as two characters and is
            // rejected.
            if (reason.Length < 3)
            {
                MessageBox.Show("Enter a short reason for the correction.", "Void / Reverse Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // When there are no payments the panel is hidden, so the radio state is ignored and
            // KeepAsCustomerCredit is sent.
            var disposition = _info.HasPayments && ReversePaymentRadio.IsChecked == true
                ? InvoicePaymentDisposition.ReversePayments
                : InvoicePaymentDisposition.KeepAsCustomerCredit;
            // This text describes the chosen outcome in the confirmation. For example, with $250
            // applied and reversal not chosen, it reports $250.00 kept as Customer Credit.
            var paymentEffect = !_info.HasPayments ? "No payment is applied."
                : disposition == InvoicePaymentDisposition.ReversePayments ? "The linked payment receipt(s) will also be reversed."
                : $"{_info.AppliedAmount:C2} will remain on the customer account as Customer Credit.";
            if (MessageBox.Show($"Void / reverse invoice #{_info.InvoiceNo} for {_info.Amount:C2}?\n\n{paymentEffect}\n\nThe original invoice and journal entries remain in the audit trail.",
                "Confirm Invoice Correction", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            InvoiceCorrectionService.VoidInvoice(_info.InvoiceId, disposition, reason);
            MessageBox.Show($"Invoice #{_info.InvoiceNo} was voided/reversed successfully.\n\nThe original document remains in history with status VOID.", "Invoice Corrected", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the window and signals the caller. It is reached only
            // after VoidInvoice returns without throwing.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any exception, including one from VoidInvoice, is shown here, and the dialog stays
            // open so the user can try again.
            MessageBox.Show(ex.Message, "Void / Reverse Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
