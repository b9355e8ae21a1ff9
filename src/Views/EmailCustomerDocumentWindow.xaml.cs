/*
 * Prepares an email for one customer document. It loads the document's email details once by id,
 * fills in the recipient, subject and message, and lets the user either export the PDF and hand a
 * draft to the default email application or show the PDF in its folder. Both actions share
 * _pdfPath and replace it with whatever path ExportPdf returns, so a later click uses the latest
 * export.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class EmailCustomerDocumentWindow : Window
{
    private readonly CustomerDocumentEmailInfo _info;
    private string _pdfPath;

    public EmailCustomerDocumentWindow(string documentId)
    {
        InitializeComponent();
        _info = CustomerDocumentEmailService.GetInfo(documentId);
        _pdfPath = _info.PdfPath;
        HeadingText.Text = "EMAIL " + _info.DocumentType.ToUpperInvariant() + " #" + _info.Number;
        // The EmailGeneral setting falls back to Email and then to an empty string. The sender is
        // added to the title only when it is not blank.
        var companyEmail = SettingsService.Get("EmailGeneral", SettingsService.Get("Email", ""));
        if (!string.IsNullOrWhiteSpace(companyEmail))
            Title = Title + " — Preferred company sender: " + companyEmail;
        RecipientBox.Text = _info.Recipient;
        SubjectBox.Text = _info.Subject;
        // Here MessageBox is the message text box control, which is why the dialogs elsewhere use
        // the full System.Windows.MessageBox name.
        MessageBox.Text = _info.Message;
        PdfPathText.Text = _pdfPath;
    }

    private void Prepare_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(RecipientBox.Text))
            {
                System.Windows.MessageBox.Show("Enter the recipient email address in the To field before opening your email app.",
                    "Recipient required", MessageBoxButton.OK, MessageBoxImage.Information);
                RecipientBox.Focus();
                return;
            }

            // The PDF is exported again on every Prepare click before the draft opens. The path is
            // copied to the clipboard, and a clipboard failure is ignored so that it does not stop
            // the draft.
            _pdfPath = CustomerDocumentEmailService.ExportPdf(_info.DocumentId, _pdfPath);
            PdfPathText.Text = _pdfPath;
            try { Clipboard.SetText(_pdfPath); } catch { }

            var result = CustomerDocumentEmailService.OpenEmailDraft(
                this,
                RecipientBox.Text,
                SubjectBox.Text,
                MessageBox.Text,
                _info.DocumentType,
                _info.Number,
                _info.Customer,
                _pdfPath);

            // A cancelled draft returns quietly, with no dialog.
            if (result == DefaultWindowsEmailService.DraftResult.Cancelled)
                return;

            if (result == DefaultWindowsEmailService.DraftResult.ManualAttachmentRequired)
                System.Windows.MessageBox.Show("Your email application opened, but it does not support automatic PDF attachments. The PDF file has been selected in Explorer and its path copied to the clipboard. Attach that PDF manually before clicking Send. No email was sent by IxvoLor.",
                    "Attach PDF manually", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                System.Windows.MessageBox.Show("An email draft was handed to your default email application with the PDF attachment. Review the recipient and attachment before clicking Send. IxvoLor has NOT sent the message.",
                    "Review email draft", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Email Customer Document", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Exports only when no file exists at the current path. Otherwise it shows the
            // existing PDF.
            if (!System.IO.File.Exists(_pdfPath))
                _pdfPath = CustomerDocumentEmailService.ExportPdf(_info.DocumentId, _pdfPath);
            CustomerDocumentEmailService.ShowPdfInFolder(_pdfPath);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Customer PDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
