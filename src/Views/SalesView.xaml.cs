/*
 * Code-behind for the sales and receivables screen: it reads invoices, quotes and payment receipts
 * through named read queries, derives each document's status and balance, fills the summary tiles,
 * and shows a filtered document list. Every load goes through LoadAll: documents, payments and
 * summary are read while _loading blocks filter events, and then one ApplyFilters pass and a
 * next-action refresh follow. Action handlers check an AR permission, check the selected grid row,
 * open a modal window or call a service, and reload everything when the dialog reports success.
 * The next-action panel and PrimaryAction_Click use the same status rules, so the button label
 * matches what the click does.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxvoLor.App.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// Grid-bound list holding only the rows that pass the current filters; ApplyFilters clears
        /// it and refills it in place, so the grid binding set in the constructor stays valid.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SalesDocumentRow> _documents = new();
        /// <summary>
        /// Payment receipts bound straight to the payment grid; they are never filtered, so every
        /// receipt read is shown.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<PaymentHistoryRow> _payments = new();
        /// <summary>
        /// Full, unfiltered document set from the last load; the summary, the filters and the
        /// converted-invoice lookups all read from it, never from the grid list.
        /// </summary>
        private readonly List<SalesDocumentRow> _allDocuments = new();
        /// <summary>
        /// True while LoadAll is reading data or ClearFilters is resetting controls, so
        /// filter-change events fired in between do not rebuild the grid from partial data.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Stays false until InitializeComponent returns, so change events raised while the XAML is
        /// still being built are ignored.
        /// </summary>
        private bool _uiReady;

        public SalesView()
        {
            // ItemsSource is assigned once here; later loads only mutate the two collections.
            InitializeComponent();
            DocumentGrid.ItemsSource = _documents;
            PaymentGrid.ItemsSource = _payments;
            // Set before LoadAll so that its final ApplyFilters call is not skipped.
            _uiReady = true;
            LoadAll();
        }

        /// <summary>
        /// Opens the collections dialog modally and then reloads.
        /// </summary>
        private void Collections_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new CollectionsWindow { Owner = Window.GetWindow(this) };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Collections", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Runs whether the dialog succeeded, was cancelled or threw, because its result is not
            // checked.
            LoadAll();
        }

        /// <summary>
        /// Returns the currently selected combo item's text, or Text as a fallback.
        /// </summary>
        private static string ComboText(ComboBox box)
        {
            // When the combo holds plain strings instead of ComboBoxItem objects, the cast gives
            // null and the typed or displayed Text is used.
            return (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.Text;
        }

        // ==================== Data loading ====================

        private void LoadAll()
        {
            // The order matters: LoadSummary reads both _allDocuments and _payments, so both must
            // be filled first.
            try
            {
                _loading = true;
                LoadDocuments();
                LoadPayments();
                LoadSummary();
            }
            finally
            {
                // The finally resets the flag even when a query throws; the exception still leaves
                // LoadAll, so ApplyFilters and UpdateNextAction are not reached then.
                _loading = false;
            }

            ApplyFilters();
            UpdateNextAction();
        }

        private void LoadDocuments()
        {
            // Cleared before reading, so a reload replaces the set and never appends duplicates.
            _allDocuments.Clear();
            using var query = ViewReadQueryService.Create("SalesView.xaml.Q01");
            using var reader = query.ExecuteReader();

            while (reader.Read())
            {
                // A date that fails to parse leaves d at default (DateTime.MinValue), which the
                // row mapping below replaces.
                DateTime.TryParse(reader.GetString(3), out var d);
                DateTime.TryParse(reader.GetString(4), out var dd);
                var type = reader.GetString(1);
                var amount = reader.GetDouble(8);
                var paid = reader.GetDouble(12);
                var postedEntryId = reader.GetString(10);
                var state = reader.GetString(9);
                // Void and Reversed states, in any letter case, both count as reversed; such rows
                // show zero paid and zero balance whatever the stored amounts are.
                var reversed = string.Equals(state, "Void", StringComparison.OrdinalIgnoreCase) || string.Equals(state, "Reversed", StringComparison.OrdinalIgnoreCase);
                // Quotes take their stored state, or "Quote" when it is blank. For invoices the
                // order is Void, then Draft when no posted entry id exists, then Paid, Partial or
                // Open, with 0.004 used as the zero tolerance. Example: amount 100 and paid 99.997
                // gives 99.997 >= 99.996, so Paid; paid 40 gives Partial; paid 0.003 is not above
                // 0.004, so Open.
                var status = type == "Quote"
                    ? (string.IsNullOrWhiteSpace(state) ? "Quote" : state)
                    : (reversed ? "Void" : (string.IsNullOrWhiteSpace(postedEntryId) ? "Draft" : (paid >= amount - 0.004 ? "Paid" : (paid > 0.004 ? "Partial" : "Open"))));
                // Due date falls back to the document date, and that one to today. Example: a
                // blank due date with a date of 3 March gives a due date of 3 March. Balance is
                // clamped at zero, so an overpaid invoice shows 0 and not a negative value.
                _allDocuments.Add(new SalesDocumentRow
                {
                    Id = reader.GetString(0),
                    DocumentType = type,
                    Number = reader.GetString(2),
                    DateValue = d == default ? DateTime.Today : d,
                    DueDateValue = dd != default ? dd : (d == default ? DateTime.Today : d),
                    Customer = reader.GetString(5),
                    Job = reader.GetString(6),
                    Terms = reader.GetString(7),
                    Status = status,
                    Amount = amount,
                    Paid = reversed ? 0 : paid,
                    Balance = reversed ? 0 : Math.Max(0, amount - paid),
                    PostedEntryId = postedEntryId,
                    ConvertedInvoiceId = reader.GetString(11)
                });
            }
        }

        /// <summary>
        /// Reads receipts in query column order; the status is kept exactly as stored and only the
        /// summary interprets it.
        /// </summary>
        private void LoadPayments()
        {
            _payments.Clear();
            using var query = ViewReadQueryService.Create("SalesView.xaml.Q02");
            using var reader = query.ExecuteReader();

            while (reader.Read())
            {
                // As with documents, an unparseable receipt date shows as today.
                DateTime.TryParse(reader.GetString(2), out var d);
                _payments.Add(new PaymentHistoryRow
                {
                    Id = reader.GetString(0),
                    ReceiptNo = reader.GetString(1),
                    DateValue = d == default ? DateTime.Today : d,
                    Customer = reader.GetString(3),
                    Method = reader.GetString(4),
                    Reference = reader.GetString(5),
                    CashReceived = reader.GetDouble(6),
                    QuickPayFee = reader.GetDouble(7),
                    EfsFee = reader.GetDouble(8),
                    Discount = reader.GetDouble(9),
                    CreditUsed = reader.GetDouble(10),
                    CustomerCredit = reader.GetDouble(11),
                    Applied = reader.GetDouble(12),
                    BankGL = reader.GetString(13),
                    Status = reader.GetString(14)
                });
            }
        }

        /// <summary>
        /// Computes the four summary tiles from the freshly loaded data; it writes no rows and
        /// changes no filter.
        /// </summary>
        private void LoadSummary()
        {
            // Outstanding means a posted invoice with a balance above 0.004, so balances of
            // fractions of a cent are left out of both the total and the count.
            var openInvoices = _allDocuments
                .Where(x => x.DocumentType == "Invoice" && x.IsPostedInvoice)
                .Where(x => x.Balance > 0.004)
                .ToList();

            // Overdue is a subset of the open invoices whose due date is strictly before today. An
            // invoice due today is still open but not overdue.
            var overdue = openInvoices
                .Where(x => x.DueDateValue.Date < DateTime.Today)
                .ToList();

            // Active quotes are every quote not marked Converted, compared without regard to case;
            // the tile sums their full Amount, not a balance.
            var openQuotes = _allDocuments
                .Where(x => x.DocumentType == "Quote" && !string.Equals(x.Status, "Converted", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Month-to-date covers receipts in the current calendar month and year, excluding
            // those whose status is Reversed; the tile sums CashReceived, not the Applied amount.
            var paymentsThisMonth = _payments
                .Where(x => !string.Equals(x.Status, "Reversed", StringComparison.OrdinalIgnoreCase)
                         && x.DateValue.Year == DateTime.Today.Year
                         && x.DateValue.Month == DateTime.Today.Month)
                .ToList();

            OutstandingText.Text = openInvoices.Sum(x => x.Balance).ToString("C2");
            // The plural suffix is dropped only for exactly one, so zero reads as "0 open
            // invoices".
            OpenInvoiceText.Text = $"{openInvoices.Count:N0} open invoice{(openInvoices.Count == 1 ? "" : "s")}";
            OverdueText.Text = overdue.Sum(x => x.Balance).ToString("C2");
            OverdueCountText.Text = $"{overdue.Count:N0} overdue invoice{(overdue.Count == 1 ? "" : "s")}";
            QuoteText.Text = openQuotes.Sum(x => x.Amount).ToString("C2");
            QuoteCountText.Text = $"{openQuotes.Count:N0} active quote{(openQuotes.Count == 1 ? "" : "s")}";
            PaymentMtdText.Text = paymentsThisMonth.Sum(x => x.CashReceived).ToString("C2");
            PaymentCountText.Text = $"{paymentsThisMonth.Count:N0} receipt{(paymentsThisMonth.Count == 1 ? "" : "s")} this month";
        }

        // ==================== Filter ====================

        private void ApplyFilters()
        {
            // Suppress filter application until the XAML tree is fully initialized.
            if (_loading || !_uiReady) return;
            // Even after _uiReady is set, any of these controls can still be null if a named
            // element is not yet available, so the method bails out instead of throwing.
            if (SearchBox == null || TypeFilterBox == null || StatusFilterBox == null || FromDateBox == null || StatusText == null) return;

            // Rebuilds from _allDocuments every time, so filters never stack on an earlier
            // filtered result.
            _documents.Clear();

            var search = SearchBox.Text.Trim();
            var type = ComboText(TypeFilterBox);
            var status = ComboText(StatusFilterBox);
            var from = FromDateBox.SelectedDate?.Date;

            // The conditions are chained lazy Where calls; nothing is evaluated until the foreach
            // below enumerates them.
            IEnumerable<SalesDocumentRow> rows = _allDocuments;

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Search is a case-insensitive substring match on number, customer, job or terms;
                // one hit in any field keeps the row.
                rows = rows.Where(x =>
                    x.Number.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || x.Customer.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || x.Job.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || x.Terms.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            // Type and status compare exactly, with case mattering, against the combo text, so the
            // combo labels must match the DocumentType and derived Status strings. "All" or blank
            // turns the filter off.
            if (!string.IsNullOrWhiteSpace(type) && type != "All")
            {
                rows = rows.Where(x => x.DocumentType == type);
            }

            if (!string.IsNullOrWhiteSpace(status) && status != "All")
            {
                rows = rows.Where(x => x.Status == status);
            }

            if (from.HasValue)
            {
                // Rows whose date failed to parse were given today's date, so they pass any From
                // date up to today.
                rows = rows.Where(x => x.DateValue.Date >= from.Value);
            }

            foreach (var row in rows)
            {
                _documents.Add(row);
            }

            // The document count reflects the filter, while the payment count is always the full
            // receipt list.
            StatusText.Text = $"{_documents.Count:N0} document{(_documents.Count == 1 ? "" : "s")} displayed • {_payments.Count:N0} payment receipt{(_payments.Count == 1 ? "" : "s")} on file";
        }

        // ==================== Actions ====================

        private void NewSalesTransaction_Click(object sender, RoutedEventArgs e)
        {
            // Drops down the button's own context menu anchored to the button; when no menu is
            // attached, nothing happens.
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void NewInvoice_Click(object sender, RoutedEventArgs e)
        {
            // Invoices and quotes share the AR Create permission; only the wording of the refusal
            // differs.
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Create"), "create an invoice")) return;
            OpenEditor("Invoice");
        }

        private void NewQuote_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Create"), "create a quote")) return;
            OpenEditor("Quote");
        }

        /// <summary>
        /// One modal editor serves new documents, opening an existing one by id, and copying a
        /// quote into a new invoice. The view reloads only when the editor's dialog result is true,
        /// so cancelling leaves the list as it was.
        /// </summary>
        private void OpenEditor(string type, string? documentId = null, string? copyFromQuoteId = null)
        {
            var window = new InvoiceEditorWindow(type, documentId, copyFromQuoteId)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                LoadAll();
            }
        }

        /// <summary>
        /// Opens the payment window with no customer or invoice chosen; ReceiveSelected_Click is
        /// the variant that passes the selected invoice in.
        /// </summary>
        private void ReceivePayment_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Post"), "receive a customer payment")) return;
            var window = new ReceivePaymentWindow
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                LoadAll();
            }
        }

        private void ReceiveSelected_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Post"), "receive a customer payment")) return;
            // Allowed only for a posted invoice whose balance is above the 0.004 tolerance;
            // quotes, drafts and fully paid invoices all get the same message.
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row || row.DocumentType != "Invoice" || !row.IsPostedInvoice || row.Balance <= 0.004)
            {
                MessageBox.Show("Select an open or partially paid posted invoice first.", "Sales / A/R", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Hands the selected row's customer and invoice id to the payment window.
            var window = new ReceivePaymentWindow(row.Customer, row.Id)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                LoadAll();
            }
        }

        /// <summary>
        /// Opens whatever row is selected in the editor under its own type; this is also the
        /// double-click path and the fallback of the primary action.
        /// </summary>
        private void OpenSelected_Click(object sender, RoutedEventArgs e)
        {
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row)
            {
                MessageBox.Show("Select an invoice or quote first.", "Sales / A/R");
                return;
            }

            OpenEditor(row.DocumentType, row.Id);
        }

        private void ConvertQuote_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Create"), "convert a quote to an invoice")) return;
            // A quote already marked Converted is refused next, so each quote converts through
            // this path at most once per status.
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row || !row.IsQuote)
            {
                MessageBox.Show("Select a quote first.", "Sales / A/R", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.Equals(row.Status, "Converted", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("This quote has already been converted to an invoice.", "Sales / A/R", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The invoice editor is started in copy-from-quote mode with the quote's id.
            var window = new InvoiceEditorWindow("Invoice", copyFromQuoteId: row.Id)
            {
                Owner = Window.GetWindow(this)
            };

            // Reloads only when the dialog succeeded and reports a saved document id; a true
            // result without an id leaves the view as it was.
            if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.SavedDocumentId)) return;

            LoadAll();
        }

        private void VoidPostedInvoice_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in this order: permission, posted invoice selected, not already Void,
            // PIN configured, then PIN entry. Each returns early with its own message, and only
            // after all of them is the invoice data loaded.
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "VoidReverse"), "void or reverse a posted invoice")) return;
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row || row.DocumentType != "Invoice" || !row.IsPostedInvoice)
            {
                MessageBox.Show("Select a posted invoice first.", "Sales / A/R", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.Equals(row.Status, "Void", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Invoice " + row.Number + " is already voided/reversed.", "Sales / A/R", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!ManagementPinService.IsConfigured)
            {
                MessageBox.Show("Set the Management PIN in Settings before voiding/reversing posted invoices.", "Management PIN Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var pinWindow = new PinPromptWindow("Enter the Management PIN to void/reverse posted invoice " + row.Number + ".", "Sales / A/R", row.Number)
            {
                Owner = Window.GetWindow(this)
            };
            if (pinWindow.ShowDialog() != true) return;

            try
            {
                // Both the correction preview load and the void dialog sit inside the try, so a
                // failure in either shows its message and skips the reload.
                var preview = InvoiceCorrectionService.Load(row.Id);
                var dialog = new VoidInvoiceWindow(preview)
                {
                    Owner = Window.GetWindow(this)
                };
                if (dialog.ShowDialog() != true) return;
                // Runs only after the void dialog reports success, so an invoice that was not
                // voided never offers to reopen its quote.
                OfferReopenSourceQuote(row.Id);
                LoadAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Void / Reverse Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Offers to reopen the quote an invoice was converted from, after a successful void.
        /// </summary>
        private void OfferReopenSourceQuote(string voidedInvoiceId)
        {
            var sourceQuote = SalesQuoteConversionService.FindSourceQuoteForInvoice(voidedInvoiceId);
            // Uses a silent permission check: a user without AR Edit, or an invoice with no source
            // quote, gets no prompt at all.
            if (sourceQuote is null || !PermissionService.HasPermission(PermissionService.Code("AR", "Edit"))) return;
            if (MessageBox.Show(
                "Invoice was voided successfully.\n\nReopen source Quote " + sourceQuote.QuoteNumber + " so it can be reviewed and converted to a new invoice?\n\nThe voided invoice and prior conversion remain in history.",
                "Reopen Source Quote",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Reopen errors are caught here and shown as a warning, so the caller still goes on to
            // reload and the void itself is reported as complete.
            try
            {
                SalesQuoteConversionService.ReopenSourceQuoteAfterVoidedInvoice(voidedInvoiceId);
                MessageBox.Show("Quote " + sourceQuote.QuoteNumber + " is open again and can be converted to a new invoice.", "Source Quote Reopened", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The invoice void is complete, but IxvoLor could not reopen Quote " + sourceQuote.QuoteNumber + ".\n\n" + ex.Message, "Invoice Voided — Quote Not Reopened", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Deletion is limited to documents that are neither posted invoices nor converted quotes,
        /// and it needs an explicit Yes.
        /// </summary>
        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Edit"), "delete a draft sales document")) return;
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row)
            {
                MessageBox.Show("Select a draft invoice or quote first.", "Sales / A/R");
                return;
            }

            // Posted invoices are turned away before the confirm prompt and pointed to the
            // PIN-protected void action instead.
            if (row.IsPostedInvoice)
            {
                MessageBox.Show("A posted invoice cannot be deleted. Use ACTIONS → Void / Reverse Posted Invoice (PIN) so IxvoLor preserves the accounting audit trail.", "Posted invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (row.IsQuote && string.Equals(row.Status, "Converted", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("A converted quote is retained as source history and cannot be deleted.", "Converted quote", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The prompt uses the lower-cased type, for example "Delete invoice INV-1?".
            var result = MessageBox.Show(
                $"Delete {row.DocumentType.ToLowerInvariant()} {row.Number}?",
                "IxvoLor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Type, number and customer are passed along with the id; on success the whole
                // view reloads, and on failure the list stays as it was.
                SalesMutationService.DeleteDraftSalesDocument(row.Id, row.DocumentType, row.Number, row.Customer);
                LoadAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Sales / A/R", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EmailSelected_Click(object sender, RoutedEventArgs e)
        {
            // Preparing an email needs only AR View permission.
            if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "View"), "prepare a customer invoice or quote email")) return;
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row)
            {
                MessageBox.Show("Select an invoice or quote first.", "Sales / A/R");
                return;
            }

            try
            {
                // The email window's result is ignored and no reload follows.
                var window = new EmailCustomerDocumentWindow(row.Id)
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Email Invoice / Quote", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PrintSelected_Click(object sender, RoutedEventArgs e)
        {
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row)
            {
                MessageBox.Show("Select an invoice or quote first.", "Sales / A/R");
                return;
            }

            try
            {
                // The owning window is passed to the print service along with the document id.
                InvoicePrintService.Print(row.Id, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Print Invoice / Quote", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PrintReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (PaymentGrid.SelectedItem is not PaymentHistoryRow row)
            {
                MessageBox.Show("Select a payment receipt on the Payments / Receipts tab first.", "Sales / A/R");
                return;
            }

            try
            {
                // Only the receipt id is passed for receipt printing.
                ReceiptPrintService.Print(row.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Print Receipt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PaymentGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on an empty area with nothing selected does nothing instead of
            // showing the "select a receipt" message.
            if (PaymentGrid.SelectedItem is PaymentHistoryRow) PrintReceipt_Click(sender, e);
        }

        private void ActionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Same drop-down pattern as the new-transaction button, but tied to the named
            // ActionsButton and not to the event sender.
            if (ActionsButton.ContextMenu is null) return;
            ActionsButton.ContextMenu.PlacementTarget = ActionsButton;
            ActionsButton.ContextMenu.IsOpen = true;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadAll();

        /// <summary>
        /// Resets all four filter controls with _loading set so their change events are ignored,
        /// then filters once.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            _loading = true;
            SearchBox.Text = "";
            TypeFilterBox.SelectedIndex = 0;
            StatusFilterBox.SelectedIndex = 0;
            FromDateBox.SelectedDate = null;
            _loading = false;

            ApplyFilters();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Filters run only after construction; ApplyFilters repeats this check together with
            // its own _loading guard.
            if (!_uiReady) return;
            ApplyFilters();
        }

        private void DocumentGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNextAction();
        }

        /// <summary>
        /// Sets the next-action label and text for the selected row, following the same branches
        /// that PrimaryAction_Click uses for the click.
        /// </summary>
        private void UpdateNextAction()
        {
            // Leaves the panel unchanged if any of its controls is not yet created.
            if (NextActionPanel == null || PrimaryActionButton == null || NextActionText == null) return;
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row)
            {
                NextActionPanel.Visibility = Visibility.Collapsed;
                return;
            }

            NextActionPanel.Visibility = Visibility.Visible;

            if (row.IsQuote)
            {
                if (string.Equals(row.Status, "Converted", StringComparison.OrdinalIgnoreCase))
                {
                    // The linked invoice is looked up only in the loaded set, so a converted quote
                    // whose invoice was not returned by the query falls to the second message.
                    var invoice = _allDocuments.FirstOrDefault(x => string.Equals(x.Id, row.ConvertedInvoiceId, StringComparison.OrdinalIgnoreCase));
                    if (invoice != null)
                    {
                        PrimaryActionButton.Content = "OPEN INVOICE " + invoice.Number;
                        NextActionText.Text = $"Quote {row.Number} was converted to Invoice {invoice.Number} ({invoice.Status}). The quote remains retained as source history.";
                    }
                    else
                    {
                        PrimaryActionButton.Content = "VIEW CONVERTED QUOTE";
                        NextActionText.Text = "Quote " + row.Number + " is converted and retained as source history. Its linked invoice is not currently visible.";
                    }
                }
                else
                {
                    PrimaryActionButton.Content = "CONVERT QUOTE TO INVOICE";
                    NextActionText.Text = "Quote " + row.Number + " is ready for customer approval and conversion to an invoice.";
                }
                return;
            }

            // For invoices the derived status decides the label. Void and any status other than
            // Draft, Open, Partial or Paid falls to the last branch.
            if (string.Equals(row.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            {
                PrimaryActionButton.Content = "REVIEW / APPROVE INVOICE";
                NextActionText.Text = "Invoice " + row.Number + " is still a draft. Review it, then approve and post when it is ready for A/R.";
            }
            else if (string.Equals(row.Status, "Open", StringComparison.OrdinalIgnoreCase) || string.Equals(row.Status, "Partial", StringComparison.OrdinalIgnoreCase))
            {
                PrimaryActionButton.Content = "RECEIVE PAYMENT";
                NextActionText.Text = $"Invoice {row.Number} has {row.Balance:C2} remaining. Record the next customer payment.";
            }
            else if (string.Equals(row.Status, "Paid", StringComparison.OrdinalIgnoreCase))
            {
                PrimaryActionButton.Content = "VIEW PAID INVOICE";
                NextActionText.Text = "Invoice " + row.Number + " is paid in full and retained as posted accounting history.";
            }
            else
            {
                PrimaryActionButton.Content = "VIEW INVOICE";
                // The status is lower-cased in the sentence, for example "Invoice 1042 is void and
                // retained for accounting history."
                NextActionText.Text = $"Invoice {row.Number} is {row.Status.ToLowerInvariant()} and retained for accounting history.";
            }
        }

        /// <summary>
        /// Carries out the action the panel advertises for the selected row; with no row selected
        /// it does nothing.
        /// </summary>
        private void PrimaryAction_Click(object sender, RoutedEventArgs e)
        {
            if (DocumentGrid.SelectedItem is not SalesDocumentRow row) return;

            // An unconverted quote goes to conversion, which repeats its own permission and status
            // checks.
            if (row.IsQuote && !string.Equals(row.Status, "Converted", StringComparison.OrdinalIgnoreCase))
            {
                ConvertQuote_Click(sender, e);
                return;
            }

            if (row.IsQuote && string.Equals(row.Status, "Converted", StringComparison.OrdinalIgnoreCase))
            {
                // A converted quote opens its linked invoice when that invoice is loaded.
                // Otherwise control falls through: a quote is never an Invoice type, so it reaches
                // OpenSelected_Click and opens the quote, which matches the "VIEW CONVERTED QUOTE"
                // label.
                var inv = _allDocuments.FirstOrDefault(x => string.Equals(x.Id, row.ConvertedInvoiceId, StringComparison.OrdinalIgnoreCase));
                if (inv != null)
                {
                    OpenEditor("Invoice", inv.Id);
                    return;
                }
            }

            // The receive path needs the same posted invoice and balance above 0.004 that
            // ReceiveSelected_Click checks, plus a status other than Void; every other row just
            // opens in the editor.
            if (row.DocumentType == "Invoice" && row.IsPostedInvoice && row.Balance > 0.004 && !string.Equals(row.Status, "Void", StringComparison.OrdinalIgnoreCase))
            {
                ReceiveSelected_Click(sender, e);
            }
            else
            {
                OpenSelected_Click(sender, e);
            }
        }

        private void DocumentGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reuses the open handler, so double-clicking with no row selected shows the "select
            // first" message.
            OpenSelected_Click(sender, e);
        }
    }
}
