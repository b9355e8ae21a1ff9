/*
 * Drives the contact and sales/receivables services the way the screens do, then checks the
 * results two ways: with raw SQL against the stored tables, and with the named view queries the
 * screens run. Small static helpers build the request records the screens would build, such as
 * contacts, sales documents with their lines and customer payments. That lets each test read as a
 * sequence of user actions. Every test calls TestEnvironment.Start first and then creates all the
 * records it checks. Money is checked mostly in minor units from the Minor columns. Every posted
 * entry is checked to have at least two journal lines whose debits equal their credits.
 */
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Tests;

/// <summary>
/// Customers and vendors, and sales / A/R: each test drives the service calls the screens make
/// (ContactsView, ContactEditorWindow, InvoiceEditorWindow, ReceivePaymentWindow, VoidInvoiceWindow,
/// CollectionsWindow, StatementEmailWindow, Tax1099SetupWindow, ContactCenterView) on a new company.
/// </summary>
public class SalesAndContactsTests
{
    // ---- helpers: the requests the screens build ----

    private static ContactSaveRequest Contact(string? id, string name, string type, string email = "", string phone = "") =>
        new(id!, name, type, "Pat", phone, email, "Net 30", false, 0, "", "", "", "");

    /// <summary>
    /// Saves a new customer under the "AR" area and returns its new id. The null id tells
    /// SaveContact to insert rather than update. The other fields come from the Contact helper
    /// above: contact "Pat", "Net 30" terms, and empty address fields.
    /// </summary>
    private static string AddCustomer(string name, string email = "")
        => MasterDataMutationService.SaveContact(Contact(null, name, "Customer", email), "AR");

    /// <summary>A line as InvoiceEditorWindow.AddLine_Click builds it when no product is picked.</summary>
    private static InvoiceLineRow Line(int no, string description, double qty, double rate, string gl = "4010", string code = "OTHER", bool taxable = false) =>
        new() { LineNo = no, ItemCode = code, Description = description, Qty = qty, Unit = "Each", Rate = rate, RevenueGL = gl, Taxable = taxable };

    /// <summary>
    /// A null id means a new document. The due date is always the document date plus 30 days, and
    /// "PO-7" and "Net 30" are fixed. Only the tax rate and source quote id vary per call; the
    /// remaining blanks, zeros and nulls stay empty.
    /// </summary>
    private static SalesDocumentMutationRequest Document(string? id, string type, string number, string customer, DateTime date,
        IReadOnlyList<InvoiceLineRow> lines, string sourceQuoteId = "", double taxRate = 0) =>
        new(id!, type, number, date, date.AddDays(30), customer, "", "PO-7", "Net 30", "", "", "", "", null, null, "", "", 0, "",
            taxRate, lines, sourceQuoteId, "");

    private static SalesDocumentMutationResult PostInvoice(string customer, string number, DateTime date, params double[] amounts)
        => SalesMutationService.PostInvoice(Document(null, "Invoice", number, customer, date,
            amounts.Select((a, i) => Line(i + 1, "Service " + (i + 1), 1, a)).ToList()));

    /// <summary>
    /// Builds a receipt dated today, paid by ACH into 1010, with the given cash and four zero
    /// numeric slots. Each (InvoiceId, Amount) tuple becomes one application. The credit-only calls
    /// further down put the stored credit to use in the last of those slots.
    /// </summary>
    private static CustomerPaymentMutationResult Pay(string customer, string receipt, double cash, params (string InvoiceId, double Amount)[] apps)
        => SalesMutationService.ReceiveCustomerPayment(new CustomerPaymentMutationRequest(receipt, DateTime.Today, customer, "ACH", "", "1010",
            cash, 0, 0, 0, 0, apps.Select(a => new CustomerPaymentApplication(a.InvoiceId, a.Amount)).ToList()));

    /// <summary>
    /// Returns 0 when the scalar is null, for example a SUM over no rows, so balance checks read
    /// zero instead of failing in the conversion.
    /// </summary>
    private static long L(string sql, params (string, object?)[] args) => Convert.ToInt64(TestEnvironment.Scalar(sql, args) ?? 0L);
    /// <summary>
    /// Returns an empty string for a null scalar, so a missing row compares as "" rather than
    /// throwing.
    /// </summary>
    private static string S(string sql, params (string, object?)[] args) => TestEnvironment.Scalar(sql, args)?.ToString() ?? "";

    /// <summary>
    /// An unknown entry id has a line count of 0, so it fails the first check before the sums are
    /// compared.
    /// </summary>
    private static void AssertEntryBalances(string entryId)
    {
        Assert.True(L("SELECT COUNT(*) FROM JournalLines WHERE EntryId=$e", ("$e", entryId)) >= 2);
        // Both sums are compared in integer minor units, so floating-point rounding cannot hide a
        // one-cent imbalance.
        Assert.Equal(L("SELECT SUM(DebitMinor) FROM JournalLines WHERE EntryId=$e", ("$e", entryId)),
                     L("SELECT SUM(CreditMinor) FROM JournalLines WHERE EntryId=$e", ("$e", entryId)));
    }

    /// <summary>Customer credit as ReceivePaymentWindow reads it (2510 on the customer's entries).</summary>
    private static double AvailableCredit(string customer)
        => Convert.ToDouble(ViewReadQueryService.Scalar("ReceivePaymentWindow.xaml.Q01", ("$c", customer)) ?? 0);

    // ---- customers and vendors ----

    [Fact]
    public void CustomerAndVendorAreAddedEditedArchivedAndRestored()
    {
        // Must run before any service call, because every query below reads the company database
        // it prepares.
        TestEnvironment.Start();
        // ContactsView saves under "Contacts"; the Vendor Center's editor saves under "AP".
        var customerId = MasterDataMutationService.SaveContact(Contact(null, "Acme Freight", "Customer", "ap@acme.example", "5551234567"), "Contacts");
        // The vendor is saved under the "AP" area, which is where the Vendor Center's editor
        // saves.
        var vendorId = MasterDataMutationService.SaveContact(Contact(null, "Fuel Stop LLC", "Vendor"), "AP");

        // Passing an existing id updates that contact instead of inserting a new one; the name and
        // email are both replaced.
        MasterDataMutationService.SaveContact(Contact(customerId, "Acme Freight Co", "Customer", "billing@acme.example"), "Contacts");
        // Retyping the vendor to "Both" from the AP area is accepted here; the security checks
        // further down bound that rule.
        MasterDataMutationService.SaveContact(Contact(vendorId, "Fuel Stop LLC", "Both"), "AP");
        Assert.Equal("Acme Freight Co", S("SELECT Name FROM Contacts WHERE Id=$id", ("$id", customerId)));
        Assert.Equal("billing@acme.example", S("SELECT Email FROM Contacts WHERE Id=$id", ("$id", customerId)));
        Assert.Equal("Both", S("SELECT Type FROM Contacts WHERE Id=$id", ("$id", vendorId)));

        // The editor reloads the contact with its own read.
        using (var q = ViewReadQueryService.Create("ContactEditorWindow.xaml.Q01"))
        {
            // In this read, column 1 holds the name and column 6 holds the terms.
            q.Parameters.AddWithValue("$id", customerId);
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal("Acme Freight Co", r.GetString(1));
            Assert.Equal("Net 30", r.GetString(6));
        }

        // Archiving hides the contact from the default list but keeps it when inactive contacts
        // are shown. A second archive of an already archived contact throws.
        MasterRecordLifecycleService.ArchiveContact(customerId);
        Assert.DoesNotContain("Acme Freight Co", ContactsViewNames(showInactive: false));
        Assert.Contains("Acme Freight Co", ContactsViewNames(showInactive: true));
        Assert.Throws<InvalidOperationException>(() => MasterRecordLifecycleService.ArchiveContact(customerId));

        // Restoring mirrors archiving, and a second restore throws too. Only the two successful
        // calls are counted in the audit check below, so the refused calls add no audit event.
        MasterRecordLifecycleService.RestoreContact(customerId);
        Assert.Contains("Acme Freight Co", ContactsViewNames(showInactive: false));
        Assert.Throws<InvalidOperationException>(() => MasterRecordLifecycleService.RestoreContact(customerId));
        Assert.Equal(2L, L("SELECT COUNT(*) FROM AuditEvents WHERE Area='Contact' AND Action IN ('ARCHIVE','RESTORE') AND RecordKey=$id", ("$id", customerId)));
    }

    /// <summary>
    /// The LIKE pattern "%%" matches any name, so the list is filtered only by the active flag.
    /// That flag is sent as 1 or 0, and the name is read from column 1.
    /// </summary>
    private static List<string> ContactsViewNames(bool showInactive)
    {
        using var q = ViewReadQueryService.Create("ContactsView.xaml.Q01");
        q.Parameters.AddWithValue("$q", "%%");
        q.Parameters.AddWithValue("$showInactive", showInactive ? 1 : 0);
        using var r = q.ExecuteReader();
        var names = new List<string>();
        while (r.Read()) names.Add(r.GetString(1));
        return names;
    }

    [Fact]
    public void ContactRulesRefuseEmptyOrDuplicateNamesAndLockedRenames()
    {
        TestEnvironment.Start();
        var id = AddCustomer("Blue Ridge Hauling");

        // A whitespace-only name is refused by the service itself with InvalidOperationException
        // before any insert.
        Assert.Throws<InvalidOperationException>(() => MasterDataMutationService.SaveContact(Contact(null, "   ", "Customer")));
        // The name index ignores case, so a second "blue ridge hauling" is refused.
        Assert.Throws<SqliteException>(() => MasterDataMutationService.SaveContact(Contact(null, "blue ridge hauling", "Vendor")));
        // One row proves that neither refused save wrote a contact. The case-insensitive duplicate
        // is refused by the database index, which is why it surfaces as a SqliteException rather
        // than a service exception.
        Assert.Equal(1L, L("SELECT COUNT(*) FROM Contacts"));

        // Once an invoice names the customer, the name is locked against a rename.
        Assert.False(MasterRecordIdentityService.IsContactNameLocked(id));
        // Posting an invoice that names the customer is what makes IsContactNameLocked turn true.
        PostInvoice("Blue Ridge Hauling", "1001", DateTime.Today, 100);
        Assert.True(MasterRecordIdentityService.IsContactNameLocked(id));
        // The rename is refused, and the stored name stays as it was.
        Assert.Throws<InvalidOperationException>(() => MasterDataMutationService.SaveContact(Contact(id, "Blue Ridge Logistics", "Customer")));
        Assert.Equal("Blue Ridge Hauling", S("SELECT Name FROM Contacts WHERE Id=$id", ("$id", id)));

        // A user with A/P rights only creates vendors and cannot retype a customer from A/P.
        Assert.Equal("Vendor", ContactTypeSecurityService.ResolveType("Customer", true, "AP", canAp: true, canAr: false));
        // With A/P rights only, an existing Customer cannot be retyped from the AP area. A "Both"
        // contact, which is also a vendor, can be.
        Assert.False(ContactTypeSecurityService.CanEditExistingType("Customer", false, "AP", canAp: true, canAr: false));
        Assert.True(ContactTypeSecurityService.CanEditExistingType("Both", false, "AP", canAp: true, canAr: false));
    }

    [Fact]
    public void CustomerTypedOnAnInvoiceIsQuickAddedOnce()
    {
        TestEnvironment.Start();
        MasterDataMutationService.SaveContact(Contact(null, "Gravel Pit Inc", "Vendor"), "AP");

        // CustomerOnboardingDialog: an unknown name goes to NewCustomerChoiceWindow, then
        // CustomerQuickAddWindow saves it and hands the stored name back to the invoice.
        Assert.False(EstimateWorkflowService.CustomerExists("Meadow Events"));
        // The name is stored trimmed. The ten-digit phone is stored formatted as "(918) 555-0123",
        // as the check below shows.
        var id = EstimateWorkflowService.QuickAddCustomer(" Meadow Events ", "Sam", "9185550123", "sam@meadow.example");
        Assert.Equal("Meadow Events", EstimateWorkflowService.CustomerNameById(id));
        Assert.True(EstimateWorkflowService.CustomerExists("Meadow Events"));
        Assert.Equal("(918) 555-0123", S("SELECT Phone FROM Contacts WHERE Id=$id", ("$id", id)));
        // A lower-case spelling returns the existing id instead of adding a second row, so the
        // lookup ignores case.
        Assert.Equal(id, EstimateWorkflowService.QuickAddCustomer("meadow events", "", "", ""));
        // Posting under the stored name shows that the quick-added contact is accepted by
        // PostInvoice as an active customer.
        PostInvoice(EstimateWorkflowService.CustomerNameById(id), "1001", DateTime.Today, 90);

        // A vendor-only or archived name is not quick-added as a second contact.
        Assert.Throws<InvalidOperationException>(() => EstimateWorkflowService.QuickAddCustomer("Gravel Pit Inc", "", "", ""));
        // Once the customer is archived, quick-adding the same name is refused rather than
        // creating a new row or reviving the old one.
        MasterRecordLifecycleService.ArchiveContact(id);
        Assert.Throws<InvalidOperationException>(() => EstimateWorkflowService.QuickAddCustomer("Meadow Events", "", "", ""));
        // Two contacts remain: the vendor and Meadow Events. No refused quick-add wrote a row.
        Assert.Equal(2L, L("SELECT COUNT(*) FROM Contacts"));
    }

    [Fact]
    public void VendorTax1099SetupIsSaved()
    {
        TestEnvironment.Start();
        var vendorId = MasterDataMutationService.SaveContact(Contact(null, "Dana Driver", "Vendor"), "AP");

        // Tax1099SetupWindow reads the vendor, suggests the form from the category and saves.
        using (var q = ViewReadQueryService.Create("Tax1099SetupWindow.xaml.Q01"))
        {
            q.Parameters.AddWithValue("$id", vendorId);
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal("Vendor", r.GetString(1));
        }
        // The driver/subcontractor category maps to form "1099-NEC" through SuggestForm.
        var category = Tax1099Service.DriverSubcontractor;
        var form = Tax1099Service.SuggestForm(category);
        Assert.Equal("1099-NEC", form);
        // The state is given in lower case and is stored upper-cased as "OK". The full tax id is
        // stored here and later shown only masked.
        MasterDataMutationService.SaveTax1099(new Tax1099SaveRequest(ContactId: vendorId, Address1: "1 Main St", City: "Tulsa", State: "ok",
            Zip: "74101", Reportable: true, Category: category, Classification: "Individual / Sole Proprietor", LegalName: "Dana Q Driver",
            TaxId: "123-45-6789", W9OnFile: true, DefaultPaymentMethod: "Check", FormSuggestion: form, ReviewRequired: false, ContactName: "Dana Driver"));

        // Each stored 1099 field is read back from Contacts, and one audit event in area '1099'
        // records the save.
        Assert.Equal(1L, L("SELECT TaxReportable FROM Contacts WHERE Id=$id", ("$id", vendorId)));
        Assert.Equal("OK", S("SELECT State FROM Contacts WHERE Id=$id", ("$id", vendorId)));
        Assert.Equal("1099-NEC", S("SELECT TaxFormSuggestion FROM Contacts WHERE Id=$id", ("$id", vendorId)));
        Assert.Equal(1L, L("SELECT W9OnFile FROM Contacts WHERE Id=$id", ("$id", vendorId)));
        Assert.Equal(1L, L("SELECT COUNT(*) FROM AuditEvents WHERE Area='1099' AND RecordKey=$id", ("$id", vendorId)));

        // Editing the vendor's phone in Customers & Vendors keeps the 1099 address (that form has no
        // address fields and sends the stored one back).
        string[] address;
        using (var q = ViewReadQueryService.Create("ContactEditorWindow.xaml.Q01"))
        {
            q.Parameters.AddWithValue("$id", vendorId);
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            // Columns 9 to 12 of the editor's read are Address1, City, State and Zip, in the order
            // the concatenation check below confirms.
            address = new[] { r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12) };
        }
        // This save comes from the Contacts area with a new phone and an empty email. It sends the
        // four address values it read back, so the 1099 address survives.
        MasterDataMutationService.SaveContact(new ContactSaveRequest(vendorId, "Dana Driver", "Vendor", "", "9185550100", "", "Net 30", false, 0,
            address[0], address[1], address[2], address[3]), "Contacts");
        Assert.Equal("1 Main St|Tulsa|OK|74101", S("SELECT Address1||'|'||City||'|'||State||'|'||Zip FROM Contacts WHERE Id=$id", ("$id", vendorId)));

        // The year-end 1099 review lists the vendor with its form and masked TIN.
        var row = Assert.Single(Tax1099Service.BuildYearEnd(DateTime.Today.Year));
        // The tax id shows only its last four digits. With no payments this year, TotalPayments is
        // 0 and Required is "NO".
        Assert.Equal("Dana Q Driver", row.LegalTaxName);
        Assert.Equal("1099-NEC", row.Form);
        Assert.Equal("✓ ***-**-6789", row.TinStatus);
        Assert.Equal(0m, row.TotalPayments);
        Assert.Equal("NO", row.Required);

        // A contact that no longer exists is refused and nothing is written.
        Assert.Throws<InvalidOperationException>(() => MasterDataMutationService.SaveTax1099(new Tax1099SaveRequest(ContactId: "missing",
            Address1: "", City: "", State: "", Zip: "", Reportable: false, Category: category, Classification: "", LegalName: "", TaxId: "",
            W9OnFile: false, DefaultPaymentMethod: "", FormSuggestion: form, ReviewRequired: false, ContactName: "")));
    }

    // ---- sales / A/R ----

    [Fact]
    public void QuoteIsConvertedToAnInvoiceThatPostsABalancedEntry()
    {
        TestEnvironment.Start();
        AddCustomer("Summit Builders");
        // Sales tax on: the editor takes the rate from settings and taxes the taxable line only.
        SettingsService.Set("CollectSalesTax", "1");
        // The rate is stored as a percent string; the quote is given the same 8.25 directly.
        SettingsService.Set("SalesTaxRate", "8.25");
        var lines = new List<InvoiceLineRow> { Line(1, "Pilot car - day", 2, 650, "4010", "DAY", taxable: true), Line(2, "Mileage", 120, 2, "4030", "MILE") };

        // A saved quote has status "Quote" and no posted entry. Saving Q-1001 moves
        // NextQuoteNumber on to 1002.
        var quote = SalesMutationService.SaveSalesDocumentDraft(Document(null, "Quote", "Q-1001", "Summit Builders", DateTime.Today, lines, taxRate: 8.25));
        Assert.Equal("Quote", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", quote.Id)));
        Assert.Equal("", S("SELECT COALESCE(PostedEntryId,'') FROM Invoices WHERE Id=$id", ("$id", quote.Id)));
        Assert.Equal("1002", SettingsService.Get("NextQuoteNumber"));

        // The editor opened from the quote checks it is convertible, copies its lines and rate, then posts.
        SalesQuoteConversionService.EnsureConvertible(quote.Id);
        // Query Q11 reads back the quote's tax rate, so the invoice uses the rate stored on the
        // quote rather than the current setting.
        var rate = Convert.ToDouble(ViewReadQueryService.Scalar("InvoiceEditorWindow.xaml.Q11", ("$id", quote.Id)));
        // Falls back to "1001" when NextInvoiceNumber has not been set yet.
        var number = SettingsService.Get("NextInvoiceNumber", "1001");
        // Passing quote.Id as the source links the two documents: the quote becomes "Converted"
        // and records this invoice in ConvertedInvoiceId.
        var posted = SalesMutationService.PostInvoice(Document(null, "Invoice", number, "Summit Builders", DateTime.Today, lines, quote.Id, rate));

        var entryId = S("SELECT PostedEntryId FROM Invoices WHERE Id=$id", ("$id", posted.Id));
        AssertEntryBalances(entryId);
        // The entry splits as A/R 1100 debit 164725 against credits of 130000 to 4010, 24000 to
        // 4030 and 10725 tax to 2410. Those credits add up to 164725.
        Assert.Equal(164725L, L("SELECT AmountMinor FROM Invoices WHERE Id=$id", ("$id", posted.Id)));
        Assert.Equal(164725L, L("SELECT DebitMinor FROM JournalLines WHERE EntryId=$e AND GL='1100'", ("$e", entryId)));
        Assert.Equal(130000L, L("SELECT CreditMinor FROM JournalLines WHERE EntryId=$e AND GL='4010'", ("$e", entryId)));
        Assert.Equal(24000L, L("SELECT CreditMinor FROM JournalLines WHERE EntryId=$e AND GL='4030'", ("$e", entryId)));
        Assert.Equal(10725L, L("SELECT CreditMinor FROM JournalLines WHERE EntryId=$e AND GL='2410'", ("$e", entryId)));
        Assert.Equal(2L, L("SELECT COUNT(*) FROM InvoiceLines WHERE InvoiceId=$id", ("$id", posted.Id)));
        Assert.Equal("Converted", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", quote.Id)));
        Assert.Equal(posted.Id, S("SELECT ConvertedInvoiceId FROM Invoices WHERE Id=$id", ("$id", quote.Id)));

        // SalesView lists the posted invoice as Open with its whole balance.
        var row = SalesViewRow(posted.Id);
        // SalesView reports amounts in major units, compared here to two decimals.
        Assert.Equal(1647.25, row.Amount, 2);
        Assert.Equal(0.0, row.Paid, 2);
        Assert.Equal("Open", row.Status);

        // Posted invoices and converted quotes are locked; a number already used is refused.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.SaveSalesDocumentDraft(Document(posted.Id, "Invoice", number, "Summit Builders", DateTime.Today, lines)));
        // A converted quote is locked against re-saving, just as a posted invoice is.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.SaveSalesDocumentDraft(Document(quote.Id, "Quote", "Q-1001", "Summit Builders", DateTime.Today, lines)));
        Assert.Throws<InvalidOperationException>(() => SalesQuoteConversionService.EnsureConvertible(quote.Id));
        // The invoice number just consumed cannot be posted again.
        Assert.Throws<InvalidOperationException>(() => PostInvoice("Summit Builders", number, DateTime.Today, 10));
        // A name that is not an active customer record, or a date in a closed month, is refused.
        Assert.Throws<InvalidOperationException>(() => PostInvoice("Walk-in Stranger", "9001", DateTime.Today, 10));
        // Closes last month by writing its month-end date straight into ClosedPeriods, with no
        // service call.
        var lastMonth = DateTime.Today.AddMonths(-1);
        TestEnvironment.Scalar("INSERT INTO ClosedPeriods(MonthEnd,ClosedAt,ClosedBy) VALUES($m,'2020-01-01','admin')",
            ("$m", AccountingPeriodService.MonthEnd(lastMonth).ToString("yyyy-MM-dd")));
        Assert.Throws<InvalidOperationException>(() => PostInvoice("Summit Builders", "9002", lastMonth, 10));
        // Neither refused post left an invoice row behind.
        Assert.Equal(0L, L("SELECT COUNT(*) FROM Invoices WHERE InvoiceNo IN ('9001','9002')"));

        // After the invoice is voided, SalesView offers to reopen its source quote for a new conversion.
        InvoiceCorrectionService.VoidInvoice(posted.Id, InvoicePaymentDisposition.KeepAsCustomerCredit, "Wrong rate billed");
        // After the void, FindSourceQuoteForInvoice still returns the source quote. Reopening sets
        // the quote back to "Quote", and EnsureConvertible then accepts it again.
        Assert.Equal(quote.Id, SalesQuoteConversionService.FindSourceQuoteForInvoice(posted.Id)?.QuoteId);
        SalesQuoteConversionService.ReopenSourceQuoteAfterVoidedInvoice(posted.Id);
        Assert.Equal("Quote", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", quote.Id)));
        SalesQuoteConversionService.EnsureConvertible(quote.Id);
    }

    [Fact]
    public void DraftInvoiceIsEditedAndDeletedButAPostedOneIsNot()
    {
        TestEnvironment.Start();
        AddCustomer("Orchard Farms");
        // The first draft takes number 1001. It posts no journal entry and appears in SalesView as
        // "Draft".
        var draft = SalesMutationService.SaveSalesDocumentDraft(Document(null, "Invoice", "1001", "Orchard Farms", DateTime.Today,
            new[] { Line(1, "Haul", 1, 100), Line(2, "Fuel", 1, 20) }));
        Assert.Equal("Draft", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", draft.Id)));
        Assert.Equal(0L, L("SELECT COUNT(*) FROM JournalEntries"));
        Assert.Equal("Draft", SalesViewRow(draft.Id).Status);

        // Re-saving replaces the lines and keeps the number sequence where it was.
        SalesMutationService.SaveSalesDocumentDraft(Document(draft.Id, "Invoice", "1001", "Orchard Farms", DateTime.Today, new[] { Line(1, "Haul", 2, 100) }));
        // Re-saving replaces the two lines with one line of 2 × 100 = 200.00 (20000 minor).
        // Because NextInvoiceNumber stays at 1002, a re-save does not advance the sequence.
        Assert.Equal(1L, L("SELECT COUNT(*) FROM InvoiceLines WHERE InvoiceId=$id", ("$id", draft.Id)));
        Assert.Equal(20000L, L("SELECT AmountMinor FROM Invoices WHERE Id=$id", ("$id", draft.Id)));
        Assert.Equal("1002", SettingsService.Get("NextInvoiceNumber"));

        var second = SalesMutationService.SaveSalesDocumentDraft(Document(null, "Invoice", "1002", "Orchard Farms", DateTime.Today, new[] { Line(1, "Haul", 1, 50) }));
        // Deleting a draft takes its id along with its type, number and customer. Both the header
        // row and its lines are removed.
        SalesMutationService.DeleteDraftSalesDocument(second.Id, "Invoice", "1002", "Orchard Farms");
        Assert.Equal(0L, L("SELECT COUNT(*) FROM Invoices WHERE Id=$id", ("$id", second.Id)));
        Assert.Equal(0L, L("SELECT COUNT(*) FROM InvoiceLines WHERE InvoiceId=$id", ("$id", second.Id)));

        // Opening the draft and posting it posts the same document; a posted invoice cannot be deleted.
        var posted = SalesMutationService.PostInvoice(Document(draft.Id, "Invoice", "1001", "Orchard Farms", DateTime.Today, new[] { Line(1, "Haul", 2, 100) }));
        // Posting an opened draft keeps the draft's id instead of creating a new invoice.
        Assert.Equal(draft.Id, posted.Id);
        AssertEntryBalances(S("SELECT PostedEntryId FROM Invoices WHERE Id=$id", ("$id", draft.Id)));
        // Once posted, the invoice cannot be deleted or posted a second time, so only one 'Sales
        // Invoice' entry exists.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.DeleteDraftSalesDocument(draft.Id, "Invoice", "1001", "Orchard Farms"));
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.PostInvoice(Document(draft.Id, "Invoice", "1001", "Orchard Farms", DateTime.Today, new[] { Line(1, "Haul", 2, 100) })));
        Assert.Equal(1L, L("SELECT COUNT(*) FROM JournalEntries WHERE Source='Sales Invoice'"));

        // Sales revenue posts only to Revenue or Other Income accounts.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.PostInvoice(Document(null, "Invoice", "1003", "Orchard Farms", DateTime.Today,
            new[] { Line(1, "Haul", 1, 100, "1010") })));

        // A blank id is a new document each time, so a second one does not overwrite the first.
        var blank = SalesMutationService.SaveSalesDocumentDraft(Document("", "Invoice", "1002", "Orchard Farms", DateTime.Today, new[] { Line(1, "Haul", 1, 50) }));
        // Each empty id is treated as a new document, so the two saves give two distinct rows.
        var nextBlank = SalesMutationService.SaveSalesDocumentDraft(Document("", "Invoice", "1003", "Orchard Farms", DateTime.Today, new[] { Line(1, "Fuel", 1, 30) }));
        Assert.Equal(2L, L("SELECT COUNT(*) FROM Invoices WHERE Id IN ($a,$b)", ("$a", blank.Id), ("$b", nextBlank.Id)));
    }

    [Fact]
    public void InvoiceOfATrackedItemPostsCostOfGoodsAndItsVoidRestoresStock()
    {
        TestEnvironment.Start();
        AddCustomer("Tall Pines Lodge");
        // The assertions below show this item starts with 10 on hand and a unit cost of 6.00.
        // Selling 4 moves 4 × 6.00 = 24.00 (2400 minor) from inventory GL 1220 to cost of goods GL
        // 5000 and leaves 6 on hand.
        MasterDataMutationService.SaveServiceItem(new ServiceItemSaveRequest("", "CONE", "Safety cone", "Each", 25, "4080", "Traffic cone",
            "Inventory", true, 6, "1220", "5000", 10));
        var lines = new List<InvoiceLineRow> { Line(1, "Safety cone", 4, 25, "4080", "CONE"), Line(2, "Setup", 1, 40, "4080") };

        // More than is on hand is refused.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.PostInvoice(Document(null, "Invoice", "1001", "Tall Pines Lodge", DateTime.Today,
            new[] { Line(1, "Safety cone", 11, 25, "4080", "CONE") })));
        var posted = SalesMutationService.PostInvoice(Document(null, "Invoice", "1001", "Tall Pines Lodge", DateTime.Today, lines));
        var entryId = S("SELECT PostedEntryId FROM Invoices WHERE Id=$id", ("$id", posted.Id));
        AssertEntryBalances(entryId);
        Assert.Equal(2400L, L("SELECT DebitMinor FROM JournalLines WHERE EntryId=$e AND GL='5000'", ("$e", entryId)));
        Assert.Equal(2400L, L("SELECT CreditMinor FROM JournalLines WHERE EntryId=$e AND GL='1220'", ("$e", entryId)));
        Assert.Equal(6.0, Convert.ToDouble(TestEnvironment.Scalar("SELECT QtyOnHand FROM ServiceItems WHERE Code='CONE'")), 3);

        // Voiding restores the 4 cones, bringing stock back to 10. It reverses the A/R, cost and
        // revenue lines so those accounts net to zero.
        InvoiceCorrectionService.VoidInvoice(posted.Id, InvoicePaymentDisposition.KeepAsCustomerCredit, "Customer cancelled");
        Assert.Equal(10.0, Convert.ToDouble(TestEnvironment.Scalar("SELECT QtyOnHand FROM ServiceItems WHERE Code='CONE'")), 3);
        Assert.Equal(0L, L("SELECT SUM(DebitMinor-CreditMinor) FROM JournalLines WHERE GL IN ('1100','5000','4080')"));
    }

    /// <summary>
    /// Scans every row of SalesView's list for the id in column 0. It returns amount (column 8),
    /// paid (column 12) and status (column 9), and throws if the invoice is not listed, so a
    /// missing row fails loudly.
    /// </summary>
    private static (double Amount, double Paid, string Status) SalesViewRow(string id)
    {
        using var q = ViewReadQueryService.Create("SalesView.xaml.Q01");
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            if (r.GetString(0) != id) continue;
            return (r.GetDouble(8), r.GetDouble(12), r.GetString(9));
        }
        throw new InvalidOperationException("SalesView does not list " + id);
    }

    [Fact]
    public void PartialAndFullPaymentsSettleAnInvoice()
    {
        TestEnvironment.Start();
        AddCustomer("Canyon Crane");
        // Two lines of 300 and 200 make a 500.00 invoice.
        var invoice = PostInvoice("Canyon Crane", "1001", DateTime.Today, 300, 200);

        // Applying 200 of 500 marks the invoice "Partial", and the receipt moves NextReceiptNumber
        // to 1002.
        var partial = Pay("Canyon Crane", "R-1001", 200, (invoice.Id, 200));
        Assert.Equal(200, partial.Applied, 2);
        Assert.Equal("Partial", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", invoice.Id)));
        AssertEntryBalances(S("SELECT JournalEntryId FROM CustomerPayments WHERE Id=$id", ("$id", partial.PaymentId)));
        Assert.Equal("1002", SettingsService.Get("NextReceiptNumber"));

        // ReceivePaymentWindow lists the remaining balance.
        using (var q = ViewReadQueryService.Create("ReceivePaymentWindow.xaml.Q04"))
        {
            q.Parameters.AddWithValue("$c", "Canyon Crane");
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            // Column 4 is the invoice amount (500) and column 5 the amount paid (200), leaving 300
            // open.
            Assert.Equal(500.0, r.GetDouble(4), 2);
            Assert.Equal(200.0, r.GetDouble(5), 2);
        }

        // Applying more than the open balance, or settling less than is applied, is refused.
        Assert.Throws<InvalidOperationException>(() => Pay("Canyon Crane", "R-1002", 400, (invoice.Id, 400)));
        // The second refusal applies 300 while only 250 is received. Because R-1002 succeeds just
        // below, the refused calls do not use up that receipt number.
        Assert.Throws<InvalidOperationException>(() => Pay("Canyon Crane", "R-1002", 250, (invoice.Id, 300)));

        // The rest, with 20.00 over, pays the invoice and leaves the excess as customer credit.
        var full = Pay("Canyon Crane", "R-1002", 320, (invoice.Id, 300));
        // Receiving 320 and applying 300 leaves 20.00 as customer credit.
        Assert.Equal(20, full.CustomerCredit, 2);
        Assert.Equal("Paid", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", invoice.Id)));
        AssertEntryBalances(S("SELECT JournalEntryId FROM CustomerPayments WHERE Id=$id", ("$id", full.PaymentId)));
        Assert.Equal(20.0, AvailableCredit("Canyon Crane"), 2);
        Assert.Equal("Paid", SalesViewRow(invoice.Id).Status);

        // The credit pays a later invoice without cash, but no more than the credit on hand.
        var later = PostInvoice("Canyon Crane", "1002", DateTime.Today, 15);
        // This call asks for 25 of stored credit when only 20 is on hand, with zero cash, so it is
        // refused.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.ReceiveCustomerPayment(new CustomerPaymentMutationRequest("R-1003", DateTime.Today,
            "Canyon Crane", "Other", "", "1010", 0, 0, 0, 0, 25, new[] { new CustomerPaymentApplication(later.Id, 15) })));
        // Applying 15 of the 20 credit pays invoice 1002 with no cash and leaves 5.
        SalesMutationService.ReceiveCustomerPayment(new CustomerPaymentMutationRequest("R-1003", DateTime.Today, "Canyon Crane", "Other", "", "1010",
            0, 0, 0, 0, 15, new[] { new CustomerPaymentApplication(later.Id, 15) }));
        Assert.Equal("Paid", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", later.Id)));
        Assert.Equal(5.0, AvailableCredit("Canyon Crane"), 2);
        // A/R is settled in full: the 500 and 15 invoice debits are matched by 500 of cash
        // applications and 15 of credit.
        Assert.Equal(0L, L("SELECT SUM(DebitMinor-CreditMinor) FROM JournalLines WHERE GL='1100'"));
    }

    [Fact]
    public void VoidingAPaidInvoiceKeepsThePaymentAsCreditOrReversesIt()
    {
        TestEnvironment.Start();
        AddCustomer("Delta Movers");
        // Setup: 1001 (400) is partly paid 150, 1002 (250) is fully paid, and 1003 and 1004 (100
        // each) are both paid from the one 200 receipt R-1003.
        var kept = PostInvoice("Delta Movers", "1001", DateTime.Today, 400);
        var reversed = PostInvoice("Delta Movers", "1002", DateTime.Today, 250);
        var shared = PostInvoice("Delta Movers", "1003", DateTime.Today, 100);
        var other = PostInvoice("Delta Movers", "1004", DateTime.Today, 100);
        var keptPayment = Pay("Delta Movers", "R-1001", 150, (kept.Id, 150));
        var reversedPayment = Pay("Delta Movers", "R-1002", 250, (reversed.Id, 250));
        Pay("Delta Movers", "R-1003", 200, (shared.Id, 100), (other.Id, 100));

        // VoidInvoiceWindow: the preview, then the chosen disposition and a reason.
        var info = InvoiceCorrectionService.Load(kept.Id);
        // The void preview reports that the invoice has payments, with 150 applied.
        Assert.True(info.HasPayments);
        Assert.Equal(150, info.AppliedAmount, 2);
        // A one-character reason is refused, while a real reason is accepted on the next call.
        Assert.Throws<InvalidOperationException>(() => InvoiceCorrectionService.VoidInvoice(kept.Id, InvoicePaymentDisposition.KeepAsCustomerCredit, "x"));
        InvoiceCorrectionService.VoidInvoice(kept.Id, InvoicePaymentDisposition.KeepAsCustomerCredit, "Billed the wrong load");

        // The payment stays "Posted", but its 150.00 moves from applied to credit: its application
        // rows are removed, AppliedMinor becomes 0 and CustomerCreditMinor becomes 15000.
        Assert.Equal("Void", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", kept.Id)));
        Assert.Equal("Customer Credit", S("SELECT VoidPaymentDisposition FROM Invoices WHERE Id=$id", ("$id", kept.Id)));
        Assert.Equal(0L, L("SELECT COUNT(*) FROM PaymentApplications WHERE InvoiceId=$id", ("$id", kept.Id)));
        Assert.Equal(15000L, L("SELECT CustomerCreditMinor FROM CustomerPayments WHERE Id=$id", ("$id", keptPayment.PaymentId)));
        Assert.Equal(0L, L("SELECT AppliedMinor FROM CustomerPayments WHERE Id=$id", ("$id", keptPayment.PaymentId)));
        Assert.Equal("Posted", S("SELECT Status FROM CustomerPayments WHERE Id=$id", ("$id", keptPayment.PaymentId)));
        Assert.Equal(150.0, AvailableCredit("Delta Movers"), 2);
        // The void writes its own balanced entry, stored as VoidEntryId, alongside the original.
        AssertEntryBalances(S("SELECT VoidEntryId FROM Invoices WHERE Id=$id", ("$id", kept.Id)));
        // A second void of an invoice that is already void is refused.
        Assert.Throws<InvalidOperationException>(() => InvoiceCorrectionService.VoidInvoice(kept.Id, InvoicePaymentDisposition.KeepAsCustomerCredit, "Again please"));

        // Reversing marks both the payment and its journal entry "Reversed". The available credit
        // stays at 150 because that receipt created no credit.
        InvoiceCorrectionService.VoidInvoice(reversed.Id, InvoicePaymentDisposition.ReversePayments, "Receipt entered twice");
        Assert.Equal("Reversed", S("SELECT Status FROM CustomerPayments WHERE Id=$id", ("$id", reversedPayment.PaymentId)));
        Assert.Equal("Reversed", S("SELECT e.Status FROM JournalEntries e JOIN CustomerPayments p ON p.JournalEntryId=e.Id WHERE p.Id=$id", ("$id", reversedPayment.PaymentId)));
        Assert.Equal("Reverse Payment", S("SELECT VoidPaymentDisposition FROM Invoices WHERE Id=$id", ("$id", reversed.Id)));
        Assert.Equal(150.0, AvailableCredit("Delta Movers"), 2);

        // A receipt also applied to another invoice cannot be reversed from one of them.
        Assert.False(InvoiceCorrectionService.Load(shared.Id).CanReverseAllPayments);
        Assert.Throws<InvalidOperationException>(() => InvoiceCorrectionService.VoidInvoice(shared.Id, InvoicePaymentDisposition.ReversePayments, "Wrong customer"));
        Assert.Equal("Paid", S("SELECT Status FROM Invoices WHERE Id=$id", ("$id", shared.Id)));

        // A/R nets to zero: the two voided invoices are reversed and the others are paid.
        Assert.Equal(0L, L("SELECT SUM(DebitMinor-CreditMinor) FROM JournalLines WHERE GL='1100'"));
    }

    [Fact]
    public void CustomerStatementIsRenderedToPdfFromPostedInvoices()
    {
        TestEnvironment.Start();
        AddCustomer("Granite Haulers", "ar@granite.example");
        // Setup: 1001 (400) is paid 100 and leaves 300 open; 1002 (250.50) is unpaid; 1003 (75) is
        // paid in full; 1004 is only a draft.
        var first = PostInvoice("Granite Haulers", "1001", DateTime.Today.AddDays(-20), 400);
        var second = PostInvoice("Granite Haulers", "1002", DateTime.Today.AddDays(-5), 250.5);
        var paid = PostInvoice("Granite Haulers", "1003", DateTime.Today.AddDays(-3), 75);
        Pay("Granite Haulers", "R-1001", 100, (first.Id, 100));
        Pay("Granite Haulers", "R-1002", 75, (paid.Id, 75));
        SalesMutationService.SaveSalesDocumentDraft(Document(null, "Invoice", "1004", "Granite Haulers", DateTime.Today, new[] { Line(1, "Draft", 1, 999) }));

        // CollectionsWindow builds an open-balance statement; StatementEmailWindow re-builds it,
        // writes the PDF and then hands it to the mail client, where this test stops.
        var statement = CustomerStatementService.Build("Granite Haulers", DateTime.Today, CustomerStatementFormat.OpenBalancesOnly);
        // Only the invoices with an open balance appear, in this order. The balance is 300.00 +
        // 250.50 = 550.50, or 55050 minor.
        Assert.Equal(new[] { "1001", "1002" }, statement.Lines.Select(x => x.InvoiceNo));
        Assert.Equal(55050L, statement.BalanceMinor);
        Assert.True(CustomerStatementService.EligibleForCollectionsEmail(statement));
        Assert.True(CustomerStatementService.ValidRecipient(statement.Email));
        var full = CustomerStatementService.Build("Granite Haulers", DateTime.Today, CustomerStatementFormat.FullHistory);
        Assert.Equal(3, full.Lines.Count);

        // ExportPdf writes to the default path built from the customer and as-of date and returns
        // the path it wrote. Customer and amount text appear in the file inside parentheses, as
        // PDF literal strings.
        var pdf = CustomerStatementService.ExportPdf(statement, CustomerStatementService.DefaultPath(statement.Customer, statement.AsOf));
        var text = File.ReadAllText(pdf);
        Assert.StartsWith("%PDF-1.4", text);
        Assert.EndsWith("%%EOF\n", text);
        Assert.Contains("(Granite Haulers)", text);
        Assert.Contains("(#1001)", text);
        Assert.Contains("($550.50)", text);
        // One STATEMENT_PDF audit event is written, keyed by the customer name.
        Assert.Equal(1L, L("SELECT COUNT(*) FROM AuditEvents WHERE Action='STATEMENT_PDF' AND RecordKey='Granite Haulers'"));

        // Direct sending: the A/R sender saved in Settings must be connected (Connect Gmail stores its
        // refresh token), then a send claim is taken; the next step would call Google, so the test stops.
        CompanyEmailPreferenceService.Save("", "ar@mycompany.example", "", "GmailAPI", "", 587, "", "");
        // LoadForEmail returns the saved engine and the collections sender address used by the
        // connection checks.
        var prefs = CompanyEmailPreferenceService.LoadForEmail();
        Assert.Equal("GmailAPI", prefs.Engine);
        // The Gmail sender counts as connected only after a refresh token is saved for that
        // address; the Microsoft check stays false.
        Assert.False(GmailCollectionsService.Connected(prefs.Collections));
        CollectionsEmailCredentialService.SaveGoogleRefreshToken(prefs.Collections, "refresh-token");
        Assert.True(GmailCollectionsService.Connected(prefs.Collections));
        Assert.False(MicrosoftCollectionsService.Connected(prefs.Collections));
        // The key is built from customer, as-of date, format and recipient, so the same statement
        // to the same address always maps to the same claim.
        var key = StatementEmailAttemptService.AttemptKey(statement.Customer, statement.AsOf, statement.Format, statement.Email);
        Assert.True(StatementEmailAttemptService.TryClaim(key, statement.Customer, false));
        // The claim blocks a second send of the same statement until it is released as unsent.
        Assert.False(StatementEmailAttemptService.TryClaim(key, statement.Customer, false));
        // An "UNKNOWN" release reason throws, while "NOT CONNECTED" is accepted. After that
        // release, no prior attempt remains for the key.
        Assert.Throws<InvalidOperationException>(() => StatementEmailAttemptService.ReleaseUnsentClaim(key, "UNKNOWN"));
        StatementEmailAttemptService.ReleaseUnsentClaim(key, "NOT CONNECTED");
        Assert.False(StatementEmailAttemptService.HasPriorAttempt(key));

        // A customer with nothing posted has no statement to export.
        AddCustomer("Empty Co", "x@empty.example");
        // Called without a format argument. With nothing posted for this customer, ExportPdf
        // refuses the empty statement.
        var empty = CustomerStatementService.Build("Empty Co", DateTime.Today);
        Assert.Throws<InvalidOperationException>(() => CustomerStatementService.ExportPdf(empty, CustomerStatementService.DefaultPath("Empty Co", DateTime.Today)));
    }

    [Fact]
    public void InvoiceEmailExportsThePdfUpToTheMailClient()
    {
        TestEnvironment.Start();
        AddCustomer("Harbor Lines", "pay@harbor.example");
        var invoice = PostInvoice("Harbor Lines", "1001", DateTime.Today, 125, 80);

        // EmailCustomerDocumentWindow: the prepared draft, then the PDF, then the mail client (not called).
        var info = CustomerDocumentEmailService.GetInfo(invoice.Id);
        // GetInfo reports the document type and takes the recipient from the customer's stored
        // email, along with the PDF path.
        Assert.Equal("Invoice", info.DocumentType);
        Assert.Equal("pay@harbor.example", info.Recipient);
        // ExportPdf returns the same path it was given.
        var pdf = CustomerDocumentEmailService.ExportPdf(info.DocumentId, info.PdfPath);
        Assert.Equal(info.PdfPath, pdf);
        var text = File.ReadAllText(pdf);
        Assert.StartsWith("%PDF-1.4", text);
        Assert.Contains("INVOICE #1001", text);
        Assert.Contains("Customer: Harbor Lines", text);
        // The export audit is keyed by the invoice number "1001", not by the invoice id.
        Assert.Equal(1L, L("SELECT COUNT(*) FROM AuditEvents WHERE Action='EXPORT_PDF' AND RecordKey='1001'"));
    }

    [Fact]
    public void CollectionsListsOverdueBalancesAndKeepsNotesWithFollowUps()
    {
        TestEnvironment.Start();
        AddCustomer("Ironwood Supply", "ap@ironwood.example");
        // Net 30 invoices: one dated 75 days ago (45 days past due) and one dated today.
        var overdue = SalesMutationService.PostInvoice(Document(null, "Invoice", "1001", "Ironwood Supply", DateTime.Today.AddDays(-75), new[] { Line(1, "Haul", 1, 800) }));
        SalesMutationService.PostInvoice(Document(null, "Invoice", "1002", "Ironwood Supply", DateTime.Today, new[] { Line(1, "Haul", 1, 120) }));
        // The 300 payment leaves 800 − 300 = 500 open on the overdue invoice.
        Pay("Ironwood Supply", "R-1001", 300, (overdue.Id, 300));

        // Called before any collections read or note below.
        CollectionsService.EnsureSchema();
        var customer = Assert.Single(CollectionsService.Customers(DateTime.Today), x => x.Name == "Ironwood Supply");
        // 500 sits in the 30-60 bucket and 120 under 30, so the balance is 620.00, or 62000 minor.
        Assert.Equal(50000L, customer.Days30To60Minor);
        Assert.Equal(12000L, customer.Under30Minor);
        Assert.Equal(62000L, customer.BalanceMinor);
        Assert.Equal("ap@ironwood.example", customer.Email);

        // CollectionCustomerWindow saves a note with a promise; it comes due in the alerts.
        CollectionsService.AddNote(customer.Name, "Phone", "Promise to Pay", "Will pay Friday", DateTime.Today, 500m, DateTime.Today.AddDays(3));
        // The promise of 500m is stored as 50000 minor, with the signed-in admin user as
        // CreatedBy. DueAlerts for today returns exactly this note.
        var note = Assert.Single(CollectionsService.Notes(customer.Name));
        Assert.Equal(50000L, note.PromiseAmountMinor);
        Assert.Equal(TestEnvironment.AdminUser, note.CreatedBy);
        Assert.Equal(note.Id, Assert.Single(CollectionsService.DueAlerts(DateTime.Today)).Id);
        // Whitespace-only note text is refused with ArgumentException, a different exception type
        // from the state errors elsewhere.
        Assert.Throws<ArgumentException>(() => CollectionsService.AddNote(customer.Name, "Phone", "Other", "  ", null));

        // Completing the follow-up empties today's alerts; completing it a second time throws.
        CollectionsService.CompleteFollowUp(note.Id);
        Assert.Empty(CollectionsService.DueAlerts(DateTime.Today));
        Assert.Throws<InvalidOperationException>(() => CollectionsService.CompleteFollowUp(note.Id));
    }

    [Fact]
    public void ContactCenterShowsTheCustomerWithItsOpenBalanceHistoryAndJobs()
    {
        TestEnvironment.Start();
        AddCustomer("Juniper Events");
        MasterDataMutationService.SaveContact(Contact(null, "Keystone Fuel", "Vendor"), "AP");
        // Adds job J-100 for the customer so the jobs read below has a row.
        OperationsMutationService.SaveJob(new JobSaveRequest(null, "J-100", DateTime.Today, DateTime.Today, "Juniper Events", 10, "", "", "", "", "", "", "",
            "Open", false, false));
        // Lines of 700 and 300 make 1000, and 400 paid leaves 600 open. The draft 1002 is not
        // counted in that balance.
        var invoice = PostInvoice("Juniper Events", "1001", DateTime.Today, 700, 300);
        Pay("Juniper Events", "R-1001", 400, (invoice.Id, 400));
        SalesMutationService.SaveSalesDocumentDraft(Document(null, "Invoice", "1002", "Juniper Events", DateTime.Today, new[] { Line(1, "Draft", 1, 50) }));

        // With "%%" matching every name, the customer list returns only Juniper Events, so the
        // vendor is left out. Column 10 holds the open balance of 600.
        using (var q = ViewReadQueryService.CreateContactCenterContacts(false))
        {
            q.Parameters.AddWithValue("$q", "%%");
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal("Juniper Events", r.GetString(1));
            Assert.Equal(600.0, r.GetDouble(10), 2);
            Assert.False(r.Read());
        }
        // A local reader so the same history can be read again before and after the void. It
        // collects type, number, amount (column 5) and balance (column 6).
        List<(string Type, string Number, double Amount, double Balance)> Transactions()
        {
            var transactions = new List<(string Type, string Number, double Amount, double Balance)>();
            using var q = ViewReadQueryService.CreateContactCenterTransactions(false);
            q.Parameters.AddWithValue("$n", "Juniper Events");
            using var r = q.ExecuteReader();
            while (r.Read()) transactions.Add((r.GetString(1), r.GetString(2), r.GetDouble(5), r.GetDouble(6)));
            return transactions;
        }
        var history = Transactions();
        Assert.Contains(("Invoice", "1001", 1000.0, 600.0), history);
        Assert.Contains(("Payment", "R-1001", 400.0, 0.0), history);
        // After a void the invoice owes nothing and the payment still shows the amount received.
        InvoiceCorrectionService.VoidInvoice(invoice.Id, InvoicePaymentDisposition.KeepAsCustomerCredit, "Billed the wrong event");
        history = Transactions();
        // After the void, the invoice still shows its 1000 amount with a balance of 0. The payment
        // keeps its 400 amount.
        Assert.Contains(("Invoice", "1001", 1000.0, 0.0), history);
        Assert.Contains(("Payment", "R-1001", 400.0, 0.0), history);
        // Column 0 of the jobs read is the job number.
        using (var q = ViewReadQueryService.CreateContactCenterJobs(false))
        {
            q.Parameters.AddWithValue("$n", "Juniper Events");
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal("J-100", r.GetString(0));
        }

        // The Vendor Center's reads run on the same schema.
        using (var q = ViewReadQueryService.CreateContactCenterContacts(true))
        {
            // SQLite's LIKE ignores ASCII case, so "%key%" matches "Keystone Fuel". The vendor has
            // no open balance.
            q.Parameters.AddWithValue("$q", "%key%");
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal("Keystone Fuel", r.GetString(1));
            Assert.Equal(0.0, r.GetDouble(10), 2);
        }
        // Each vendor read is disposed by its own using block. Both return no rows, because the
        // vendor has no transactions or jobs.
        foreach (var q in new[] { ViewReadQueryService.CreateContactCenterTransactions(true), ViewReadQueryService.CreateContactCenterJobs(true) })
            using (q)
            {
                q.Parameters.AddWithValue("$n", "Keystone Fuel");
                using var r = q.ExecuteReader();
                Assert.False(r.Read());
            }
        // With these three flag values, "%u%" returns only Juniper Events even though "Keystone
        // Fuel" also contains a "u", so the flags leave the vendor out.
        using (var q = ViewReadQueryService.CreateGlobalContactSearch(false, true, false))
        {
            q.Parameters.AddWithValue("$q", "%u%");
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal("Juniper Events", r.GetString(0));
            Assert.False(r.Read());
        }
    }
}
