/*
 * A dialog that turns a job's schedule-of-values lines into progress-billing invoice lines from
 * per-line bill-through percentages. The constructor loads a billing snapshot and the lines from
 * ConstructionBillingService, shows the summary and at most one warning, and routes grid edits and
 * row percentage changes to Recalculate, which refreshes the running invoice total. The apply and
 * full buttons set every row to one percentage. CreateInvoice_Click checks the rows and totals,
 * then sets GeneratedLines, BillThroughPercent and GeneratedNotes and closes with DialogResult
 * true, so the caller reads those properties after the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ProgressBillingWindow : Window
{
    private readonly string _jobNo;
    private readonly string _customer;
    /// <summary>
    /// Loaded once in the constructor; every summary figure and contract check uses these values.
    /// </summary>
    private readonly ConstructionBillingSnapshot _snapshot;
    private readonly ObservableCollection<ProgressBillingLineRow> _rows = new();
    /// <summary>
    /// Set while Recalculate runs so that a nested call returns at once.
    /// </summary>
    private bool _recalculating;

    /// <summary>
    /// Stays empty unless CreateInvoice_Click gets through all of its checks.
    /// </summary>
    public IReadOnlyList<InvoiceLineRow> GeneratedLines { get; private set; } = Array.Empty<InvoiceLineRow>();
    public double BillThroughPercent { get; private set; }
    public string GeneratedNotes { get; private set; } = "";

    public ProgressBillingWindow(string jobNo, string customer = "")
    {
        InitializeComponent();
        _jobNo = jobNo;
        _snapshot = ConstructionBillingService.GetSnapshot(jobNo);
        // A blank customer argument falls back to the customer stored in the snapshot.
        _customer = string.IsNullOrWhiteSpace(customer) ? _snapshot.Customer : customer;
        JobText.Text = "Job " + _jobNo + "  •  " + _customer;

        BillingGrid.ItemsSource = _rows;
        // CellEditEnding fires before the edited value reaches the row, so Recalculate is queued
        // on the dispatcher and sums the committed value.
        BillingGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Recalculate));

        foreach (var row in ConstructionBillingService.GetBillingLines(jobNo, _snapshot))
        {
            // Each row recalculates when its BillThroughPercent changes, which covers the bulk
            // buttons as well as grid edits.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ProgressBillingLineRow.BillThroughPercent))
                    Recalculate();
            };
            _rows.Add(row);
        }

        // Runs after the rows are added because it totals their scheduled values.
        LoadSummary();
        Recalculate();
        // The box is prefilled only when something is already billed.
        if (_snapshot.BilledPercent > 0)
            BillThroughBox.Text = _snapshot.BilledPercent.ToString("0.##", CultureInfo.CurrentCulture);
    }

    private void LoadSummary()
    {
        ContractText.Text = _snapshot.RevisedContract.ToString("C2");
        BilledText.Text = _snapshot.PostedBilled.ToString("C2");
        BilledPercentText.Text = $"{_snapshot.BilledPercent:0.0}% billed";
        RemainingText.Text = _snapshot.RemainingToBill.ToString("C2");
        RemainingPercentText.Text = $"{_snapshot.RemainingPercent:0.0}% remaining";
        PaidText.Text = _snapshot.Paid.ToString("C2");
        ArText.Text = _snapshot.ArOutstanding.ToString("C2");
        DraftText.Text = _snapshot.DraftInvoices.ToString("C2");
        var lineTotal = _rows.Sum(x => x.ScheduledValue);

        // Amounts under half a cent count as zero. The checks run in priority order, and only the
        // first match sets the warning.
        if (_snapshot.RevisedContract <= 0.004)
        {
            WarningBorder.Visibility = Visibility.Visible;
            WarningText.Text =
                "The revised contract value is $0.00. Enter/save the job contract value in Schedule of Values / Project Costing before progress billing.";
        }
        else if (lineTotal > _snapshot.RevisedContract + 0.01)
        {
            WarningBorder.Visibility = Visibility.Visible;
            WarningText.Text =
                $"SOV scheduled values total {lineTotal:C2}, which is higher than the revised contract {_snapshot.RevisedContract:C2}. IxvoLor will block an invoice that would overbill the contract. Review the SOV scheduled values.";
        }
        else if (_snapshot.DraftInvoices > 0.004)
        {
            WarningBorder.Visibility = Visibility.Visible;
            WarningText.Text =
                $"There are {_snapshot.DraftInvoices:C2} of draft invoices on this job. Drafts are not included in the billed percentage until posted.";
        }
    }

    private static double ParsePercent(string? text)
    {
        // "12.5%" becomes "12.5". If the current culture rejects the text, for example where '.'
        // is a group separator, the invariant culture parses it. Empty or unparsable text throws.
        var t = (text ?? "").Replace("%", "").Trim();
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) &&
            !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            throw new InvalidOperationException("Enter a valid Bill Through percentage.");
        // The range is inclusive, so both 0 and 100 are accepted.
        if (v < 0 || v > 100)
            throw new InvalidOperationException("Bill Through % must be between 0 and 100.");
        return v;
    }

    private void ApplyPercent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Parsing comes before the loop, so bad input leaves every row unchanged and only
            // shows the message.
            var v = ParsePercent(BillThroughBox.Text);
            foreach (var row in _rows)
                row.BillThroughPercent = v;
            BillThroughPercent = v;
            // Redraws the grid so the new percentages and amounts appear.
            BillingGrid.Items.Refresh();
            Recalculate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Progress Billing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SetFull_Click(object sender, RoutedEventArgs e)
    {
        // Sets the text directly and skips ParsePercent, since 100 is known to be valid.
        BillThroughBox.Text = "100";
        foreach (var row in _rows)
            row.BillThroughPercent = 100;
        BillThroughPercent = 100;
        BillingGrid.Items.Refresh();
        Recalculate();
    }

    private void Recalculate()
    {
        if (_recalculating) return;
        _recalculating = true;
        try
        {
            var invoice = _rows.Sum(x => x.CurrentInvoice);
            var totalAfter = _snapshot.PostedBilled + invoice;
            // Clamped at zero, so an overbilled total shows nothing remaining instead of a
            // negative amount.
            var remaining = Math.Max(0, _snapshot.RevisedContract - totalAfter);
            CurrentInvoiceText.Text = $"Current Invoice  {invoice:C2}";
            GuidanceText.Text = $"After this invoice: total billed {totalAfter:C2} • remaining to bill {remaining:C2}";
        }
        finally
        {
            _recalculating = false;
        }
    }

    private void CreateInvoice_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell still being edited and then its row, so a value the user is typing counts
        // toward the invoice.
        BillingGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        BillingGrid.CommitEdit(DataGridEditingUnit.Row, true);
        try
        {
            if (_snapshot.RevisedContract <= 0.004)
                throw new InvalidOperationException("The job needs a contract value before progress billing.");

            foreach (var row in _rows)
            {
                var prior = row.PreviouslyBilledPercent;
                // Half-hundredth tolerance: with a prior value of 40, an entry of 39.996 passes
                // (39.996 + 0.005 ≥ 40), but 39.99 throws (39.99 + 0.005 < 40).
                if (row.BillThroughPercent + 0.005 < prior)
                    throw new InvalidOperationException(
                        $"{row.Category} is already billed through {prior:0.0}%. Enter {prior:0.0}% or higher.");
                if (row.BillThroughPercent > 100.0001)
                    throw new InvalidOperationException("A SOV line cannot be billed above 100%.");
            }

            // Rounded to cents, with halves away from zero, before the zero check and the contract
            // cap.
            var invoiceSum = Math.Round(_rows.Sum(x => x.CurrentInvoice), 2, MidpointRounding.AwayFromZero);
            if (invoiceSum <= 0.004)
                throw new InvalidOperationException("This billing selection does not create a new invoice amount. Increase the Bill Through % for at least one line.");
            // One cent of slack over the contract, which matches the warning in LoadSummary.
            if (_snapshot.PostedBilled + invoiceSum > _snapshot.RevisedContract + 0.01)
                throw new InvalidOperationException(
                    $"This invoice would bill the job above the revised contract value of {_snapshot.RevisedContract:C2}. Reduce the billing percentage or reconcile the SOV scheduled values.");

            var lines = new List<InvoiceLineRow>();
            var lineNo = 1;
            // Only rows with a positive amount become lines. Numbering is consecutive from 1, so
            // skipped rows leave no gaps, and each line is a quantity of 1 at the row's amount.
            foreach (var row in _rows.Where(x => x.CurrentInvoice > 0.004))
            {
                lines.Add(new InvoiceLineRow
                {
                    LineNo = lineNo++,
                    ItemCode = "PROGRESS",
                    Description = $"{row.Category}{(string.IsNullOrWhiteSpace(row.Description) ? "" : " — " + row.Description)} — progress billing through {row.BillThroughPercent:0.##}%",
                    Qty = 1,
                    Unit = "Each",
                    Rate = row.CurrentInvoice,
                    RevenueGL = ConstructionBillingService.RevenueGlFor(row.Category),
                    CostLineId = row.CostLineId
                });
            }

            GeneratedLines = lines;
            // Reports the highest row percentage, not a value weighted by scheduled amount, and 0
            // when there are no rows.
            BillThroughPercent = _rows.Count == 0 ? 0 : _rows.Max(x => x.BillThroughPercent);
            var totalAfter = _snapshot.PostedBilled + invoiceSum;
            // Example: 40,000 posted plus a 10,000 invoice on a 100,000 contract gives 50.0%.
            var pct = _snapshot.RevisedContract <= 0.004 ? 0 : totalAfter / _snapshot.RevisedContract * 100.0;
            GeneratedNotes =
                $"Progress billing for Job {_jobNo}. Previously billed {_snapshot.PostedBilled:C2} ({_snapshot.BilledPercent:0.0}%). Current billing {invoiceSum:C2}. New total billed {totalAfter:C2} ({pct:0.0}%). Remaining to bill {Math.Max(0, _snapshot.RevisedContract - totalAfter):C2}.";
            // Setting DialogResult closes the dialog. Any failed check above skips this and leaves
            // the outputs as they were.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Create Progress Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes with false, so the caller should ignore the generated properties.
        DialogResult = false;
    }
}
