/*
 * Lists payroll runs in one grid and the selected run's employee entries in another, and lets the
 * user print a check or pay stub for an entry, or reverse or correct a run. Refresh reloads the
 * runs from PayrollService.History, keeps the previous selection by RunId when it still exists,
 * and then LoadEntries fills the entry grid and the status line for whichever run is selected.
 * Both grids are bound once to collections owned by the window, which are cleared and refilled in
 * place. Reverse and Correct both need a run whose status is Posted, a reason typed into
 * ReasonPromptWindow, and a Yes confirmation before anything changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class PayrollHistoryWindow : Window
{
    /// <summary>
    /// Bound as the grid's ItemsSource in the constructor, so these collections are cleared and
    /// refilled, never replaced, to keep that binding.
    /// </summary>
    private readonly ObservableCollection<PayrollRunHistoryRow> _runs = new();
    private readonly ObservableCollection<PayrollEntryHistoryRow> _entries = new();

    public PayrollHistoryWindow()
    {
        InitializeComponent();
        RunsGrid.ItemsSource = _runs;
        EntriesGrid.ItemsSource = _entries;

        // The restaurant columns are shown only when the current profile equals this exact text;
        // any other value collapses all four.
        var restaurant = BusinessProfileService.Current == "Restaurant / Food Service";
        var restaurantColumnsVisibility = restaurant
            ? Visibility.Visible
            : Visibility.Collapsed;
        HistoryBaseWagesColumn.Visibility = restaurantColumnsVisibility;
        HistoryCashTipsColumn.Visibility = restaurantColumnsVisibility;
        HistoryEmployerTipsColumn.Visibility = restaurantColumnsVisibility;
        HistoryServiceChargeColumn.Visibility = restaurantColumnsVisibility;

        // The first load runs when the window is shown; later reloads come from the Refresh
        // button, a reversal or a correction.
        Loaded += (_, _) => Refresh();
    }

    private PayrollRunHistoryRow? SelectedRun => RunsGrid.SelectedItem as PayrollRunHistoryRow;
    private PayrollEntryHistoryRow? SelectedEntry => EntriesGrid.SelectedItem as PayrollEntryHistoryRow;

    private void Refresh()
    {
        try
        {
            // The RunId is read before Clear because clearing the bound collection also clears the
            // grid's selection; the run is then found again by id in the new list.
            var selected = SelectedRun?.RunId;
            _runs.Clear();
            foreach (var row in PayrollService.History()) _runs.Add(row);
            // If the old run is no longer in the history, FirstOrDefault yields null and the next
            // line falls back to the first row.
            if (!string.IsNullOrWhiteSpace(selected))
                RunsGrid.SelectedItem = _runs.FirstOrDefault(x => x.RunId == selected);
            if (RunsGrid.SelectedItem == null && _runs.Count > 0) RunsGrid.SelectedIndex = 0;
            LoadEntries();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll History", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadEntries()
    {
        // Entries are cleared on every call, so the extra calls caused by SelectionChanged during
        // Refresh never duplicate rows.
        _entries.Clear();
        var run = SelectedRun;
        // With no selected run, for example an empty history, the entry grid stays empty and the
        // status line is blanked.
        if (run == null)
        {
            StatusText.Text = "";
            return;
        }

        try
        {
            foreach (var row in PayrollService.HistoryEntries(run.RunId)) _entries.Add(row);
            // For a posted run paid on 3 May with gross 1500 and net 1200 this reads like "Posted
            // — period — Pay date 05/03/… — Gross $1,500.00 — Net $1,200.00", with currency set by
            // the current culture.
            StatusText.Text = $"{run.Status} — {run.PeriodDisplay} — Pay date {run.PayDate:MM/dd/yyyy} — Gross {run.GrossPay:C2} — Net {run.NetPay:C2}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll History", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Also raised when Refresh clears and reselects rows, not only when the user picks a run.
    /// </summary>
    private void RunsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadEntries();
    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void PrintCheck_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Throwing here sends the missing selection through the same error box as a failed
            // print.
            if (SelectedEntry == null) throw new InvalidOperationException("Select an employee payroll entry first.");
            BusinessCheckPrintService.PrintPayrollEntry(SelectedEntry.EntryId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll Check", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PrintStub_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedEntry == null) throw new InvalidOperationException("Select an employee payroll entry first.");
            BusinessCheckPrintService.PrintPayrollPayStub(SelectedEntry.EntryId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll Pay Stub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Reverse_Click(object sender, RoutedEventArgs e)
    {
        var run = SelectedRun;
        if (run == null) { MessageBox.Show("Select a payroll run first.", "Payroll History"); return; }
        // The status check ignores case; a run already reversed carries another status and is
        // turned away.
        if (!string.Equals(run.Status, "Posted", StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show("Only currently posted Payroll can be reversed.", "Payroll History"); return; }

        // The reason is read from the prompt only after ShowDialog returns true; cancelling leaves
        // the run untouched.
        var prompt = new ReasonPromptWindow("Reverse Payroll", "Enter the reason for reversing this posted payroll. The original payroll and employee detail will remain in history.") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        if (MessageBox.Show($"Reverse payroll paid {run.PayDate:MM/dd/yyyy} for {run.NetPay:C2}?\n\nThis creates an equal-and-opposite journal entry. It does not delete the original payroll.",
                "Reverse Payroll", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // The reversal is dated today, not the run's pay date; the returned journal entry id
            // is shown to the user.
            var result = PayrollService.Reverse(run.RunId, DateTime.Today, prompt.Reason);
            MessageBox.Show("Payroll reversed.\n\nReversal JE: " + result.ReversalJournalEntryId, "Payroll Reversed", MessageBoxButton.OK, MessageBoxImage.Information);
            Refresh();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Reverse Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Correct_Click(object sender, RoutedEventArgs e)
    {
        var run = SelectedRun;
        if (run == null) { MessageBox.Show("Select a payroll run first.", "Payroll History"); return; }
        if (!string.Equals(run.Status, "Posted", StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show("Only currently posted Payroll can be corrected.", "Payroll History"); return; }

        var prompt = new ReasonPromptWindow("Correct Payroll", "Enter the reason for correcting this posted payroll.") { Owner = this };
        if (prompt.ShowDialog() != true) return;

        try
        {
            // The seed is taken while the run is still posted and before the user confirms, so if
            // building it fails the error is shown and nothing has been reversed.
            var seed = PayrollService.CorrectionSeed(run.RunId, prompt.Reason);
            if (MessageBox.Show("Correction will reverse the original payroll first, then open a replacement payroll copied from the preserved snapshot.\n\nOld check numbers will NOT be reused. If you close the replacement without posting it, the original payroll remains reversed. Continue?",
                    "Correct Payroll", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The reversal happens before the replacement window opens; the refresh right after
            // makes the history show the run as reversed while the replacement is being edited.
            PayrollService.Reverse(run.RunId, DateTime.Today, prompt.Reason);
            Refresh();
            var window = new PayrollWindow(seed) { Owner = this };
            window.ShowDialog();
            // Refreshed again after the replacement window closes, so a replacement that was
            // posted appears in the list.
            Refresh();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Correct Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
