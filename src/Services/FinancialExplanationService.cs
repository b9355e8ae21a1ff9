/*
 * Builds the plain-language explanations behind the headline figures: cash, accounts receivable,
 * accounts payable, year-to-date revenue and year-to-date net income. Each public method queries
 * the ledger or the subledgers through short-lived connections. It returns a FinancialExplanation
 * that pairs an owner-facing list of lines with an accounting list. Ledger amounts come from
 * journal lines in entries with Posted or Reversed status, stored in minor units and divided by
 * 100.0. The receivable and payable explanations set the control-account balance beside the
 * open-document subledger, and the subledger queries choose between minor-unit columns and plain
 * amount columns according to the schema.
 */
using System.Globalization;
using System.Data.Common;
using IxvoLor.App.Data;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public static class FinancialExplanationService
{
    public static FinancialExplanation Cash()
    {
        // Each listed account is reported debit-normal, as debits minus credits. An account number
        // missing from Accounts yields no line.
        var lines = AccountBalances(new[] { "1010", "1020", "1030" }, debitNormal: true);
        var total = lines.Sum(x => x.Amount);
        // Balances within half a cent of zero are left out of the count used for the wording. With
        // balances of 1,200.00, 0.00 and 0.003 the count is 1 and the singular sentence is chosen,
        // although the total still includes every line.
        var visibleCount = lines.Count(x => Math.Abs(x.Amount) > .004);
        var body = visibleCount == 1
            ? "This is the money currently recorded in your active IxvoLor cash and bank account."
            : $"This is the money currently recorded across {visibleCount} IxvoLor cash and bank accounts.";

        // The same balance list fills both the owner view and the accounting view.
        return new FinancialExplanation(
            "Explain Cash",
            total.ToString("C2"),
            body,
            "Where your cash is",
            lines,
            lines,
            "The Home cash number is calculated directly from the General Ledger. IxvoLor does not maintain a separate dashboard balance.");
    }

    public static FinancialExplanation AccountsReceivable()
    {
        // The control balance is raw debits minus credits, which is positive when customers owe
        // money.
        var controlBalance = RawGl("1100");
        var openInvoices = OpenInvoiceTotal();
        var customerRows = OpenInvoicesByCustomer();
        // The third line is the control balance minus the subledger total. A control balance of
        // 5,000.00 against open invoices of 4,800.00 shows 200.00.
        var ledger = new List<ExplanationLine>
        {
            new("A/R General Ledger (1100)", controlBalance, "The posted Accounts Receivable control-account balance."),
            new("Open invoice subledger", openInvoices, "Posted customer invoices less payment applications."),
            new("Control difference", controlBalance - openInvoices, "Normally $0.00. A non-zero amount should be reviewed in Accounting Controls.")
        };

        // The sentence chosen depends on whether any customer row survived the near-zero filter.
        // The amount quoted is the control balance, not the sum of the listed rows, which are
        // capped at 25.
        var body = customerRows.Count == 0
            ? "Customers do not currently owe the business on posted invoices."
            : $"Customers still owe {controlBalance:C2} on posted invoices. The largest open customer balances are shown below.";

        return new FinancialExplanation(
            "Explain Accounts Receivable",
            controlBalance.ToString("C2"),
            body,
            "Who owes you money",
            customerRows.Count == 0 ? new[] { new ExplanationLine("No open customer balances", 0, "All posted customer invoices are paid or otherwise cleared.") } : customerRows,
            ledger,
            "Home uses the General Ledger control balance. Sales / A/R is where you work the underlying invoices and customer payments.");
    }

    public static FinancialExplanation AccountsPayable()
    {
        // Payables carry credit balances, so the raw debit-minus-credit figure is negated. Credits
        // of 5,000.00 and debits of 3,000.00 give -2,000.00 raw, shown as 2,000.00 owed.
        var controlBalance = -RawGl("2010");
        var openBills = OpenBillTotal();
        var vendorRows = OpenBillsByVendor();
        var ledger = new List<ExplanationLine>
        {
            new("A/P General Ledger (2010)", controlBalance, "The liability-normal Accounts Payable control-account balance."),
            new("Open vendor-bill subledger", openBills, "Posted vendor bills less posted payment applications."),
            new("Control difference", controlBalance - openBills, "Normally $0.00. A non-zero amount should be reviewed in Accounting Controls.")
        };

        var body = vendorRows.Count == 0
            ? "The business does not currently owe vendors on posted bills."
            : $"The business still owes {controlBalance:C2} on posted vendor bills. The largest open vendor balances are shown below.";

        return new FinancialExplanation(
            "Explain Accounts Payable",
            controlBalance.ToString("C2"),
            body,
            "Who you still owe",
            vendorRows.Count == 0 ? new[] { new ExplanationLine("No open vendor balances", 0, "All posted vendor bills are paid or otherwise cleared.") } : vendorRows,
            ledger,
            "Home uses the General Ledger liability balance. Purchases / A/P is where you work the underlying bills and vendor payments.");
    }

    public static FinancialExplanation Revenue()
    {
        // Income accounts are credit-normal, so credits minus debits makes earned income positive.
        // Only entries dated on or after January 1 of the current year are included.
        var lines = TypeTotals(StartOfYear(), new[] { "Revenue", "Other Income" }, true);
        var total = lines.Sum(x => x.Amount);

        // Only an exact zero total selects the no-revenue sentence. The per-account lines have
        // already dropped accounts within half a cent of zero.
        var body = total == 0
            ? $"No posted revenue has been recorded since January 1, {DateTime.Today.Year}."
            : $"IxvoLor has recorded {total:C2} of posted income since January 1, {DateTime.Today.Year}.";

        // With no income activity, the owner view gets a single placeholder line while the
        // accounting view stays empty.
        return new FinancialExplanation(
            "Explain YTD Revenue",
            total.ToString("C2"),
            body,
            "Where revenue came from",
            lines.Count == 0 ? new[] { new ExplanationLine("No year-to-date revenue", 0, "No posted Revenue or Other Income activity exists for the current year.") } : lines,
            lines,
            "Each amount comes from posted General Ledger activity. Draft transactions are not included in YTD Revenue.");
    }

    public static FinancialExplanation NetIncome()
    {
        var start = StartOfYear();
        // Each category is queried on its own. Cost categories use debits minus credits, so they
        // come back positive before being subtracted. For example, revenue 10,000, other income
        // 500, COGS 3,000, expenses 4,000 and other expenses 0 give net 3,500.
        var revenue = TypeTotalAmount(start, new[] { "Revenue" }, true);
        var otherIncome = TypeTotalAmount(start, new[] { "Other Income" }, true);
        var cogs = TypeTotalAmount(start, new[] { "COGS" }, false);
        var expense = TypeTotalAmount(start, new[] { "Expense" }, false);
        var otherExpense = TypeTotalAmount(start, new[] { "Other Expense" }, false);
        var net = revenue + otherIncome - cogs - expense - otherExpense;

        // Cost drivers are negated so that the lines add up to net. Rows near zero are dropped,
        // except Revenue and Operating expenses, which are always kept. In the example above,
        // Other expenses is removed.
        var drivers = new List<ExplanationLine>
        {
            new("Revenue", revenue, "Sales and operating income recorded this year."),
            new("Other income", otherIncome, "Other posted income recorded this year."),
            new("Direct costs / COGS", -cogs, "Costs directly tied to goods or services sold."),
            new("Operating expenses", -expense, "Normal operating expenses for the business."),
            new("Other expenses", -otherExpense, "Other posted expenses outside normal operations.")
        }.Where(x => Math.Abs(x.Amount) > .004 || x.Label == "Revenue" || x.Label == "Operating expenses").ToList();

        var income = TypeTotals(start, new[] { "Revenue", "Other Income" }, true);
        // The per-account detail queries the same categories again and flips cost amounts
        // negative, so it uses the same signs as the drivers.
        var expenses = TypeTotals(start, new[] { "COGS", "Expense", "Other Expense" }, false)
            .Select(x => new ExplanationLine(x.Label, -x.Amount, x.Detail)).ToList();
        var detail = income.Concat(expenses).ToList();
        // A zero net takes the earnings sentence. A loss is quoted as a positive amount.
        var body = net >= 0
            ? $"The business has earned {net:C2} after posted direct costs and expenses so far this year."
            : $"The business has a year-to-date loss of {Math.Abs(net):C2} after posted direct costs and expenses.";

        return new FinancialExplanation(
            "Explain YTD Net Income",
            net.ToString("C2"),
            body,
            "How profit is calculated",
            drivers,
            detail,
            "Positive lines increase profit; negative lines reduce profit. This is calculated from posted General Ledger activity, not a separate dashboard ledger.");
    }

    /// <summary>
    /// The start date is formatted as yyyy-MM-dd with the invariant culture. TypeTotals compares it
    /// with entry dates as text, which orders correctly when those dates are stored in the same
    /// form.
    /// </summary>
    private static string StartOfYear() => new DateTime(DateTime.Today.Year, 1, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static double OpenInvoiceTotal()
    {
        using var con = Database.Open();
        // Exact mode needs the minor-unit column on both invoices and payment applications. In
        // that mode the open amount is summed in cents and divided by 100.0 once.
        var exact = SalesArMoneyCompatibility.UsesExactMinorUnits(con, "Invoices", "AmountMinor")
            && SalesArMoneyCompatibility.UsesExactMinorUnits(con, "PaymentApplications", "AmountMinor");
        // On the other path, each table gets its own dollar expression from
        // SalesArMoneyCompatibility.Dollars. The expression depends on whether that table alone
        // has the minor-unit column, and on its alias.
        var invoiceAmount = SalesArMoneyCompatibility.Dollars(
            SalesArMoneyCompatibility.UsesExactMinorUnits(con, "Invoices", "AmountMinor"), "Amount", "AmountMinor", "i");
        var applicationAmount = SalesArMoneyCompatibility.Dollars(
            SalesArMoneyCompatibility.UsesExactMinorUnits(con, "PaymentApplications", "AmountMinor"), "Amount", "AmountMinor", "pa");
        // An invoice's open amount is its amount less all applications against it. An invoice with
        // no applications counts its full amount.
        var openAmount = exact
            ? "(i.AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0))"
            : $"({invoiceAmount}-COALESCE((SELECT SUM({applicationAmount}) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0))";
        using var cmd = con.CreateCommand();
        // Only posted invoices count. A null or empty DocumentType is treated as Invoice, an empty
        // PostedEntryId leaves the row out, and Void or Reversed status is excluded.
        cmd.CommandText = @"
SELECT " + (exact ? "COALESCE(SUM(" + openAmount + "),0)/100.0" : "COALESCE(SUM(" + openAmount + "),0)") + @"
FROM Invoices i
WHERE COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
  AND COALESCE(i.PostedEntryId,'')<>''
  AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')";
        return Convert.ToDouble(cmd.ExecuteScalar() ?? 0d);
    }

    private static List<ExplanationLine> OpenInvoicesByCustomer()
    {
        using var con = Database.Open();
        // Uses the same exact-or-fallback open-amount expression as OpenInvoiceTotal, here grouped
        // by customer.
        var exact = SalesArMoneyCompatibility.UsesExactMinorUnits(con, "Invoices", "AmountMinor")
            && SalesArMoneyCompatibility.UsesExactMinorUnits(con, "PaymentApplications", "AmountMinor");
        var invoiceAmount = SalesArMoneyCompatibility.Dollars(
            SalesArMoneyCompatibility.UsesExactMinorUnits(con, "Invoices", "AmountMinor"), "Amount", "AmountMinor", "i");
        var applicationAmount = SalesArMoneyCompatibility.Dollars(
            SalesArMoneyCompatibility.UsesExactMinorUnits(con, "PaymentApplications", "AmountMinor"), "Amount", "AmountMinor", "pa");
        var openAmount = exact
            ? "(i.AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0))"
            : $"({invoiceAmount}-COALESCE((SELECT SUM({applicationAmount}) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0))";
        using var cmd = con.CreateCommand();
        // Customers whose open total is within half a cent of zero are removed. The rest are
        // sorted largest first, ties are broken by name without regard to case, and at most 25
        // rows are returned. Blank due dates become NULL, so MIN finds the earliest real due date.
        cmd.CommandText = @"
SELECT i.Customer,
       " + (exact ? "COALESCE(SUM(" + openAmount + "),0)/100.0" : "COALESCE(SUM(" + openAmount + "),0)") + @" AS OpenAmount,
       COUNT(*) AS InvoiceCount,
       MIN(NULLIF(i.DueDate,'')) AS OldestDue
FROM Invoices i
WHERE COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
  AND COALESCE(i.PostedEntryId,'')<>''
  AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
GROUP BY i.Customer
HAVING ABS(OpenAmount) > 0.004
ORDER BY OpenAmount DESC, i.Customer COLLATE NOCASE
LIMIT 25";
        var rows = new List<ExplanationLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A null or blank customer is shown with a placeholder name, not an empty label.
            var name = r.IsDBNull(0) || string.IsNullOrWhiteSpace(r.GetString(0)) ? "Unspecified customer" : r.GetString(0);
            var amount = Convert.ToDouble(r.GetValue(1));
            var count = Convert.ToInt32(r.GetValue(2));
            var oldestDue = r.IsDBNull(3) ? "" : r.GetString(3);
            var detail = count == 1 ? "1 open posted invoice" : $"{count} open posted invoices";
            // The oldest due date is added to the detail only when one exists.
            if (!string.IsNullOrWhiteSpace(oldestDue)) detail += " · oldest due " + FriendlyDate(oldestDue);
            rows.Add(new ExplanationLine(name, amount, detail));
        }
        return rows;
    }

    private static double OpenBillTotal()
    {
        using var con = Database.Open();
        // Makes the same exact-or-fallback choice as for receivables, based on the vendor bill and
        // vendor payment application tables.
        var exact = ApMoneyCompatibility.UsesExactMinorUnits(con, "VendorBills", "AmountMinor")
            && ApMoneyCompatibility.UsesExactMinorUnits(con, "VendorPaymentApplications", "AmountMinor");
        using var cmd = con.CreateCommand();
        // A payment application reduces a bill only when its payment is Posted or has no status.
        // Bills with no posted entry, or with Void, Reversed, Voided or Corrected status, are left
        // out. In exact mode, cents are summed and divided by 100.0 once.
        cmd.CommandText = exact
            ? @"
SELECT COALESCE(SUM(b.AmountMinor-COALESCE((SELECT SUM(a.AmountMinor) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0)),0)/100.0
FROM VendorBills b
WHERE COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Void','Reversed','Voided','Corrected')"
            : @"
SELECT COALESCE(SUM(b.Amount-COALESCE((SELECT SUM(a.Amount) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0)),0)
FROM VendorBills b
WHERE COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Void','Reversed','Voided','Corrected')";
        return Convert.ToDouble(cmd.ExecuteScalar() ?? 0d);
    }

    private static List<ExplanationLine> OpenBillsByVendor()
    {
        using var con = Database.Open();
        var exact = ApMoneyCompatibility.UsesExactMinorUnits(con, "VendorBills", "AmountMinor")
            && ApMoneyCompatibility.UsesExactMinorUnits(con, "VendorPaymentApplications", "AmountMinor");
        using var cmd = con.CreateCommand();
        var openAmount = exact
            ? "COALESCE(SUM(b.AmountMinor-COALESCE((SELECT SUM(a.AmountMinor) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0)),0)/100.0"
            : "COALESCE(SUM(b.Amount-COALESCE((SELECT SUM(a.Amount) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0)),0)";
        // Follows the same pattern as OpenInvoicesByCustomer: near-zero vendors are dropped, the
        // largest come first, at most 25 rows are returned, and each row carries the earliest
        // non-blank due date.
        cmd.CommandText = @"
SELECT b.Vendor,
       " + openAmount + @" AS OpenAmount,
       COUNT(*) AS BillCount,
       MIN(NULLIF(b.DueDate,'')) AS OldestDue
FROM VendorBills b
WHERE COALESCE(b.PostedEntryId,'')<>''
  AND COALESCE(b.Status,'') NOT IN ('Void','Reversed','Voided','Corrected')
GROUP BY b.Vendor
HAVING ABS(OpenAmount) > 0.004
ORDER BY OpenAmount DESC, b.Vendor COLLATE NOCASE
LIMIT 25";
        var rows = new List<ExplanationLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var name = r.IsDBNull(0) || string.IsNullOrWhiteSpace(r.GetString(0)) ? "Unspecified vendor" : r.GetString(0);
            var amount = Convert.ToDouble(r.GetValue(1));
            var count = Convert.ToInt32(r.GetValue(2));
            var oldestDue = r.IsDBNull(3) ? "" : r.GetString(3);
            var detail = count == 1 ? "1 open posted bill" : $"{count} open posted bills";
            if (!string.IsNullOrWhiteSpace(oldestDue)) detail += " · oldest due " + FriendlyDate(oldestDue);
            rows.Add(new ExplanationLine(name, amount, detail));
        }
        return rows;
    }

    private static string FriendlyDate(string value)
    {
        // Text that does not parse is returned unchanged. Otherwise it is shown in the MMM d, yyyy
        // form.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return value;
        return d.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }

    private static List<ExplanationLine> AccountBalances(IEnumerable<string> gls, bool debitNormal)
    {
        var rows = new List<ExplanationLine>();
        using var con = Database.Open();
        foreach (var gl in gls)
        {
            using var cmd = con.CreateCommand();
            // The LEFT JOIN keeps an existing account with no posted lines, giving 0 debits and
            // credits instead of no row. Only entries with Posted or Reversed status are counted.
            cmd.CommandText = @"SELECT COALESCE(a.Name,''),COALESCE(SUM(l.DebitMinor),0)/100.0,COALESCE(SUM(l.CreditMinor),0)/100.0
FROM Accounts a LEFT JOIN JournalLines l ON l.GL=a.Number AND l.EntryId IN (SELECT Id FROM JournalEntries WHERE Status IN ('Posted','Reversed')) WHERE a.Number=$g GROUP BY a.Name";
            cmd.Parameters.AddWithValue("$g", gl);
            using var r = cmd.ExecuteReader();
            // An account number with no Accounts row produces no line rather than a zero line.
            if (!r.Read()) continue;
            var debit = Convert.ToDouble(r.GetValue(1));
            var credit = Convert.ToDouble(r.GetValue(2));
            // debitNormal picks the sign. Debits of 800.00 and credits of 300.00 give 500.00 when
            // it is true and -500.00 when it is false.
            rows.Add(new ExplanationLine(gl + " — " + r.GetString(0), debitNormal ? debit - credit : credit - debit, "General Ledger balance."));
        }
        return rows;
    }

    private static List<ExplanationLine> TypeTotals(string start, string[] types, bool creditNormal)
    {
        using var con = Database.Open();
        using var cmd = con.CreateCommand();
        // One parameter per requested type ($t0, $t1, …) is placed in the IN list, and the type
        // names themselves are bound as values.
        var names = string.Join(",", types.Select((_, i) => "$t" + i));
        cmd.CommandText = @"SELECT a.Number,a.Name,COALESCE(SUM(l.DebitMinor),0)/100.0,COALESCE(SUM(l.CreditMinor),0)/100.0
FROM JournalLines l JOIN JournalEntries e ON e.Id=l.EntryId JOIN Accounts a ON a.Number=l.GL
WHERE e.Status IN ('Posted','Reversed') AND e.Date >= $start AND a.Type IN (" + names + @")
GROUP BY a.Number,a.Name ORDER BY CAST(a.Number AS INTEGER),a.Number";
        cmd.Parameters.AddWithValue("$start", start);
        for (int i = 0; i < types.Length; i++) cmd.Parameters.AddWithValue("$t" + i, types[i]);
        var rows = new List<ExplanationLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var debit = Convert.ToDouble(r.GetValue(2));
            var credit = Convert.ToDouble(r.GetValue(3));
            // creditNormal selects credits minus debits, otherwise debits minus credits. Accounts
            // within half a cent of zero are omitted, so later sums only cover the lines that are
            // kept.
            var value = creditNormal ? credit - debit : debit - credit;
            if (Math.Abs(value) > .004) rows.Add(new ExplanationLine(r.GetString(0) + " — " + r.GetString(1), value, "Year-to-date posted General Ledger activity."));
        }
        return rows;
    }

    /// <summary>
    /// Sums the filtered per-account lines, so near-zero accounts that were dropped add nothing.
    /// </summary>
    private static double TypeTotalAmount(string start, string[] types, bool creditNormal)
        => TypeTotals(start, types, creditNormal).Sum(x => x.Amount);

    /// <summary>
    /// Returns raw debits minus credits for one account over Posted or Reversed entries, with no
    /// matching lines giving 0. Callers apply whatever sign they need.
    /// </summary>
    private static double RawGl(string gl)
        => Convert.ToDouble(Database.Scalar(@"SELECT COALESCE(SUM(DebitMinor-CreditMinor),0)/100.0 FROM JournalLines WHERE GL=$g AND EntryId IN (SELECT Id FROM JournalEntries WHERE Status IN ('Posted','Reversed'))", ("$g", gl)) ?? 0d);
}
