/*
 * Lets a user hand off a batch of previously previewed customer statements, either by opening one
 * compose window per customer in the Windows default mail app or by submitting them through a
 * configured Gmail, Microsoft Graph or SMTP account. Each path re-checks permission and read-only
 * mode, then works through the statements one at a time, rebuilding each statement and comparing
 * it with the preview snapshot before exporting a PDF and sending. Every path writes one status
 * line per customer into the Results box, after the lines for customers excluded earlier. The
 * provider and SMTP paths set the shared _sending flag, which blocks closing the window until they
 * finish. Subject and body come from the editable template boxes, expanded per customer by
 * ExpandTemplate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class StatementEmailWindow : Window
    {
        /// <summary>
        /// True only while the provider or SMTP submission is running; the Closing handler and
        /// Cancel_Click both refuse to close while it is set, and each of those paths clears it in
        /// its finally block.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Statements as they were previewed; each send path rebuilds every statement and skips any
        /// whose current data no longer matches this snapshot.
        /// </summary>
        private readonly IReadOnlyList<CustomerStatement> _statements;
        /// <summary>
        /// Ready-made result lines for customers left out before this window opened; every results
        /// list starts with them.
        /// </summary>
        private readonly IReadOnlyList<string> _excluded;

        /// <summary>
        /// The header summary reads its as-of date and format from the first statement, so the
        /// whole batch is described by that one entry.
        /// </summary>
        public StatementEmailWindow(IReadOnlyList<CustomerStatement> statements, IReadOnlyList<string>? excluded = null)
        {
            InitializeComponent();
            // Cancelling the Closing event keeps the window open during a provider or SMTP batch,
            // so the final result list and summary are not lost partway.
            Closing += (_, args) => { if (_sending) args.Cancel = true; };
            _statements = statements;
            // A null argument becomes an empty list, so the later Count checks and Concat calls
            // need no null tests.
            _excluded = excluded ?? Array.Empty<string>();
            var preferences = CompanyEmailPreferenceService.LoadForEmail();
            var templates = CompanyEmailPreferenceService.LoadTemplates();
            SubjectTemplate.Text = templates.StatementSubject;
            BodyTemplate.Text = templates.StatementMessage;
            PreferredSenderStatus.Text = "Email app: Windows default | Select From account in your email program";
            EngineExplanation.Text =
                "OPEN IN EMAIL APP opens each customer message for your review. A PDF is included " +
                "when the mail app supports it; otherwise IxvoLor tells you to attach it manually. " +
                "No Azure, OAuth, or provider connection is needed for this handoff.";
            Summary.Text = $"Prepare {_statements.Count} customer statement(s) as of {statements[0].AsOf:MM/dd/yyyy} — " +
                           $"{(statements[0].Format == CustomerStatementFormat.OpenBalancesOnly ? "Open balances only" : "Include paid invoices")}";
            // The mail-app path handles 1 to 10 customers: an empty batch or one of 11 or more
            // leaves the button disabled, and only the over-10 case gets a tooltip.
            SendButton.IsEnabled = _statements.Count > 0 && _statements.Count <= 10;
            SendButton.ToolTip = _statements.Count > 10 ? "Prepare up to ten individual customer emails at a time." : null;
            // The direct-send button is hidden when the engine is DefaultApp, because
            // DirectSend_Click would only repeat what the main button does.
            DirectSendButton.Visibility = preferences.Engine == "DefaultApp" ? Visibility.Collapsed : Visibility.Visible;
            DirectSendButton.IsEnabled = _statements.Count > 0;
            DirectSendButton.ToolTip = "Optional automatic submission using the configured provider; connection may be required.";
            Results.Text = string.Join(Environment.NewLine,
                _excluded.Concat(_statements.Select(s => $"READY | {s.Customer} | {s.Email} | Due {s.BalanceMinor / 100m:C2}")));
            if (_excluded.Count > 0) Summary.Text += $" | {_excluded.Count} zero/credit balance customer(s) skipped";
        }

        /// <summary>
        /// Checks run in order: AR Edit permission, read-only license, batch size of 1 to 10, then
        /// a confirmation prompt. Customers are then handled strictly in sequence, and the batch
        /// stops at the first cancelled compose window, the first draft that needs manual
        /// attachment, or the first exception.
        /// </summary>
        private void DefaultApp_Click(object sender, RoutedEventArgs e)
        {
            // Demand is outside the try/finally, so a permission failure leaves the buttons
            // unchanged; it is shown as a message.
            try { PermissionService.Demand(PermissionService.Code("AR", "Edit"), "prepare customer statement emails"); }
            catch (UnauthorizedAccessException ex) { MessageBox.Show(ex.Message, "Customer statement emails", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // A read-only license stops the batch before any PDF is exported or any mail window
            // opens.
            if (Data.Database.LicenseReadOnly)
            {
                MessageBox.Show("This company is in read-only mode; statement email preparation is disabled.");
                return;
            }
            // Repeats the button's size rule, because SendSelected_Click and DirectSend_Click can
            // also reach this method.
            if (_statements.Count == 0 || _statements.Count > 10)
            {
                MessageBox.Show("Select 1 to 10 customers at a time when preparing emails in your Windows mail app.");
                return;
            }
            if (MessageBox.Show(
                $"Open up to {_statements.Count} SEPARATE customer messages in your Windows email app? Each customer must receive ONLY " +
                "their own statement PDF.\n\nYou must check the From address, recipient and attachment before clicking Send. " +
                "IxvoLor cannot confirm delivery.",
                "Confirm email preparation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Both buttons stay disabled for the whole batch so a second click cannot start a new
            // run over this one.
            SendButton.IsEnabled = false;
            DirectSendButton.IsEnabled = false;
            // The list starts with the excluded lines so they appear above the per-customer
            // results.
            var results = new List<string>(_excluded);
            bool stopped = false;
            // Number of statements already handled; it is set to i + 1 whenever a customer reaches
            // a final outcome, so after a stop it is the index of the first untouched customer.
            int processed = 0;
            try
            {
                for (int i = 0; i < _statements.Count; i++)
                {
                    var snapshot = _statements[i];
                    try
                    {
                        // Rebuilding from current data and comparing email (case-insensitive),
                        // format and every line, element by element, makes sure the message
                        // matches what the user previewed.
                        var current = CustomerStatementService.Build(snapshot.Customer, snapshot.AsOf, snapshot.Format);
                        if (!string.Equals(current.Email, snapshot.Email, StringComparison.OrdinalIgnoreCase) ||
                            current.Format != snapshot.Format ||
                            !current.Lines.SequenceEqual(snapshot.Lines))
                        {
                            results.Add($"SKIPPED | {snapshot.Customer} | Customer data changed; re-preview first.");
                            continue;
                        }
                        // A statement with no positive balance gets no collection notice even if
                        // it was in the snapshot.
                        if (!CustomerStatementService.EligibleForCollectionsEmail(current))
                        {
                            results.Add($"SKIPPED | {current.Customer} | No positive A/R balance; no collection notice prepared.");
                            continue;
                        }
                        string customer = current.Customer;
                        string email = current.Email;
                        if (!CustomerStatementService.ValidRecipient(email))
                        {
                            results.Add($"SKIPPED | {snapshot.Customer} | Missing valid customer email.");
                            continue;
                        }
                        // The PDF is written to the default path for this customer and date before
                        // the mail app opens, so the path can be handed over as the attachment.
                        string pdf = CustomerStatementService.ExportPdf(current, CustomerStatementService.DefaultPath(current.Customer, current.AsOf));
                        string company = SettingsService.Get("Company", "IxvoLor Company");
                        string subject = ExpandTemplate(SubjectTemplate.Text, current, company);
                        string body = ExpandTemplate(BodyTemplate.Text, current, company, true);
                        // The result decides the next step: Cancelled stops the batch,
                        // AttachmentIncluded continues, and ManualAttachmentRequired records the
                        // customer and then pauses.
                        var draft = DefaultWindowsEmailService.Prepare(this, email, subject, body, pdf);
                        // A cancelled window is counted as processed and stops the batch, because
                        // what happened to the message cannot be checked.
                        if (draft == DefaultWindowsEmailService.DraftResult.Cancelled)
                        {
                            results.Add($"CANCELLED | {customer} | Email window cancelled; not verified as sent.");
                            processed = i + 1;
                            stopped = true;
                            break;
                        }
                        string noun = draft == DefaultWindowsEmailService.DraftResult.AttachmentIncluded
                            ? "Windows email handoff completed with PDF; verify the From account, attachment, and delivery"
                            : "Windows email compose opened; MANUALLY ATTACH the named PDF before sending";
                        // An audit failure does not stop this path; it only adds a warning to this
                        // customer's result line.
                        try { AuditService.Log("STATEMENT_EMAIL_PREPARED", "Customer", current.Customer, $"Recipient {current.Email}; attachment {Path.GetFileName(pdf)}; handoff {draft}; delivery NOT verified"); }
                        catch { noun += "; WARNING audit logging failed"; }
                        results.Add($"PREPARED | {customer} | {noun}");
                        processed = i + 1;
                        // Pausing here means the user handles one manual attachment before any
                        // other compose window opens, so PDFs cannot be mixed up between
                        // customers.
                        if (draft == DefaultWindowsEmailService.DraftResult.ManualAttachmentRequired)
                        {
                            MessageBox.Show(
                                $"Your mail application cannot attach the PDF automatically.\n\nRecipient: {current.Email}\nCustomer: {current.Customer}\nPDF: {pdf}\n\n" +
                                "Attach ONLY this PDF to this customer's email. The remaining customers were NOT processed. " +
                                "Return to Collections after checking this message.",
                                "Manual attachment required — batch paused", MessageBoxButton.OK, MessageBoxImage.Warning);
                            stopped = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing customer counts as processed, so it is not also listed as
                        // NOT PROCESSED below.
                        results.Add($"ERROR | {snapshot.Customer} | {ex.GetType().Name}: {ex.Message}; check mail app before retrying.");
                        processed = i + 1;
                        stopped = true;
                        break;
                    }
                }
                if (stopped)
                {
                    // Starting at processed lists only the customers after the stopping one.
                    // Example: with 5 statements and a cancel at index 2, processed is 3, indexes
                    // 3 and 4 are listed, and the summary reads 3 of 5 with 2 NOT PROCESSED.
                    for (int i = processed; i < _statements.Count; i++)
                        results.Add($"NOT PROCESSED | {_statements[i].Customer} | Batch paused; no email handoff attempted.");
                }
                Results.Text = string.Join(Environment.NewLine, results);
                MessageBox.Show(
                    stopped
                        ? $"Email preparation PAUSED. {processed} of {_statements.Count} selected customer(s) processed or attempted; {_statements.Count - processed} NOT PROCESSED. See individual results below. No delivery was verified by IxvoLor."
                        : $"Email preparation complete for {_statements.Count} selected customer(s). {_excluded.Count} zero/credit-balance customer(s) skipped. IxvoLor did not verify delivery. Review every recipient, From account, and PDF in your email app before sending.",
                    "Email preparation results", MessageBoxButton.OK,
                    stopped ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            finally
            {
                // The send button is re-enabled only for batches of 10 or fewer; it runs even when
                // a MessageBox or the loop throws.
                SendButton.IsEnabled = _statements.Count <= 10;
                DirectSendButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Refuses to close during a provider or SMTP batch, matching the Closing handler, so the
        /// final results stay visible.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_sending)
            {
                MessageBox.Show("A provider submission is in progress. Closing now could leave an unknown delivery result.");
                return;
            }
            Close();
        }

        /// <summary>
        /// The main button always uses the Windows mail-app path, whatever engine is configured.
        /// </summary>
        private void SendSelected_Click(object sender, RoutedEventArgs e) => DefaultApp_Click(sender, e);

        /// <summary>
        /// Reads the engine again at click time and dispatches to it: GmailAPI and MicrosoftGraph
        /// both go to SendGmail_Click, SMTP goes to SendSmtp_Click, and any other value falls back
        /// to the mail-app path.
        /// </summary>
        private void DirectSend_Click(object sender, RoutedEventArgs e)
        {
            string engine = CompanyEmailPreferenceService.LoadForEmail().Engine;
            if (engine is "GmailAPI" or "MicrosoftGraph") { SendGmail_Click(sender, e); return; }
            if (engine is "SMTP") { SendSmtp_Click(sender, e); return; }
            DefaultApp_Click(sender, e);
        }

        /// <summary>
        /// Replaces {customer}, {company}, {date} and {signature} without regard to case. For the
        /// body, the accounts-receivable signature is used, and it is appended after a blank line
        /// when the template has no {signature} token. The second replacement pass expands tokens
        /// that came in with the signature: a body of "Dear {customer}" with the signature
        /// "Regards, {company}" ends as "Dear &lt;customer&gt;" followed by "Regards, &lt;company
        /// name&gt;".
        /// </summary>
        private static string ExpandTemplate(string text, CustomerStatement statement, string company,
            bool body = false)
        {
            // Subjects never get a signature, so {signature} in a subject is replaced with an
            // empty string.
            string signature = body ? CompanyEmailPreferenceService.LoadTemplates().AccountsReceivableSignature : "";
            // Checked before replacement, because afterwards the token is gone and a second copy
            // would be appended.
            bool usedSignature = (text ?? "").Contains("{signature}", StringComparison.OrdinalIgnoreCase);
            string result = (text ?? "")
                .Replace("{customer}", statement.Customer, StringComparison.OrdinalIgnoreCase)
                .Replace("{company}", company, StringComparison.OrdinalIgnoreCase)
                .Replace("{date}", statement.AsOf.ToString("MM/dd/yyyy"), StringComparison.OrdinalIgnoreCase)
                .Replace("{signature}", signature, StringComparison.OrdinalIgnoreCase);
            // A blank or whitespace-only signature is not appended, so the body does not end in
            // stray blank lines.
            if (body && !usedSignature && !string.IsNullOrWhiteSpace(signature)) result += "\n\n" + signature;
            return result.Replace("{customer}", statement.Customer, StringComparison.OrdinalIgnoreCase)
                .Replace("{company}", company, StringComparison.OrdinalIgnoreCase)
                .Replace("{date}", statement.AsOf.ToString("MM/dd/yyyy"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles both Gmail and Microsoft Graph through the same loop. The outer catch turns a
        /// failed check, such as permission or batch size, into a warning box, and the finally
        /// clears _sending and re-enables the buttons on every exit, including the early returns.
        /// </summary>
        private async void SendGmail_Click(object sender, RoutedEventArgs e)
        {
            var prefs = CompanyEmailPreferenceService.LoadForEmail();
            bool useMicrosoft = prefs.Engine == "MicrosoftGraph";
            // Returns without a message if the engine changed since the window opened, so a
            // provider send is never attempted for a non-provider engine.
            if (prefs.Engine != "GmailAPI" && !useMicrosoft) return;
            if (Data.Database.LicenseReadOnly) { MessageBox.Show("Read-only companies cannot send statements."); return; }
            try
            {
                PermissionService.Demand(PermissionService.Code("AR", "Edit"), "send customer statements");
                bool connected = useMicrosoft
                    ? MicrosoftCollectionsService.Connected(prefs.Collections)
                    : GmailCollectionsService.Connected(prefs.Collections);
                if (!connected)
                {
                    MessageBox.Show("The selected email provider is not connected. Open Configure Email and connect the A/R account first.");
                    return;
                }
                if (string.IsNullOrWhiteSpace(SubjectTemplate.Text) || string.IsNullOrWhiteSpace(BodyTemplate.Text))
                {
                    MessageBox.Show("Enter a subject and message before sending.");
                    return;
                }
                // The provider path allows up to 100 customers. The exception is caught by the
                // outer handler and shown as a warning.
                if (_statements.Count == 0 || _statements.Count > 100) throw new InvalidOperationException("Select 1 to 100 eligible customers.");
                if (MessageBox.Show(
                    $"Submit {_statements.Count} individual customer statements using the verified {(useMicrosoft ? "Microsoft" : "Gmail")} account {prefs.Collections}?\n\n" +
                    "Each recipient gets ONLY their own PDF. Review the recipients listed below.\n\n" +
                    "A submission timeout may have an unknown outcome; always check the provider Sent Items before retrying.",
                    "Confirm customer statement sending", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // _sending is set only after confirmation, so declining the prompt never blocks
                // closing the window.
                _sending = true; SendButton.IsEnabled = false; DirectSendButton.IsEnabled = false;
                string company = SettingsService.Get("Company", "IxvoLor Company");
                var results = new List<string>(_excluded);
                int submitted = 0;
                bool stopped = false;
                for (int i = 0; i < _statements.Count; i++)
                {
                    var snapshot = _statements[i];
                    try
                    {
                        var current = CustomerStatementService.Build(snapshot.Customer, snapshot.AsOf, snapshot.Format);
                        // Same snapshot check as the mail-app path: any change in email, format or
                        // statement lines skips this customer and moves on to the next.
                        if (!string.Equals(current.Email, snapshot.Email, StringComparison.OrdinalIgnoreCase) ||
                            current.Format != snapshot.Format ||
                            !current.Lines.SequenceEqual(snapshot.Lines))
                        {
                            results.Add($"SKIPPED | {snapshot.Customer} | Statement snapshot changed; generate again.");
                            continue;
                        }
                        string customer = snapshot.Customer;
                        string address = current.Email;
                        if (!CustomerStatementService.EligibleForCollectionsEmail(current))
                        { results.Add($"SKIPPED | {customer} | Zero/credit balance."); continue; }
                        if (!CustomerStatementService.ValidRecipient(address))
                        { results.Add($"SKIPPED | {customer} | Invalid email address."); continue; }
                        // The key is built from customer, as-of date, format and recipient, so
                        // resending the same statement to the same address is a duplicate, while a
                        // new date or address is not.
                        string key = StatementEmailAttemptService.AttemptKey(current.Customer,
                            current.AsOf, current.Format, current.Email);
                        bool duplicateOverride = false;
                        if (StatementEmailAttemptService.HasPriorAttempt(key))
                        {
                            // Non-administrators are blocked without a prompt; because ||
                            // short-circuits, only an administrator sees the confirmation, and
                            // only a Yes from them lets the send go ahead as an override.
                            if (!PermissionService.IsAdministrator ||
                                MessageBox.Show(
                                    $"A prior email send attempt exists for {current.Customer} dated {current.AsOf:MM/dd/yyyy}.\n\n" +
                                    "STOP and check the selected provider Sent Items and the recipient before trying again.\n\n" +
                                    "Only an Administrator may explicitly authorize a second attempt. Have you confirmed a retry is necessary?",
                                    "POSSIBLE DUPLICATE CUSTOMER EMAIL", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            {
                                results.Add($"DUPLICATE BLOCKED | {current.Customer} | Previous attempt exists. Check provider Sent Items; ask an Administrator to authorize a retry.");
                                continue;
                            }
                            duplicateOverride = true;
                        }
                        string pdf = CustomerStatementService.ExportPdf(current, CustomerStatementService.DefaultPath(current.Customer, current.AsOf));
                        // The claim is taken before any message goes out, so an interrupted or
                        // uncertain send still leaves a recorded attempt that later runs will
                        // find.
                        if (!StatementEmailAttemptService.TryClaim(key, current.Customer, duplicateOverride))
                        {
                            results.Add($"DUPLICATE BLOCKED | {current.Customer} | Another attempt already exists. No email sent.");
                            continue;
                        }
                        // Enumerable.Append returns a new sequence and leaves the list unchanged,
                        // so the SUBMITTING line is shown only while this send is in progress.
                        Results.Text = string.Join(Environment.NewLine, results.Append($"SUBMITTING {i + 1}/{_statements.Count} | {current.Customer} | {current.Email} ..."));
                        string subject = ExpandTemplate(SubjectTemplate.Text, current, company);
                        string body = ExpandTemplate(BodyTemplate.Text, current, company, true);
                        // Both providers return the same SendResult type, so the status handling
                        // below applies to either one.
                        var result = useMicrosoft
                            ? await SendMicrosoftStatementAsync(prefs.Collections, current.Email, subject, body, pdf)
                            : await GmailCollectionsService.SendAsync(prefs.Collections, current.Email, subject, body, pdf);
                        // The provider ID is added only when one was returned.
                        results.Add($"{result.Status} | {current.Customer} | {current.Email} | {result.Detail}" +
                            (result.ProviderMessageId == null ? "" : " | Provider ID: " + result.ProviderMessageId));
                        if (result.Status == "SUBMITTED")
                        {
                            submitted++;
                            // Once a provider has accepted the message, an audit failure stops the
                            // batch and warns against resending.
                            try { AuditService.Log("STATEMENT_GMAIL_SUBMITTED", "Customer", current.Customer,
                                $"{(useMicrosoft ? "Microsoft Graph" : "Gmail API")} submission {result.ProviderMessageId ?? "accepted"}; recipient {current.Email}; server accepted, delivery not verified"); }
                            catch { results.Add($"WARNING | {current.Customer} | Submission recorded, but audit logging failed; do not resend."); stopped = true; }
                        }
                        else
                        {
                            // These statuses mean no message went out, so the claim is released
                            // and a retry is allowed; UNKNOWN and RATE LIMITED keep the claim,
                            // because the message may still have been sent.
                            if (result.Status is "NOT SENT (OFFLINE)" or "PERMISSION MISSING" or "NOT CONNECTED" or "AUTH FAILED" or "ACCOUNT MISMATCH" or "SCOPE UNVERIFIED" or "SETUP REQUIRED")
                            {
                                StatementEmailAttemptService.ReleaseUnsentClaim(key, result.Status);
                                results.Add($"RETRY AVAILABLE | {current.Customer} | No message attempted; audit claim released.");
                            }
                            // Listed statuses stop the batch; any other status that is not
                            // SUBMITTED is recorded and the loop moves on to the next customer.
                            if (result.Status is "UNKNOWN" or "AUTH FAILED" or "ACCOUNT MISMATCH" or "SCOPE UNVERIFIED" or "PERMISSION MISSING" or "NOT SENT (OFFLINE)" or "SETUP REQUIRED" or "RATE LIMITED" or "NOT CONNECTED") stopped = true;
                        }
                    }
                    catch (Exception ex) { results.Add($"UNKNOWN | {snapshot.Customer} | {ex.GetType().Name}: review provider Sent Items before retrying."); stopped = true; }
                    Results.Text = string.Join(Environment.NewLine, results);
                    if (stopped)
                    {
                        // The current customer already has a result line, so the NOT PROCESSED
                        // lines start at the next index.
                        for (int j = i + 1; j < _statements.Count; j++)
                            results.Add($"NOT PROCESSED | {_statements[j].Customer} | Batch stopped.");
                        break;
                    }
                }
                Results.Text = string.Join(Environment.NewLine, results);
                // The count shows only provider acceptances and does not confirm inbox delivery.
                MessageBox.Show($"{(useMicrosoft ? "Microsoft Graph" : "Gmail")} accepted {submitted} statement(s). {_excluded.Count} zero/credit customers excluded." +
                    (stopped ? " Batch paused on a problem or uncertain result." : "") + " Check provider Sent Items; inbox delivery is not guaranteed.",
                    "Statement email submission results", MessageBoxButton.OK, stopped ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Customer statement sending", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { _sending = false; SendButton.IsEnabled = _statements.Count <= 10; DirectSendButton.IsEnabled = true; }
        }

        /// <summary>
        /// Converts the Microsoft result into the Gmail result type, so SendGmail_Click can treat
        /// both providers alike.
        /// </summary>
        private static async Task<GmailCollectionsService.SendResult> SendMicrosoftStatementAsync(
            string from, string to, string subject, string body, string pdf)
        {
            var result = await MicrosoftCollectionsService.SendAsync(from, to, subject, body, pdf);
            return new GmailCollectionsService.SendResult(result.Status, result.Detail, result.ProviderMessageId);
        }

        /// <summary>
        /// Checks run in order: SMTP engine selected, permission and transport settings, stored
        /// password, then confirmation. The batch is then handed in one call to
        /// CustomerStatementService.SendSelected on a background thread.
        /// </summary>
        private async void SendSmtp_Click(object sender, RoutedEventArgs e)
        {
            var pref = CompanyEmailPreferenceService.LoadForEmail();
            if (pref.Engine != "SMTP")
            {
                MessageBox.Show("Select SMTP under Company Email Settings before direct sending.");
                return;
            }
            try
            {
                PermissionService.Demand(PermissionService.Code("AR", "Edit"), "send statements via SMTP");
                // Invalid host, port, user or sender settings raise ArgumentException, which is
                // shown under its own caption.
                CustomerStatementService.ValidateSmtpTransport(pref.Host, pref.Port, pref.Username, pref.Collections);
            }
            catch (UnauthorizedAccessException ex) { MessageBox.Show(ex.Message, "Customer statement sending", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            catch (ArgumentException ex) { MessageBox.Show(ex.Message, "SMTP configuration", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            string password;
            // The password is read per Windows user for the sending address; a read failure is
            // shown and nothing is sent.
            try { password = CollectionsEmailCredentialService.Read(pref.Collections); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Stored email credential", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("No SMTP password is saved for this Windows user. Open Company Email Settings, enter the app password, and save. No email sent.", "Email not configured", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(
                $"Send {_statements.Count} separate statements directly via SMTP from {pref.Collections}? " +
                "Each customer receives only their own PDF.\n\nDo not retry uncertain sends without checking Sent Items.",
                "Confirm statement sending", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Buttons are disabled and _sending is set before the await, so no click or close can
            // run while the batch is in flight.
            SendButton.IsEnabled = false; DirectSendButton.IsEnabled = false;
            _sending = true;
            try
            {
                // Task.Run keeps the blocking SMTP work off the UI thread; the results are read
                // here after the await, back in this handler.
                var results = await Task.Run(() => CustomerStatementService.SendSelected(
                    _statements, pref.Host, pref.Port, pref.Username, password,
                    pref.Collections));
                Results.Text = string.Join(Environment.NewLine,
                    _excluded.Concat(results.Select(r => $"{r.Status} | {r.Customer} | {r.Recipient} | {r.Detail}")));
                // The icon is Information only when every returned result is SUBMITTED, which
                // includes the case of an empty result list.
                int submitted = results.Count(r => r.Status == "SUBMITTED");
                MessageBox.Show(
                    $"SMTP accepted {submitted} of {results.Count} eligible messages. {_excluded.Count} zero/credit customers skipped. " +
                    "Review the results below. Acceptance does not guarantee delivery.",
                    "Email results", MessageBoxButton.OK,
                    submitted == results.Count ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // On an exception the Results box is not updated, which is why the message asks
                // the user to check Sent Items before retrying.
                MessageBox.Show("Email batch failed (" + ex.GetType().Name + "). Check the results and Sent Items before retrying; submission may be uncertain.", "Email problem", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _sending = false; SendButton.IsEnabled = _statements.Count <= 10; DirectSendButton.IsEnabled = true; }
        }
    }
}
