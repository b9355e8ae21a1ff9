/*
 * Turns a folder of accounting exports into an in-memory preview, checks it, imports its chart,
 * contacts and items, and then posts the opening balances. Prepare sorts the files into kinds by
 * words in their names and hashes each one into a fingerprint. It then reads every kind through
 * Table and keeps a snapshot of its read errors. Revalidate rebuilds all blockers from that
 * snapshot, the current mappings and the database, and each public step calls it first.
 * ImportMasters stores the fingerprint, and PostOpeningBalances accepts only that same
 * fingerprint. Both steps check again that the files are unchanged and make a verified backup
 * before their single transaction.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Clean cutover from QuickBooks Desktop Excel/CSV exports: reads the export folder into a
/// preview, validates it, imports the chart, contacts and items into an empty company, then posts
/// the reconciled trial balance with its open A/R and A/P as of the cutover date.
/// </summary>
public static class QuickBooksConversionService
{
    /// <summary>
    /// Settings key holding the fingerprint of the imported masters. When it matches, ImportMasters
    /// refuses to run again, Revalidate waives the empty-company rule, and PostOpeningBalances is
    /// allowed to proceed.
    /// </summary>
    const string MasterImportKey = "QuickBooksMasterImportFingerprint";
    /// <summary>
    /// Settings key set once opening balances are posted. PostOpeningBalances refuses on any
    /// non-empty value, even one from a different export.
    /// </summary>
    const string OpeningPostedKey = "QuickBooksOpeningPostedFingerprint";
    /// <summary>What Prepare found unreadable in the files; Revalidate keeps these and rebuilds the rest.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<QuickBooksConversionPreview, List<string>[]> ReadErrors = new();

    /// <summary>File kind, and the words of a file name that mark it; the first match wins.</summary>
    static readonly (string Kind, string[] Words)[] FileKinds =
    [
        ("Trial Balance", ["trial balance", "trial_balance", "trialbalance"]),
        ("Open A/R", ["open invoices", "a/r", "ar aging", "ar_aging", "receivable"]),
        ("Open A/P", ["unpaid bills", "a/p", "ap aging", "ap_aging", "payable"]),
        ("Accounts", ["account"]),
        ("Customers", ["customer"]),
        ("Vendors", ["vendor"]),
        ("Items", ["item"])
    ];

    /// <summary>QuickBooks account type → IxvoLor account type and the first number of its range.</summary>
    static readonly Dictionary<string, (string Type, int Base)> TypeMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bank"] = ("Asset", 1000), ["Accounts Receivable"] = ("Asset", 1100), ["Other Current Asset"] = ("Asset", 1200),
        ["Fixed Asset"] = ("Asset", 1300), ["Other Asset"] = ("Asset", 1500), ["Accounts Payable"] = ("Liability", 2000),
        ["Credit Card"] = ("Liability", 2100), ["Other Current Liability"] = ("Liability", 2300), ["Long Term Liability"] = ("Liability", 2600),
        ["Equity"] = ("Equity", 3000), ["Income"] = ("Revenue", 4000), ["Cost of Goods Sold"] = ("COGS", 5000),
        ["Expense"] = ("Expense", 6000), ["Other Expense"] = ("Other Expense", 7000), ["Other Income"] = ("Other Income", 8000)
    };

    /// <summary>
    /// Reads every recognised export into a new preview and then validates it. Nothing is written
    /// to the database here.
    /// </summary>
    public static QuickBooksConversionPreview Prepare(string folder, DateTime cutover)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new InvalidOperationException("Select the folder that holds the QuickBooks exports.");
        var preview = new QuickBooksConversionPreview { Folder = folder, Cutover = cutover.Date };
        // Files are taken in case-insensitive name order, so when two files claim the same kind,
        // the alphabetically first one is kept.
        foreach (var file in Directory.GetFiles(folder).Where(f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            // When no kind matches, FirstOrDefault gives the default tuple, whose Kind is null.
            // The order of kinds decides ties: "ar aging by customer" becomes Open A/R rather than
            // Customers.
            var kind = FileKinds.FirstOrDefault(k => k.Words.Any(name.Contains)).Kind;
            if (kind is null) { preview.Warnings.Add($"{Path.GetFileName(file)} was not recognised and is ignored."); continue; }
            // The second file of a kind is neither read nor hashed; it only produces a master
            // blocker.
            if (preview.Files.ContainsKey(kind)) { preview.MasterErrors.Add($"Two exports look like {kind}: {Path.GetFileName(preview.Files[kind])} and {Path.GetFileName(file)}."); continue; }
            preview.Files[kind] = file;
            // This per-file hash is what EnsureFilesUnchanged compares against before any write.
            preview.FileHashes[kind] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
        }
        // The fingerprint covers the cutover date plus the sorted kind=hash pairs, and not the
        // folder path. The same files and date give the same fingerprint, and changing either one
        // gives a new fingerprint.
        preview.Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            cutover.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + string.Join("|", preview.FileHashes.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(x => x.Key + "=" + x.Value)))));

        // Existing chart, keyed by account number. It is used both to reuse accounts by name and
        // to avoid their numbers.
        var existing = ReadChart();
        // This set grows as new numbers are handed out, so two new accounts of one type get
        // different numbers.
        var usedNumbers = new HashSet<string>(existing.Keys);
        foreach (var row in Table(preview, "Accounts", "account"))
        {
            var name = row("account");
            if (name.Length == 0) continue;
            var qbType = row("type");
            var mapping = new QuickBooksAccountMapping { QuickBooksName = name, QuickBooksType = qbType };
            // Names are matched case-insensitively. A matched account keeps its own number and
            // type, and TypeMap is not used.
            var match = existing.FirstOrDefault(x => x.Value.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match.Key != null) { mapping.IxvoLorGL = match.Key; mapping.IxvoLorType = match.Value.Type; mapping.Origin = "Existing account"; }
            else if (TypeMap.TryGetValue(qbType, out var target))
            {
                // New numbers step by 10 from the type's base. Example: for Bank with 1000 and
                // 1010 taken, the next free number is 1020.
                var number = target.Base;
                while (usedNumbers.Contains(number.ToString(CultureInfo.InvariantCulture))) number += 10;
                mapping.IxvoLorGL = number.ToString(CultureInfo.InvariantCulture);
                mapping.IxvoLorType = target.Type;
                mapping.Origin = "New account";
                usedNumbers.Add(mapping.IxvoLorGL);
            }
            else mapping.Origin = "Unmapped type";
            // A mapping is added even with Origin "Unmapped type" and no G/L, and Revalidate then
            // reports it.
            preview.AccountMappings.Add(mapping);
        }
        // Customer and vendor lists share one layout. The header anchor is the lower-case role,
        // and other columns are tried in the order given, such as "bill to" before "address".
        foreach (var (kind, role) in new[] { ("Customers", "Customer"), ("Vendors", "Vendor") })
            foreach (var row in Table(preview, kind, role.ToLowerInvariant()))
                if (row(role.ToLowerInvariant()).Length > 0)
                    preview.Contacts.Add(new QuickBooksContact(row(role.ToLowerInvariant()), role, row("bill to", "address"), row("primary contact", "contact"), row("main phone", "phone")));
        foreach (var row in Table(preview, "Items", "item"))
        {
            if (row("item").Length == 0) continue;
            // The result of Money is not checked for items, unlike for open items and
            // trial-balance lines.
            QuickBooksExportReader.Money(row("cost"), out var cost);
            QuickBooksExportReader.Money(row("price"), out var price);
            preview.Items.Add(new QuickBooksItem(row("item"), row("description"), row("type"), cost, price));
        }
        // Open A/R and Open A/P rows are parsed the same way and land in their own lists.
        foreach (var (kind, list) in new[] { ("Open A/R", preview.OpenAr), ("Open A/P", preview.OpenAp) })
            foreach (var row in Table(preview, kind, "open balance"))
            {
                // The party comes from the "name" column, or from "customer"/"vendor" when the
                // file has no "name" header.
                var party = row("name", kind == "Open A/R" ? "customer" : "vendor");
                if (party.Length == 0) continue;
                // A row with a non-numeric open balance becomes a financial blocker and is left
                // out of the list.
                if (!QuickBooksExportReader.Money(row("open balance"), out var open)) { preview.FinancialErrors.Add($"{kind}: open balance '{row("open balance")}' of {party} is not an amount."); continue; }
                // A missing or unreadable date falls back to the cutover date, and the due date in
                // turn falls back to this date.
                var date = QuickBooksExportReader.Date(row("date")) ?? preview.Cutover;
                list.Add(new QuickBooksOpenItem(kind, row("type"), row("num"), party, date, QuickBooksExportReader.Date(row("due date")) ?? date, open, row("p. o. #", "po")));
            }
        foreach (var row in Table(preview, "Trial Balance", "debit"))
        {
            // The "" lookup falls back to the first column when the file has no "account" header.
            var name = row("account", "");
            // Blank names and "Total…" subtotal rows are skipped, so they are not counted twice in
            // the totals.
            if (name.Length == 0 || name.StartsWith("total", StringComparison.OrdinalIgnoreCase)) continue;
            // Both the debit and the credit must parse; otherwise the whole line is reported and
            // dropped.
            if (!QuickBooksExportReader.Money(row("debit"), out var debit) || !QuickBooksExportReader.Money(row("credit"), out var credit))
            { preview.FinancialErrors.Add($"Trial Balance: the amounts of {name} are not amounts."); continue; }
            preview.TrialBalance.Add(new QuickBooksTrialLine(name, debit, credit));
        }
        // Snapshot copies of the errors found while reading, including Table's missing-header
        // errors, because Revalidate clears the live lists. It is keyed weakly by this preview
        // instance.
        ReadErrors.AddOrUpdate(preview, [preview.MasterErrors.ToList(), preview.FinancialErrors.ToList()]);
        // Runs the same checks that a later re-analysis runs.
        Revalidate(preview);
        return preview;
    }

    /// <summary>Rebuilds every blocker and warning from the preview's current (possibly edited) mappings.</summary>
    public static void Revalidate(QuickBooksConversionPreview preview)
    {
        // Both lists are cleared and refilled on every call, so repeated calls never pile up
        // duplicates.
        var master = preview.MasterErrors;
        var financial = preview.FinancialErrors;
        master.Clear();
        financial.Clear();
        // A preview that did not come from Prepare has no snapshot and starts with no read errors.
        if (ReadErrors.TryGetValue(preview, out var read)) { master.AddRange(read[0]); financial.AddRange(read[1]); }
        if (!preview.Files.ContainsKey("Accounts")) master.Add("No chart of accounts export (Account List) was found.");
        // Either a customer list or a vendor list is enough; only the absence of both blocks.
        if (!preview.Files.ContainsKey("Customers") && !preview.Files.ContainsKey("Vendors")) master.Add("No customer or vendor list export was found.");
        // The chart is read fresh, so accounts added since Prepare are taken into account.
        var chart = ReadChart();
        foreach (var m in preview.AccountMappings)
        {
            // The G/L must be all digits. The continue skips this mapping's other checks until the
            // number is fixed.
            if (string.IsNullOrWhiteSpace(m.IxvoLorGL) || !m.IxvoLorGL.All(char.IsDigit)) { master.Add($"Account {m.QuickBooksName}: enter a numeric IxvoLor G/L number."); continue; }
            // An unknown export type blocks only while the mapping points at a number that is not
            // an existing account.
            if (!TypeMap.ContainsKey(m.QuickBooksType) && !chart.ContainsKey(m.IxvoLorGL)) master.Add($"Account {m.QuickBooksName}: QuickBooks type '{m.QuickBooksType}' has no IxvoLor type; map it to an existing account.");
            // A mapping to an existing account always takes that account's type, overriding any
            // edited type.
            if (chart.TryGetValue(m.IxvoLorGL, out var current)) m.IxvoLorType = current.Type;
        }
        // Only numbers that are not yet in the chart may not repeat. Several names may map to one
        // existing account, and posting then nets them into one line.
        foreach (var g in preview.AccountMappings.Where(m => !chart.ContainsKey(m.IxvoLorGL)).GroupBy(m => m.IxvoLorGL).Where(g => g.Count() > 1))
            master.Add($"G/L {g.Key} is proposed for more than one new account: {string.Join(", ", g.Select(x => x.QuickBooksName))}.");
        // The check runs across customers and vendors together and ignores case, so a customer and
        // a vendor with the same name also block.
        foreach (var g in preview.Contacts.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            master.Add($"Contact name {g.Key} appears more than once.");
        var importedFingerprint = SettingsService.Get(MasterImportKey, "");
        // After ImportMasters has added contacts under this same fingerprint, the company is no
        // longer empty but still passes, so posting can follow.
        if (importedFingerprint != preview.Fingerprint && (Count("SELECT COUNT(*) FROM Contacts") > 0 || Count("SELECT COUNT(*) FROM JournalEntries") > 0))
            master.Add("This company already has contacts or journal entries; a QuickBooks conversion needs a new, empty company.");
        const string noItems = "No item list export was found; no services will be imported.";
        // Warnings are never cleared, so the Contains guard keeps this one from repeating.
        if (!preview.Files.ContainsKey("Items") && !preview.Warnings.Contains(noItems)) preview.Warnings.Add(noItems);

        if (!preview.Files.ContainsKey("Trial Balance")) financial.Add("No Trial Balance export was found.");
        // Any difference at all between the trial-balance totals blocks posting; there is no
        // tolerance.
        if (preview.TbDebits != preview.TbCredits) financial.Add($"Trial Balance is out of balance by {preview.TbDebits - preview.TbCredits:C2}.");
        // PostOpeningBalances looks up each trial-balance name in the mappings. This check ensures
        // every name has a mapping before that lookup runs.
        var mapped = preview.AccountMappings.Select(m => m.QuickBooksName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var line in preview.TrialBalance.Where(l => !mapped.Contains(l.Name)))
            financial.Add($"Trial Balance account {line.Name} is not in the chart of accounts export.");
        // Open items must tie exactly to their control balances, so the posted invoices and bills
        // agree with the ledger at cutover.
        if (preview.ArBalance != preview.ArControl) financial.Add($"Open A/R {preview.ArBalance:C2} does not equal the Accounts Receivable balance {preview.ArControl:C2}.");
        if (preview.ApBalance != preview.ApControl) financial.Add($"Open A/P {preview.ApBalance:C2} does not equal the Accounts Payable balance {preview.ApControl:C2}.");
        var names = preview.Contacts.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in preview.OpenAr.Concat(preview.OpenAp))
        {
            // Each open item's party must be an imported contact, matched case-insensitively.
            if (!names.Contains(item.Party)) financial.Add($"{item.Kind} {item.Number}: {item.Party} is not in the customer or vendor list.");
            // Items that had no date were given the cutover date, so they never trip this check.
            if (item.Date > preview.Cutover) financial.Add($"{item.Kind} {item.Number} is dated after the cutover date.");
        }
    }

    /// <summary>
    /// Revalidates first so the report shows the current mappings. The report only reads data and
    /// changes nothing.
    /// </summary>
    public static string PreviewReport(QuickBooksConversionPreview preview)
    {
        Revalidate(preview);
        var sb = new StringBuilder();
        sb.AppendLine($"IxvoLor QuickBooks conversion preview — NO DATA CHANGED");
        sb.AppendLine($"Folder: {preview.Folder}");
        sb.AppendLine($"Cutover: {preview.Cutover:yyyy-MM-dd}   Fingerprint: {preview.Fingerprint}");
        foreach (var f in preview.Files) sb.AppendLine($"{f.Key}: {Path.GetFileName(f.Value)} (SHA-256 {preview.FileHashes[f.Key]})");
        sb.AppendLine().AppendLine("Account mappings:");
        foreach (var m in preview.AccountMappings) sb.AppendLine($"  {m.QuickBooksName} [{m.QuickBooksType}] -> {m.IxvoLorGL} {m.IxvoLorType} ({m.Origin})");
        sb.AppendLine($"Customers {preview.Contacts.Count(x => x.Role == "Customer")}; Vendors {preview.Contacts.Count(x => x.Role == "Vendor")}; Items {preview.Items.Count}");
        sb.AppendLine($"Trial Balance {preview.TbDebits:C2} debit / {preview.TbCredits:C2} credit");
        sb.AppendLine($"Open A/R {preview.ArBalance:C2} versus {preview.ArControl:C2}; Open A/P {preview.ApBalance:C2} versus {preview.ApControl:C2}");
        foreach (var w in preview.Warnings) sb.AppendLine("WARNING: " + w);
        foreach (var e in preview.MasterErrors) sb.AppendLine("MASTER BLOCK: " + e);
        foreach (var e in preview.FinancialErrors) sb.AppendLine("FINANCIAL BLOCK: " + e);
        return sb.ToString();
    }

    /// <summary>
    /// Order: administrator and licence checks, revalidation, no master blockers, not already
    /// imported, files unchanged, verified backup, then one transaction. An exception before Commit
    /// leaves no rows behind.
    /// </summary>
    public static string ImportMasters(QuickBooksConversionPreview preview)
    {
        PermissionService.DemandAdministrator("import QuickBooks master records");
        LicenseService.EnsureWriteAllowed("importing QuickBooks master records");
        Revalidate(preview);
        if (!preview.CanImportMasters) throw new InvalidOperationException("The preview has master blockers; fix them and analyze again.");
        if (SettingsService.Get(MasterImportKey, "") == preview.Fingerprint) throw new InvalidOperationException("These QuickBooks masters were already imported.");
        EnsureFilesUnchanged(preview);
        var backup = VerifiedBackup("Before QuickBooks master import");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        int accounts = 0;
        // ON CONFLICT DO NOTHING makes a mapping to an existing number affect 0 rows, so the count
        // includes only new accounts. Example: 12 mappings, 3 of them existing, gives 9.
        foreach (var m in preview.AccountMappings)
            accounts += Execute(c, tx, "INSERT INTO Accounts(Number,Name,Type,Active) VALUES($n,$name,$t,1) ON CONFLICT(Number) DO NOTHING",
                ("$n", m.IxvoLorGL), ("$name", m.QuickBooksName), ("$t", m.IxvoLorType));
        foreach (var contact in preview.Contacts)
            Execute(c, tx, "INSERT INTO Contacts(Id,Name,Type,Contact,Phone,Address1,Active) VALUES($id,$n,$t,$c,$p,$a,1)",
                ("$id", Guid.NewGuid().ToString()), ("$n", contact.Name), ("$t", contact.Role), ("$c", contact.Contact), ("$p", PhoneFormatService.FormatUs(contact.Phone)), ("$a", contact.Address));
        // Every item goes to the first mapping of Revenue type, or to "4000" when there is none.
        var revenueGl = preview.AccountMappings.FirstOrDefault(m => m.IxvoLorType == "Revenue")?.IxvoLorGL ?? "4000";
        // Each item becomes a 'Service' with unit 'Each', and the export's item type is not
        // stored. Its code is the trimmed upper-case name.
        foreach (var item in preview.Items)
            Execute(c, tx, "INSERT INTO ServiceItems(Id,Code,Name,Unit,Rate,RevenueGL,Description,Active,ItemType,Cost) VALUES($id,$code,$n,'Each',$rate,$gl,$d,1,'Service',$cost)",
                ("$id", Guid.NewGuid().ToString()), ("$code", item.Name.Trim().ToUpperInvariant()), ("$n", item.Name), ("$rate", (double)item.Price), ("$gl", revenueGl), ("$d", item.Description), ("$cost", (double)item.Cost));
        // The fingerprint is saved inside the transaction, so it is recorded only when the import
        // commits.
        SettingsService.Set(c, tx, MasterImportKey, preview.Fingerprint);
        AuditService.Log(c, tx, "IMPORT", "Conversion", "QuickBooks", $"Masters {preview.Fingerprint}: {accounts} accounts, {preview.Contacts.Count} contacts, {preview.Items.Count} items; backup {backup}");
        tx.Commit();
        return $"Imported {accounts} new accounts, {preview.Contacts.Count} contacts and {preview.Items.Count} services. Verified backup: {backup}. No balances were posted.";
    }

    /// <summary>
    /// Needs a preview with no blockers of either kind, masters imported from the same fingerprint,
    /// and no earlier posting.
    /// </summary>
    public static string PostOpeningBalances(QuickBooksConversionPreview preview)
    {
        PermissionService.DemandAdministrator("post QuickBooks opening balances");
        LicenseService.EnsureWriteAllowed("posting QuickBooks opening balances");
        Revalidate(preview);
        if (!preview.CanPostOpening) throw new InvalidOperationException("The preview has blockers; fix them and analyze again.");
        if (SettingsService.Get(MasterImportKey, "") != preview.Fingerprint) throw new InvalidOperationException("Import the masters of this same export before posting opening balances.");
        if (SettingsService.Get(OpeningPostedKey, "") != "") throw new InvalidOperationException("QuickBooks opening balances were already posted in this company.");
        EnsureFilesUnchanged(preview);
        var backup = VerifiedBackup("Before QuickBooks opening balances");
        var gl = preview.AccountMappings.ToDictionary(m => m.QuickBooksName, m => m.IxvoLorGL, StringComparer.OrdinalIgnoreCase);
        var date = preview.Cutover.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // CreatedAt and PostedAt use local time, while the entry itself is dated the cutover day.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var entryId = Guid.NewGuid().ToString();
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // The period check runs inside the transaction, before anything is inserted.
        AccountingPeriodService.EnsureOpen(c, tx, preview.Cutover, "posting QuickBooks opening balances");
        // A single posted entry carries the whole opening balance, and it uses its own id as the
        // SourceId.
        Execute(c, tx, "INSERT INTO JournalEntries(Id,Date,Ref,Memo,Source,SourceId,CreatedAt,Status,PostedAt) VALUES($id,$d,'QB-OPENING',$m,'QuickBooks Conversion',$id,$now,'Posted',$now)",
            ("$id", entryId), ("$d", date), ("$m", $"QuickBooks opening balances as of {date}"), ("$now", now));
        int lineNo = 0;
        // Lines are grouped by target G/L and netted. Example: two exports mapped to 1000 with a
        // 500 debit and a 200 credit give one 300 debit, and a net of -150 gives a 150 credit.
        foreach (var g in preview.TrialBalance.GroupBy(l => gl[l.Name]))
        {
            var net = g.Sum(l => l.Debit - l.Credit);
            // Accounts that net to zero get no line, and lineNo counts only the lines actually
            // written.
            if (net == 0) continue;
            Execute(c, tx, "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$gl,$dr,$cr)",
                ("$e", entryId), ("$n", ++lineNo), ("$gl", g.Key), ("$dr", (double)Math.Max(net, 0)), ("$cr", (double)Math.Max(-net, 0)));
        }
        // Invoices point at the opening entry and add no journal lines of their own, because their
        // amounts are already inside the A/R trial-balance line. A blank number becomes "QB-" plus
        // eight hex digits.
        foreach (var item in preview.OpenAr)
            Execute(c, tx, "INSERT INTO Invoices(Id,InvoiceNo,Date,DueDate,Customer,PO,Amount,Status,DocumentType,Notes,PostedEntryId,PostedAt,CreatedAt) VALUES($id,$no,$d,$due,$p,$po,$a,'Open','Invoice','QuickBooks opening balance',$e,$now,$now)",
                ("$id", Guid.NewGuid().ToString()), ("$no", string.IsNullOrWhiteSpace(item.Number) ? "QB-" + Guid.NewGuid().ToString("N")[..8] : item.Number), ("$d", item.Date.ToString("yyyy-MM-dd")), ("$due", item.DueDate.ToString("yyyy-MM-dd")),
                ("$p", item.Party), ("$po", item.Po), ("$a", (double)item.OpenAmount), ("$e", entryId), ("$now", now));
        // Bills keep the exported number as it is, with no fallback for a blank one.
        foreach (var item in preview.OpenAp)
            Execute(c, tx, "INSERT INTO VendorBills(Id,BillNo,Date,DueDate,Vendor,Amount,Status,Notes,PostedEntryId,PostedAt,CreatedAt) VALUES($id,$no,$d,$due,$p,$a,'Open','QuickBooks opening balance',$e,$now,$now)",
                ("$id", Guid.NewGuid().ToString()), ("$no", item.Number), ("$d", item.Date.ToString("yyyy-MM-dd")), ("$due", item.DueDate.ToString("yyyy-MM-dd")),
                ("$p", item.Party), ("$a", (double)item.OpenAmount), ("$e", entryId), ("$now", now));
        // Any value stored here blocks a second posting, whatever the export.
        SettingsService.Set(c, tx, OpeningPostedKey, preview.Fingerprint);
        AuditService.Log(c, tx, "POST", "Conversion", "QuickBooks", $"Opening balances {date}: {preview.TbDebits:C2} debit / {preview.TbCredits:C2} credit; {preview.OpenAr.Count} invoices; {preview.OpenAp.Count} bills; JE {entryId}; backup {backup}");
        tx.Commit();
        return $"Posted opening balances as of {preview.Cutover:MM/dd/yyyy}: {preview.TbDebits:C2} debit / {preview.TbCredits:C2} credit, {preview.OpenAr.Count} open invoices and {preview.OpenAp.Count} open bills. Verified backup: {backup}.";
    }

    /// <summary>One export row: the value under the first of the header names that the file has.</summary>
    delegate string Row(params string[] names);

    /// <summary>
    /// Rows of one export as a lookup by header name; the header row is the first row holding
    /// <paramref name="anchor"/>. A lookup of "" gives the first column.
    /// </summary>
    static IEnumerable<Row> Table(QuickBooksConversionPreview preview, string kind, string anchor)
    {
        // A kind with no file yields no rows; Revalidate reports the missing files.
        if (!preview.Files.TryGetValue(kind, out var path)) yield break;
        var rows = QuickBooksExportReader.Read(path);
        int header = -1;
        // The header is the first row holding a cell equal to the anchor, trimmed and
        // case-insensitive. Rows above it, such as report titles, are ignored.
        for (int i = 0; i < rows.Count && header < 0; i++)
            if (rows[i].Any(x => string.Equals((x ?? "").Trim(), anchor, StringComparison.OrdinalIgnoreCase))) header = i;
        // As this is an iterator, the error is added only when the rows are enumerated, which
        // happens inside Prepare before its snapshot.
        if (header < 0) { preview.MasterErrors.Add($"{kind}: no '{anchor}' column header was found in {Path.GetFileName(path)}."); yield break; }
        // Headers are lower-cased, so every lookup name passed to a row must be lower-case.
        var columns = rows[header].Select(x => (x ?? "").Trim().ToLowerInvariant()).ToArray();
        for (int i = header + 1; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // The returned lookup is bound to this row. The first name whose column exists wins,
            // even if that cell is blank, and "" means column 0.
            yield return names =>
            {
                foreach (var n in names)
                {
                    var col = n.Length == 0 ? 0 : Array.IndexOf(columns, n);
                    if (col >= 0) return QuickBooksExportReader.At(row, col);
                }
                return "";
            };
        }
    }

    /// <summary>
    /// Maps account number to name and type on its own short-lived connection, separate from any
    /// import transaction.
    /// </summary>
    static Dictionary<string, (string Name, string Type)> ReadChart()
    {
        var chart = new Dictionary<string, (string, string)>();
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Number,Name,Type FROM Accounts";
        using var r = cmd.ExecuteReader();
        while (r.Read()) chart[r.GetString(0)] = (r.GetString(1), r.GetString(2));
        return chart;
    }

    /// <summary>
    /// A null scalar counts as 0.
    /// </summary>
    static long Count(string sql) => Convert.ToInt64(Database.Scalar(sql) ?? 0L);

    /// <summary>
    /// Null values are sent as DBNull. The return value is the number of affected rows, which
    /// ImportMasters uses to count new accounts.
    /// </summary>
    static int Execute(SqliteConnection c, SqliteTransaction tx, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every recognised file is hashed again. A missing file or a changed hash stops the step
    /// before any backup or write.
    /// </summary>
    static void EnsureFilesUnchanged(QuickBooksConversionPreview preview)
    {
        foreach (var f in preview.Files)
            if (!File.Exists(f.Value) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f.Value))) != preview.FileHashes[f.Key])
                throw new InvalidOperationException($"The {f.Key} export changed after the preview. Analyze the folder again.");
    }

    /// <summary>
    /// A backup that fails verification throws, so no transaction is opened without a checked
    /// backup.
    /// </summary>
    static string VerifiedBackup(string reason)
    {
        var path = BackupService.CreateBackup(reason);
        var verification = BackupService.VerifyBackup(path);
        if (!verification.IsValid) throw new InvalidOperationException("The safety backup did not pass verification: " + verification.Message);
        return path;
    }
}
