/*
 * Edits or creates one employee document record in a modal dialog. The constructor copies the
 * record's identity, rule and attachment fields into readonly fields, fills fixed option lists and
 * loads the row into the controls. Save validates the title, builds a fresh row into Result and
 * closes with DialogResult true, so callers should read Result only after ShowDialog returns true.
 * A newly picked attachment path is sent as SourceAttachmentPath with FilePath and FileHash
 * cleared. Otherwise the existing path and hash carry over.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using IxvoLor.App.Models;

namespace IxvoLor.App.Views
{
    public partial class EmployeeDocumentEditorWindow : Window
    {
        /// <summary>
        /// Captured at construction so Save can copy them unchanged into Result. When no row is
        /// given they are empty strings, except the evidence requirement, which defaults to "None".
        /// </summary>
        readonly string _id, _ruleKey, _evidenceRequirement, _existingPath, _existingHash;
        /// <summary>
        /// Starts as an empty row and is replaced only when Save passes validation.
        /// </summary>
        public EmployeeDocumentRow Result { get; private set; } = new();

        public EmployeeDocumentEditorWindow(EmployeeDocumentRow row = null)
        {
            InitializeComponent();
            _id = row?.Id ?? "";
            _ruleKey = row?.RuleKey ?? "";
            _evidenceRequirement = row?.EvidenceRequirement ?? "None";
            _existingPath = row?.FilePath ?? "";
            _existingHash = row?.FileHash ?? "";
            foreach (var item in new[] { "Tax", "Eligibility", "Policy", "California", "Safety", "Contract", "Other" }) TypeBox.Items.Add(item);
            foreach (var item in new[] { "Pending", "Delivered", "Acknowledged", "Complete", "Expired" }) StatusBox.Items.Add(item);
            foreach (var item in new[] { "Hand Delivery", "Email", "Employee Portal / Kiosk", "Postal Mail", "Other" }) DeliveryMethodBox.Items.Add(item);
            foreach (var item in new[] { "Signed Copy", "Digital Acknowledgment", "Recorded Receipt", "Other" }) AcknowledgmentMethodBox.Items.Add(item);
            foreach (var item in new[] { "", "Digital Attachment", "Physical Record", "Confirmation Reference" }) EvidenceTypeBox.Items.Add(item);
            // These defaults apply to a new record and are overwritten below when a row was passed
            // in.
            StatusBox.SelectedItem = "Pending";
            TypeBox.Text = "Other";
            RequirementBox.Text = _evidenceRequirement;
            if (row != null)
            {
                TypeBox.Text = row.DocumentType; TitleBox.Text = row.Title; VersionBox.Text = row.Version;
                // Parse yields null for empty or unparseable strings, which leaves the date picker
                // blank.
                StatusBox.SelectedItem = row.Status; EffectiveBox.SelectedDate = Parse(row.EffectiveDate);
                SourceBox.Text = row.OfficialSource; DeliveredBox.SelectedDate = Parse(row.DeliveredAt);
                DeliveryMethodBox.Text = row.DeliveryMethod; AcknowledgedBox.SelectedDate = Parse(row.AcknowledgedAt);
                AcknowledgmentMethodBox.Text = row.AcknowledgmentMethod; ExpiresBox.SelectedDate = Parse(row.ExpiresAt);
                EvidenceTypeBox.SelectedItem = row.EvidenceType; AttachmentBox.Text = row.FilePath; NotesBox.Text = row.Notes;
            }
        }
        /// <summary>
        /// Keeps only the date part: a value carrying a time of day becomes midnight of that day.
        /// </summary>
        static DateTime? Parse(string s) => DateTime.TryParse(s, out var d) ? d.Date : null;
        /// <summary>
        /// Formats as year-month-day text. An unset picker saves as an empty string.
        /// </summary>
        static string D(DatePicker p) => p.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
        void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Select official employee document / evidence", Filter = "Documents|*.pdf;*.png;*.jpg;*.jpeg;*.doc;*.docx;*.txt|All files|*.*" };
            // Picking a file also sets the evidence type to Digital Attachment.
            if (dialog.ShowDialog() == true) { AttachmentBox.Text = dialog.FileName; EvidenceTypeBox.SelectedItem = "Digital Attachment"; }
        }
        void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TitleBox.Text)) { MessageBox.Show("Document title is required.", "Employee Document"); return; }
            var newAttachment = AttachmentBox.Text.Trim();
            // The comparison ignores case. For example, an existing C:\a.pdf and a typed c:\A.PDF
            // count as unchanged, so the stored path and hash are kept. A blank box also counts as
            // unchanged.
            var attachmentChanged = !string.IsNullOrWhiteSpace(newAttachment) &&
                !string.Equals(newAttachment, _existingPath, StringComparison.OrdinalIgnoreCase);
            // Status falls back to the typed text, then to "Pending". When the attachment changed,
            // only SourceAttachmentPath carries the new path, and FilePath and FileHash go out
            // empty.
            Result = new EmployeeDocumentRow
            {
                Id = _id, DocumentType = TypeBox.Text.Trim(), Title = TitleBox.Text.Trim(), Version = VersionBox.Text.Trim(),
                Status = StatusBox.SelectedItem?.ToString() ?? StatusBox.Text ?? "Pending", EffectiveDate = D(EffectiveBox),
                OfficialSource = SourceBox.Text.Trim(), DeliveredAt = D(DeliveredBox), DeliveryMethod = DeliveryMethodBox.Text.Trim(),
                AcknowledgedAt = D(AcknowledgedBox), AcknowledgmentMethod = AcknowledgmentMethodBox.Text.Trim(),
                ExpiresAt = D(ExpiresBox), EvidenceType = EvidenceTypeBox.SelectedItem?.ToString() ?? EvidenceTypeBox.Text ?? "",
                SourceAttachmentPath = attachmentChanged ? newAttachment : "",
                FilePath = attachmentChanged ? "" : _existingPath,
                FileHash = attachmentChanged ? "" : _existingHash,
                RuleKey = _ruleKey, EvidenceRequirement = _evidenceRequirement, Notes = NotesBox.Text.Trim()
            };
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
