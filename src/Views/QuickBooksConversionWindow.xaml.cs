/*
 * Runs a QuickBooks Desktop conversion from a window. The constructor restores the saved source,
 * cutoff date and export folder from settings. Analysis builds a preview from the folder and date,
 * and the import and posting actions work from that preview. The preview held in _preview is the
 * shared state: each action that uses it first commits grid edits and revalidates it. ClearPreview
 * drops the preview and disables both action buttons when the folder changes or analysis fails.
 * Saving the plan writes the same settings the constructor reads back.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class QuickBooksConversionWindow : Window
{
    /// <summary>
    /// Only the directory of a file picked in the dialog, or the saved setting. An empty value is
    /// passed to analysis as is.
    /// </summary>
    private string _folder = "";
    /// <summary>
    /// Null until analysis succeeds. The import and posting buttons are enabled only from a
    /// non-null preview's CanImportMasters and CanPostOpening flags.
    /// </summary>
    private QuickBooksConversionPreview? _preview;

    public QuickBooksConversionWindow()
    {
        InitializeComponent();
        var source = SettingsService.Get("ConversionSource", "QuickBooks Desktop");
        foreach (ComboBoxItem item in SourceBox.Items.OfType<ComboBoxItem>())
        {
            // Selects the first item whose text appears inside the saved value, ignoring case.
            // SavePlan stores the combo's text, so a saved "QuickBooks Desktop" selects that same
            // item again.
            if (source.Contains(item.Content?.ToString() ?? "", StringComparison.OrdinalIgnoreCase)) { SourceBox.SelectedItem = item; break; }
        }
        if (DateTime.TryParse(SettingsService.Get("QuickBooksCutoverDate", ""), out var cutover))
            CutoverDatePicker.SelectedDate = cutover;
        else
        {
            var today = DateTime.Today;
            // The first of the current month minus one day is the last day of the previous month,
            // whatever that month's length.
            CutoverDatePicker.SelectedDate = new DateTime(today.Year, today.Month, 1).AddDays(-1);
        }
        _folder = SettingsService.Get("QuickBooksExportFolder", "");
        FolderText.Text = string.IsNullOrWhiteSpace(_folder) ? "No export folder selected yet." : _folder;
        ValidationText.Text = "Choose the Excel (.xlsx) or CSV exports saved out of QuickBooks Desktop. Financial posting requires exact cutoff-date reconciliation.";
        BankCheck.IsChecked = false;
    }

    private void SelectExportFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose any QuickBooks Excel/CSV export in the same folder",
            Filter = "QuickBooks Excel / CSV|*.xlsx;*.csv|Excel|*.xlsx|CSV|*.csv",
            CheckFileExists = true
        };
        // Cancelling the dialog keeps the current folder and preview untouched.
        if (dialog.ShowDialog() != true) return;
        _folder = Path.GetDirectoryName(dialog.FileName) ?? "";
        FolderText.Text = _folder;
        // A preview built from the old folder is stale, so it is dropped and both action buttons
        // are disabled.
        ClearPreview("Export folder changed. Select ANALYZE & PREVIEW.");
    }

    private void ClearPreview(string message)
    {
        _preview = null;
        MappingGrid.ItemsSource = null;
        PreviewText.Clear();
        ImportMastersButton.IsEnabled = false;
        PostOpeningButton.IsEnabled = false;
        ValidationText.Text = message;
        // Resets the seven file-found checks so none stays ticked from an earlier analysis.
        foreach (var c in new[] { AccountsCheck, CustomersCheck, VendorsCheck, ItemsCheck, ArCheck, ApCheck, TrialBalanceCheck }) c.IsChecked = false;
    }

    private void ValidateFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Ordinal comparison: only an item whose text is exactly "QuickBooks Desktop" passes.
            // Any other source stops here before the service is called.
            if ((SourceBox.SelectedItem as ComboBoxItem)?.Content?.ToString() != "QuickBooks Desktop")
                throw new InvalidOperationException("This build supports QuickBooks Desktop Excel/CSV exports. QuickBooks Online has a different export format and is not yet certified.");
            if (CutoverDatePicker.SelectedDate is null) throw new InvalidOperationException("Select the QuickBooks as-of date.");
            _preview = QuickBooksConversionService.Prepare(_folder, CutoverDatePicker.SelectedDate.Value);
            MappingGrid.ItemsSource = _preview.AccountMappings;
            FillPreview();
        }
        catch (Exception ex)
        {
            // Any failure from validation or Prepare leaves no preview behind, so a stale one
            // cannot keep the action buttons enabled.
            ClearPreview("Conversion preview failed: " + ex.Message);
            MessageBox.Show(ex.Message, "QuickBooks conversion — no data changed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RecheckMappings_Click(object sender, RoutedEventArgs e)
    {
        // The pending cell edit is committed first, then the row, so values typed into the mapping
        // grid reach the mapping objects before Revalidate reads them.
        MappingGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        MappingGrid.CommitEdit(DataGridEditingUnit.Row, true);
        FillPreview();
    }

    private void FillPreview()
    {
        if (_preview is null) return;
        // Revalidation runs before the flags and blocker lists are read, so the buttons and text
        // reflect the latest mapping edits.
        QuickBooksConversionService.Revalidate(_preview);
        // Each check only reports whether Prepare found a file under that key in Files.
        AccountsCheck.IsChecked = _preview.Files.ContainsKey("Accounts");
        CustomersCheck.IsChecked = _preview.Files.ContainsKey("Customers");
        VendorsCheck.IsChecked = _preview.Files.ContainsKey("Vendors");
        ItemsCheck.IsChecked = _preview.Files.ContainsKey("Items");
        ArCheck.IsChecked = _preview.Files.ContainsKey("Open A/R");
        ApCheck.IsChecked = _preview.Files.ContainsKey("Open A/P");
        TrialBalanceCheck.IsChecked = _preview.Files.ContainsKey("Trial Balance");
        ImportMastersButton.IsEnabled = _preview.CanImportMasters;
        PostOpeningButton.IsEnabled = _preview.CanPostOpening;
        // Counts here are full totals, while the detail text below shows only the first entries of
        // each list.
        ValidationText.Text = $"Accounts {_preview.AccountMappings.Count} | Customers {_preview.Contacts.Count(x => x.Role == "Customer")} | Vendors {_preview.Contacts.Count(x => x.Role == "Vendor")} | Services {_preview.Items.Count} | A/R {_preview.ArBalance:C2} | A/P {_preview.ApBalance:C2} | Master blockers {_preview.MasterErrors.Count} | Financial blockers {_preview.FinancialErrors.Count}";
        // One colour when both gates pass, another when either is blocked.
        ValidationText.Foreground = new System.Windows.Media.SolidColorBrush(_preview.CanImportMasters && _preview.CanPostOpening ? System.Windows.Media.Color.FromRgb(11, 122, 73) : System.Windows.Media.Color.FromRgb(154, 104, 0));
        // Lists are capped at 12 warnings and 15 of each blocker kind. The difference is debits
        // minus credits, so 1,000.00 debit and 990.00 credit shows 10.00.
        PreviewText.Text =
            $"Trial Balance: {_preview.TbDebits:C2} debit / {_preview.TbCredits:C2} credit (difference {_preview.TbDebits - _preview.TbCredits:C2})\n" +
            $"A/R {_preview.ArBalance:C2} versus G/L {_preview.ArControl:C2}; A/P {_preview.ApBalance:C2} versus G/L {_preview.ApControl:C2}\n" +
            string.Join("\n", _preview.Warnings.Take(12).Select(x => "WARNING: " + x)) + "\n" +
            string.Join("\n", _preview.MasterErrors.Take(15).Select(x => "MASTER BLOCK: " + x)) + "\n" +
            string.Join("\n", _preview.FinancialErrors.Take(15).Select(x => "FINANCIAL BLOCK: " + x));
    }

    private void SavePreview_Click(object sender, RoutedEventArgs e)
    {
        if (_preview is null) { MessageBox.Show("Analyze the export folder first."); return; }
        // Commits grid edits and revalidates, so the saved report matches what is on screen.
        RecheckMappings_Click(sender, e);
        // The suggested file name carries the cutoff date as year, month and day digits, taken
        // from the preview rather than from the date picker.
        var dialog = new SaveFileDialog { Title="Save QuickBooks conversion preview (no posting)", Filter="Text|*.txt", FileName=$"IxvoLor_QB_Conversion_Preview_{_preview.Cutover:yyyyMMdd}.txt" };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, QuickBooksConversionService.PreviewReport(_preview));
        OperationText.Text = "Preview report saved. No accounting data changed.";
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!Directory.Exists(_folder)) { MessageBox.Show("Select a valid folder first."); return; }
        // UseShellExecute is needed for a directory path to open through the shell instead of
        // being started as a program.
        Process.Start(new ProcessStartInfo(_folder) { UseShellExecute = true });
    }

    private void SavePlan_Click(object sender, RoutedEventArgs e)
    {
        if (CutoverDatePicker.SelectedDate is null) { MessageBox.Show("Choose the conversion cutoff date first."); return; }
        var cutover = CutoverDatePicker.SelectedDate.Value;
        // Stores the combo's display text, which the constructor later matches by containment.
        SettingsService.Set("ConversionSource", SourceBox.Text);
        // Written in year-month-day form, which the constructor reads back with DateTime.TryParse.
        SettingsService.Set("QuickBooksCutoverDate", cutover.ToString("yyyy-MM-dd"));
        SettingsService.Set("QuickBooksExportFolder", _folder);
        SettingsService.Set("QuickBooksConversionMethod", "Clean Cutover");
        AuditService.Log("EDIT", "Conversion", "QuickBooks", $"Cutover plan saved {cutover:yyyy-MM-dd}");
        // Work in IxvoLor starts the day after cutover, for example a cutover of 03/31 gives a
        // start of 04/01.
        OperationText.Text = $"Plan saved. Cutover {cutover:MM/dd/yyyy}; IxvoLor starts {cutover.AddDays(1):MM/dd/yyyy}. No accounting records changed.";
    }

    private void ImportMasters_Click(object sender, RoutedEventArgs e)
    {
        // Revalidates first, which can clear CanImportMasters after late grid edits. The gate
        // below is then checked on fresh results.
        RecheckMappings_Click(sender, e);
        if (_preview is null || !_preview.CanImportMasters) return;
        // The contact count includes both customers and vendors.
        if (MessageBox.Show($"Import {_preview.AccountMappings.Count} chart-of-accounts mappings, {_preview.Contacts.Count} contacts and {_preview.Items.Count} services into this EMPTY company?\n\nAn encrypted backup must pass verification. Financial balances will NOT be posted in this step.", "Confirm QuickBooks master conversion", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The service's returned text becomes the status line. An exception leaves the status
            // showing its message instead.
            OperationText.Text = QuickBooksConversionService.ImportMasters(_preview);
            MessageBox.Show(OperationText.Text, "QuickBooks master import", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            OperationText.Text = "Master import stopped: " + ex.Message;
            MessageBox.Show(OperationText.Text, "QuickBooks — no uncommitted data saved", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PostOpening_Click(object sender, RoutedEventArgs e)
    {
        // Same order as the master import: commit edits and revalidate, then check the gate, then
        // confirm.
        RecheckMappings_Click(sender, e);
        if (_preview is null || !_preview.CanPostOpening) return;
        // The confirmation shows the G/L control totals for A/R and A/P, not the subledger
        // balances listed in the preview text.
        if (MessageBox.Show($"POST RECONCILED QUICKBOOKS OPENING BALANCES?\n\nAs of {_preview.Cutover:MM/dd/yyyy}\nTrial Balance {_preview.TbDebits:C2} debit / {_preview.TbCredits:C2} credit\nA/R {_preview.ArControl:C2}; A/P {_preview.ApControl:C2}\n\nRequires a new, empty company, a completed matching master import, and verified encrypted backup. This is an irreversible accounting posting except by restoring a verified backup.", "FINAL CONFIRMATION — Opening balances", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            OperationText.Text = QuickBooksConversionService.PostOpeningBalances(_preview);
            MessageBox.Show(OperationText.Text, "QuickBooks opening balances posted", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            OperationText.Text = "Financial posting stopped: " + ex.Message;
            MessageBox.Show(OperationText.Text, "QuickBooks — financial import stopped", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
