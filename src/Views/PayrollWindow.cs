/*
 * Builds and posts one payroll run. On load it fills six G/L account pickers and then fills the
 * grid in one of three ways: from a correction seed, from the latest saved draft, or from the
 * active employees for the chosen frequency and period. Grid edits, frequency changes and tax
 * calculation each run PayrollService.Recalculate over the rows and rebuild the totals line.
 * Posting packs the included rows and chosen accounts into a PayrollPostRequest, then deletes the
 * draft and can print checks. Closing without posting autosaves a draft, except in correction
 * mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class PayrollWindow : Window
{
	/// <summary>
	/// This is read afresh on every use and the match is exact and case-sensitive, so any other
	/// profile text counts as non-restaurant.
	/// </summary>
	private bool IsRestaurant => BusinessProfileService.Current == "Restaurant / Food Service";

	/// <summary>
	/// Null for a normal run. A non-null seed makes LoadAll take the correction path and stops the
	/// autosave on close.
	/// </summary>
	private readonly PayrollCorrectionSeed _correctionSeed;

	/// <summary>
	/// Null until a draft is restored or saved. It is passed back to SaveDraft on each save and
	/// used to delete the draft after a successful post.
	/// </summary>
	private string _draftRunId;

	/// <summary>
	/// Holds every grid row, including those with Included off. Only Included rows reach totals,
	/// drafts and posts.
	/// </summary>
	private readonly System.Collections.ObjectModel.ObservableCollection<PayrollEntryEditRow> _rows = new System.Collections.ObjectModel.ObservableCollection<PayrollEntryEditRow>();

	/// <summary>
	/// Set only after PayrollService.Post returns, so Closing does not save a draft of a run
	/// already posted.
	/// </summary>
	private bool _posted;

	/// <summary>
	/// Copied into every request. It comes from a restored draft or is built from a correction
	/// seed.
	/// </summary>
	private string _postingNote = "";

	public PayrollWindow(PayrollCorrectionSeed correctionSeed = null)
	{
		_correctionSeed = correctionSeed;
		InitializeComponent();
		Grid.ItemsSource = _rows;
		DateTime today = DateTime.Today;
		EndDate.SelectedDate = today;
		// The default period is 14 days counting both ends: ending on the 14th means starting on
		// the 1st.
		StartDate.SelectedDate = today.AddDays(-13.0);
		PayDate.SelectedDate = today;
		// Loading waits for Loaded. Any exception there is shown and the window is closed.
		Loaded += delegate
		{
			LoadAll();
		};
		base.Closing += PayrollWindow_Closing;
	}

	/// <summary>
	/// Uses the Content of a selected ComboBoxItem. If no such item is selected, or its Content is
	/// null, it falls back to the box's Text, which may be empty.
	/// </summary>
	private static string Combo(ComboBox b)
	{
		if (!(b.SelectedItem is ComboBoxItem { Content: { } c }))
		{
			return b.Text;
		}
		return c.ToString();
	}

	/// <summary>
	/// Read from the Frequency box at every call, so each recalculation uses the current selection.
	/// </summary>
	private string Freq => Combo(Frequency);

	private void LoadAll()
	{
		try
		{
			PaidFrom.ItemsSource = PayrollService.CheckingAccounts();
			WageExpense.ItemsSource = PayrollService.AccountChoices("Expense", "COGS");
			EmployerTaxExpense.ItemsSource = PayrollService.AccountChoices("Expense", "COGS");
			TaxLiability.ItemsSource = PayrollService.AccountChoices("Liability");
			DeductionLiability.ItemsSource = PayrollService.AccountChoices("Liability");
			TipLiability.ItemsSource = PayrollService.AccountChoices("Liability");
			// Clearing the selections means only defaults, a draft or a seed choose accounts. A GL
			// that matches no choice leaves its picker empty.
			PaidFrom.SelectedIndex = -1;
			WageExpense.SelectedIndex = -1;
			EmployerTaxExpense.SelectedIndex = -1;
			TaxLiability.SelectedIndex = -1;
			DeductionLiability.SelectedIndex = -1;
			TipLiability.SelectedIndex = -1;
			Visibility val = (IsRestaurant ? Visibility.Visible : Visibility.Collapsed);
			RestaurantPayrollHelp.Visibility = val;
			RestaurantTipsAccount.Visibility = val;
			RestaurantBaseWagesColumn.Visibility = val;
			RestaurantCashTipsColumn.Visibility = val;
			RestaurantEmployerTipsColumn.Visibility = val;
			RestaurantServiceChargeColumn.Visibility = val;
			RegularHoursColumn.IsReadOnly = IsRestaurant;
			OvertimeHoursColumn.IsReadOnly = IsRestaurant;
			// Defaults are applied first and a restored draft then overrides them. With no draft,
			// the defaults stay and employees are loaded fresh.
			if (_correctionSeed == null)
			{
				ApplyPostingDefaults();
				PayrollDraft payrollDraft = PayrollService.LatestDraft();
				if (payrollDraft != null)
				{
					ApplyDraft(payrollDraft);
				}
				else
				{
					LoadEmployees();
				}
			}
			else
			{
				ApplyCorrectionSeed(_correctionSeed);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
			Close();
		}
	}

	/// <summary>
	/// The first ComboBoxItem whose content matches, ignoring case, is selected. With no match the
	/// current selection stays as it is.
	/// </summary>
	private static void SelectComboText(ComboBox box, string value)
	{
		foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>())
		{
			if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
			{
				box.SelectedItem = item;
				break;
			}
		}
	}

	/// <summary>
	/// Matches on the GL number, ignoring case. With no match the box keeps its prior selection,
	/// which after LoadAll is none.
	/// </summary>
	private static void SelectAccount(ComboBox box, string gl)
	{
		foreach (PayrollAccountChoice item in box.Items.OfType<PayrollAccountChoice>())
		{
			if (string.Equals(item.GL, gl, StringComparison.OrdinalIgnoreCase))
			{
				box.SelectedItem = item;
				break;
			}
		}
	}

	private void ApplyPostingDefaults()
	{
		PayrollPostingDefaults payrollPostingDefaults = PayrollService.LoadPostingDefaults();
		// A saved GL is used when it is not blank. Otherwise a built-in account number is used,
		// and the wage expense fallback depends on restaurant mode.
		SelectAccount(PaidFrom, (!string.IsNullOrWhiteSpace(payrollPostingDefaults.PaidFromGL)) ? payrollPostingDefaults.PaidFromGL : "1010");
		SelectAccount(WageExpense, (!string.IsNullOrWhiteSpace(payrollPostingDefaults.WageExpenseGL)) ? payrollPostingDefaults.WageExpenseGL : (IsRestaurant ? "5030" : "5010"));
		SelectAccount(EmployerTaxExpense, (!string.IsNullOrWhiteSpace(payrollPostingDefaults.EmployerTaxExpenseGL)) ? payrollPostingDefaults.EmployerTaxExpenseGL : "6000");
		SelectAccount(TaxLiability, (!string.IsNullOrWhiteSpace(payrollPostingDefaults.TaxLiabilityGL)) ? payrollPostingDefaults.TaxLiabilityGL : "2310");
		SelectAccount(DeductionLiability, (!string.IsNullOrWhiteSpace(payrollPostingDefaults.DeductionLiabilityGL)) ? payrollPostingDefaults.DeductionLiabilityGL : "2500");
		SelectAccount(TipLiability, (!string.IsNullOrWhiteSpace(payrollPostingDefaults.TipLiabilityGL)) ? payrollPostingDefaults.TipLiabilityGL : "2520");
	}

	private void SaveGlDefaults_Click(object s, RoutedEventArgs e)
	{
		try
		{
			// Tips Payable is required only in restaurant mode. Otherwise the current choice is
			// used, or "2520" when none is selected.
			string tipLiabilityGL = (IsRestaurant ? ReqForDefaults(TipLiability, "Tips Payable") : (TipLiability.SelectedItem as PayrollAccountChoice)?.GL ?? "2520");
			PayrollService.SavePostingDefaults(new PayrollPostingDefaults(ReqForDefaults(PaidFrom, "Paid From"), ReqForDefaults(WageExpense, "Wage Expense"), ReqForDefaults(EmployerTaxExpense, "Employer Tax Expense"), ReqForDefaults(TaxLiability, "Tax Liability"), ReqForDefaults(DeductionLiability, "Deduction Liability"), tipLiabilityGL));
			MessageBox.Show("Payroll G/L defaults saved for this company.", "Payroll Defaults", MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Payroll Defaults", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	private void ApplyDraft(PayrollDraft draft)
	{
		// Keeping the id means later SaveDraft calls and the post-time delete refer to this draft.
		_draftRunId = draft.RunId;
		StartDate.SelectedDate = draft.PayPeriodStart;
		EndDate.SelectedDate = draft.PayPeriodEnd;
		PayDate.SelectedDate = draft.PayDate;
		SelectComboText(Frequency, draft.Frequency);
		SelectComboText(PaymentMethod, draft.PaymentMethod);
		SelectAccount(PaidFrom, draft.PaidFromGL);
		SelectAccount(WageExpense, draft.WageExpenseGL);
		SelectAccount(EmployerTaxExpense, draft.EmployerTaxExpenseGL);
		SelectAccount(TaxLiability, draft.TaxLiabilityGL);
		SelectAccount(DeductionLiability, draft.DeductionLiabilityGL);
		SelectAccount(TipLiability, draft.TipLiabilityGL);
		_postingNote = draft.Notes;
		// The draft's rows replace the grid. These are only the rows that were Included when
		// saved, because BuildDraftRequest filters them.
		_rows.Clear();
		foreach (PayrollEntryEditRow entry in draft.Entries)
		{
			_rows.Add(entry);
		}
		Grid.Items.Refresh();
		UpdateTotals();
		DraftStatus.Text = "Draft restored";
	}

	/// <summary>
	/// The dates are required, but unselected accounts become "" through the unlabeled Req instead
	/// of throwing. Only the tip account gets the "2520" fallback.
	/// </summary>
	private PayrollPostRequest BuildDraftRequest()
	{
		// Committing the open cell and then the row pushes a value still being typed into the row
		// object before the rows are read.
		Grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
		Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
		if (!StartDate.SelectedDate.HasValue || !EndDate.SelectedDate.HasValue || !PayDate.SelectedDate.HasValue)
		{
			throw new InvalidOperationException("Enter the pay period and pay date.");
		}
		DateTime value = StartDate.SelectedDate.Value;
		DateTime value2 = EndDate.SelectedDate.Value;
		DateTime value3 = PayDate.SelectedDate.Value;
		string text = Req(TipLiability);
		if (string.IsNullOrWhiteSpace(text))
		{
			text = "2520";
		}
		return new PayrollPostRequest(value, value2, value3, Freq, Combo(PaymentMethod), Req(PaidFrom), Req(WageExpense), Req(EmployerTaxExpense), Req(TaxLiability), Req(DeductionLiability), text, _rows.Where((PayrollEntryEditRow x) => x.Included).ToList(), _postingNote);
	}

	private void SaveDraft_Click(object s, RoutedEventArgs e)
	{
		try
		{
			_draftRunId = PayrollService.SaveDraft(BuildDraftRequest(), _draftRunId);
			DraftStatus.Text = "Draft saved";
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Payroll Draft", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	private void PayrollWindow_Closing(object sender, CancelEventArgs e)
	{
		// A posted run or a correction replacement is never saved as a draft.
		if (_posted || _correctionSeed != null)
		{
			return;
		}
		// Exceptions are swallowed so a failed autosave, such as missing dates, never stops the
		// window from closing.
		try
		{
			// An empty grid leaves any existing draft untouched.
			if (_rows.Count > 0)
			{
				_draftRunId = PayrollService.SaveDraft(BuildDraftRequest(), _draftRunId);
			}
		}
		catch
		{
		}
	}

	private void ApplyCorrectionSeed(PayrollCorrectionSeed seed)
	{
		base.Title = "IxvoLor Payroll — Correction Replacement";
		StartDate.SelectedDate = seed.PayPeriodStart;
		EndDate.SelectedDate = seed.PayPeriodEnd;
		PayDate.SelectedDate = seed.PayDate;
		SelectComboText(Frequency, seed.Frequency);
		SelectComboText(PaymentMethod, seed.PaymentMethod);
		SelectAccount(PaidFrom, seed.PaidFromGL);
		SelectAccount(WageExpense, seed.WageExpenseGL);
		SelectAccount(EmployerTaxExpense, seed.EmployerTaxExpenseGL);
		SelectAccount(TaxLiability, seed.TaxLiabilityGL);
		SelectAccount(DeductionLiability, seed.DeductionLiabilityGL);
		SelectAccount(TipLiability, seed.TipLiabilityGL);
		// The note records the source run id and the reason, and it travels with the posted
		// replacement.
		_postingNote = "Correction replacement for payroll " + seed.SourceRunId + ". Reason: " + seed.Reason;
		_rows.Clear();
		foreach (PayrollEntryEditRow entry in seed.Entries)
		{
			_rows.Add(entry);
		}
		Grid.Items.Refresh();
		UpdateTotals();
	}

	/// <summary>
	/// Replaces every row with the service's list for the current frequency and period, so unsaved
	/// grid edits are lost. Refresh_Click calls this too.
	/// </summary>
	private void LoadEmployees()
	{
		_rows.Clear();
		DateTime? periodStart = StartDate.SelectedDate;
		DateTime? periodEnd = EndDate.SelectedDate;
		foreach (PayrollEntryEditRow item in PayrollService.ActiveEmployees(Freq, periodStart, periodEnd))
		{
			_rows.Add(item);
		}
		UpdateTotals();
	}

	private void Refresh_Click(object s, RoutedEventArgs e)
	{
		LoadEmployees();
	}

	private void History_Click(object s, RoutedEventArgs e)
	{
		new PayrollHistoryWindow
		{
			Owner = this
		}.ShowDialog();
	}

	private void TaxProfiles_Click(object s, RoutedEventArgs e)
	{
		new PayrollTaxProfileWindow
		{
			Owner = this
		}.ShowDialog();
	}

	private void TaxSettings_Click(object s, RoutedEventArgs e)
	{
		new PayrollTaxSettingsWindow
		{
			Owner = this
		}.ShowDialog();
	}

	private void CalculateTaxes_Click(object s, RoutedEventArgs e)
	{
		try
		{
			Grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
			Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
			if (!PayDate.SelectedDate.HasValue)
			{
				throw new InvalidOperationException("Enter the pay date before calculating taxes.");
			}
			DateTime payDate = PayDate.SelectedDate.Value;
			// Each included row is recalculated before taxes are applied, and excluded rows are
			// skipped.
			foreach (PayrollEntryEditRow item in _rows.Where((PayrollEntryEditRow x) => x.Included))
			{
				PayrollService.Recalculate(item, Freq);
				PayrollTaxCalculationService.Apply(item, Freq, payDate);
			}
			Grid.Items.Refresh();
			UpdateTotals();
			MessageBox.Show("Federal and supported state payroll taxes calculated from the installed annual tax tables. Review every employee before posting.", "Payroll Taxes", MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Payroll Taxes", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	private void Frequency_Changed(object s, SelectionChangedEventArgs e)
	{
		// Skips recalculation for selection changes raised before the window has loaded, when the
		// rows are not set up yet.
		if (base.IsLoaded)
		{
			foreach (PayrollEntryEditRow row in _rows)
			{
				PayrollService.Recalculate(row, Freq);
			}
			Grid.Items.Refresh();
			UpdateTotals();
		}
	}

	private void Grid_CellEditEnding(object s, DataGridCellEditEndingEventArgs e)
	{
		string text = e.Column.Header?.ToString() ?? "";
		// Editing one of these seven tax columns marks the row Manual. The match is on header
		// text, so renaming a header in the layout stops the switch.
		if (e.Row.Item is PayrollEntryEditRow payrollEntryEditRow && new string[7] { "Federal", "State PIT", "Social Sec.", "Medicare", "Addl Med.", "State SDI", "Employer Tax" }.Contains(text))
		{
			payrollEntryEditRow.TaxCalculationMode = "Manual";
		}
		// The recalculation is queued at Background priority. CellEditEnding fires before the
		// edited value is committed, so this lets Recalculate see the new value.
		base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)delegate
		{
			foreach (PayrollEntryEditRow row in _rows)
			{
				PayrollService.Recalculate(row, Freq);
			}
			Grid.Items.Refresh();
			UpdateTotals();
		});
	}

	private void UpdateTotals()
	{
		// Totals cover only included rows and are formatted as currency in the current culture.
		// Restaurant mode adds the cash and employer tip sums.
		List<PayrollEntryEditRow> list = _rows.Where((PayrollEntryEditRow x) => x.Included).ToList();
		Totals.Text = (IsRestaurant ? $"Employees {list.Count:N0}    Taxable Gross {list.Sum((PayrollEntryEditRow x) => x.GrossPay):C2}    Cash Tips Reported {list.Sum((PayrollEntryEditRow x) => x.CashTipsReported):C2}    Employer Tips {list.Sum((PayrollEntryEditRow x) => x.EmployerTipsPayable):C2}    Net Pay {list.Sum((PayrollEntryEditRow x) => x.NetPay):C2}    Employer Tax {list.Sum((PayrollEntryEditRow x) => x.EmployerTaxes):C2}" : $"Employees {list.Count:N0}    Gross {list.Sum((PayrollEntryEditRow x) => x.GrossPay):C2}    Net {list.Sum((PayrollEntryEditRow x) => x.NetPay):C2}    Employer Tax {list.Sum((PayrollEntryEditRow x) => x.EmployerTaxes):C2}");
	}

	private void Post_Click(object s, RoutedEventArgs e)
	{
		try
		{
			Grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
			Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
			// All rows are recalculated before validation, so the figures posted reflect the
			// latest edits.
			foreach (PayrollEntryEditRow item in _rows)
			{
				PayrollService.Recalculate(item, Freq);
			}
			UpdateTotals();
			if (!StartDate.SelectedDate.HasValue || !EndDate.SelectedDate.HasValue || !PayDate.SelectedDate.HasValue)
			{
				throw new InvalidOperationException("Enter the pay period and pay date.");
			}
			DateTime value = StartDate.SelectedDate.Value;
			DateTime value2 = EndDate.SelectedDate.Value;
			DateTime value3 = PayDate.SelectedDate.Value;
			// Unlike in BuildDraftRequest, the labeled Req throws and names the first account left
			// unselected.
			string tipsPayableGL = (IsRestaurant ? Req(TipLiability, "Tips Payable") : (TipLiability.SelectedItem as PayrollAccountChoice)?.GL ?? "2520");
			PayrollPostRequest request = new PayrollPostRequest(value, value2, value3, Freq, Combo(PaymentMethod), Req(PaidFrom, "Paid From"), Req(WageExpense, "Wage Expense"), Req(EmployerTaxExpense, "Employer Tax Expense"), Req(TaxLiability, "Tax Liability"), Req(DeductionLiability, "Deduction Liability"), tipsPayableGL, _rows.Where((PayrollEntryEditRow x) => x.Included).ToList(), _postingNote);
			PayrollPostResult payrollPostResult = PayrollService.Post(request);
			// The draft is deleted only after Post returns. If Post throws, the draft remains and
			// _posted stays false.
			if (!string.IsNullOrWhiteSpace(_draftRunId))
			{
				PayrollService.DeleteDraft(_draftRunId);
			}
			_posted = true;
			MessageBox.Show($"Payroll posted.\n\nGross: {payrollPostResult.GrossPay:C2}\nNet: {payrollPostResult.NetPay:C2}\nEmployees: {payrollPostResult.EntryIds.Count:N0}", "Payroll Posted", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			// One check is printed per posted entry id, and only when the method is Check and the
			// user answers Yes.
			if (string.Equals(request.PaymentMethod, "Check", StringComparison.OrdinalIgnoreCase) && MessageBox.Show("Print the payroll checks now?", "Payroll Checks", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				foreach (string entryId in payrollPostResult.EntryIds)
				{
					BusinessCheckPrintService.PrintPayrollEntry(entryId);
				}
			}
			// Setting DialogResult closes the dialog and reports success to the caller.
			base.DialogResult = true;
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// Like the labeled Req, but the message says the account is needed for saving defaults.
	/// </summary>
	internal static string ReqForDefaults(ComboBox b, string label)
	{
		return (b.SelectedItem as PayrollAccountChoice)?.GL ?? throw new InvalidOperationException("Select " + label + " before saving defaults.");
	}

	internal static string Req(ComboBox b)
	{
		// Returns "" when no account is chosen, for draft saving where accounts may still be
		// blank.
		return (b.SelectedItem as PayrollAccountChoice)?.GL ?? "";
	}

	internal static string Req(ComboBox b, string label)
	{
		// Returns the selected GL or throws with a message naming the account label.
		return (b.SelectedItem as PayrollAccountChoice)?.GL ?? throw new InvalidOperationException("Select " + label + ".");
	}
}
