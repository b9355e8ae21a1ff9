/*
 * Runs the ledger, reporting and period-control services against the test database and checks the
 * results through the same catalog queries the views read, plus direct SQL on the tables. Every
 * test calls TestEnvironment.Start first, then writes through mutation services such as
 * LedgerMutationService and MasterDataMutationService. The shared helpers Post, Save, Rows and
 * Statement build requests and read results the way the editor, report and reconciliation windows
 * do, so setup follows the UI's path. Amounts go in as doubles and are checked as stored minor
 * units (250 becomes 25000) and as query values. Some tests depend on call order: registers are
 * reconciled before a month is closed, and that month is closed before the fiscal year.
 */
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>
/// Jobs 5-7 and 20-22: dashboard and explanations, chart of accounts and bank setup, general journal,
/// budget, profit and loss / balance sheet, month and year-end close, audit integrity.
/// </summary>
public class LedgerReportsControlsTests
{
    /// <summary>
    /// Set once when the class is first used, so every date in these tests is derived from the same
    /// day.
    /// </summary>
    static readonly DateTime Today = DateTime.Today;

    /// <summary>Posts a manual entry as JournalEntryEditorWindow.SaveManualEntry(post: true) does.</summary>
    static string Post(DateTime date, string reference, string memo, params (string GL, double Debit, double Credit)[] lines) =>
        Save(date, reference, memo, post: true, recurring: false, lines).EntryId;

    /// <summary>
    /// Passes a null entry id and leaves the empty-string fields blank. The recurring flag is sent
    /// only when post is also true, so recurring: true with post: false saves a plain draft. Each
    /// tuple becomes one JournalLineMutation, in the order given.
    /// </summary>
    static JournalSaveResult Save(DateTime date, string reference, string memo, bool post, bool recurring, params (string GL, double Debit, double Credit)[] lines) =>
        LedgerMutationService.SaveManualJournalEntry(new JournalSaveRequest(null, date, reference, "", memo, "", "", post, post && recurring,
            lines.Select(l => new JournalLineMutation(l.GL, l.Debit, l.Credit)).ToList()));

    /// <summary>Rows of a catalog query, each as an array of column values.</summary>
    static List<object[]> Rows(string key, params (string Name, object Value)[] args)
    {
        // The command is disposed when the method returns, after the reader below has been fully
        // read.
        using var query = ViewReadQueryService.Create(key);
        // Parameter names include the "$" prefix used in the catalog SQL, for example ("$gl",
        // "6240").
        foreach (var (name, value) in args) query.Parameters.AddWithValue(name, value);
        // The reader is disposed before the command because using declarations are released in
        // reverse order.
        using var r = query.ExecuteReader();
        var rows = new List<object[]>();
        // GetValues copies each row into its own array, so the rows stay usable after the reader
        // closes. Values keep the provider's types, which is why callers compare them with doubles
        // such as 120.0 and longs such as 1L.
        while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
        return rows;
    }

    /// <summary>
    /// Queries take dates as yyyy-MM-dd text. Month and day always have two digits, so string order
    /// matches date order.
    /// </summary>
    static string Iso(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>Signed totals per account type, as ReportsView.IncomeStatement / BalanceSheet build them.</summary>
    static Dictionary<string, decimal> Statement(string key, params (string, object)[] args)
    {
        // Keys are the account types from column 2. A type with no rows is never added, so callers
        // use GetValueOrDefault for types that may be missing.
        var totals = new Dictionary<string, decimal>();
        foreach (var r in Rows(key, args))
        {
            var type = (string)r[2];
            // Columns 3 and 4 go to SignedAmount with the type, and rows of the same type are
            // added together. In the profit-and-loss test, 1000 credited to revenue comes out as
            // +1000 and 100 debited to expense as +100.
            totals[type] = totals.GetValueOrDefault(type) + AccountClassificationService.SignedAmount(type, Convert.ToDecimal(r[3]), Convert.ToDecimal(r[4]));
        }
        return totals;
    }

    /// <summary>Marks every active bank / card register reconciled through a date, as ReconciliationWindow finishes one.</summary>
    static void ReconcileAllThrough(DateTime start, DateTime end)
    {
        // Q02 lists the active registers; a deactivated account drops out of it in the bank setup
        // test. Columns 0 and 2 fill the request, with both amounts zero and an empty collection.
        // CloseMonth refuses until this has run for the month.
        foreach (var r in Rows("FinancialAccountSetupWindow.xaml.Q02"))
            LedgerMutationService.FinishReconciliation(new ReconciliationFinishRequest((string)r[0], (string)r[2], start, end, 0, 0, []));
    }

    [Fact]
    public void AccountIsAddedAndDuplicateOrRenumberedAccountIsRefused()
    {
        // Called before anything else touches the database.
        TestEnvironment.Start();

        // A null first argument saves a new account. The later calls pass the existing number
        // there and the requested number second.
        MasterDataMutationService.SaveGlAccount(new GlAccountSaveRequest(null!, "6240", "Drone Survey Fees", "Expense"));
        // Q01 columns read here and below: 0 is the number, 1 the name, 2 the type and 4 the
        // balance.
        var listed = Rows("ChartOfAccountsView.xaml.Q01").Single(r => (string)r[0] == "6240");
        Assert.Equal("Drone Survey Fees", listed[1]);
        Assert.Equal("Expense", listed[2]);

        // A second new account under the same number must not overwrite the first.
        Assert.Throws<InvalidOperationException>(() =>
            MasterDataMutationService.SaveGlAccount(new GlAccountSaveRequest(null!, "6240", "Other Income Line", "Revenue")));
        // Reads the table directly to show that the refused insert left both the name and the type
        // untouched.
        Assert.Equal("Drone Survey Fees", TestEnvironment.Scalar("SELECT Name FROM Accounts WHERE Number='6240'"));
        Assert.Equal("Expense", TestEnvironment.Scalar("SELECT Type FROM Accounts WHERE Number='6240'"));

        // Editing keeps the number; renumbering is refused.
        MasterDataMutationService.SaveGlAccount(new GlAccountSaveRequest("6240", "6240", "Drone Survey Services", "Expense"));
        Assert.Equal("Drone Survey Services", TestEnvironment.Scalar("SELECT Name FROM Accounts WHERE Number='6240'"));
        // The existing number 6240 and the requested 6241 differ, so the save is refused even
        // though the name and type are unchanged.
        Assert.Throws<InvalidOperationException>(() =>
            MasterDataMutationService.SaveGlAccount(new GlAccountSaveRequest("6240", "6241", "Drone Survey Services", "Expense")));

        // Account detail (Q02) lists the posted line; the grid (Q01) shows the balance.
        Post(Today, "JE-1001", "Survey", ("6240", 120, 0), ("1010", 0, 120));
        var activity = Rows("ChartOfAccountsView.xaml.Q02", ("$gl", "6240"));
        // One line was posted, so Q02 returns exactly one row, and its column 4 is 120.0.
        Assert.Equal(120.0, Assert.Single(activity)[4]);
        // An expense debited 120 shows +120.0 in the grid. The matching credit on 1010 would read
        // negative, as the reversal test's −108 shows.
        Assert.Equal(120.0, Rows("ChartOfAccountsView.xaml.Q01").Single(r => (string)r[0] == "6240")[4]);

        // An account with activity cannot be deleted; an unused one can.
        Assert.Throws<InvalidOperationException>(() => MasterDataMutationService.DeleteUnusedGlAccount("6240", "Drone Survey Services", []));
        MasterDataMutationService.SaveGlAccount(new GlAccountSaveRequest(null!, "6250", "Unused", "Expense"));
        MasterDataMutationService.DeleteUnusedGlAccount("6250", "Unused", []);
        // SQLite returns COUNT(*) as a long, hence 0L.
        Assert.Equal(0L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Accounts WHERE Number='6250'"));
    }

    [Fact]
    public void BankRegisterIsSetUpOnAnAssetAccountAndCardNeedsLiability()
    {
        TestEnvironment.Start();
        MasterDataMutationService.SaveGlAccount(new GlAccountSaveRequest(null!, "1060", "Payroll Checking", "Asset"));
        // The account must appear in the Q01 choices. Column 2 of that row is passed as the last
        // request field, as the window does, instead of a literal.
        var choice = Rows("FinancialAccountSetupWindow.xaml.Q01").Single(r => (string)r[0] == "1060");

        MasterDataMutationService.SaveFinancialAccount(new FinancialAccountSaveRequest("1060", "Checking", "Payroll Checking", (string)choice[2]));
        var register = Rows("FinancialAccountSetupWindow.xaml.Q02").Single(r => (string)r[0] == "1060");
        Assert.Equal("Checking", register[3]);

        // A Credit Card register on asset account 1060, with "Asset" as the last field, is
        // refused.
        Assert.Throws<InvalidOperationException>(() =>
            MasterDataMutationService.SaveFinancialAccount(new FinancialAccountSaveRequest("1060", "Credit Card", "Card", "Asset")));
        MasterDataMutationService.DeactivateFinancialAccount("1060");
        // Once deactivated, 1060 no longer appears in Q02, the list that ReconcileAllThrough
        // walks.
        Assert.DoesNotContain(Rows("FinancialAccountSetupWindow.xaml.Q02"), r => (string)r[0] == "1060");
    }

    [Fact]
    public void BalancedEntryPostsAndUnbalancedEntryIsRefused()
    {
        TestEnvironment.Start();

        var id = Post(Today, "JE-1001", "Office chairs", ("6090", 250, 0), ("1010", 0, 250));
        Assert.Equal("Posted", TestEnvironment.Scalar("SELECT Status FROM JournalEntries WHERE Id=$id", ("$id", id)));
        // 250.00 is stored as 25000 minor units.
        Assert.Equal(25000L, TestEnvironment.Scalar("SELECT SUM(DebitMinor) FROM JournalLines WHERE EntryId=$id", ("$id", id)));
        // After the first posted entry, the stored next number is the text "1002".
        Assert.Equal("1002", TestEnvironment.Scalar("SELECT Value FROM Settings WHERE Key='NextJournalNumber'"));
        var listed = Rows("GeneralJournalView.xaml.Q01").Single(r => (string)r[0] == id);
        // Columns 12 and 13 of the journal list both hold 250.0 for this balanced 250 entry.
        Assert.Equal(250.0, listed[12]);
        Assert.Equal(250.0, listed[13]);

        // The count is taken before the three refused posts and compared after them, so none of
        // the three may leave an entry behind.
        var entries = TestEnvironment.Scalar("SELECT COUNT(*) FROM JournalEntries");
        // A 100 debit against a 90 credit is off by 10, and the error message says "out of
        // balance".
        var unbalanced = Assert.Throws<InvalidOperationException>(() => Post(Today, "JE-1002", "Short", ("6090", 100, 0), ("1010", 0, 90)));
        Assert.Contains("out of balance", unbalanced.Message);
        // No code here creates GL 9999, and posting to it is refused.
        Assert.Throws<InvalidOperationException>(() => Post(Today, "JE-1002", "Unknown GL", ("9999", 100, 0), ("1010", 0, 100)));
        // A line with both a debit and a credit is refused even though the entry totals balance at
        // 100 each.
        Assert.Throws<InvalidOperationException>(() => Post(Today, "JE-1002", "Both columns", ("6090", 100, 100), ("1010", 0, 0)));
        Assert.Equal(entries, TestEnvironment.Scalar("SELECT COUNT(*) FROM JournalEntries"));

        // An unbalanced draft may be saved, but it is not posted.
        var draft = Save(Today, "JE-1002", "Draft", post: false, recurring: false, ("6090", 100, 0), ("1010", 0, 90));
        Assert.Equal("Draft", TestEnvironment.Scalar("SELECT Status FROM JournalEntries WHERE Id=$id", ("$id", draft.EntryId)));
    }

    [Fact]
    public void PostedEntryIsReversedOnceAndCorrected()
    {
        TestEnvironment.Start();
        var original = Post(Today, "JE-1001", "Phone bill", ("6060", 180, 0), ("1010", 0, 180));

        // JournalEntryEditorWindow.BeginReversal: header from Q03, lines from Q04 with the columns swapped.
        var header = Rows("JournalEntryEditorWindow.xaml.Q03", ("$id", original)).Single();
        // Q04 column 1 is the GL. Passing column 3 as the debit and column 2 as the credit swaps
        // the sides, so the reversal undoes each line of the original.
        var lines = Rows("JournalEntryEditorWindow.xaml.Q04", ("$id", original))
            .Select(r => new JournalLineMutation((string)r[1], (double)r[3], (double)r[2])).ToList();
        var reversal = LedgerMutationService.PostManualJournalReversal(new JournalReversalRequest(original, Today,
            "REV-" + header[1], (string)header[2], "Reversal of " + header[1], (string)header[4], (string)header[5], lines));

        // The original becomes Reversed. The two entries then point at each other through
        // ReversalEntryId and ReversalOfEntryId.
        Assert.Equal("Reversed", TestEnvironment.Scalar("SELECT Status FROM JournalEntries WHERE Id=$id", ("$id", original)));
        Assert.Equal(reversal, TestEnvironment.Scalar("SELECT ReversalEntryId FROM JournalEntries WHERE Id=$id", ("$id", original)));
        Assert.Equal(original, TestEnvironment.Scalar("SELECT ReversalOfEntryId FROM JournalEntries WHERE Id=$id", ("$id", reversal)));
        // The original 180 debit and the reversing 180 credit net 6060 to zero.
        Assert.Equal(0L, TestEnvironment.Scalar("SELECT SUM(DebitMinor-CreditMinor) FROM JournalLines WHERE GL='6060'"));
        // A second reversal of the same original is refused, so an entry can be reversed only
        // once.
        Assert.Throws<InvalidOperationException>(() => LedgerMutationService.PostManualJournalReversal(
            new JournalReversalRequest(original, Today, "REV-2", "", "", "", "", lines)));

        // The correction is a new posted entry with the right amount.
        Post(Today, "JE-1002", "Phone bill corrected", ("6060", 108, 0), ("1010", 0, 108));
        // 6060 now holds 180 − 180 + 108 = 108. Cash account 1010 was credited each time, so it
        // reads −108.
        Assert.Equal(108.0, Rows("ChartOfAccountsView.xaml.Q01").Single(r => (string)r[0] == "6060")[4]);
        Assert.Equal(-108.0, Rows("ChartOfAccountsView.xaml.Q01").Single(r => (string)r[0] == "1010")[4]);
    }

    [Fact]
    public void RecurringTemplatePostsItsEntryWhenDue()
    {
        TestEnvironment.Start();
        // The first of the current month, moved back two months, plus 14 days: the fifteenth of
        // month M, two months ago.
        var first = new DateTime(Today.Year, Today.Month, 1).AddMonths(-2).AddDays(14);
        // Posting with the recurring flag saves this entry and also creates a template, whose id
        // comes back in the result.
        var result = Save(first, "JE-1001", "Monthly rent", post: true, recurring: true, ("6180", 1500, 0), ("1010", 0, 1500));
        Assert.NotNull(result.RecurringTemplateId);

        var template = Assert.Single(RecurringJournalService.GetTemplates());
        // A template started on the fifteenth of M is next due at the last day of M+1, not one
        // period after the start date.
        var nextDue = RecurringJournalService.MonthEnd(first.AddMonths(1));
        Assert.Equal(nextDue, template.NextPeriodEnd);
        // Nothing is due as of the start date itself.
        Assert.Empty(RecurringJournalService.GetDue(first));

        // The month-end task window (MonthlyCloseWindow) counts it, then the review window posts it.
        Assert.Equal(1, MonthlyCloseService.GetSummary(nextDue).RecurringJournalCount);
        var due = RecurringJournalService.GetDue(nextDue);
        Assert.Equal(1500m, Assert.Single(due).Debits);
        // PostSelected returns how many entries it posted.
        Assert.Equal(1, RecurringJournalService.PostSelected(due));
        // Once that entry is posted, the summary for the same date has no tasks left.
        Assert.Equal(0, MonthlyCloseService.GetSummary(nextDue).TotalTasks);

        // The generated entry carries the source 'Recurring Journal' and is dated the period end,
        // not the original fifteenth.
        var posted = TestEnvironment.Scalar("SELECT Id FROM JournalEntries WHERE Source='Recurring Journal' AND Date=$d", ("$d", Iso(nextDue)));
        Assert.NotNull(posted);
        // The template copies the 1500 amounts exactly: 150000 minor units on each side.
        Assert.Equal(150000L, TestEnvironment.Scalar("SELECT SUM(DebitMinor) FROM JournalLines WHERE EntryId=$e AND GL='6180'", ("$e", posted)));
        Assert.Equal(150000L, TestEnvironment.Scalar("SELECT SUM(CreditMinor) FROM JournalLines WHERE EntryId=$e AND GL='1010'", ("$e", posted)));
        Assert.Empty(RecurringJournalService.GetDue(nextDue));
        // Posting moves the template forward one month, to the end of the month after nextDue, so
        // it is no longer due at nextDue.
        Assert.Equal(RecurringJournalService.MonthEnd(nextDue.AddMonths(1)), RecurringJournalService.GetTemplates().Single().NextPeriodEnd);

        // A paused template is no longer due.
        RecurringJournalService.SetActive(template.Id, false);
        // Once the template is set inactive, GetDue returns nothing as of today.
        Assert.Empty(RecurringJournalService.GetDue(Today));
    }

    [Fact]
    public void BudgetIsSavedForAYearAndComparedWithActuals()
    {
        TestEnvironment.Start();
        var year = Today.Year;
        var march = new DateTime(year, 3, 10);
        // This 130 March expense is the actual that the March budget of 100 is compared with
        // below.
        Post(march, "JE-1001", "Phone", ("6060", 130, 0), ("1010", 0, 130));

        // BudgetView: rows from Q01 for profit-and-loss accounts, all twelve months saved.
        var accounts = Rows("BudgetView.xaml.Q01").Where(r => AccountClassificationService.IsProfitAndLoss((string)r[2])).ToList();
        Assert.Contains(accounts, r => (string)r[0] == "6060");
        Assert.DoesNotContain(accounts, r => (string)r[0] == "1010");
        // Saves all twelve months for every profit-and-loss account: 100 a month for 6060 and 0
        // for the rest.
        MasterDataMutationService.SaveBudget(year, accounts.SelectMany(r => Enumerable.Range(1, 12)
            .Select(m => new BudgetSaveLine((string)r[0], m, (string)r[0] == "6060" ? 100m : 0m))).ToList());

        // Q02 column 0 is the GL and column 2 the monthly amount; 6060 must have all twelve months
        // at 100.0.
        var saved = Rows("BudgetView.xaml.Q02", ("$y", year)).Where(r => (string)r[0] == "6060").ToList();
        Assert.Equal(12, saved.Count);
        Assert.All(saved, r => Assert.Equal(100.0, r[2]));
        // The previous year has no saved budget, so that query returns no rows.
        Assert.Empty(Rows("BudgetWindow.xaml.Q02", ("$y", year - 1)));

        // ReportsView.ActualVsBudget for March: actual from Q15, budget from Q16.
        var from = new DateTime(year, 3, 1); var to = new DateTime(year, 3, 31);
        var actualRow = Rows("ReportsView.xaml.Q15", ("$g", "6060"), ("$f", Iso(from)), ("$t", Iso(to))).Single();
        // Q15 returns the debit and credit totals as columns 0 and 1. For an expense, SignedAmount
        // gives 130 here from a 130 debit and no credit.
        var actual = AccountClassificationService.SignedAmount("Expense", Convert.ToDecimal(actualRow[0]), Convert.ToDecimal(actualRow[1]));
        // Q16 looks up one month's budget by year, GL and month; March returns 100.
        var budget = Convert.ToDecimal(ViewReadQueryService.Scalar("ReportsView.xaml.Q16", ("$y", year), ("$g", "6060"), ("$m", 3)));
        Assert.Equal(130m, actual);
        Assert.Equal(100m, budget);

        // BudgetView.PriorActuals reads the same month back from the ledger for the next year's budget.
        var prior = Rows("BudgetView.xaml.Q04", ("$g", "6060"), ("$f", Iso(from)), ("$t", Iso(to))).Single();
        // Q04 returns the same March totals as doubles, and debit minus credit gives 130.0.
        Assert.Equal(130.0, (double)prior[0] - (double)prior[1]);

        // A budget save for 1999 is refused.
        Assert.Throws<InvalidOperationException>(() => MasterDataMutationService.SaveBudget(1999, []));
        // Month 13 is outside 1–12 and is refused.
        Assert.Throws<InvalidOperationException>(() => MasterDataMutationService.SaveBudget(year, [new BudgetSaveLine("6060", 13, 5m)]));
        // Both refused saves left the twelve stored 6060 rows in place.
        Assert.Equal(12L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Budgets WHERE FiscalYear=$y AND GL='6060'", ("$y", year)));
    }

    [Fact]
    public void ProfitAndLossAndBalanceSheetComeFromPostedEntries()
    {
        TestEnvironment.Start();
        var monthStart = new DateTime(Today.Year, Today.Month, 1);
        // Posted totals for the asserts: 5000 owner equity, 1000 revenue, 200 COGS and 100
        // expense. Cash ends at 5000 + 1000 − 200 − 100 = 5700.
        Post(monthStart, "JE-1001", "Owner money in", ("1010", 5000, 0), ("3010", 0, 5000));
        Post(monthStart, "JE-1002", "Escort job", ("1010", 1000, 0), ("4010", 0, 1000));
        Post(monthStart, "JE-1003", "Fuel", ("5020", 200, 0), ("1010", 0, 200));
        Post(monthStart, "JE-1004", "Phone", ("6060", 100, 0), ("1010", 0, 100));
        // The 999 draft is left out of every total below; otherwise revenue would read 1999.
        Save(monthStart, "JE-1005", "Draft only", post: false, recurring: false, ("1010", 999, 0), ("4010", 0, 999));

        var pnl = Statement("ReportsView.xaml.Q17", ("$f", Iso(monthStart)), ("$t", Iso(Today)));
        Assert.Equal(1000m, pnl["Revenue"]);
        Assert.Equal(200m, pnl["COGS"]);
        Assert.Equal(100m, pnl["Expense"]);
        // Q02 net income: 1000 − 200 − 100 = 700.
        Assert.Equal(700m, Convert.ToDecimal(ViewReadQueryService.Scalar("ReportsView.xaml.Q02", ("$f", Iso(monthStart)), ("$t", Iso(Today)))));

        var bs = Statement("ReportsView.xaml.Q18", ("$d", Iso(Today)));
        // Year-to-date earnings are also 700, because all of the activity is in the current month
        // of the current year.
        var earnings = Convert.ToDecimal(ViewReadQueryService.Scalar("ReportsView.xaml.Q03", ("$f", Iso(new DateTime(Today.Year, 1, 1))), ("$t", Iso(Today))));
        Assert.Equal(5700m, bs["Asset"]);
        Assert.Equal(5000m, bs["Equity"]);
        Assert.Equal(700m, earnings);
        // Balance sheet equation: 5700 = 0 liability + 5000 equity + 700 earnings. No liability
        // rows exist, so Liability is read with a default of zero.
        Assert.Equal(bs["Asset"], bs.GetValueOrDefault("Liability") + bs["Equity"] + earnings);

        var profitability = ProfitabilityDashboardService.Build(monthStart, Today, ProfitabilityPeriodPreset.CurrentMonth);
        Assert.Equal(1000, profitability.Current.Revenue);
        // Net profit is compared to two decimal places.
        Assert.Equal(700, profitability.Current.NetProfit, 2);
        // Only the Trial Balance and Balance Sheet Equation controls are checked, and both must
        // report PASS.
        Assert.All(AccountingControlService.Run(Today).Where(c => c.Control is "Trial Balance" or "Balance Sheet Equation"), c => Assert.Equal("PASS", c.Status));
    }

    [Fact]
    public void DashboardListsOverdueInvoicesAndBillsDueFromPostedDocuments()
    {
        TestEnvironment.Start();
        MasterDataMutationService.SaveContact(new ContactSaveRequest(null!, "River Farms", "Customer", "", "", "", "Net 15", true, 0, "", "", "", ""));
        MasterDataMutationService.SaveContact(new ContactSaveRequest(null!, "Fuel Depot", "Vendor", "", "", "", "Net 30", true, 0, "", "", "", ""));
        var invoiceDate = Today.AddDays(-30);
        // Dated 30 days ago and due 15 days later, so the invoice is 15 days overdue today. Its
        // one line is 1 × 650.
        SalesMutationService.PostInvoice(new SalesDocumentMutationRequest(null!, "Invoice", "1001", invoiceDate, invoiceDate.AddDays(15), "River Farms",
            "", "", "Net 15", "", "", "", "", null, null, "", "", 0, "", 0,
            [new InvoiceLineRow { LineNo = 1, Description = "Escort", Qty = 1, Rate = 650, RevenueGL = "4010" }], "", ""));
        // Due in 3 days and not yet overdue, the bill still appears in the dashboard's bills-due
        // list.
        PurchasingMutationService.PostVendorBill(new VendorBillMutationRequest(null!, "F-9", Today.AddDays(-10), Today.AddDays(3), "Fuel Depot", "", "Net 30", "",
            [new VendorBillLineRow { LineNo = 1, Description = "Diesel", GL = "6160", Amount = 120 }]));
        // An unposted, unbalanced draft is allowed and must not count as an out-of-balance ledger.
        Save(Today, "JE-1001", "Draft", post: false, recurring: false, ("6060", 100, 0), ("1010", 0, 90));
        var today = Iso(Today);

        // The single overdue row has the invoice number in column 0 and the open 650.0 in column
        // 3.
        var overdue = Assert.Single(Rows("DashboardView.xaml.Q01", ("$today", today)));
        Assert.Equal("1001", overdue[0]);
        Assert.Equal(650.0, overdue[3]);
        // S02 counts the overdue invoices and S03 sums them: one invoice, 650.0. S04 and S05 do
        // the same for bills.
        Assert.Equal(1L, ViewReadQueryService.Scalar("DashboardView.xaml.S02", ("$today", today)));
        Assert.Equal(650.0, ViewReadQueryService.Scalar("DashboardView.xaml.S03", ("$today", today)));

        var bill = Assert.Single(Rows("DashboardView.xaml.Q02", ("$today", today)));
        Assert.Equal("F-9", bill[0]);
        Assert.Equal(1L, ViewReadQueryService.Scalar("DashboardView.xaml.S04", ("$today", today)));
        Assert.Equal(120.0, ViewReadQueryService.Scalar("DashboardView.xaml.S05", ("$today", today)));

        // The cards read the ledger: A/R 1100, A/P 2010 (negated), YTD revenue via CreateDashboardTypeSum.
        Assert.Equal(650.0, ViewReadQueryService.Scalar("DashboardView.xaml.S11", ("$g", "1100")));
        Assert.Equal(-120.0, ViewReadQueryService.Scalar("DashboardView.xaml.S11", ("$g", "2010")));
        // The second argument sets how many type placeholders exist, bound as $t0 and $t1. true
        // requests the credit-normal sign used for revenue.
        using (var revenue = ViewReadQueryService.CreateDashboardTypeSum(true, 2))
        {
            revenue.Parameters.AddWithValue("$start", Today.Year + "-01-01");
            revenue.Parameters.AddWithValue("$t0", "Revenue");
            revenue.Parameters.AddWithValue("$t1", "Other Income");
            // An invoice dated 30 days ago falls in the previous year when today is early in
            // January, and year-to-date revenue is then 0.
            Assert.Equal(invoiceDate.Year == Today.Year ? 650.0 : 0.0, revenue.ExecuteScalar());
        }

        var health = BusinessHealthService.Analyze(true, true, true, true, true, true);
        // The detail text uses the current culture's currency format, so the expected string is
        // built the same way.
        Assert.Contains(health.Issues, i => i.Title == "Customers owe overdue money" && i.Detail.Contains(650.0.ToString("C2")));
        // The unbalanced 100/90 draft does not raise the trial-balance issue.
        Assert.DoesNotContain(health.Issues, i => i.Title == "Trial balance is out of balance");

        // Global search finds the invoice by its number and the journal entry by its memo.
        Assert.Contains(Rows("GlobalSearchWindow.xaml.Q05", ("$q", "%1001%"), ("$hasAmount", 0), ("$amount", 0)), r => (string)r[1] == "1001");
        // Q04 finds the journal entry whose memo contains "Invoice 1001", and column 0 is the
        // matching 1001.
        Assert.Contains(Rows("GlobalSearchWindow.xaml.Q04", ("$q", "%Invoice 1001%")), r => (string)r[0] == "1001");
    }

    [Fact]
    public void ExplainNumberGivesOwnerAndAccountingViewsThatMatchTheDashboard()
    {
        TestEnvironment.Start();
        var jan = new DateTime(Today.Year, 1, 5);
        Post(jan, "JE-1001", "Escort job", ("1010", 800, 0), ("4010", 0, 800));
        Post(jan, "JE-1002", "Tires", ("6020", 300, 0), ("1010", 0, 300));
        // Neither draft counts toward the figures below: the balanced 500 draft touches cash, A/R
        // and revenue, and the unbalanced draft touches expense and cash.
        Save(jan, "JE-1003", "Unposted draft", post: false, recurring: false, ("1010", 400, 0), ("1100", 100, 0), ("4020", 0, 500));
        Save(jan, "JE-1004", "Unbalanced draft", post: false, recurring: false, ("6060", 75, 0), ("1010", 0, 70));

        // Adds one $t placeholder per type and binds the start of the current year. creditNormal
        // chooses the sign, so both revenue and expenses come out positive.
        double Ytd(string[] types, bool creditNormal)
        {
            using var cmd = ViewReadQueryService.CreateDashboardTypeSum(creditNormal, types.Length);
            cmd.Parameters.AddWithValue("$start", Today.Year + "-01-01");
            for (var i = 0; i < types.Length; i++) cmd.Parameters.AddWithValue("$t" + i, types[i]);
            return Convert.ToDouble(cmd.ExecuteScalar());
        }
        var dashboardRevenue = Ytd(["Revenue", "Other Income"], true);
        // Net income is 800 revenue − 300 expense = 500.
        var dashboardNet = dashboardRevenue - Ytd(["COGS", "Expense", "Other Expense"], false);
        Assert.Equal(800.0, dashboardRevenue);

        var revenue = FinancialExplanationService.Revenue();
        // The headline must equal the dashboard figure formatted as currency, so both read the
        // same ledger rows.
        Assert.Equal(dashboardRevenue.ToString("C2"), revenue.Headline);
        Assert.Equal(800.0, Assert.Single(revenue.OwnerLines).Amount);
        Assert.Equal(800.0, revenue.AccountingLines.Sum(x => x.Amount));

        var net = FinancialExplanationService.NetIncome();
        Assert.Equal(dashboardNet.ToString("C2"), net.Headline);
        // Owner lines and accounting lines each add up to the same 500, to two decimals.
        Assert.Equal(500.0, net.OwnerLines.Sum(x => x.Amount), 2);
        Assert.Equal(500.0, net.AccountingLines.Sum(x => x.Amount), 2);

        // Cash and A/R explain the posted ledger, as the Chart of Accounts shows it.
        var cash = FinancialExplanationService.Cash();
        // Cash 1010 holds 800 − 300 = 500; the 400 debit in the draft is ignored.
        Assert.Equal(500.0, Rows("ChartOfAccountsView.xaml.Q01").Single(r => (string)r[0] == "1010")[4]);
        Assert.Equal(500.0.ToString("C2"), cash.Headline);
        Assert.Equal(500.0, cash.AccountingLines.Sum(x => x.Amount));
        // The dashboard cash card (DashboardView: 1010 + 1020 + 1030) counts the same entries.
        var cashCard = new[] { "1010", "1020", "1030" }.Sum(gl => Convert.ToDouble(ViewReadQueryService.Scalar("DashboardView.xaml.S11", ("$g", gl)) ?? 0));
        Assert.Equal(cash.Headline, cashCard.ToString("C2"));
        var ar = FinancialExplanationService.AccountsReceivable();
        // A/R 1100 was touched only by the draft, so both the ledger line and the control
        // difference are zero.
        Assert.Equal(0.0, ar.AccountingLines.Single(x => x.Label == "A/R General Ledger (1100)").Amount);
        Assert.Equal(0.0, ar.AccountingLines.Single(x => x.Label == "Control difference").Amount);
        Assert.NotEmpty(ar.OwnerLines);
    }

    [Fact]
    public void ClosedMonthRefusesPostingUntilReopened()
    {
        TestEnvironment.Start();
        // The recovery credential is set before any close; the close below writes a backup file
        // and returns its path.
        BackupRecoveryCredentialService.SetCredential("blue harbour lantern");
        var monthEnd = MonthlyCloseService.PriorMonthEnd(Today);
        // monthStart and monthEnd bound the month that is closed and later reopened.
        var monthStart = new DateTime(monthEnd.Year, monthEnd.Month, 1);
        Post(monthStart.AddDays(4), "JE-1001", "Sale", ("1010", 400, 0), ("4010", 0, 400));

        // Open bank registers must be reconciled through the month first.
        var notReady = Assert.Throws<InvalidOperationException>(() => AccountingControlService.CloseMonth(monthEnd));
        Assert.Contains("Reconciliation", notReady.Message);
        ReconcileAllThrough(monthStart, monthEnd);

        var closed = AccountingControlService.CloseMonth(monthEnd, "Test close");
        Assert.True(File.Exists(closed.BackupPath));
        // Any date inside a closed month counts as closed; the fifth and the tenth are both used
        // here.
        Assert.True(AccountingPeriodService.IsClosed(monthStart.AddDays(9)));
        Assert.Equal("Closed", AccountingControlService.PeriodHistory().Single().Status);

        // A post dated inside the closed month is refused with an "is closed" message, and nothing
        // is written.
        var refused = Assert.Throws<InvalidOperationException>(() => Post(monthStart.AddDays(9), "JE-1002", "Late", ("6060", 50, 0), ("1010", 0, 50)));
        Assert.Contains("is closed", refused.Message);
        // Closing a later month while this one is the latest closed is refused.
        Assert.Throws<InvalidOperationException>(() => AccountingControlService.CloseMonth(monthEnd.AddMonths(2)));
        // Today's month is still open, so posting there succeeds.
        Post(Today, "JE-1002", "Current month", ("6060", 50, 0), ("1010", 0, 50));

        // ReopenLatest returns the end date of the month it reopened.
        Assert.Equal(monthEnd, AccountingControlService.ReopenLatest("Fix a late bill"));
        Assert.False(AccountingPeriodService.IsClosed(monthEnd));
        Post(monthStart.AddDays(9), "JE-1003", "Late", ("6060", 50, 0), ("1010", 0, 50));
        // After reopening, the same month is once more the next one to close.
        Assert.Equal(monthEnd, AccountingPeriodService.NextSequentialCloseMonth());
    }

    [Fact]
    public void YearEndCloseMovesNetIncomeToRetainedEarnings()
    {
        TestEnvironment.Start();
        BackupRecoveryCredentialService.SetCredential("blue harbour lantern");
        ManagementPinService.SetPin("4826");
        // fiscalEnd is the last completed fiscal year end, and lastMonth is the first day of that
        // year's final month.
        var fiscalEnd = YearEndCloseService.LatestCompletedFiscalYearEnd(Today);
        var lastMonth = new DateTime(fiscalEnd.Year, fiscalEnd.Month, 1);
        // With the business starting in that final month, closing this one month is enough for
        // Evaluate to report Ready below.
        SettingsService.Set("BusinessStartDate", Iso(lastMonth));
        Post(lastMonth.AddDays(2), "JE-1001", "Escort job", ("1010", 2000, 0), ("4010", 0, 2000));
        Post(lastMonth.AddDays(3), "JE-1002", "Repairs", ("6010", 750, 0), ("1010", 0, 750));

        // Not ready yet: the registers are unreconciled and the month is still open.
        Assert.False(YearEndCloseService.Evaluate(fiscalEnd).Ready);
        ReconcileAllThrough(lastMonth, fiscalEnd);
        AccountingControlService.CloseMonth(fiscalEnd);
        var readiness = YearEndCloseService.Evaluate(fiscalEnd);
        Assert.True(readiness.Ready, readiness.Message);
        // Net income is 2000 revenue − 750 repairs = 1250.
        Assert.Equal(1250m, readiness.NetIncome);

        var result = YearEndCloseService.CloseFiscalYear(fiscalEnd, "Year end");
        Assert.Equal(1250m, result.NetIncome);
        // The closing entry credits retained earnings 3100 with 1250, stored as 125000 minor
        // units.
        Assert.Equal(125000L, TestEnvironment.Scalar("SELECT CreditMinor FROM JournalLines WHERE EntryId=$e AND GL='3100'", ("$e", result.CloseEntryId)));
        // After the close, revenue and expense lines net to zero across the whole ledger.
        Assert.Equal(0L, TestEnvironment.Scalar("SELECT SUM(l.CreditMinor-l.DebitMinor) FROM JournalLines l JOIN Accounts a ON a.Number=l.GL WHERE a.Type IN ('Revenue','Expense')"));
        Assert.True(YearEndCloseService.IsClosed(fiscalEnd));

        // The income statement for the closed year still shows its results, and the next year's balance sheet
        // carries them in retained earnings with nothing left unclosed.
        var pnl = Statement("ReportsView.xaml.Q17", ("$f", Iso(lastMonth)), ("$t", Iso(fiscalEnd)));
        // The income statement for the closed year still shows 2000 revenue, even though the
        // closing entry has zeroed the accounts.
        Assert.Equal(2000m, pnl["Revenue"]);
        // Read the day after the year end, 3100 shows the 1250 as equity through the Equity sign
        // rule.
        var bs = Rows("ReportsView.xaml.Q18", ("$d", Iso(fiscalEnd.AddDays(1)))).Single(r => (string)r[0] == "3100");
        Assert.Equal(1250m, AccountClassificationService.SignedAmount("Equity", Convert.ToDecimal(bs[3]), Convert.ToDecimal(bs[4])));
        // Q04 as of the year end returns 0: no profit-and-loss balance is left unclosed.
        Assert.Equal(0m, Convert.ToDecimal(ViewReadQueryService.Scalar("ReportsView.xaml.Q04", ("$t", Iso(fiscalEnd)))));
        // A fiscal year that is already closed cannot be closed again.
        Assert.Throws<InvalidOperationException>(() => YearEndCloseService.CloseFiscalYear(fiscalEnd));

        // A month inside the closed year stays locked until the year itself is reopened, which reverses the close.
        Assert.Throws<InvalidOperationException>(() => AccountingControlService.ReopenLatest());
        Assert.Equal(fiscalEnd, YearEndCloseService.ReopenLatest("Audit adjustment"));
        Assert.False(YearEndCloseService.IsClosed(fiscalEnd));
        // Reopening the year reverses the close, so 3100 nets back to zero.
        Assert.Equal(0L, TestEnvironment.Scalar("SELECT SUM(CreditMinor-DebitMinor) FROM JournalLines WHERE GL='3100'"));
    }

    [Fact]
    public void AuditIntegrityPassesOnUntouchedDataAndFailsAfterARowIsChanged()
    {
        TestEnvironment.Start();
        Post(Today, "JE-1001", "Audited", ("6060", 10, 0), ("1010", 0, 10));
        // The chain validates on untouched data; the null second argument is passed as the window
        // does, and error carries the failure text.
        using (var c = Database.Open())
            Assert.True(AuditIntegrityService.ValidateChain(c, null, out var error), error);

        // Edits the newest General Journal audit row directly, skipping the services, so its
        // stored hash no longer matches its content.
        Database.Scalar("UPDATE AuditEvents SET Details='Debits $1.00' WHERE rowid=(SELECT MAX(rowid) FROM AuditEvents WHERE Area='General Journal')");
        using (var c = Database.Open())
        {
            Assert.False(AuditIntegrityService.ValidateChain(c, null, out var error));
            // Validation fails with this exact message. Calling Database.Initialize then throws on
            // the changed chain instead of hashing it again.
            Assert.Equal("EventHash mismatch.", error);
        }
        // The next start refuses the changed chain instead of hashing it again.
        Assert.Contains("audit-chain integrity failure", Assert.Throws<InvalidOperationException>(Database.Initialize).Message);
    }
}
