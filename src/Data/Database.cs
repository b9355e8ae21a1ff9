namespace IxvoLor.App.Data;

using Microsoft.Data.Sqlite;
using IxvoLor.App.Services;

/// <summary>
/// Static holder for connection setup and schema upgrade. Its only state is the read-only flag and
/// the date of the last license check, and both are shared by every caller in the process.
/// </summary>
public static class Database
{
    private static bool _licenseReadOnly;
    /// <summary>
    /// Local date of the last license status check made by Open. Starting at DateTime.MinValue
    /// means the first Open of the process never matches DateTime.Today, so the check always runs
    /// on that first call when its other conditions hold.
    /// </summary>
    private static DateTime _lastSignedMaintenanceCheckOn = DateTime.MinValue;

    /// <summary>
    /// Test-only seam. Production never samples this and always uses the real
    /// SQLite file and PRAGMA setup.
    /// </summary>
    internal static Func<SqliteConnection>? TestOpenFactory { get; set; }

    /// <summary>True after local SQLite licence enforcement has opened the
    /// company database read-only.</summary>
    public static bool LicenseReadOnly => _licenseReadOnly;

    public static void SetLicenseReadOnly(bool readOnly)
    {
        // Calling this with the value already set does nothing, so the pools are not cleared when
        // the state does not change.
        if (_licenseReadOnly == readOnly) return;
        _licenseReadOnly = readOnly;
        // Microsoft.Data.Sqlite drops idle pooled connections here. Connections that are open now
        // are discarded when they close instead of being returned to the pool, so no connection
        // set up under the old mode is handed out again.
        SqliteConnection.ClearAllPools();
    }

    public static SqliteConnection Open()
    {
        // The daily check runs only when no test factory is set, the flag is still false, the
        // license file exists and the check has not yet run today. For example, on the first Open
        // of a day with the file present the check runs, and a second Open on the same day skips
        // it because the stored date already equals DateTime.Today.
        if (TestOpenFactory is null
            && !_licenseReadOnly
            && File.Exists(LicenseService.LicenseFile)
            && _lastSignedMaintenanceCheckOn != DateTime.Today)
        {
            // The date is stored before the status call. A status that does not report read-only,
            // or a status call that throws out of Open, therefore does not trigger a second status
            // call until the local date changes.
            _lastSignedMaintenanceCheckOn = DateTime.Today;
            // This only ever moves the flag to true. Once it is true the first condition of the
            // block fails, so no later Open checks again, and only an outside call to
            // SetLicenseReadOnly(false) returns the database to read-write mode.
            if (LicenseService.GetStatus().IsReadOnly) SetLicenseReadOnly(true);
        }

        // The path check comes before any connection object is created, so a company file on a
        // network share fails fast with this message. Test connections from the factory bypass the
        // check.
        if (TestOpenFactory is null && LanTopologyService.IsNetworkDatabasePath(AppPaths.DatabaseFile))
            throw new InvalidOperationException(
                "IxvoLor does not open company SQLite files directly over a Windows network share. " +
                "Use the IxvoLor Primary Host / LAN Client architecture so database writes remain on the host computer.");
        var c = TestOpenFactory is not null
            ? TestOpenFactory.Invoke()
            : new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = AppPaths.DatabaseFile,
                    Cache = SqliteCacheMode.Shared,
                    ForeignKeys = true
                }.ConnectionString);
        // Connections from the factory may arrive open, so Open is called only when the state is
        // not Open. Calling it on an open connection would throw.
        if (c.State != System.Data.ConnectionState.Open) c.Open();
        using var cmd = c.CreateCommand();
        // Both branches set query_only explicitly, because these settings belong to the connection
        // and a pooled connection would otherwise keep whatever value it last had. The read-only
        // branch leaves out the journal_mode change so that no write to the file is requested, and
        // query_only=ON makes any write statement on this connection fail. busy_timeout=5000 makes
        // a locked database wait up to five seconds before returning a busy error.
        cmd.CommandText = _licenseReadOnly
            ? "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000; PRAGMA query_only=ON;"
            : "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000; PRAGMA query_only=OFF;";
        cmd.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Creates or upgrades the whole schema, so it must run before other code relies on any table.
    /// Every statement runs on one connection in a fixed order, and a failure in any step throws
    /// out of this method, leaving that step and every later one unapplied for this start.
    /// </summary>
    public static void Initialize()
    {
        // A snapshot is only possible when the file already exists, because a new company has
        // nothing to protect. Test runs skip it, since their database is not the file at this
        // path.
        if (TestOpenFactory is null && File.Exists(AppPaths.DatabaseFile))
        {
            // A snapshot failure stops startup here, before Open, so none of the schema statements
            // below touch the file. The original exception is kept as the inner exception and its
            // message is appended to the text the user sees.
            try { UpgradeSafetySnapshotService.CreateIfUpgradeRequired(AppPaths.DatabaseFile, AppPaths.BackupsDirectory); }
            catch (Exception ex) { throw new InvalidOperationException(
                "IxvoLor stopped startup because it could not safely prepare this company for the current version. Your existing company database has not been migrated.\n\n" + ex.Message, ex); }
        }
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Every statement uses IF NOT EXISTS, so the script creates a new company in full and
        // leaves an existing one unchanged. CREATE TABLE IF NOT EXISTS never adds columns to a
        // table that already exists, which is why many columns here are also passed to
        // EnsureColumn below for older files. Line tables use ON DELETE CASCADE to their header,
        // while references such as payment applications to invoices use ON DELETE RESTRICT, so the
        // header cannot be deleted while they exist. Contact names and asset numbers are unique
        // without regard to case.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS Accounts(
    Number TEXT PRIMARY KEY, Name TEXT NOT NULL, Type TEXT NOT NULL, Active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Contacts(
    Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Type TEXT NOT NULL DEFAULT 'Customer', Contact TEXT, Phone TEXT, Email TEXT,
    Terms TEXT NOT NULL DEFAULT 'Net 30', DiscountPercent REAL NOT NULL DEFAULT 0, DiscountDays INTEGER NOT NULL DEFAULT 0,
    QuickPayEnabled INTEGER NOT NULL DEFAULT 0, QuickPayPercent REAL NOT NULL DEFAULT 0, QuickPayFlat REAL NOT NULL DEFAULT 0, Active INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Contacts_Name ON Contacts(Name COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS Jobs(
    Id TEXT PRIMARY KEY, JobNo TEXT NOT NULL UNIQUE, Date TEXT NOT NULL, FinishDate TEXT, Customer TEXT, Miles REAL NOT NULL DEFAULT 0, PO TEXT,
    Pickup TEXT, DropOff TEXT, PilotDriver TEXT, TruckDriver TEXT, StartTime TEXT, FinishTime TEXT, Status TEXT NOT NULL DEFAULT 'Open');
CREATE TABLE IF NOT EXISTS JobExpenses(
    Id TEXT PRIMARY KEY, JobNo TEXT NOT NULL, Customer TEXT, Date TEXT NOT NULL, ExpenseType TEXT NOT NULL, Amount REAL NOT NULL DEFAULT 0,
    PaidTo TEXT, PaidWithGL TEXT NOT NULL, ExpenseGL TEXT NOT NULL, Description TEXT, JournalEntryId TEXT, CreatedAt TEXT NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Posted', CorrectionEntryId TEXT, CorrectedAt TEXT, CorrectedBy TEXT, CorrectionReason TEXT,
    CorrectionType TEXT, ReplacementExpenseId TEXT, OriginalExpenseId TEXT);
CREATE INDEX IF NOT EXISTS IX_JobExpenses_JobNo ON JobExpenses(JobNo,Date);
CREATE TABLE IF NOT EXISTS ServiceItems(
    Id TEXT PRIMARY KEY, Code TEXT NOT NULL UNIQUE, Name TEXT NOT NULL, Unit TEXT NOT NULL, Rate REAL NOT NULL DEFAULT 0,
    RevenueGL TEXT NOT NULL, Description TEXT, Active INTEGER NOT NULL DEFAULT 1,
    ItemType TEXT NOT NULL DEFAULT 'Service', TrackInventory INTEGER NOT NULL DEFAULT 0, Cost REAL NOT NULL DEFAULT 0,
    InventoryGL TEXT NOT NULL DEFAULT '1220', CogsGL TEXT NOT NULL DEFAULT '5000', QtyOnHand REAL NOT NULL DEFAULT 0,
    ReorderPoint REAL NOT NULL DEFAULT 0, Taxable INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS JournalEntries(
    Id TEXT PRIMARY KEY, Date TEXT NOT NULL, Ref TEXT, Payee TEXT, Memo TEXT, Customer TEXT, Job TEXT, Source TEXT, SourceId TEXT, CreatedAt TEXT NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Posted', PostedAt TEXT, UpdatedAt TEXT, ReversalOfEntryId TEXT, ReversalEntryId TEXT);
CREATE TABLE IF NOT EXISTS JournalLines(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, EntryId TEXT NOT NULL, LineNo INTEGER NOT NULL, GL TEXT NOT NULL, Debit REAL NOT NULL DEFAULT 0,
    Credit REAL NOT NULL DEFAULT 0, FOREIGN KEY(EntryId) REFERENCES JournalEntries(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_JournalLines_GL ON JournalLines(GL);
CREATE INDEX IF NOT EXISTS IX_JournalEntries_Date ON JournalEntries(Date);
CREATE TABLE IF NOT EXISTS Invoices(
    Id TEXT PRIMARY KEY, InvoiceNo TEXT NOT NULL UNIQUE, Date TEXT NOT NULL, DueDate TEXT NOT NULL, Customer TEXT NOT NULL, Job TEXT, PO TEXT,
    Amount REAL NOT NULL DEFAULT 0, Terms TEXT, Status TEXT NOT NULL DEFAULT 'Open', LegacyJson TEXT,
    DocumentType TEXT NOT NULL DEFAULT 'Invoice', Pickup TEXT, DropOff TEXT, PilotDriver TEXT, TruckDriver TEXT,
    ServiceStartDate TEXT, ServiceFinishDate TEXT, StartTime TEXT, FinishTime TEXT, Mileage REAL NOT NULL DEFAULT 0, Notes TEXT, PostedEntryId TEXT, PostedAt TEXT,
    CreatedAt TEXT, UpdatedAt TEXT, ConvertedInvoiceId TEXT);
CREATE INDEX IF NOT EXISTS IX_Invoices_Customer ON Invoices(Customer);
CREATE INDEX IF NOT EXISTS IX_Invoices_Date ON Invoices(Date);
CREATE TABLE IF NOT EXISTS InvoiceLines(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, InvoiceId TEXT NOT NULL, LineNo INTEGER NOT NULL, ItemCode TEXT, Description TEXT NOT NULL,
    Qty REAL NOT NULL DEFAULT 0, Unit TEXT, Rate REAL NOT NULL DEFAULT 0, RevenueGL TEXT NOT NULL, Amount REAL NOT NULL DEFAULT 0, CostLineId TEXT,
    FOREIGN KEY(InvoiceId) REFERENCES Invoices(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_InvoiceLines_Invoice ON InvoiceLines(InvoiceId,LineNo);
CREATE TABLE IF NOT EXISTS CustomerPayments(
    Id TEXT PRIMARY KEY, ReceiptNo TEXT NOT NULL UNIQUE, Date TEXT NOT NULL, Customer TEXT NOT NULL, Method TEXT NOT NULL,
    Reference TEXT, CashReceived REAL NOT NULL DEFAULT 0, QuickPayFee REAL NOT NULL DEFAULT 0, EfsFee REAL NOT NULL DEFAULT 0,
    Discount REAL NOT NULL DEFAULT 0, CreditUsed REAL NOT NULL DEFAULT 0, CustomerCredit REAL NOT NULL DEFAULT 0,
    Applied REAL NOT NULL DEFAULT 0, BankGL TEXT NOT NULL, JournalEntryId TEXT, CreatedAt TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS IX_CustomerPayments_Customer ON CustomerPayments(Customer);
CREATE INDEX IF NOT EXISTS IX_CustomerPayments_Date ON CustomerPayments(Date);
CREATE TABLE IF NOT EXISTS PaymentApplications(
    PaymentId TEXT NOT NULL, InvoiceId TEXT NOT NULL, Amount REAL NOT NULL DEFAULT 0,
    PRIMARY KEY(PaymentId,InvoiceId),
    FOREIGN KEY(PaymentId) REFERENCES CustomerPayments(Id) ON DELETE CASCADE,
    FOREIGN KEY(InvoiceId) REFERENCES Invoices(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_PaymentApplications_Invoice ON PaymentApplications(InvoiceId);
CREATE TABLE IF NOT EXISTS CashSales(
    Id TEXT PRIMARY KEY, ReceiptNo TEXT NOT NULL UNIQUE, Date TEXT NOT NULL, Customer TEXT, Method TEXT NOT NULL,
    PaymentGL TEXT NOT NULL, Subtotal REAL NOT NULL DEFAULT 0, Discount REAL NOT NULL DEFAULT 0, TaxRate REAL NOT NULL DEFAULT 0,
    SalesTax REAL NOT NULL DEFAULT 0, Total REAL NOT NULL DEFAULT 0, AmountReceived REAL NOT NULL DEFAULT 0, ChangeDue REAL NOT NULL DEFAULT 0,
    JournalEntryId TEXT, Status TEXT NOT NULL DEFAULT 'Posted', CreatedAt TEXT NOT NULL,
    CorrectionEntryId TEXT, CorrectedAt TEXT, CorrectedBy TEXT, CorrectionReason TEXT, CorrectionType TEXT);
CREATE INDEX IF NOT EXISTS IX_CashSales_Date ON CashSales(Date);
CREATE INDEX IF NOT EXISTS IX_CashSales_Customer ON CashSales(Customer);
CREATE TABLE IF NOT EXISTS CashSaleLines(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, SaleId TEXT NOT NULL, LineNo INTEGER NOT NULL, ItemCode TEXT, Description TEXT NOT NULL,
    Qty REAL NOT NULL DEFAULT 0, Unit TEXT, Rate REAL NOT NULL DEFAULT 0, Discount REAL NOT NULL DEFAULT 0, Taxable INTEGER NOT NULL DEFAULT 0,
    RevenueGL TEXT NOT NULL, CostEach REAL NOT NULL DEFAULT 0, InventoryGL TEXT, CogsGL TEXT, TrackInventory INTEGER NOT NULL DEFAULT 0,
    Amount REAL NOT NULL DEFAULT 0, FOREIGN KEY(SaleId) REFERENCES CashSales(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_CashSaleLines_Sale ON CashSaleLines(SaleId,LineNo);
CREATE TABLE IF NOT EXISTS CleaningWalkthroughs(
    Id TEXT PRIMARY KEY, WalkthroughNo TEXT NOT NULL UNIQUE, Customer TEXT, PropertyAddress TEXT, WalkthroughDate TEXT NOT NULL,
    ApproxSqFt REAL NOT NULL DEFAULT 0, CleaningType TEXT, Frequency TEXT, Notes TEXT, CrewSize INTEGER NOT NULL DEFAULT 1,
    CommonHours REAL NOT NULL DEFAULT 0, ExtraHours REAL NOT NULL DEFAULT 0, SmallWindows INTEGER NOT NULL DEFAULT 0,
    MediumWindows INTEGER NOT NULL DEFAULT 0, LargeWindows INTEGER NOT NULL DEFAULT 0, SlidingDoors INTEGER NOT NULL DEFAULT 0,
    LaborRate REAL NOT NULL DEFAULT 0, SuppliesCost REAL NOT NULL DEFAULT 0, TravelCost REAL NOT NULL DEFAULT 0, OtherCost REAL NOT NULL DEFAULT 0,
    MarkupPercent REAL NOT NULL DEFAULT 0, DiscountPercent REAL NOT NULL DEFAULT 0, MinimumPrice REAL NOT NULL DEFAULT 0,
    CustomerPrice REAL NOT NULL DEFAULT 0, PriceOverridden INTEGER NOT NULL DEFAULT 0, Status TEXT NOT NULL DEFAULT 'Draft',
    CreatedAt TEXT NOT NULL, UpdatedAt TEXT);
CREATE INDEX IF NOT EXISTS IX_CleaningWalkthroughs_Date ON CleaningWalkthroughs(WalkthroughDate);
CREATE INDEX IF NOT EXISTS IX_CleaningWalkthroughs_Customer ON CleaningWalkthroughs(Customer);
CREATE TABLE IF NOT EXISTS CleaningWalkthroughAreas(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, WalkthroughId TEXT NOT NULL, LineNo INTEGER NOT NULL, Included INTEGER NOT NULL DEFAULT 1,
    RoomName TEXT NOT NULL, CleanType TEXT, Condition TEXT, BaseHours REAL NOT NULL DEFAULT 0, ExtraHours REAL NOT NULL DEFAULT 0,
    AddOnCharge REAL NOT NULL DEFAULT 0, Notes TEXT, FOREIGN KEY(WalkthroughId) REFERENCES CleaningWalkthroughs(Id) ON DELETE CASCADE,
    UNIQUE(WalkthroughId,LineNo));
CREATE INDEX IF NOT EXISTS IX_CleaningWalkthroughAreas_Walkthrough ON CleaningWalkthroughAreas(WalkthroughId,LineNo);
CREATE TABLE IF NOT EXISTS ScheduleEntries(
    Id TEXT PRIMARY KEY, EntryType TEXT NOT NULL DEFAULT 'Job', JobNo TEXT, Title TEXT NOT NULL, Customer TEXT, ServiceAddress TEXT,
    StartAt TEXT NOT NULL, EndAt TEXT NOT NULL, AssignedTo TEXT, Status TEXT NOT NULL DEFAULT 'Scheduled', Recurrence TEXT,
    Notes TEXT, ReadyToBill INTEGER NOT NULL DEFAULT 0, CreatedAt TEXT NOT NULL, UpdatedAt TEXT);
CREATE INDEX IF NOT EXISTS IX_ScheduleEntries_Start ON ScheduleEntries(StartAt);
CREATE INDEX IF NOT EXISTS IX_ScheduleEntries_JobNo ON ScheduleEntries(JobNo);
CREATE INDEX IF NOT EXISTS IX_ScheduleEntries_Assigned ON ScheduleEntries(AssignedTo,StartAt,EndAt);
CREATE TABLE IF NOT EXISTS InventoryAdjustments(
    Id TEXT PRIMARY KEY, Date TEXT NOT NULL, ItemCode TEXT NOT NULL, QtyChange REAL NOT NULL DEFAULT 0, UnitCost REAL NOT NULL DEFAULT 0,
    Reason TEXT, JournalEntryId TEXT, CreatedAt TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS IX_InventoryAdjustments_Item ON InventoryAdjustments(ItemCode,Date);
CREATE TABLE IF NOT EXISTS VendorBills(
    Id TEXT PRIMARY KEY, BillNo TEXT, Date TEXT NOT NULL, DueDate TEXT, Vendor TEXT NOT NULL, Job TEXT, Amount REAL NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Open', LegacyJson TEXT, Terms TEXT, Notes TEXT, PostedEntryId TEXT, PostedAt TEXT, CreatedAt TEXT, UpdatedAt TEXT,
    CorrectionEntryId TEXT, CorrectedAt TEXT, CorrectedBy TEXT, CorrectionReason TEXT, CorrectionType TEXT, ReplacementBillId TEXT, OriginalBillId TEXT);
CREATE INDEX IF NOT EXISTS IX_VendorBills_Vendor ON VendorBills(Vendor);
CREATE INDEX IF NOT EXISTS IX_VendorBills_Date ON VendorBills(Date);
CREATE TABLE IF NOT EXISTS VendorBillLines(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, BillId TEXT NOT NULL, LineNo INTEGER NOT NULL, Description TEXT NOT NULL, GL TEXT NOT NULL, Amount REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(BillId) REFERENCES VendorBills(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_VendorBillLines_Bill ON VendorBillLines(BillId,LineNo);
CREATE TABLE IF NOT EXISTS VendorPayments(
    Id TEXT PRIMARY KEY, PaymentNo TEXT NOT NULL UNIQUE, Date TEXT NOT NULL, Vendor TEXT NOT NULL, Method TEXT NOT NULL, Reference TEXT,
    Amount REAL NOT NULL DEFAULT 0, PaidFromGL TEXT NOT NULL, JournalEntryId TEXT, CreatedAt TEXT NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Posted', ReversalEntryId TEXT, ReversedAt TEXT, ReversedBy TEXT, ReversalReason TEXT);
CREATE INDEX IF NOT EXISTS IX_VendorPayments_Vendor ON VendorPayments(Vendor);
CREATE INDEX IF NOT EXISTS IX_VendorPayments_Date ON VendorPayments(Date);
CREATE TABLE IF NOT EXISTS VendorPaymentApplications(
    PaymentId TEXT NOT NULL, BillId TEXT NOT NULL, Amount REAL NOT NULL DEFAULT 0,
    PRIMARY KEY(PaymentId,BillId),
    FOREIGN KEY(PaymentId) REFERENCES VendorPayments(Id) ON DELETE CASCADE,
    FOREIGN KEY(BillId) REFERENCES VendorBills(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_VendorPaymentApplications_Bill ON VendorPaymentApplications(BillId);
CREATE TABLE IF NOT EXISTS Assets(
    Id TEXT PRIMARY KEY, AssetNo TEXT, Description TEXT, Category TEXT, InServiceDate TEXT, Basis REAL NOT NULL DEFAULT 0, LegacyJson TEXT,
    AcquisitionType TEXT, ModelYear TEXT, AcquisitionDate TEXT, Vendor TEXT, SerialVin TEXT, SalvageValue REAL NOT NULL DEFAULT 0, OpeningAccumDep REAL NOT NULL DEFAULT 0,
    UsefulLifeMonths INTEGER NOT NULL DEFAULT 60, AssetGL TEXT NOT NULL DEFAULT '1300', AccumDepGL TEXT NOT NULL DEFAULT '1310',
    DepExpenseGL TEXT NOT NULL DEFAULT '6140', Status TEXT NOT NULL DEFAULT 'Active', Notes TEXT, DisposedDate TEXT,
    Proceeds REAL NOT NULL DEFAULT 0, DisposalEntryId TEXT, CreatedAt TEXT, UpdatedAt TEXT);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Assets_AssetNo ON Assets(AssetNo COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS AssetDepreciation(
    Id TEXT PRIMARY KEY, AssetId TEXT NOT NULL, PeriodEnd TEXT NOT NULL, Amount REAL NOT NULL DEFAULT 0, JournalEntryId TEXT,
    PostedAt TEXT NOT NULL, UNIQUE(AssetId,PeriodEnd), FOREIGN KEY(AssetId) REFERENCES Assets(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_AssetDepreciation_Asset ON AssetDepreciation(AssetId,PeriodEnd);
CREATE TABLE IF NOT EXISTS Debts(
    Id TEXT PRIMARY KEY, AssetId TEXT, Lender TEXT NOT NULL, AccountNo TEXT, OriginalPrincipal REAL NOT NULL DEFAULT 0,
    InterestRate REAL NOT NULL DEFAULT 0, TermMonths INTEGER NOT NULL DEFAULT 0, PaymentAmount REAL NOT NULL DEFAULT 0,
    FirstPaymentDate TEXT, BalloonAmount REAL NOT NULL DEFAULT 0, LiabilityGL TEXT NOT NULL DEFAULT '2200',
    PaidFromGL TEXT NOT NULL DEFAULT '1010', Status TEXT NOT NULL DEFAULT 'Active', Notes TEXT, CreatedAt TEXT, UpdatedAt TEXT,
    AutoPost INTEGER NOT NULL DEFAULT 0, PaymentDay INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY(AssetId) REFERENCES Assets(Id) ON DELETE SET NULL);
CREATE INDEX IF NOT EXISTS IX_Debts_Asset ON Debts(AssetId);
CREATE TABLE IF NOT EXISTS DebtPayments(
    Id TEXT PRIMARY KEY, DebtId TEXT NOT NULL, Date TEXT NOT NULL, Reference TEXT, PaymentAmount REAL NOT NULL DEFAULT 0,
    PrincipalAmount REAL NOT NULL DEFAULT 0, InterestAmount REAL NOT NULL DEFAULT 0, PaidFromGL TEXT NOT NULL,
    JournalEntryId TEXT, CreatedAt TEXT NOT NULL, FOREIGN KEY(DebtId) REFERENCES Debts(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_DebtPayments_Debt ON DebtPayments(DebtId,Date);
CREATE TABLE IF NOT EXISTS FinancialAccounts(
    GL TEXT PRIMARY KEY, Kind TEXT NOT NULL, DisplayName TEXT, Active INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY(GL) REFERENCES Accounts(Number));
CREATE TABLE IF NOT EXISTS Reconciliations(
    Id TEXT PRIMARY KEY, AccountGL TEXT NOT NULL, StatementStart TEXT, StatementEnd TEXT, StatementEndingBalance REAL NOT NULL DEFAULT 0,
    BeginningBalance REAL NOT NULL DEFAULT 0, CompletedAt TEXT, LegacyJson TEXT);
CREATE TABLE IF NOT EXISTS ReconciliationItems(
    ReconciliationId TEXT NOT NULL, AccountGL TEXT NOT NULL, EntryId TEXT NOT NULL,
    PRIMARY KEY(ReconciliationId,AccountGL,EntryId),
    FOREIGN KEY(ReconciliationId) REFERENCES Reconciliations(Id) ON DELETE CASCADE,
    FOREIGN KEY(EntryId) REFERENCES JournalEntries(Id) ON DELETE RESTRICT);
CREATE UNIQUE INDEX IF NOT EXISTS UX_ReconciliationItems_AccountEntry ON ReconciliationItems(AccountGL,EntryId);
CREATE TABLE IF NOT EXISTS RecurringTransactions(
    Id TEXT PRIMARY KEY, Name TEXT, Frequency TEXT, NextDueDate TEXT, Amount REAL NOT NULL DEFAULT 0, Active INTEGER NOT NULL DEFAULT 1, LegacyJson TEXT,
    Vendor TEXT, Terms TEXT, ExpenseGL TEXT, Description TEXT, AutoCreateDraft INTEGER NOT NULL DEFAULT 1);

CREATE TABLE IF NOT EXISTS RecurringJournalTemplates(
    Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Payee TEXT, Memo TEXT, Customer TEXT, Job TEXT, Active INTEGER NOT NULL DEFAULT 1,
    NextPeriodEnd TEXT NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT);
CREATE TABLE IF NOT EXISTS RecurringJournalTemplateLines(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, TemplateId TEXT NOT NULL, LineNo INTEGER NOT NULL, GL TEXT NOT NULL, Debit REAL NOT NULL DEFAULT 0, Credit REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(TemplateId) REFERENCES RecurringJournalTemplates(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_RecurringJournalTemplateLines_Template ON RecurringJournalTemplateLines(TemplateId,LineNo);
CREATE TABLE IF NOT EXISTS RecurringJournalRuns(
    TemplateId TEXT NOT NULL, PeriodEnd TEXT NOT NULL, JournalEntryId TEXT NOT NULL, CreatedAt TEXT NOT NULL,
    PRIMARY KEY(TemplateId,PeriodEnd), FOREIGN KEY(TemplateId) REFERENCES RecurringJournalTemplates(Id) ON DELETE RESTRICT,
    FOREIGN KEY(JournalEntryId) REFERENCES JournalEntries(Id) ON DELETE RESTRICT);
CREATE TABLE IF NOT EXISTS Budgets(
    FiscalYear INTEGER NOT NULL, GL TEXT NOT NULL, Month INTEGER NOT NULL, Amount REAL NOT NULL DEFAULT 0,
    PRIMARY KEY(FiscalYear,GL,Month), FOREIGN KEY(GL) REFERENCES Accounts(Number));
CREATE INDEX IF NOT EXISTS IX_Budgets_FiscalYear ON Budgets(FiscalYear,GL,Month);
CREATE TABLE IF NOT EXISTS Attachments(
    Id TEXT PRIMARY KEY, EntityType TEXT NOT NULL, EntityId TEXT NOT NULL, OriginalName TEXT, StoredPath TEXT, DocumentDate TEXT, Description TEXT);
CREATE TABLE IF NOT EXISTS Settings(Key TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS AuditEvents(
    Id TEXT PRIMARY KEY, Timestamp TEXT NOT NULL, WindowsUser TEXT, AppUser TEXT, AppUserId TEXT, Computer TEXT, Version TEXT, Action TEXT NOT NULL, Area TEXT NOT NULL,
    RecordKey TEXT, Details TEXT, PreviousHash TEXT NOT NULL DEFAULT '', EventHash TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS IX_AuditEvents_Timestamp ON AuditEvents(Timestamp);
CREATE TABLE IF NOT EXISTS LegacyRecords(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, SourceFile TEXT NOT NULL, LegacyId TEXT, RawJson TEXT NOT NULL,
    UNIQUE(SourceFile, LegacyId));
CREATE TABLE IF NOT EXISTS ClosedPeriods(
    MonthEnd TEXT PRIMARY KEY, ClosedAt TEXT NOT NULL, ClosedBy TEXT, ReopenedAt TEXT, ReopenedBy TEXT, Notes TEXT, BackupPath TEXT, ControlReportPath TEXT);
CREATE TABLE IF NOT EXISTS YearEndClosures(
    FiscalYearEnd TEXT PRIMARY KEY, FiscalYearStart TEXT NOT NULL, NetIncome REAL NOT NULL DEFAULT 0, CloseEntryId TEXT,
    ClosedAt TEXT NOT NULL, ClosedBy TEXT, ReopenedAt TEXT, ReopenedBy TEXT, ReversalEntryId TEXT, Notes TEXT, BackupPath TEXT, ReportPath TEXT);
CREATE TABLE IF NOT EXISTS Estimates(
    Id TEXT PRIMARY KEY, EstimateNo TEXT NOT NULL UNIQUE, Date TEXT NOT NULL, Customer TEXT, Project TEXT,
    EstimateType TEXT NOT NULL DEFAULT 'Construction', Status TEXT NOT NULL DEFAULT 'Draft', JobNo TEXT, QuoteNo TEXT,
    TotalCost REAL NOT NULL DEFAULT 0, TotalSell REAL NOT NULL DEFAULT 0, CreatedAt TEXT NOT NULL, UpdatedAt TEXT);
CREATE INDEX IF NOT EXISTS IX_Estimates_Customer ON Estimates(Customer,Date);
CREATE INDEX IF NOT EXISTS IX_Estimates_Status ON Estimates(Status,Date);
CREATE TABLE IF NOT EXISTS EstimateLines(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, EstimateId TEXT NOT NULL, LineNo INTEGER NOT NULL, Included INTEGER NOT NULL DEFAULT 1,
    Category TEXT, WorkType TEXT, ItemName TEXT NOT NULL, Description TEXT, Quantity REAL NOT NULL DEFAULT 0, Unit TEXT,
    MaterialUnitCost REAL NOT NULL DEFAULT 0, LaborUnitCost REAL NOT NULL DEFAULT 0, EquipmentUnitCost REAL NOT NULL DEFAULT 0,
    SubcontractorUnitCost REAL NOT NULL DEFAULT 0, OtherUnitCost REAL NOT NULL DEFAULT 0, WastePercent REAL NOT NULL DEFAULT 0,
    MarkupPercent REAL NOT NULL DEFAULT 0, SovCategory TEXT, MaterialDetailJson TEXT, LaborDetailJson TEXT, EquipmentDetailJson TEXT,
    LaborBurdenPercent REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(EstimateId) REFERENCES Estimates(Id) ON DELETE CASCADE, UNIQUE(EstimateId,LineNo));
CREATE INDEX IF NOT EXISTS IX_EstimateLines_Estimate ON EstimateLines(EstimateId,LineNo);
CREATE TABLE IF NOT EXISTS JobCostLines(
    Id TEXT PRIMARY KEY, JobNo TEXT NOT NULL, LineNo INTEGER NOT NULL, Category TEXT NOT NULL, Description TEXT,
    OriginalBudget REAL NOT NULL DEFAULT 0, ScheduledValue REAL NOT NULL DEFAULT 0, Active INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT NOT NULL, UpdatedAt TEXT,
    UNIQUE(JobNo,LineNo));
CREATE INDEX IF NOT EXISTS IX_JobCostLines_JobNo ON JobCostLines(JobNo,LineNo);
CREATE TABLE IF NOT EXISTS ChangeOrders(
    Id TEXT PRIMARY KEY, JobNo TEXT NOT NULL, ChangeOrderNo TEXT NOT NULL, Date TEXT NOT NULL, Description TEXT,
    ContractAdjustment REAL NOT NULL DEFAULT 0, Status TEXT NOT NULL DEFAULT 'Draft', ApprovedDate TEXT, Notes TEXT,
    CreatedAt TEXT NOT NULL, UpdatedAt TEXT, UNIQUE(JobNo,ChangeOrderNo));
CREATE INDEX IF NOT EXISTS IX_ChangeOrders_JobNo ON ChangeOrders(JobNo,Date);
CREATE TABLE IF NOT EXISTS ChangeOrderLines(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, ChangeOrderId TEXT NOT NULL, CostLineId TEXT, Description TEXT,
    CostAdjustment REAL NOT NULL DEFAULT 0, FOREIGN KEY(ChangeOrderId) REFERENCES ChangeOrders(Id) ON DELETE CASCADE,
    FOREIGN KEY(CostLineId) REFERENCES JobCostLines(Id) ON DELETE SET NULL);
CREATE INDEX IF NOT EXISTS IX_ChangeOrderLines_Order ON ChangeOrderLines(ChangeOrderId);
CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
""";
        // Microsoft.Data.Sqlite runs each statement of the script in turn within this single call.
        cmd.ExecuteNonQuery();
        // Each EnsureColumn call adds a column only when the table lacks it, so on a new company
        // the columns already created by the script above are skipped. SQLite's ADD COLUMN refuses
        // NOT NULL without a non-null default, so any new NOT NULL column added this way needs a
        // DEFAULT, and existing rows take that default.
        EnsureColumn(c, "Jobs", "ContractAmount", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "JournalEntries", "Payee", "TEXT");
        // An older JournalEntries table gets this column with every existing row set to 'Posted'.
        // The backfill at the end of Initialize also sets 'Posted' on any row whose Status is null
        // or blank.
        EnsureColumn(c, "JournalEntries", "Status", "TEXT NOT NULL DEFAULT 'Posted'");
        EnsureColumn(c, "JournalEntries", "PostedAt", "TEXT");
        EnsureColumn(c, "JournalEntries", "UpdatedAt", "TEXT");
        EnsureColumn(c, "JournalEntries", "ReversalOfEntryId", "TEXT");
        EnsureColumn(c, "JournalEntries", "ReversalEntryId", "TEXT");
        // RecurringRequested, RecurringTemplateId and PaymentMethod are not in the CREATE script,
        // so these calls add them on new companies as well as old ones.
        EnsureColumn(c, "JournalEntries", "RecurringRequested", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "JournalEntries", "RecurringTemplateId", "TEXT");
        EnsureColumn(c, "JournalEntries", "PaymentMethod", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, "Reconciliations", "BeginningBalance", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "Invoices", "DocumentType", "TEXT NOT NULL DEFAULT 'Invoice'");
        EnsureColumn(c, "Invoices", "Pickup", "TEXT");
        EnsureColumn(c, "Invoices", "DropOff", "TEXT");
        EnsureColumn(c, "Invoices", "PilotDriver", "TEXT");
        EnsureColumn(c, "Invoices", "TruckDriver", "TEXT");
        EnsureColumn(c, "Invoices", "ServiceStartDate", "TEXT");
        EnsureColumn(c, "Invoices", "ServiceFinishDate", "TEXT");
        EnsureColumn(c, "Invoices", "StartTime", "TEXT");
        EnsureColumn(c, "Invoices", "FinishTime", "TEXT");
        EnsureColumn(c, "Invoices", "Mileage", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "Invoices", "Notes", "TEXT");
        EnsureColumn(c, "Invoices", "PostedEntryId", "TEXT");
        EnsureColumn(c, "Invoices", "PostedAt", "TEXT");
        EnsureColumn(c, "Invoices", "CreatedAt", "TEXT");
        EnsureColumn(c, "Invoices", "UpdatedAt", "TEXT");
        EnsureColumn(c, "Invoices", "ConvertedInvoiceId", "TEXT");
        EnsureColumn(c, "InvoiceLines", "CostLineId", "TEXT");
        // InvoiceLines.Taxable and the three Invoices tax columns after it are also missing from
        // the CREATE script, so this is the only place they are created.
        EnsureColumn(c, "InvoiceLines", "Taxable", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Invoices", "TaxRate", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "Invoices", "SalesTax", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "Invoices", "SalesTaxMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "ServiceItems", "ItemType", "TEXT NOT NULL DEFAULT 'Service'");
        EnsureColumn(c, "ServiceItems", "TrackInventory", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "ServiceItems", "Cost", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "ServiceItems", "InventoryGL", "TEXT NOT NULL DEFAULT '1220'");
        EnsureColumn(c, "ServiceItems", "CogsGL", "TEXT NOT NULL DEFAULT '5000'");
        EnsureColumn(c, "ServiceItems", "QtyOnHand", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "ServiceItems", "ReorderPoint", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "ServiceItems", "Taxable", "INTEGER NOT NULL DEFAULT 0");
        // These migrations run in this order on the same connection. Several later EnsureColumn
        // and CREATE INDEX calls name tables this method does not create, such as the trucking and
        // payroll tables, so those calls must stay after this list.
        // The steps up to schema 33 stamp their own version without looking at the current one, so
        // on a company already past 33 they would move the version back and every later step, the
        // audit-chain backfill included, would run again. Once past 33 they are skipped.
        using (var version = c.CreateCommand())
        {
            // Reads the stored version. When the row is missing, ExecuteScalar returns null,
            // Convert.ToString gives an empty string and TryParse fails, so the gated steps run.
            // For example, a stored "32" runs them and a stored "40" skips them.
            version.CommandText = "SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion'";
            // The block runs when the value cannot be parsed or is below 33. A stored value of
            // exactly 33 also skips it.
            if (!int.TryParse(Convert.ToString(version.ExecuteScalar()), out var schema) || schema < 33)
            {
                // The gated migrations run in this listed order on the same connection. Each
                // receives the connection, so any of them can use the tables and columns that the
                // steps before it added.
                CashSaleCorrectionAndScheduleSchemaMigration.Apply(c);
                ContactActiveAndJobExpenseCorrectionSchemaMigration.Apply(c);
                CanceledStatusNormalization.Apply(c);
                VendorCorrectionSchemaMigration.Apply(c);
                EmployeeCenterSchemaMigration.Apply(c);
                SmartOnboardingSchemaMigration.Apply(c);
                EmployeeLifecycleSchemaMigration.Apply(c);
                TruckingCarrierSchemaMigration.Apply(c);
                FleetIntegritySchemaMigration.Apply(c);
                TruckingDocumentSchemaMigration.Apply(c);
                TruckingDriverSchemaMigration.Apply(c);
                PayrollSchemaMigration.Apply(c);
                PayrollTaxHoursSchemaMigration.Apply(c);
                PayrollTaxEngineSchemaMigration.Apply(c);
            }
        }
        // From here on, the migrations run on every Initialize whatever the stored version is,
        // always after the version-gated block has run or been skipped.
        MoneyArchitectureSchemaMigration.Apply(c);
        SalesArExactMoneySchemaMigration.Apply(c);
        ApExactMoneySchemaMigration.Apply(c);
        PayrollExactMoneySchemaMigration.Apply(c);
        RemainingExactMoneySchemaMigration.Apply(c);
        SecuritySchemaMigration.Apply(c);
        // Runs on every start, after the security migration and on the same connection.
        EmployeeDocumentStorageService.EncryptExistingPlaintextDocuments(c);
        // These void and reversal columns exist only through EnsureColumn, because the CREATE
        // script has no such columns on Invoices or CustomerPayments.
        EnsureColumn(c, "Invoices", "VoidEntryId", "TEXT");
        EnsureColumn(c, "Invoices", "VoidedAt", "TEXT");
        EnsureColumn(c, "Invoices", "VoidReason", "TEXT");
        EnsureColumn(c, "Invoices", "VoidPaymentDisposition", "TEXT");
        EnsureColumn(c, "CustomerPayments", "Status", "TEXT NOT NULL DEFAULT 'Posted'");
        EnsureColumn(c, "CustomerPayments", "ReversalEntryId", "TEXT");
        EnsureColumn(c, "CustomerPayments", "ReversedAt", "TEXT");
        EnsureColumn(c, "CustomerPayments", "ReversalReason", "TEXT");
        // VendorBills already has these columns in the CREATE script. The calls add them to older
        // files whose table was created without them.
        EnsureColumn(c, "VendorBills", "Terms", "TEXT");
        EnsureColumn(c, "VendorBills", "Notes", "TEXT");
        EnsureColumn(c, "VendorBills", "PostedEntryId", "TEXT");
        EnsureColumn(c, "VendorBills", "PostedAt", "TEXT");
        EnsureColumn(c, "VendorBills", "CreatedAt", "TEXT");
        EnsureColumn(c, "VendorBills", "UpdatedAt", "TEXT");
        EnsureColumn(c, "VendorBillLines", "CostLineId", "TEXT");
        // VendorBillLines' inventory columns are not in the CREATE script. InventoryUnitCostMinor
        // is an INTEGER, unlike the REAL amounts in the script.
        EnsureColumn(c, "VendorBillLines", "InventoryMode", "TEXT");
        EnsureColumn(c, "VendorBillLines", "InventoryItemCode", "TEXT");
        EnsureColumn(c, "VendorBillLines", "InventoryQty", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "VendorBillLines", "InventoryUnitCostMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "TruckingLoadEstimatedCosts", "VendorContactId", "TEXT");
        EnsureColumn(c, "TruckingLoadEstimatedCosts", "VendorName", "TEXT");
        using (var pilotCostCommand = c.CreateCommand())
        {
            // Creates the expected-cost table, with amounts stored in integer minor units. The
            // unique key on SourceType, SourceId and SourceLineId allows at most one expected-cost
            // row for each source line, so inserting a second row for the same line fails.
            pilotCostCommand.CommandText = """
CREATE TABLE IF NOT EXISTS JobExpectedCosts(
Id TEXT PRIMARY KEY,
JobNo TEXT NOT NULL,
SourceType TEXT NOT NULL,
SourceId TEXT NOT NULL,
SourceLineId TEXT NOT NULL,
Category TEXT NOT NULL,
Description TEXT,
VendorContactId TEXT,
VendorName TEXT,
ExpectedAmountMinor INTEGER NOT NULL DEFAULT 0,
Status TEXT NOT NULL DEFAULT 'Expected',
MatchedVendorBillLineId TEXT,
MatchedVendorBillId TEXT,
ActualAmountMinor INTEGER,
VarianceMinor INTEGER,
MatchedAt TEXT,
CreatedAt TEXT NOT NULL,
UpdatedAt TEXT NOT NULL,
UNIQUE(SourceType,SourceId,SourceLineId));
CREATE INDEX IF NOT EXISTS IX_JobExpectedCosts_JobStatus ON JobExpectedCosts(JobNo,Status);
CREATE INDEX IF NOT EXISTS IX_JobExpectedCosts_VendorStatus ON JobExpectedCosts(VendorContactId,VendorName,Status);
""";
            // The table and both of its indexes are created by this single call. Each statement is
            // skipped if its object already exists.
            pilotCostCommand.ExecuteNonQuery();
        }

        // These columns must exist before the index block below is built. Creating an index on a
        // column that does not yet exist fails.
        EnsureColumn(c, "VendorBillLines", "Job", "TEXT");
        EnsureColumn(c, "VendorBillLines", "AssetId", "TEXT");
        EnsureColumn(c, "VendorBillLines", "ExpectedCostId", "TEXT");
        // These columns are already in the CREATE statement above. The calls add them to a
        // JobExpectedCosts table that was created earlier without them.
        EnsureColumn(c, "JobExpectedCosts", "MatchedVendorBillId", "TEXT");
        EnsureColumn(c, "JobExpectedCosts", "ActualAmountMinor", "INTEGER");
        EnsureColumn(c, "JobExpectedCosts", "VarianceMinor", "INTEGER");
        EnsureColumn(c, "JobExpectedCosts", "MatchedAt", "TEXT");
        using (var pilotIndexCommand = c.CreateCommand())
        {
            // Runs after Job and AssetId were ensured on VendorBillLines, because each index names
            // one of those columns.
            pilotIndexCommand.CommandText = """
CREATE INDEX IF NOT EXISTS IX_VendorBillLines_Job ON VendorBillLines(Job);
CREATE INDEX IF NOT EXISTS IX_VendorBillLines_AssetId ON VendorBillLines(AssetId);
""";
            pilotIndexCommand.ExecuteNonQuery();
        }
        // TruckingEquipment and TruckingLoads are not created by this method. These columns are
        // added before the asset indexes below, which name them.
        EnsureColumn(c, "TruckingEquipment", "AssetId", "TEXT");
        EnsureColumn(c, "TruckingLoads", "TractorAssetId", "TEXT");
        EnsureColumn(c, "TruckingLoads", "TrailerAssetId", "TEXT");
        using (var pilotAssetCommand = c.CreateCommand())
        {
            pilotAssetCommand.CommandText = """
CREATE INDEX IF NOT EXISTS IX_TruckingEquipment_AssetId ON TruckingEquipment(AssetId);
CREATE INDEX IF NOT EXISTS IX_TruckingLoads_TractorAssetId ON TruckingLoads(TractorAssetId);
CREATE INDEX IF NOT EXISTS IX_TruckingLoads_TrailerAssetId ON TruckingLoads(TrailerAssetId);
""";
            pilotAssetCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantMenuCommand = c.CreateCommand())
        {
            // Creates the menu, ingredient-unit and recipe tables. Ingredients reference
            // ServiceItems with ON DELETE RESTRICT, so a service item used by a recipe or unit row
            // cannot be deleted while it is in use. Recipe lines are removed together with their
            // menu item, and UNIQUE(MenuItemId,LineNo) allows one line per number on each menu
            // item.
            pilotRestaurantMenuCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantMenuItems(
Id TEXT PRIMARY KEY,
Code TEXT NOT NULL UNIQUE,
Name TEXT NOT NULL,
Category TEXT NOT NULL,
SellingPriceMinor INTEGER NOT NULL DEFAULT 0,
RevenueGL TEXT NOT NULL DEFAULT '4010',
Taxable INTEGER NOT NULL DEFAULT 1,
Active INTEGER NOT NULL DEFAULT 1,
Description TEXT,
CreatedAt TEXT NOT NULL,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT);
CREATE INDEX IF NOT EXISTS IX_RestaurantMenuItems_CategoryActive ON RestaurantMenuItems(Category,Active,Name);
CREATE TABLE IF NOT EXISTS RestaurantIngredientUnits(
IngredientItemId TEXT PRIMARY KEY,
CountUnit TEXT NOT NULL DEFAULT 'Each',
RecipeUnit TEXT NOT NULL DEFAULT 'Each',
CountUnitsPerPurchase REAL NOT NULL DEFAULT 1,
RecipeUnitsPerCount REAL NOT NULL DEFAULT 1,
YieldPercent REAL NOT NULL DEFAULT 100,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT,
FOREIGN KEY(IngredientItemId) REFERENCES ServiceItems(Id) ON DELETE RESTRICT);
CREATE TABLE IF NOT EXISTS RestaurantRecipeLines(
Id TEXT PRIMARY KEY,
MenuItemId TEXT NOT NULL,
LineNo INTEGER NOT NULL,
IngredientItemId TEXT NOT NULL,
Quantity REAL NOT NULL DEFAULT 0,
FOREIGN KEY(MenuItemId) REFERENCES RestaurantMenuItems(Id) ON DELETE CASCADE,
FOREIGN KEY(IngredientItemId) REFERENCES ServiceItems(Id) ON DELETE RESTRICT,
UNIQUE(MenuItemId,LineNo));
CREATE INDEX IF NOT EXISTS IX_RestaurantRecipeLines_Menu ON RestaurantRecipeLines(MenuItemId,LineNo);
CREATE INDEX IF NOT EXISTS IX_RestaurantRecipeLines_Ingredient ON RestaurantRecipeLines(IngredientItemId);
""";
            pilotRestaurantMenuCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantPriceCommand = c.CreateCommand())
        {
            // Creates one price-history row per bill line, enforced by UNIQUE(BillId,BillLineNo),
            // so recording the same line a second time fails on insert. Costs are kept in integer
            // minor units, along with the previous vendor cost and the average costs before and
            // after.
            pilotRestaurantPriceCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantIngredientPriceHistory(
Id TEXT PRIMARY KEY,
Vendor TEXT NOT NULL,
BillId TEXT NOT NULL,
BillNo TEXT NOT NULL,
BillLineNo INTEGER NOT NULL,
BusinessDate TEXT NOT NULL,
IngredientItemId TEXT NOT NULL,
IngredientCode TEXT NOT NULL,
IngredientName TEXT NOT NULL,
QuantityPurchaseUnits REAL NOT NULL DEFAULT 0,
PurchaseUnit TEXT NOT NULL DEFAULT 'Each',
CountUnit TEXT NOT NULL DEFAULT 'Each',
CountUnitsPerPurchase REAL NOT NULL DEFAULT 1,
ReceiptAmountMinor INTEGER NOT NULL DEFAULT 0,
UnitCostMinor INTEGER NOT NULL DEFAULT 0,
PreviousVendorUnitCostMinor INTEGER NOT NULL DEFAULT 0,
PreviousAverageCostMinor INTEGER NOT NULL DEFAULT 0,
NewAverageCostMinor INTEGER NOT NULL DEFAULT 0,
Status TEXT NOT NULL DEFAULT 'Posted',
ReversalEntryId TEXT NOT NULL DEFAULT '',
CreatedAt TEXT NOT NULL,
CreatedBy TEXT,
UNIQUE(BillId,BillLineNo),
FOREIGN KEY(IngredientItemId) REFERENCES ServiceItems(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_RestaurantIngredientPriceHistory_VendorItemDate ON RestaurantIngredientPriceHistory(Vendor,IngredientItemId,BusinessDate);
CREATE INDEX IF NOT EXISTS IX_RestaurantIngredientPriceHistory_ItemDate ON RestaurantIngredientPriceHistory(IngredientItemId,BusinessDate);
""";
            pilotRestaurantPriceCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantWasteCommand = c.CreateCommand())
        {
            // Creates the waste log and the inventory count header and line tables. Count lines
            // are removed with their header by cascade, and UNIQUE(CountId,LineNo) keeps line
            // numbers distinct within each count. Each table that names an ingredient blocks
            // deletion of that ServiceItems row.
            pilotRestaurantWasteCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantWasteLog(
Id TEXT PRIMARY KEY,
BusinessDate TEXT NOT NULL,
IngredientItemId TEXT NOT NULL,
IngredientCode TEXT NOT NULL,
IngredientName TEXT NOT NULL,
QuantityCountUnits REAL NOT NULL DEFAULT 0,
CountUnit TEXT NOT NULL DEFAULT 'Each',
CountUnitsPerPurchase REAL NOT NULL DEFAULT 1,
QuantityPurchaseUnits REAL NOT NULL DEFAULT 0,
UnitCostMinor INTEGER NOT NULL DEFAULT 0,
AmountMinor INTEGER NOT NULL DEFAULT 0,
Reason TEXT NOT NULL,
EmployeeName TEXT NOT NULL DEFAULT '',
Notes TEXT NOT NULL DEFAULT '',
JournalEntryId TEXT NOT NULL DEFAULT '',
CreatedAt TEXT NOT NULL,
CreatedBy TEXT,
FOREIGN KEY(IngredientItemId) REFERENCES ServiceItems(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_RestaurantWasteLog_DateItem ON RestaurantWasteLog(BusinessDate,IngredientItemId);
CREATE TABLE IF NOT EXISTS RestaurantInventoryCounts(
Id TEXT PRIMARY KEY,
BusinessDate TEXT NOT NULL,
Status TEXT NOT NULL DEFAULT 'Posted',
SystemValueMinor INTEGER NOT NULL DEFAULT 0,
CountedValueMinor INTEGER NOT NULL DEFAULT 0,
VarianceValueMinor INTEGER NOT NULL DEFAULT 0,
JournalEntryId TEXT NOT NULL DEFAULT '',
Notes TEXT NOT NULL DEFAULT '',
CreatedAt TEXT NOT NULL,
CreatedBy TEXT);
CREATE INDEX IF NOT EXISTS IX_RestaurantInventoryCounts_Date ON RestaurantInventoryCounts(BusinessDate,CreatedAt);
CREATE TABLE IF NOT EXISTS RestaurantInventoryCountLines(
Id TEXT PRIMARY KEY,
CountId TEXT NOT NULL,
LineNo INTEGER NOT NULL,
IngredientItemId TEXT NOT NULL,
IngredientCode TEXT NOT NULL,
IngredientName TEXT NOT NULL,
PurchaseUnit TEXT NOT NULL DEFAULT 'Each',
CountUnit TEXT NOT NULL DEFAULT 'Each',
CountUnitsPerPurchase REAL NOT NULL DEFAULT 1,
SystemPurchaseQty REAL NOT NULL DEFAULT 0,
SystemCountQty REAL NOT NULL DEFAULT 0,
CountedCountQty REAL NOT NULL DEFAULT 0,
CountedPurchaseQty REAL NOT NULL DEFAULT 0,
VariancePurchaseQty REAL NOT NULL DEFAULT 0,
UnitCostMinor INTEGER NOT NULL DEFAULT 0,
SystemValueMinor INTEGER NOT NULL DEFAULT 0,
CountedValueMinor INTEGER NOT NULL DEFAULT 0,
VarianceValueMinor INTEGER NOT NULL DEFAULT 0,
FOREIGN KEY(CountId) REFERENCES RestaurantInventoryCounts(Id) ON DELETE CASCADE,
FOREIGN KEY(IngredientItemId) REFERENCES ServiceItems(Id) ON DELETE RESTRICT,
UNIQUE(CountId,LineNo));
CREATE INDEX IF NOT EXISTS IX_RestaurantInventoryCountLines_Count ON RestaurantInventoryCountLines(CountId,LineNo);
CREATE INDEX IF NOT EXISTS IX_RestaurantInventoryCountLines_Item ON RestaurantInventoryCountLines(IngredientItemId);
""";
            pilotRestaurantWasteCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantMenuMixCommand = c.CreateCommand())
        {
            // UNIQUE(BusinessDate,MenuItemId) allows one quantity-sold row per menu item per
            // business date. A menu item that has any sales-mix row cannot be deleted.
            pilotRestaurantMenuMixCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantMenuSalesMix(
Id TEXT PRIMARY KEY,
BusinessDate TEXT NOT NULL,
MenuItemId TEXT NOT NULL,
QuantitySold REAL NOT NULL DEFAULT 0,
Source TEXT NOT NULL DEFAULT 'Manual / POS Summary',
CreatedAt TEXT NOT NULL,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT,
FOREIGN KEY(MenuItemId) REFERENCES RestaurantMenuItems(Id) ON DELETE RESTRICT,
UNIQUE(BusinessDate,MenuItemId));
CREATE INDEX IF NOT EXISTS IX_RestaurantMenuSalesMix_Date ON RestaurantMenuSalesMix(BusinessDate,MenuItemId);
CREATE INDEX IF NOT EXISTS IX_RestaurantMenuSalesMix_MenuDate ON RestaurantMenuSalesMix(MenuItemId,BusinessDate);
""";
            pilotRestaurantMenuMixCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantDailyCloseCommand = c.CreateCommand())
        {
            // UNIQUE(BusinessDate,Revision) lets one business date hold several closes, each
            // numbered by its own revision, and rejects a second row with the same date and
            // revision. The GL columns default to fixed account numbers when an insert leaves them
            // out.
            pilotRestaurantDailyCloseCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantDailyCloses(
Id TEXT PRIMARY KEY,
BusinessDate TEXT NOT NULL,
Revision INTEGER NOT NULL DEFAULT 1,
Status TEXT NOT NULL DEFAULT 'Draft',
FoodSalesMinor INTEGER NOT NULL DEFAULT 0,
BeverageSalesMinor INTEGER NOT NULL DEFAULT 0,
CateringSalesMinor INTEGER NOT NULL DEFAULT 0,
DeliverySalesMinor INTEGER NOT NULL DEFAULT 0,
ServiceChargeRevenueMinor INTEGER NOT NULL DEFAULT 0,
PrivateEventSalesMinor INTEGER NOT NULL DEFAULT 0,
OtherSalesMinor INTEGER NOT NULL DEFAULT 0,
DiscountsCompsMinor INTEGER NOT NULL DEFAULT 0,
RefundsVoidsMinor INTEGER NOT NULL DEFAULT 0,
SalesTaxMinor INTEGER NOT NULL DEFAULT 0,
CardTipsMinor INTEGER NOT NULL DEFAULT 0,
GiftCardsSoldMinor INTEGER NOT NULL DEFAULT 0,
CashTenderMinor INTEGER NOT NULL DEFAULT 0,
CardTenderMinor INTEGER NOT NULL DEFAULT 0,
DeliveryAppTenderMinor INTEGER NOT NULL DEFAULT 0,
GiftCardsRedeemedMinor INTEGER NOT NULL DEFAULT 0,
BeginningCashMinor INTEGER NOT NULL DEFAULT 0,
ActualCashCountMinor INTEGER NOT NULL DEFAULT 0,
DepositAmountMinor INTEGER NOT NULL DEFAULT 0,
GrossSalesMinor INTEGER NOT NULL DEFAULT 0,
NetSalesMinor INTEGER NOT NULL DEFAULT 0,
TenderTotalMinor INTEGER NOT NULL DEFAULT 0,
CashOverShortMinor INTEGER NOT NULL DEFAULT 0,
EndingCashMinor INTEGER NOT NULL DEFAULT 0,
CashGL TEXT NOT NULL DEFAULT '1030',
CardClearingGL TEXT NOT NULL DEFAULT '1050',
DeliveryClearingGL TEXT NOT NULL DEFAULT '1040',
DepositCheckingGL TEXT NOT NULL DEFAULT '1010',
GiftCardLiabilityGL TEXT NOT NULL DEFAULT '2510',
TipLiabilityGL TEXT NOT NULL DEFAULT '2520',
SalesTaxLiabilityGL TEXT NOT NULL DEFAULT '2410',
CashOverShortGL TEXT NOT NULL DEFAULT '6180',
JournalEntryId TEXT,
ReversalEntryId TEXT,
Notes TEXT,
CreatedAt TEXT NOT NULL,
CreatedBy TEXT,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT,
UNIQUE(BusinessDate,Revision));
CREATE INDEX IF NOT EXISTS IX_RestaurantDailyCloses_StatusDate ON RestaurantDailyCloses(Status,BusinessDate);
""";
            pilotRestaurantDailyCloseCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantDeliveryCommand = c.CreateCommand())
        {
            // The unique key on Platform, PeriodStart, PeriodEnd and SettlementDate rejects a
            // second settlement for the same platform, period and settlement date.
            pilotRestaurantDeliveryCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantDeliverySettlements(
Id TEXT PRIMARY KEY,
Platform TEXT NOT NULL,
PeriodStart TEXT NOT NULL,
PeriodEnd TEXT NOT NULL,
SettlementDate TEXT NOT NULL,
Status TEXT NOT NULL DEFAULT 'Draft',
GrossSettlementMinor INTEGER NOT NULL DEFAULT 0,
CommissionFeesMinor INTEGER NOT NULL DEFAULT 0,
PromotionsMinor INTEGER NOT NULL DEFAULT 0,
RefundsAdjustmentsMinor INTEGER NOT NULL DEFAULT 0,
OtherFeesMinor INTEGER NOT NULL DEFAULT 0,
ExpectedDepositMinor INTEGER NOT NULL DEFAULT 0,
ActualDepositMinor INTEGER NOT NULL DEFAULT 0,
DepositVarianceMinor INTEGER NOT NULL DEFAULT 0,
DeliveryClearingGL TEXT NOT NULL DEFAULT '1040',
CheckingGL TEXT NOT NULL DEFAULT '1010',
DeliveryFeesGL TEXT NOT NULL DEFAULT '5050',
PromotionsGL TEXT NOT NULL DEFAULT '4070',
RefundAdjustmentsGL TEXT NOT NULL DEFAULT '4090',
OtherFeesGL TEXT NOT NULL DEFAULT '5050',
VarianceGL TEXT NOT NULL DEFAULT '6180',
JournalEntryId TEXT NOT NULL DEFAULT '',
Notes TEXT NOT NULL DEFAULT '',
CreatedAt TEXT NOT NULL,
CreatedBy TEXT,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT,
UNIQUE(Platform,PeriodStart,PeriodEnd,SettlementDate));
CREATE INDEX IF NOT EXISTS IX_RestaurantDeliverySettlements_Period ON RestaurantDeliverySettlements(PeriodStart,PeriodEnd,Platform);
CREATE INDEX IF NOT EXISTS IX_RestaurantDeliverySettlements_StatusDate ON RestaurantDeliverySettlements(Status,SettlementDate);
""";
            pilotRestaurantDeliveryCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantCateringCommand = c.CreateCommand())
        {
            // Creates catering events with money stored in integer minor units. Optional links and
            // notes use NOT NULL DEFAULT '' rather than NULL, so an unset value reads back as an
            // empty string.
            pilotRestaurantCateringCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantCateringEvents(
Id TEXT PRIMARY KEY,
EventName TEXT NOT NULL,
Customer TEXT NOT NULL,
EventDate TEXT NOT NULL,
EventLocation TEXT NOT NULL DEFAULT '',
GuestCount INTEGER NOT NULL DEFAULT 0,
Status TEXT NOT NULL DEFAULT 'Planning',
ExpectedSalesMinor INTEGER NOT NULL DEFAULT 0,
EstimatedFoodCostMinor INTEGER NOT NULL DEFAULT 0,
EstimatedLaborCostMinor INTEGER NOT NULL DEFAULT 0,
OtherDirectCostMinor INTEGER NOT NULL DEFAULT 0,
DepositReceivedMinor INTEGER NOT NULL DEFAULT 0,
DepositAppliedMinor INTEGER NOT NULL DEFAULT 0,
DepositJournalEntryId TEXT NOT NULL DEFAULT '',
DepositApplicationPaymentId TEXT NOT NULL DEFAULT '',
QuoteId TEXT NOT NULL DEFAULT '',
FinalInvoiceId TEXT NOT NULL DEFAULT '',
Notes TEXT NOT NULL DEFAULT '',
CreatedAt TEXT NOT NULL,
CreatedBy TEXT,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT);
CREATE INDEX IF NOT EXISTS IX_RestaurantCateringEvents_Date ON RestaurantCateringEvents(EventDate,Status);
CREATE INDEX IF NOT EXISTS IX_RestaurantCateringEvents_Customer ON RestaurantCateringEvents(Customer,EventDate);
""";
            pilotRestaurantCateringCommand.ExecuteNonQuery();
        }
        using (var pilotRestaurantRosterCommand = c.CreateCommand())
        {
            // Both tables reference Employees, which this method does not create. SQLite accepts a
            // foreign key to a missing table when the table is created, and then checks the
            // reference on insert or update while foreign_keys is ON.
            pilotRestaurantRosterCommand.CommandText = """
CREATE TABLE IF NOT EXISTS RestaurantEmployeeRoles(
Id TEXT PRIMARY KEY,
EmployeeId TEXT NOT NULL,
RoleName TEXT NOT NULL,
HourlyRateMinor INTEGER NOT NULL DEFAULT 0,
IsTipped INTEGER NOT NULL DEFAULT 0,
IsPrimary INTEGER NOT NULL DEFAULT 0,
Active INTEGER NOT NULL DEFAULT 1,
CreatedAt TEXT NOT NULL,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT,
FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_RestaurantEmployeeRoles_Employee ON RestaurantEmployeeRoles(EmployeeId,Active,RoleName);
CREATE TABLE IF NOT EXISTS RestaurantShiftEntries(
Id TEXT PRIMARY KEY,
EmployeeId TEXT NOT NULL,
EmployeeNo TEXT NOT NULL,
EmployeeName TEXT NOT NULL,
WorkDate TEXT NOT NULL,
RoleId TEXT NOT NULL,
RoleName TEXT NOT NULL,
HourlyRateMinor INTEGER NOT NULL DEFAULT 0,
RegularHours REAL NOT NULL DEFAULT 0,
OvertimeHours REAL NOT NULL DEFAULT 0,
RegularPayMinor INTEGER NOT NULL DEFAULT 0,
OvertimePayMinor INTEGER NOT NULL DEFAULT 0,
CashTipsMinor INTEGER NOT NULL DEFAULT 0,
CardTipsMinor INTEGER NOT NULL DEFAULT 0,
TipPoolInMinor INTEGER NOT NULL DEFAULT 0,
TipPoolOutMinor INTEGER NOT NULL DEFAULT 0,
ServiceChargePayMinor INTEGER NOT NULL DEFAULT 0,
Notes TEXT,
CreatedAt TEXT NOT NULL,
CreatedBy TEXT,
UpdatedAt TEXT NOT NULL,
UpdatedBy TEXT,
FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_RestaurantShiftEntries_EmployeeDate ON RestaurantShiftEntries(EmployeeId,WorkDate);
CREATE INDEX IF NOT EXISTS IX_RestaurantShiftEntries_WorkDate ON RestaurantShiftEntries(WorkDate,EmployeeName);
""";
            pilotRestaurantRosterCommand.ExecuteNonQuery();
        }
        // PayrollRuns and PayrollEntries are not created by this method, so these calls rely on
        // those tables already existing by this point.
        EnsureColumn(c, "PayrollRuns", "TipLiabilityGL", "TEXT NOT NULL DEFAULT '2520'");
        EnsureColumn(c, "PayrollEntries", "RestaurantShiftBased", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "PayrollEntries", "RestaurantRegularPayMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "PayrollEntries", "RestaurantOvertimePayMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "PayrollEntries", "CashTipsReportedMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "PayrollEntries", "EmployerTipsPayableMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "PayrollEntries", "ServiceChargePayMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "PayrollEntries", "PaycheckEarningsMinor", "INTEGER NOT NULL DEFAULT 0");
        // Every Assets column from here to UpdatedAt is already in the CREATE script. These calls
        // bring older Assets tables up to the same shape before the backfill below reads Status,
        // UsefulLifeMonths and the GL columns.
        EnsureColumn(c, "Assets", "LegacyJson", "TEXT");
        EnsureColumn(c, "Assets", "AcquisitionType", "TEXT");
        EnsureColumn(c, "Assets", "ModelYear", "TEXT");
        EnsureColumn(c, "Assets", "AcquisitionDate", "TEXT");
        EnsureColumn(c, "Assets", "Vendor", "TEXT");
        EnsureColumn(c, "Assets", "SerialVin", "TEXT");
        EnsureColumn(c, "Assets", "SalvageValue", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "Assets", "OpeningAccumDep", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "Assets", "UsefulLifeMonths", "INTEGER NOT NULL DEFAULT 60");
        EnsureColumn(c, "Assets", "AssetGL", "TEXT NOT NULL DEFAULT '1300'");
        EnsureColumn(c, "Assets", "AccumDepGL", "TEXT NOT NULL DEFAULT '1310'");
        EnsureColumn(c, "Assets", "DepExpenseGL", "TEXT NOT NULL DEFAULT '6140'");
        EnsureColumn(c, "Assets", "Status", "TEXT NOT NULL DEFAULT 'Active'");
        EnsureColumn(c, "Assets", "Notes", "TEXT");
        EnsureColumn(c, "Assets", "DisposedDate", "TEXT");
        EnsureColumn(c, "Assets", "Proceeds", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "Assets", "DisposalEntryId", "TEXT");
        EnsureColumn(c, "Assets", "CreatedAt", "TEXT");
        EnsureColumn(c, "Assets", "UpdatedAt", "TEXT");
        EnsureColumn(c, "Debts", "AutoPost", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Debts", "PaymentDay", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(c, "RecurringTransactions", "Vendor", "TEXT");
        EnsureColumn(c, "RecurringTransactions", "Terms", "TEXT");
        EnsureColumn(c, "RecurringTransactions", "ExpenseGL", "TEXT");
        EnsureColumn(c, "RecurringTransactions", "Description", "TEXT");
        EnsureColumn(c, "RecurringTransactions", "AutoCreateDraft", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(c, "ClosedPeriods", "BackupPath", "TEXT");
        EnsureColumn(c, "ClosedPeriods", "ControlReportPath", "TEXT");
        // ContractAmount was already ensured earlier in Initialize, so this second call finds the
        // column and does nothing. It does guarantee the column exists before
        // EnsureJobContractExactMoney, which reads it.
        EnsureColumn(c, "Jobs", "FinishDate", "TEXT");
        EnsureColumn(c, "Jobs", "ContractAmount", "REAL NOT NULL DEFAULT 0");
        // Must run after ContractAmount exists, because both the backfill and the triggers it
        // creates read that column.
        EnsureJobContractExactMoney(c);
        EnsureColumn(c, "Jobs", "PhysicalCompletionPercent", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(c, "JobExpenses", "CostLineId", "TEXT");
        EnsureColumn(c, "JobExpenses", "PayeeContactId", "TEXT");
        // ScheduledValue is already in the JobCostLines CREATE statement. The call adds it to an
        // older table created without it.
        EnsureColumn(c, "JobCostLines", "ScheduledValue", "REAL NOT NULL DEFAULT 0");
        // Runs after the Jobs, JobExpenses and JobCostLines columns above have been ensured.
        RemainingExactMoneySchemaMigration.RepairMissingMinorColumns(c);
        EnsureColumn(c, "Contacts", "Address1", "TEXT");
        EnsureColumn(c, "Contacts", "City", "TEXT");
        EnsureColumn(c, "Contacts", "State", "TEXT");
        EnsureColumn(c, "Contacts", "Zip", "TEXT");
        EnsureColumn(c, "Contacts", "TaxReportable", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Contacts", "TaxCategory", "TEXT");
        EnsureColumn(c, "AuditEvents", "AppUser", "TEXT");
        EnsureColumn(c, "AuditEvents", "AppUserId", "TEXT");
        EnsureColumn(c, "Contacts", "TaxClassification", "TEXT");
        EnsureColumn(c, "Contacts", "TaxLegalName", "TEXT");
        EnsureColumn(c, "Contacts", "TaxId", "TEXT");
        EnsureColumn(c, "Contacts", "W9OnFile", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "Contacts", "DefaultPaymentMethod", "TEXT");
        EnsureColumn(c, "Contacts", "TaxFormSuggestion", "TEXT");
        EnsureColumn(c, "Contacts", "TaxReviewRequired", "INTEGER NOT NULL DEFAULT 0");
        // The backfill runs last, after every column it touches has been ensured. Each UPDATE
        // changes only rows whose value is null or blank, so running it on every start does not
        // change rows that already hold values.
        using var backfill = c.CreateCommand();
        // Order matters in this script. Status is filled before PostedAt, so a row whose status
        // was blank becomes 'Posted' and then receives PostedAt=CreatedAt. Jobs.FinishDate is
        // filled before the invoice dates, which read it. An asset with Category "Service Vehicle"
        // lowers to text containing 'vehicle' and gets 60 months, 1300 and 1310, while a null
        // Category becomes '' and gets 36, 1400 and 1410. An invoice whose Job matches no JobNo
        // gets NULL from the subquery and stays unfilled.
        backfill.CommandText = """
UPDATE Invoices SET DocumentType='Invoice' WHERE DocumentType IS NULL OR trim(DocumentType)='';
UPDATE JournalEntries SET Status='Posted' WHERE Status IS NULL OR trim(Status)='';
UPDATE CustomerPayments SET Status='Posted' WHERE Status IS NULL OR trim(Status)='';
UPDATE JournalEntries SET PostedAt=CreatedAt WHERE Status IN ('Posted','Reversed') AND (PostedAt IS NULL OR trim(PostedAt)='');
UPDATE JournalEntries SET UpdatedAt=CreatedAt WHERE UpdatedAt IS NULL OR trim(UpdatedAt)='';
UPDATE Assets SET Status='Active' WHERE Status IS NULL OR trim(Status)='';
UPDATE Assets SET UsefulLifeMonths=CASE WHEN lower(COALESCE(Category,'')) LIKE '%vehicle%' THEN 60 ELSE 36 END WHERE UsefulLifeMonths IS NULL OR UsefulLifeMonths<=0;
UPDATE Assets SET AssetGL=CASE WHEN lower(COALESCE(Category,'')) LIKE '%vehicle%' THEN '1300' ELSE '1400' END WHERE AssetGL IS NULL OR trim(AssetGL)='';
UPDATE Assets SET AccumDepGL=CASE WHEN lower(COALESCE(Category,'')) LIKE '%vehicle%' THEN '1310' ELSE '1410' END WHERE AccumDepGL IS NULL OR trim(AccumDepGL)='';
UPDATE Assets SET DepExpenseGL='6140' WHERE DepExpenseGL IS NULL OR trim(DepExpenseGL)='';
UPDATE Jobs SET FinishDate=Date WHERE FinishDate IS NULL OR trim(FinishDate)='';
UPDATE Invoices SET ServiceStartDate=(SELECT j.Date FROM Jobs j WHERE j.JobNo=Invoices.Job) WHERE (ServiceStartDate IS NULL OR trim(ServiceStartDate)='') AND COALESCE(Job,'')<>'';
UPDATE Invoices SET ServiceFinishDate=(SELECT COALESCE(NULLIF(j.FinishDate,''),j.Date) FROM Jobs j WHERE j.JobNo=Invoices.Job) WHERE (ServiceFinishDate IS NULL OR trim(ServiceFinishDate)='') AND COALESCE(Job,'')<>'';
""";
        // All of the UPDATE statements run in this single call, in the order they are written.
        backfill.ExecuteNonQuery();
    }
    /// <summary>
    /// Adds an integer cents copy of Jobs.ContractAmount and keeps it in step through triggers. It
    /// does all of this only the first time, when the column is missing, so the triggers are
    /// created together with the column and never afterwards.
    /// </summary>
    private static void EnsureJobContractExactMoney(Microsoft.Data.Sqlite.SqliteConnection c)
    {
        using (var q=c.CreateCommand()) { q.CommandText="PRAGMA table_info(Jobs)"; using var r=q.ExecuteReader(); while(r.Read()) if(string.Equals(r.GetString(1),"ContractAmountMinor",StringComparison.OrdinalIgnoreCase)) return; }
        // The ALTER, backfill, triggers and check all commit together. Disposing the transaction
        // without Commit, for example when the check throws, rolls everything back, so the column
        // stays missing and the next start tries again.
        using var tx=c.BeginTransaction();
        // Amounts round half away from zero, because CAST to INTEGER truncates toward zero. For
        // example, 10.25 gives 1025.0 + 0.5 = 1025.5, which truncates to 1025, and -3.756 gives
        // -375.6 - 0.5 = -376.1, which truncates to -376. The update trigger fires only on changes
        // to ContractAmount, so its own write to ContractAmountMinor does not fire it again.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=@"
ALTER TABLE Jobs ADD COLUMN ContractAmountMinor INTEGER NOT NULL DEFAULT 0;
UPDATE Jobs SET ContractAmountMinor = CAST((COALESCE(ContractAmount,0)*100.0)
    + CASE WHEN COALESCE(ContractAmount,0)>=0 THEN 0.5 ELSE -0.5 END AS INTEGER);
CREATE TRIGGER IF NOT EXISTS TR_Jobs_MoneyMinor_Insert AFTER INSERT ON Jobs
BEGIN UPDATE Jobs SET ContractAmountMinor = CAST((COALESCE(NEW.ContractAmount,0)*100.0)
    + CASE WHEN COALESCE(NEW.ContractAmount,0)>=0 THEN 0.5 ELSE -0.5 END AS INTEGER) WHERE rowid=NEW.rowid; END;
CREATE TRIGGER IF NOT EXISTS TR_Jobs_MoneyMinor_Update AFTER UPDATE OF ContractAmount ON Jobs
BEGIN UPDATE Jobs SET ContractAmountMinor = CAST((COALESCE(NEW.ContractAmount,0)*100.0)
    + CASE WHEN COALESCE(NEW.ContractAmount,0)>=0 THEN 0.5 ELSE -0.5 END AS INTEGER) WHERE rowid=NEW.rowid; END;";cmd.ExecuteNonQuery();}
        // Recomputes the same rounding for every row and counts rows whose stored minor value
        // differs. Any count other than zero throws before Commit, which rolls back the whole
        // change.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=@"SELECT COUNT(*) FROM Jobs WHERE ContractAmountMinor <> CAST((COALESCE(ContractAmount,0)*100.0)
                + CASE WHEN COALESCE(ContractAmount,0)>=0 THEN 0.5 ELSE -0.5 END AS INTEGER)"; if(Convert.ToInt32(cmd.ExecuteScalar()??0)!=0)throw new InvalidOperationException("QB1H Job exact-money integrity repair failed; changes were rolled back.");}
        // Commit happens only after the check above has counted zero mismatched rows.
        tx.Commit();
    }

    private static void EnsureColumn(SqliteConnection c, string table, string column, string definition)
    {
        using var info = c.CreateCommand();
        info.CommandText = $"PRAGMA table_info({table})";
        using var reader = info.ExecuteReader();
        while (reader.Read())
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        reader.Close();
        using var alter = c.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs one query on its own connection from Open and returns the first column of the first
    /// row, or null when there is no row. Because it goes through Open, each call also passes
    /// through the license and network-path checks. Each argument is a name and value pair, for
    /// example ("$s", "Open") for a $s placeholder.
    /// </summary>
    public static object? Scalar(string sql, params (string, object?)[] args)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull.Value, because a parameter with a null value is not
        // accepted as SQL NULL.
        foreach (var a in args) cmd.Parameters.AddWithValue(a.Item1, a.Item2 ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }
}
