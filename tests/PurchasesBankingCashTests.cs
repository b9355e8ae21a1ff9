/*
 * Exercises purchases, vendor payments, bill corrections, recurring bills, banking register
 * entries, statement import, reconciliation, items, cash sales and inventory through the same
 * service calls and view queries the screens use, then checks the results in the database. Each
 * test starts from TestEnvironment.Start, builds requests with the helpers at the top (one fixed
 * vendor, today's date and paying GL 1010 by default), and reads results back through named view
 * queries or raw SQL. Money is checked in cents through Net, which covers one entry on one GL, and
 * Balance, which covers all entries on one GL; both compute debits minus credits, so credits come
 * out negative.
 */
using System.IO.Compression;
using System.Security;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>
/// Jobs 8, 11, 12, 13: purchases / A/P, banking and reconciliation, cash sales, products /
/// services / inventory.
/// </summary>
public class PurchasesBankingCashTests
{
    /// <summary>
    /// Bill, Payment and OpenBills all use this name, so every bill and payment the helpers make
    /// belongs to the vendor that AddVendor saves.
    /// </summary>
    private const string Vendor = "Acme Supply";

    // ---------- helpers: the calls the screens make ----------

    /// <summary>Saves a vendor as ContactEditorWindow does when opened from Purchases (area "AP").</summary>
    private static void AddVendor(string name = Vendor)
        => MasterDataMutationService.SaveContact(new ContactSaveRequest(null!, name, "Vendor", "", "", "", "Net 30", false, 0), "AP");

    /// <summary>
    /// Lines built here set no job and no inventory mode, so they are plain expense lines.
    /// </summary>
    private static VendorBillLineRow Line(int no, string description, string gl, double amount)
        => new() { LineNo = no, Description = description, GL = gl, Amount = amount };

    /// <summary>The request VendorBillEditorWindow.BuildMutationRequest makes for a new bill.</summary>
    private static VendorBillMutationRequest Bill(string billNo, params VendorBillLineRow[] lines)
        => new(null!, billNo, DateTime.Today, DateTime.Today.AddDays(30), Vendor, "", "Net 30", "", lines);

    /// <summary>
    /// Payments default to method Check, paid from 1010; each tuple becomes one application of an
    /// amount to a bill id, and tests change Method or PaidFromGL with a with-expression.
    /// </summary>
    private static VendorPaymentMutationRequest Payment(string paymentNo, string check, params (string BillId, double Amount)[] applications)
        => new(paymentNo, DateTime.Today, Vendor, "Check", check, "1010",
            applications.Select(x => new VendorPaymentApplicationMutation(x.BillId, x.Amount)).ToList());

    /// <summary>Open bills and balances as PayVendorBillsWindow.LoadVendor reads them for the vendor.</summary>
    private static Dictionary<string, double> OpenBills()
    {
        // The query filters by the vendor name bound to $v.
        using var q = ViewReadQueryService.Create("PayVendorBillsWindow.xaml.Q02");
        q.Parameters.AddWithValue("$v", Vendor);
        using var r = q.ExecuteReader();
        // Rows are keyed by column 0, the bill id, and hold column 5 minus column 6 rounded to
        // cents, for example 150.25 − 60.00 = 90.25; a fully paid bill yields no row, which is why
        // OpenBills is asserted empty after full payment.
        var rows = new Dictionary<string, double>();
        while (r.Read()) rows[r.GetString(0)] = Math.Round(r.GetDouble(5) - r.GetDouble(6), 2);
        return rows;
    }

    private static object? Scalar(string sql, params (string, object?)[] args) => TestEnvironment.Scalar(sql, args);

    /// <summary>Net debit (debits - credits) in cents that one journal entry puts on one GL.</summary>
    private static long Net(string entryId, string gl)
        => Convert.ToInt64(Scalar("SELECT COALESCE(SUM(DebitMinor-CreditMinor),0) FROM JournalLines WHERE EntryId=$e AND GL=$g", ("$e", entryId), ("$g", gl)));

    /// <summary>Net debit in cents on one GL over all posted and reversing entries.</summary>
    private static long Balance(string gl)
        => Convert.ToInt64(Scalar("SELECT COALESCE(SUM(DebitMinor-CreditMinor),0) FROM JournalLines WHERE GL=$g", ("$g", gl)));

    /// <summary>
    /// The bank side is always GL 1010 and the offset GL takes the other side; one of deposit or
    /// payment carries the amount and the other is zero.
    /// </summary>
    private static BankingTransactionRequest Register(double deposit, double payment, string offset, string method = "ACH", string reference = "", string payee = "")
        => new(DateTime.Today, reference, payee, "", "", "1010", offset, deposit, payment, false, "", method);

    /// <summary>Saves a product as ProductsServicesView.Save_Click builds it.</summary>
    private static string AddProduct(string code, double rate, double cost, double qty, bool taxable = true)
        => MasterDataMutationService.SaveServiceItem(new ServiceItemSaveRequest(null!, code, "Widget " + code, "Each", rate, "4080", "",
            "Inventory", true, cost, "1220", "5000", qty, 2, taxable));

    /// <summary>Saves a service item as ServiceItemsView.Save_Click builds it.</summary>
    private static string AddService(string code, double rate)
        => MasterDataMutationService.SaveServiceItem(new ServiceItemSaveRequest(null!, code, "Service " + code, "Hour", rate, "4020", "",
            "Service", false, 0, "1220", "5000", 0, 0, false));

    /// <summary>A cash-sale line as CashSalesView.AddItem_Click copies it from the saved item (query Q04).</summary>
    private static CashSaleLineRow SaleLine(string code, double qty)
    {
        // Q04 takes no parameters and returns every item offered for sale.
        using var q = ViewReadQueryService.Create("CashSalesView.xaml.Q04");
        using var r = q.ExecuteReader();
        // Column 1 is compared with == so the match is ordinal and case-sensitive; the first
        // matching row supplies rate, cost, GLs and the tracking and taxable flags.
        while (r.Read())
            if (r.GetString(1) == code)
                return new CashSaleLineRow
                {
                    ItemCode = code, Description = r.GetString(2), Unit = r.GetString(3), Qty = qty, Rate = r.GetDouble(4),
                    CostEach = r.GetDouble(5), RevenueGL = r.GetString(6), InventoryGL = r.GetString(7), CogsGL = r.GetString(8),
                    TrackInventory = r.GetInt32(10) == 1, Taxable = r.GetInt32(11) == 1
                };
        // An item that Q04 does not return cannot be turned into a sale line.
        throw new InvalidOperationException("Item " + code + " is not offered for sale.");
    }

    /// <summary>
    /// The stored quantity is read raw from ServiceItems, bypassing any view query.
    /// </summary>
    private static double OnHand(string code) => Convert.ToDouble(Scalar("SELECT QtyOnHand FROM ServiceItems WHERE Code=$c", ("$c", code)));

    /// <summary>Writes a one-sheet workbook in the IxvoLor bank template layout (inline strings).</summary>
    private static string Workbook(string name, params string[][] rows)
    {
        // The file is written under the test root, so each test's workbooks live with its own
        // environment.
        var path = Path.Combine(TestEnvironment.Root, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Only the sheet part is written, with no workbook part or content types, and the import
        // tests still expect Preview to read it.
        using var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (var r = 0; r < rows.Length; r++)
        {
            // Spreadsheet rows are 1-based, so array row 0 becomes row 1.
            writer.Write($"<row r=\"{r + 1}\">");
            // Column letters come from 'A' + c, which covers columns A to Z; empty strings write
            // no cell at all, so a blank Withdrawal or Deposit is simply a missing cell.
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c].Length > 0)
                    writer.Write($"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(rows[r][c])}</t></is></c>");
            writer.Write("</row>");
        }
        writer.Write("</sheetData></worksheet>");
        // The using declarations dispose the writer before the zip, so the sheet entry is flushed
        // before the archive is closed.
        return path;
    }

    /// <summary>
    /// These five headings are the first row the saved template must start with and the header row
    /// of every valid test statement.
    /// </summary>
    private static readonly string[] TemplateHeader = ["Date", "Description", "Check #", "Withdrawal", "Deposit"];

    // ---------- issue 6: purchases / A/P ----------

    [Fact]
    public void VendorBillWithTwoExpenseLinesIsPostedThenPaidInPartAndInFullByCheck()
    {
        TestEnvironment.Start();
        AddVendor();

        // The two lines total 100.00 + 50.25 = 150.25, or 15025 cents.
        var bill = PurchasingMutationService.PostVendorBill(Bill("B-1001", Line(1, "Paper", "6090", 100.00), Line(2, "Hosting", "6100", 50.25)));

        var entry = (string)Scalar("SELECT PostedEntryId FROM VendorBills WHERE Id=$id", ("$id", bill.Id))!;
        // Each expense line is debited its own amount and GL 2010 is credited the total of 15025.
        Assert.Equal(10000L, Net(entry, "6090"));
        Assert.Equal(5025L, Net(entry, "6100"));
        Assert.Equal(-15025L, Net(entry, "2010"));
        Assert.Equal("Open", Scalar("SELECT Status FROM VendorBills WHERE Id=$id", ("$id", bill.Id)));
        // After B-1001 is posted, the next suggested bill number is 1002.
        Assert.Equal("1002", SettingsService.Get("NextVendorBillNumber"));

        // PayVendorBillsWindow suggests the next check number for the paying account.
        var firstCheck = OutgoingCheckNumberService.Suggest("1010");
        // On a fresh company the first check number suggested for 1010 is 1001.
        Assert.Equal("1001", firstCheck);
        // 60.00 of 150.25 leaves an open balance, so the bill moves to Partial.
        var part = PurchasingMutationService.PostVendorPayment(Payment("VP-1001", firstCheck, (bill.Id, 60.00)));
        Assert.Equal(60.00, part.Total);
        Assert.Equal("Partial", Scalar("SELECT Status FROM VendorBills WHERE Id=$id", ("$id", bill.Id)));

        // PayVendorBillsWindow lists the open balance (query Q02); Select All applies all of it.
        var open = OpenBills();
        // 150.25 − 60.00 = 90.25 remains open.
        Assert.Equal(90.25, open[bill.Id], 2);
        // Once 1001 is used on a payment, the suggestion moves on to 1002.
        var secondCheck = OutgoingCheckNumberService.Suggest("1010");
        Assert.Equal("1002", secondCheck);
        // Paying exactly the open balance closes the bill.
        PurchasingMutationService.PostVendorPayment(Payment("VP-1002", secondCheck, (bill.Id, open[bill.Id])));
        Assert.Empty(OpenBills());

        Assert.Equal("Paid", Scalar("SELECT Status FROM VendorBills WHERE Id=$id", ("$id", bill.Id)));
        // GL 2010 was credited 150.25 and debited 60.00 + 90.25, which nets to zero.
        Assert.Equal(0L, Balance("2010"));
        // Both checks came out of 1010, 60.00 + 90.25 = 150.25 in all.
        Assert.Equal(-15025L, Balance("1010"));
        // Two checks are used, so both the check suggestion and the payment number now stand at
        // 1003.
        Assert.Equal("1003", OutgoingCheckNumberService.Suggest("1010"));
        Assert.Equal("1003", SettingsService.Get("NextVendorPaymentNumber"));
    }

    [Fact]
    public void BillAndPaymentRulesRefuseDuplicatesOverpaymentAndReusedChecks()
    {
        TestEnvironment.Start();
        AddVendor();
        // The bill is 80.00, which is the limit the overpayment check tests against.
        var bill = PurchasingMutationService.PostVendorBill(Bill("B-1001", Line(1, "Paper", "6090", 80.00)));

        // The same Bill # for the same vendor, an unknown vendor and a line with no amount are refused.
        Assert.Contains("same Bill #", Assert.Throws<InvalidOperationException>(() =>
            PurchasingMutationService.PostVendorBill(Bill("B-1001", Line(1, "Again", "6090", 5)))).Message);
        // The with-expression swaps in a vendor that was never saved.
        Assert.Throws<InvalidOperationException>(() =>
            PurchasingMutationService.PostVendorBill(Bill("B-1002", Line(1, "Paper", "6090", 5)) with { Vendor = "Nobody Ltd" }));
        // A line with a zero amount is refused even when the bill is only saved as a draft.
        Assert.Throws<InvalidOperationException>(() =>
            PurchasingMutationService.SaveVendorBillDraft(Bill("B-1003", Line(1, "Nothing", "6090", 0))));

        // More than the open balance, and a check number already used on the account, are refused.
        Assert.Contains("cannot exceed", Assert.Throws<InvalidOperationException>(() =>
            PurchasingMutationService.PostVendorPayment(Payment("VP-1001", "1001", (bill.Id, 80.01)))).Message);
        // 80.01 exceeded the 80.00 balance by one cent; because that attempt was refused, VP-1001
        // and check 1001 are still free for this payment.
        PurchasingMutationService.PostVendorPayment(Payment("VP-1001", "1001", (bill.Id, 10.00)));
        Assert.Contains("already been used", Assert.Throws<InvalidOperationException>(() =>
            PurchasingMutationService.PostVendorPayment(Payment("VP-1002", "1001", (bill.Id, 10.00)))).Message);
        // A check number already written in the Banking register is refused too.
        BankingTransactionService.Post(Register(0, 15.00, "6110", "Check", "1002"));
        // Check 1002 now exists only in the Banking register, yet a vendor payment that reuses it
        // is refused with a message naming Banking.
        Assert.Contains("Banking", Assert.Throws<InvalidOperationException>(() =>
            PurchasingMutationService.PostVendorPayment(Payment("VP-1002", "1002", (bill.Id, 10.00)))).Message);
        // Only VP-1001 was stored; every refused payment left no row.
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM VendorPayments"));
    }

    [Fact]
    public void PostedBillIsCorrectedByReversalAndReplacementOnlyWhileUnpaid()
    {
        TestEnvironment.Start();
        AddVendor();
        // The original bill is 150.00, or 15000 cents.
        var bill = PurchasingMutationService.PostVendorBill(Bill("B-1001", Line(1, "Paper", "6090", 100.00), Line(2, "Hosting", "6100", 50.00)));

        // VendorBillEditorWindow in correction mode sends the edited lines with the same Bill #.
        var data = new VendorBillCorrectionData("B-1001", DateTime.Today, DateTime.Today.AddDays(30), Vendor, "", "Net 30", "",
            [new VendorBillCorrectionLine(1, "Paper", "6090", 100.00), new VendorBillCorrectionLine(2, "Hosting", "6100", 40.00)]);
        // The correction keeps the same Bill # and lowers Hosting from 50.00 to 40.00, giving
        // 140.00; the text is the reason for the correction.
        var result = VendorApCorrectionService.CorrectBill(bill.Id, data, "Hosting was billed twice");

        // The original is marked Corrected and points to its replacement.
        Assert.Equal("Corrected", Scalar("SELECT Status FROM VendorBills WHERE Id=$id", ("$id", bill.Id)));
        Assert.Equal(result.ReplacementBillId, Scalar("SELECT ReplacementBillId FROM VendorBills WHERE Id=$id", ("$id", bill.Id)));
        Assert.Equal(14000L, Scalar("SELECT AmountMinor FROM VendorBills WHERE Id=$id", ("$id", result.ReplacementBillId)));
        // The original 15000 credit on 2010 is reversed and the replacement credits 14000.
        Assert.Equal(-14000L, Balance("2010"));
        // 6100 was debited 5000, reversed by 5000 and debited 4000 again, leaving 4000.
        Assert.Equal(4000L, Balance("6100"));

        // A corrected bill cannot be corrected again, and a bill with a payment must have it reversed first.
        Assert.ThrowsAny<InvalidOperationException>(() => VendorApCorrectionService.CorrectBill(bill.Id, data, "Second try"));
        // A payment applied to the replacement makes it no longer correctable.
        PurchasingMutationService.PostVendorPayment(Payment("VP-1001", "1001", (result.ReplacementBillId, 10.00)));
        // The replacement now has a payment, so its correction is refused.
        Assert.ThrowsAny<InvalidOperationException>(() => VendorApCorrectionService.CorrectBill(result.ReplacementBillId, data, "Paid already"));
    }

    [Fact]
    public void CashOnHandIsSetUpAsACheckingRegisterAndPaysAVendorBillByCash()
    {
        TestEnvironment.Start();
        AddVendor();
        // FinancialAccountSetupWindow.Save_Click on the kind it starts on, for GL 1030 with a blank display name.
        MasterDataMutationService.SaveFinancialAccount(new FinancialAccountSaveRequest("1030", "Checking", "Petty Cash / Cash on Hand", "Asset"));
        // The bill is 40.00, which the cash payment below settles in full.
        var bill = PurchasingMutationService.PostVendorBill(Bill("B-1001", Line(1, "Paper", "6090", 40.00)));

        // PayVendorBillsWindow: the Cash method moves Paid From to 1030 and needs no reference.
        PurchasingMutationService.PostVendorPayment(Payment("VP-1001", "", (bill.Id, 40.00)) with { Method = "Cash", PaidFromGL = "1030" });
        // The whole 40.00 was applied, so nothing stays open.
        Assert.Empty(OpenBills());
        // The payment credited the cash account 1030 instead of the default 1010.
        Assert.Equal(-4000L, Balance("1030"));
    }

    [Fact]
    public void RecurringBillCreatesItsNextDraftOnce()
    {
        TestEnvironment.Start();
        AddVendor();
        // RecurringBillsWindow.Save_Click: a new schedule due today.
        PurchasingMutationService.SaveRecurringBill(new RecurringBillMutationRequest(null!, "Office rent", Vendor, 1250.00m, "Monthly",
            DateTime.Today, "Net 10", "6180", "Monthly rent", true));

        // The first run creates the one draft due today and moves the schedule's next date on, so
        // the second run finds nothing due.
        Assert.Equal(1, RecurringBillService.CreateDueDrafts());
        Assert.Equal(0, RecurringBillService.CreateDueDrafts());

        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM VendorBills"));
        Assert.Equal("Draft", Scalar("SELECT Status FROM VendorBills"));
        // 1250.00 is stored as 125000 cents, and the single line on 6180 carries the full amount.
        Assert.Equal(125000L, Scalar("SELECT AmountMinor FROM VendorBills"));
        Assert.Equal(125000L, Scalar("SELECT AmountMinor FROM VendorBillLines WHERE GL='6180'"));
        // Net 10 makes the draft due 10 days after today, and Monthly moves the next due date
        // forward one month.
        Assert.Equal(DateTime.Today.AddDays(10).ToString("yyyy-MM-dd"), Scalar("SELECT DueDate FROM VendorBills"));
        Assert.Equal(DateTime.Today.AddMonths(1).ToString("yyyy-MM-dd"), Scalar("SELECT NextDueDate FROM RecurringTransactions"));
        // Creating a draft posts nothing to the journal.
        Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM JournalEntries WHERE Source='Vendor Bill'"));

        // The draft is opened in VendorBillEditorWindow (queries Q01 / Q02) and posted.
        var id = (string)Scalar("SELECT Id FROM VendorBills")!;
        // The lines are rebuilt from Q02 columns 0, 1, 2, 4 and 7, the columns the editor reads.
        var lines = new List<VendorBillLineRow>();
        using (var q = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q02"))
        {
            q.Parameters.AddWithValue("$id", id);
            using var r = q.ExecuteReader();
            while (r.Read()) lines.Add(new VendorBillLineRow { LineNo = r.GetInt32(0), Description = r.GetString(1), GL = r.GetString(2), Amount = r.GetDouble(4), InventoryMode = r.GetString(7) });
        }
        // The draft's bill number is read back and sent unchanged when it is posted.
        var billNo = (string)Scalar("SELECT BillNo FROM VendorBills")!;
        // Posting with the draft's id turns that same row into an open bill; no second bill row is
        // added.
        PurchasingMutationService.PostVendorBill(new VendorBillMutationRequest(id, billNo, DateTime.Today, DateTime.Today.AddDays(10), Vendor, "", "Net 10", "", lines));
        Assert.Equal("Open", Scalar("SELECT Status FROM VendorBills"));
        // Only now does the 1250.00 reach 2010.
        Assert.Equal(-125000L, Balance("2010"));
        // Posting the draft does not make the schedule due again.
        Assert.Equal(0, RecurringBillService.CreateDueDrafts());
    }

    [Fact]
    public void BiweeklyAndAnnualRecurringBillsAdvanceTwoWeeksAndOneYear()
    {
        TestEnvironment.Start();
        AddVendor();
        // RecurringBillsWindow.Save_Click stores the Frequency box text as offered.
        foreach (var frequency in new[] { "Biweekly", "Annually" })
            PurchasingMutationService.SaveRecurringBill(new RecurringBillMutationRequest(null!, frequency + " service", Vendor, 100.00m, frequency,
                DateTime.Today, "Net 10", "6180", "", true));

        // Both schedules are due today, so one run creates two drafts.
        Assert.Equal(2, RecurringBillService.CreateDueDrafts());
        // Biweekly adds 14 days, and Annually adds one calendar year.
        Assert.Equal(DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"), Scalar("SELECT NextDueDate FROM RecurringTransactions WHERE Frequency='Biweekly'"));
        Assert.Equal(DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), Scalar("SELECT NextDueDate FROM RecurringTransactions WHERE Frequency='Annually'"));
    }

    // ---------- issue 6: banking ----------

    [Fact]
    public void RegisterCheckAndDepositPostBalancedEntriesAndCheckNumbersAdvance()
    {
        TestEnvironment.Start();

        // A 500.00 deposit debits 1010 and credits the offset GL 4080.
        var deposit = BankingTransactionService.Post(Register(500.00, 0, "4080", payee: "Customer"));
        // Before any check is written the suggestion is 1001.
        var check = OutgoingCheckNumberService.Suggest("1010");
        var payment = BankingTransactionService.Post(Register(0, 120.00, "6110", "Check", check, "Bank"));

        Assert.Equal(50000L, Net(deposit, "1010"));
        Assert.Equal(-50000L, Net(deposit, "4080"));
        Assert.Equal(-12000L, Net(payment, "1010"));
        Assert.Equal(12000L, Net(payment, "6110"));
        // The register stores the method on the journal entry itself.
        Assert.Equal("Check", Scalar("SELECT PaymentMethod FROM JournalEntries WHERE Id=$id", ("$id", payment)));
        // Using 1001 moves the suggestion on to 1002.
        Assert.Equal("1002", OutgoingCheckNumberService.Suggest("1010"));

        // The register reads the balance from the ledger (BankingView query Q01).
        using (var q = ViewReadQueryService.Create("BankingView.xaml.Q01"))
        {
            // Q01 returns the ledger rows of one bank GL.
            q.Parameters.AddWithValue("$gl", "1010");
            using var r = q.ExecuteReader();
            // The running balance adds column 8 and subtracts column 9 for each row: 500.00 −
            // 120.00 = 380.00.
            double running = 0; var rows = 0;
            while (r.Read()) { running += r.GetDouble(8) - r.GetDouble(9); rows++; }
            Assert.Equal(2, rows);
            Assert.Equal(380.00, running, 2);
        }

        // The same check number again, a check entered as a deposit and one with no amount are refused.
        Assert.Contains("already been used", Assert.Throws<InvalidOperationException>(() =>
            BankingTransactionService.Post(Register(0, 5, "6110", "Check", check))).Message);
        // Method Check with a deposit amount is refused, even with the unused number 2001.
        Assert.Throws<InvalidOperationException>(() => BankingTransactionService.Post(Register(5, 0, "4080", "Check", "2001")));
        // A line with neither a deposit nor a payment amount is refused.
        Assert.Throws<InvalidOperationException>(() => BankingTransactionService.Post(Register(0, 0, "6110")));
        // Only the two accepted postings exist.
        Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM JournalEntries WHERE Source='Banking'"));
    }

    [Fact]
    public void BankStatementIsImportedOnceAndMalformedFilesAreRefused()
    {
        TestEnvironment.Start();
        // Dates in the statement rows are written month first.
        var today = DateTime.Today.ToString("MM/dd/yyyy");
        var template = Path.Combine(TestEnvironment.Root, "template.xlsx");
        BankStatementImportService.SaveTemplate(template);
        // The saved template's first row must begin with the five expected headings.
        Assert.Equal(TemplateHeader, QuickBooksExportReader.Read(template)[0].Take(5));
        // Row one is a 500.00 deposit in the Deposit column; row two is check 1001 with a 120.00
        // withdrawal.
        var statement = Workbook("statement.xlsx", TemplateHeader,
            [today, "Deposit from customer", "", "", "500.00"],
            [today, "Check 1001", "1001", "120.00", ""]);

        var preview = BankStatementImportService.Preview(statement, "1010");
        // Both rows are new, so both are ready.
        Assert.Equal(2, preview.ReadyCount);
        var result = BankStatementImportService.Import(preview);
        Assert.Equal(2, result.Inserted);
        // The withdrawal is stored in cents: 120.00 becomes 12000.
        Assert.Equal(12000L, Scalar("SELECT WithdrawalMinor FROM ImportedBankTransactions WHERE CheckNumber='1001'"));
        // Importing stores activity for review only; nothing reaches the ledger.
        Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM JournalEntries"));
        Assert.Equal(2, BankStatementImportService.GetImportedActivity("1010").Count);

        // The same statement again is recognised line by line and cannot be imported twice.
        var again = BankStatementImportService.Preview(statement, "1010");
        // Every row of the repeated statement matches an already imported row, so none is ready.
        Assert.Equal(0, again.ReadyCount);
        // Importing a preview with nothing ready is refused.
        Assert.Throws<InvalidOperationException>(() => BankStatementImportService.Import(again));

        // A CSV export, a sheet with the wrong header, and a row with both amounts are refused whole.
        var csv = Path.Combine(TestEnvironment.Root, "statement.csv");
        // The CSV has the correct columns but the wrong file type.
        File.WriteAllText(csv, "Date,Description,Check #,Withdrawal,Deposit\n" + today + ",Fee,,5.00,\n");
        // The refusal message names the .xlsx type that is required.
        Assert.Contains(".xlsx", Assert.Throws<InvalidOperationException>(() => BankStatementImportService.Preview(csv, "1010")).Message);
        // A sheet whose header differs from the template is refused.
        var wrongHeader = Workbook("header.xlsx", ["Date", "Memo", "Amount"], [today, "Fee", "5.00"]);
        Assert.Throws<InvalidOperationException>(() => BankStatementImportService.Preview(wrongHeader, "1010"));
        // One row carries both a withdrawal and a deposit; the valid second row does not save the
        // file, which is refused in full.
        var bothAmounts = Workbook("both.xlsx", TemplateHeader, [today, "Odd line", "", "5.00", "7.00"], [today, "Fee", "", "2.00", ""]);
        Assert.Contains("Nothing was imported", Assert.Throws<InvalidOperationException>(() => BankStatementImportService.Preview(bothAmounts, "1010")).Message);
        // A card account cannot take a bank template.
        Assert.Throws<InvalidOperationException>(() => BankStatementImportService.Preview(statement, "2100"));
        // None of the refused attempts added rows beyond the first import's two.
        Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM ImportedBankTransactions"));
    }

    [Fact]
    public void AccountIsReconciledToStatementAndReconciledHistoryIsLocked()
    {
        TestEnvironment.Start();
        // A 1000.00 deposit and a 200.00 check both land on 1010 within the current month.
        var deposit = BankingTransactionService.Post(Register(1000.00, 0, "3010"));
        var check = BankingTransactionService.Post(Register(0, 200.00, "6110", "Check", "1001"));
        // The period runs from the 1st of this month to its last day, found by adding one month to
        // the 1st and stepping back one day.
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var end = start.AddMonths(1).AddDays(-1);

        // ReconciliationWindow lists the uncleared entries of the period (query Q04) and sums what is ticked.
        var cleared = new List<string>(); double increase = 0, decrease = 0;
        using (var q = ViewReadQueryService.Create("ReconciliationWindow.xaml.Q04"))
        {
            // Dates are bound as yyyy-MM-dd text.
            q.Parameters.AddWithValue("$gl", "1010");
            q.Parameters.AddWithValue("$from", start.ToString("yyyy-MM-dd"));
            q.Parameters.AddWithValue("$to", end.ToString("yyyy-MM-dd"));
            using var r = q.ExecuteReader();
            while (r.Read()) { cleared.Add(r.GetString(0)); increase += r.GetDouble(7); decrease += r.GetDouble(8); }
        }
        // Both sides are sorted first, so the order Q04 returns rows in does not matter.
        Assert.Equal(new[] { deposit, check }.OrderBy(x => x), cleared.OrderBy(x => x));
        // With a beginning balance of 0, the cleared items give 0 + 1000.00 − 200.00 = 800.00.
        Assert.Equal(800.00, 0 + increase - decrease, 2);

        // The request carries the GL, its display name, the period, the beginning balance of 0,
        // the statement ending balance of 800.00 and the cleared entry ids.
        var id = LedgerMutationService.FinishReconciliation(new ReconciliationFinishRequest("1010", "Operating Checking", start, end, 0, 800.00, cleared));

        // One reconciliation item is stored for each cleared entry.
        Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM ReconciliationItems WHERE ReconciliationId=$id", ("$id", id)));
        Assert.Equal(800.00, Convert.ToDouble(Scalar("SELECT StatementEndingBalance FROM Reconciliations WHERE Id=$id", ("$id", id))));
        // Reconciled entries can no longer be voided, and the same period cannot be reconciled twice.
        Assert.Contains("reconciled", Assert.Throws<InvalidOperationException>(() => BankingTransactionService.Void(check, "Wrong amount")).Message);
        // The same period is refused a second time, even with no items cleared.
        Assert.Contains("already reconciled", Assert.Throws<InvalidOperationException>(() =>
            LedgerMutationService.FinishReconciliation(new ReconciliationFinishRequest("1010", "Operating Checking", start, end, 0, 800.00, [])) ).Message);
    }

    // ---------- issue 9: products, cash sales, inventory ----------

    [Fact]
    public void InventoryProductAndServiceItemAreAddedAndDuplicateCodeIsRefused()
    {
        TestEnvironment.Start();

        // The code is entered in lowercase; 10 units on hand at a cost of 4.00 each.
        var product = AddProduct("wid-1", 10.00, 4.00, 10);
        AddService("INSTALL", 50.00);

        // The code is stored in uppercase.
        Assert.Equal("WID-1", Scalar("SELECT Code FROM ServiceItems WHERE Id=$id", ("$id", product)));
        Assert.Equal(1L, Scalar("SELECT TrackInventory FROM ServiceItems WHERE Code='WID-1'"));
        Assert.Equal(10.0, OnHand("WID-1"));
        // A cost of 4.00 is stored as 400 cents.
        Assert.Equal(400L, Scalar("SELECT CostMinor FROM ServiceItems WHERE Code='WID-1'"));
        Assert.Equal(0L, Scalar("SELECT TrackInventory FROM ServiceItems WHERE Code='INSTALL'"));
        // The opening quantity is booked as inventory against opening balance equity.
        var opening = (string)Scalar("SELECT Id FROM JournalEntries WHERE Source='Opening Inventory'")!;
        // The opening stock is valued at 10 × 4.00 = 40.00, debited to 1220 and credited to 3090.
        Assert.Equal(4000L, Net(opening, "1220"));
        Assert.Equal(-4000L, Net(opening, "3090"));

        // Wid-1 differs from WID-1 only in case and is still refused.
        Assert.Contains("already exists", Assert.Throws<InvalidOperationException>(() => AddService("Wid-1", 5)).Message);
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ServiceItems WHERE upper(Code)='WID-1'"));
    }

    [Fact]
    public void CashSaleOfTwoLinesPostsRevenueTaxAndCostAndLowersStock()
    {
        TestEnvironment.Start();
        // Sales tax is switched on, so taxable lines are charged at the rate in the request.
        SettingsService.Set("CollectSalesTax", "1");
        AddProduct("WID-1", 10.00, 4.00, 10);
        AddService("INSTALL", 50.00);

        // The request carries a tax rate of 8.25 and 80.00 tendered; the product is taxable and
        // the service is not.
        var sale = SalesMutationService.CompleteCashSale(new CashSaleCompleteRequest(DateTime.Today, "Cash", "Walk-In Customer", "1030", 8.25, 80.00,
            [SaleLine("WID-1", 2), SaleLine("INSTALL", 1)]));

        // 2 × 10.00 = 20.00 taxable, tax 20.00 × 8.25% = 1.65, plus 50.00 of service, gives 71.65.
        Assert.Equal(71.65, sale.Total);
        // Change due is 80.00 − 71.65 = 8.35.
        Assert.Equal(8.35, sale.ChangeDue);
        var entry = (string)Scalar("SELECT JournalEntryId FROM CashSales WHERE Id=$id", ("$id", sale.SaleId))!;
        // The deposit GL 1030 takes the full 71.65, and each revenue GL takes its own line.
        Assert.Equal(7165L, Net(entry, "1030"));
        Assert.Equal(-2000L, Net(entry, "4080"));
        Assert.Equal(-5000L, Net(entry, "4020"));
        // The 1.65 of tax is credited to 2410.
        Assert.Equal(-165L, Net(entry, "2410"));
        // Cost of goods is 2 × 4.00 = 8.00, moved from 1220 to 5000.
        Assert.Equal(800L, Net(entry, "5000"));
        Assert.Equal(-800L, Net(entry, "1220"));
        // Stock falls from 10 to 8.
        Assert.Equal(8.0, OnHand("WID-1"));

        // Selling more than is on hand is refused and leaves stock alone.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.CompleteCashSale(new CashSaleCompleteRequest(DateTime.Today, "Card", "", "1050", 0, 0,
            [SaleLine("WID-1", 9)])));
        // The refused sale of 9 units when 8 are on hand changed no stock.
        Assert.Equal(8.0, OnHand("WID-1"));

        // Two lines of half a cent are stored as a cent each, and revenue takes the same two cents as the deposit.
        CashSaleLineRow Half() => new() { ItemCode = "INSTALL", Description = "Install", Qty = 0.5, Rate = 0.01, RevenueGL = "4020" };
        // Each half line is 0.5 × 0.01 = 0.005, which is stored as one cent, so the two lines make
        // two cents.
        var halves = SalesMutationService.CompleteCashSale(new CashSaleCompleteRequest(DateTime.Today, "Card", "", "1050", 0, 0, [Half(), Half()]));
        var halvesEntry = (string)Scalar("SELECT JournalEntryId FROM CashSales WHERE Id=$id", ("$id", halves.SaleId))!;
        // The deposit and revenue both carry the same two cents, so the entry balances.
        Assert.Equal((2L, -2L), (Net(halvesEntry, "1050"), Net(halvesEntry, "4020")));
    }

    [Fact]
    public void CashSaleIsVoidedWithStockReturnedAndAnotherRefundedWithoutIt()
    {
        TestEnvironment.Start();
        AddProduct("WID-1", 10.00, 4.00, 10);
        // A local function is used so that each sale builds a fresh line read from Q04.
        CashSaleCompleteRequest Sale() => new(DateTime.Today, "Card", "", "1050", 0, 0, [SaleLine("WID-1", 3)]);
        var voided = SalesMutationService.CompleteCashSale(Sale());
        var refunded = SalesMutationService.CompleteCashSale(Sale());
        // Two sales of 3 units each take stock from 10 to 4.
        Assert.Equal(4.0, OnHand("WID-1"));

        // CashSaleCorrectionWindow: a void always returns stock; a refund here leaves the goods with the customer.
        var info = CashSaleCorrectionService.Load(voided.SaleId);
        // The sale includes a tracked item, which is why the stock choice matters.
        Assert.True(info.HasTrackedInventory);
        // Voiding with the flag set to true returns the 3 units.
        CashSaleCorrectionService.Correct(voided.SaleId, CashSaleCorrectionType.Void, "Rang up twice", true);
        // Refunding with the flag set to false leaves stock where it is.
        CashSaleCorrectionService.Correct(refunded.SaleId, CashSaleCorrectionType.Refund, "Customer unhappy", false);

        Assert.Equal("Void", Scalar("SELECT Status FROM CashSales WHERE Id=$id", ("$id", voided.SaleId)));
        // A void reverses the sale's journal entry.
        Assert.Equal("Reversed", Scalar("SELECT j.Status FROM JournalEntries j JOIN CashSales s ON s.JournalEntryId=j.Id WHERE s.Id=$id", ("$id", voided.SaleId)));
        Assert.Equal("Refunded", Scalar("SELECT Status FROM CashSales WHERE Id=$id", ("$id", refunded.SaleId)));
        // Only the voided sale's 3 units came back: 4 + 3 = 7.
        Assert.Equal(7.0, OnHand("WID-1"));
        // Both sales' revenue is gone; only the refunded sale's cost of goods stays booked.
        Assert.Equal(0L, Balance("1050"));
        // Revenue from both sales is fully taken back, and the deposit account nets to zero.
        Assert.Equal(0L, Balance("4080"));
        // The refunded sale's cost of 3 × 4.00 = 12.00 stays on 5000; the voided sale's cost was
        // reversed.
        Assert.Equal(1200L, Balance("5000"));

        // A sale that is already voided cannot be corrected again.
        Assert.Contains("already", Assert.Throws<InvalidOperationException>(() =>
            CashSaleCorrectionService.Correct(voided.SaleId, CashSaleCorrectionType.Refund, "Again", true)).Message);
        // A sale that is already refunded cannot be voided.
        Assert.Throws<InvalidOperationException>(() =>
            CashSaleCorrectionService.Correct(refunded.SaleId, CashSaleCorrectionType.Void, "x", true));
    }

    [Fact]
    public void InventoryAdjustmentPostsShrinkageAndItemWithHistoryKeepsItsCode()
    {
        TestEnvironment.Start();
        var id = AddProduct("WID-1", 10.00, 4.00, 10);
        // WID-2 has no opening quantity and no activity, which keeps its code unlocked.
        var fresh = AddProduct("WID-2", 10.00, 4.00, 0);

        // InventoryView.ApplyAdjustment_Click
        var result = LedgerMutationService.PostInventoryAdjustment(new InventoryAdjustmentRequest(id, "WID-1", DateTime.Today, -3, "Damaged"));
        // 10 − 3 leaves 7 on hand.
        Assert.Equal(7.0, result.NewQuantity);
        Assert.Equal(7.0, OnHand("WID-1"));
        var entry = (string)Scalar("SELECT JournalEntryId FROM InventoryAdjustments WHERE ItemCode='WID-1'")!;
        // The shrinkage is valued at 3 × 4.00 = 12.00, debited to 6300 and credited to 1220.
        Assert.Equal(1200L, Net(entry, "6300"));
        Assert.Equal(-1200L, Net(entry, "1220"));
        // Removing 8 from 7 would leave −1, so the adjustment is refused.
        Assert.Contains("negative", Assert.Throws<InvalidOperationException>(() =>
            LedgerMutationService.PostInventoryAdjustment(new InventoryAdjustmentRequest(id, "WID-1", DateTime.Today, -8, "Count"))).Message);

        // An item with history is locked to its code; an unused one may still be corrected.
        Assert.True(MasterRecordIdentityService.IsServiceItemCodeLocked(id));
        // WID-1 has an opening entry and an adjustment, so renaming it to WID-9 is refused.
        Assert.Contains("locked", Assert.Throws<InvalidOperationException>(() =>
            MasterDataMutationService.SaveServiceItem(new ServiceItemSaveRequest(id, "WID-9", "Widget", "Each", 10, "4080", "", "Inventory", true, 4, "1220", "5000", 0, 2, true))).Message);
        Assert.False(MasterRecordIdentityService.IsServiceItemCodeLocked(fresh));
        // Renaming the unused item to WID-3 succeeds.
        MasterDataMutationService.SaveServiceItem(new ServiceItemSaveRequest(fresh, "WID-3", "Widget", "Each", 10, "4080", "", "Inventory", true, 4, "1220", "5000", 0, 2, true));
        Assert.Equal("WID-3", Scalar("SELECT Code FROM ServiceItems WHERE Id=$id", ("$id", fresh)));
    }
}
