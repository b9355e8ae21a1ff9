/*
 * Runs in one of two modes, chosen by the constructor. The preview constructor shows checkable
 * parsed statement rows and lets the user save them. The history constructor shows saved activity
 * read-only and hides the preview grid and the import button. Saving goes through a permission
 * check, a count of the eligible rows and a Yes/No confirmation before
 * BankStatementImportService.Import is called. A successful import closes the window with a true
 * result.
 */
#nullable enable
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class BankImportReviewWindow : Window
{
    /// <summary>
    /// Left null by the history constructor, so Import_Click does nothing in that mode.
    /// </summary>
    private readonly BankImportPreview? _preview;

    public BankImportReviewWindow(BankImportPreview preview)
    {
        InitializeComponent();
        _preview = preview;
        TitleText.Text = "Review Bank Statement — " + preview.AccountName;
        SubTitleText.Text = $"{preview.FileName}  •  {preview.Rows.Count:N0} rows  •  {preview.ReadyCount:N0} ready  •  {preview.DuplicateCount:N0} possible duplicates. Uncheck any row you don't want to save.";
        PreviewGrid.ItemsSource = preview.Rows;
    }

    /// <summary>
    /// Builds the read-only history mode, which lists rows already saved for the given G/L account.
    /// </summary>
    public BankImportReviewWindow(string accountGl, string accountName)
    {
        InitializeComponent();
        Title = "Imported Bank Activity";
        TitleText.Text = "Imported Bank Activity — " + accountName;
        var rows = BankStatementImportService.GetImportedActivity(accountGl);
        SubTitleText.Text = $"{rows.Count:N0} saved bank statement rows. These are pending reference items, NOT posted register or reconciled transactions.";
        PreviewGrid.Visibility = Visibility.Collapsed;
        HistoryGrid.Visibility = Visibility.Visible;
        HistoryGrid.ItemsSource = rows;
        ImportButton.Visibility = Visibility.Collapsed;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_preview == null) return;
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "Create"), "import bank statement activity"))
            return;

        // Only rows that are both checked and marked "Ready" are counted. For example, 10 rows
        // with 7 Ready, 2 of them unchecked, gives 5. A zero count stops the import before the
        // user is asked to confirm.
        var ready = _preview.Rows.Count(x => x.Include && x.ReviewStatus == "Ready");
        if (ready == 0)
        {
            System.Windows.MessageBox.Show("Choose at least one new transaction to import.", "Bank Activity Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (System.Windows.MessageBox.Show($"Save {ready:N0} bank transaction(s) as unposted statement activity?\n\nThis will NOT change bank account balances, the G/L, or reconciliation.",
            "Confirm Bank Activity Import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            // Blocks a second click while Import runs. The finally block re-enables the button
            // whether the import succeeds or fails.
            ImportButton.IsEnabled = false;
            var result = BankStatementImportService.Import(_preview);
            // Skipped comes from the service's own result, not from the count made above.
            System.Windows.MessageBox.Show($"{result.Inserted:N0} bank transaction(s) saved for review.\n{result.Skipped:N0} unselected or duplicate row(s) skipped.\n\nNo General Ledger entries were posted.",
                "Bank Activity Imported", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the preview unchanged, so the user can try
            // again.
            System.Windows.MessageBox.Show(ex.Message, "Bank Activity Import Not Completed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { ImportButton.IsEnabled = true; }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
