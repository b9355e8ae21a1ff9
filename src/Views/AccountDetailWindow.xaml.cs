/*
 * Shows one account's header and its ledger activity. The constructor fills the labels, then
 * LoadActivity runs a named query filtered by the account number, builds a running balance whose
 * sign depends on the account type, and binds the collected rows to the grid.
 */
using System.Collections.ObjectModel;
using System.Windows;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class AccountDetailWindow : Window
{
    private readonly ObservableCollection<AccountActivityRow> _rows = [];

    public AccountDetailWindow(AccountRow account)
    {
        InitializeComponent();
        AccountTitle.Text    = account.Number + " — " + account.Name;
        AccountTypeText.Text = account.Type;
        BalanceText.Text     = account.Balance.ToString("C");
        LoadActivity(account);
    }

    private void LoadActivity(AccountRow account)
    {
        using var cmd = ViewReadQueryService.Create("ChartOfAccountsView.xaml.Q02");
        cmd.Parameters.AddWithValue("$gl", account.Number);
        using var r = cmd.ExecuteReader();

        // The balance starts at zero, so it reflects only the rows returned, not any earlier
        // total.
        double running = 0;
        // Example: a row with debit 100 and credit 0 adds 100 for an Asset account but subtracts
        // 100 for any type not listed here.
        bool debitNormal = account.Type is "Asset" or "COGS" or "Expense" or "Other Expense";

        while (r.Read())
        {
            double debit  = r.GetDouble(4);
            double credit = r.GetDouble(5);
            // Each row's balance includes every earlier row, so the result depends on the order
            // the query returns rows.
            running += debitNormal ? (debit - credit) : (credit - debit);

            _rows.Add(new AccountActivityRow
            {
                Date    = r.GetString(0),
                Source  = r.GetString(1),
                Ref     = r.GetString(2),
                Memo    = r.GetString(3),
                Debit   = debit,
                Credit  = credit,
                RunningBalance = running
            });
        }

        // The grid is bound only after every row has been added.
        ActivityGrid.ItemsSource = _rows;
    }
}
