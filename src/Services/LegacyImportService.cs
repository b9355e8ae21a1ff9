using System.Data;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Counts the rows the importers touched; an upsert that updates an existing row counts the same as
/// an insert, so a repeated import reports full totals again, not only new rows.
/// </summary>
public sealed class ImportSummary
{
    public int Accounts { get; set; }
    public int Contacts { get; set; }
    public int Jobs { get; set; }
    public int ServiceItems { get; set; }
    public int JournalEntries { get; set; }
    public int JournalLines { get; set; }
    public int ArchivedRecords { get; set; }

    /// <summary>
    /// One label per line; Import swaps the newlines for semicolons before the text goes into the
    /// audit log.
    /// </summary>
    public override string ToString() => $"Accounts: {Accounts}\nCustomers/Vendors: {Contacts}\nJobs: {Jobs}\nService Items: {ServiceItems}\nJournal Entries: {JournalEntries}\nJournal Lines: {JournalLines}\nArchived legacy records: {ArchivedRecords}";
}

public static class LegacyImportService
{
    /// <summary>
    /// Only accounts.json has to exist; the other legacy files are optional, and their importers do
    /// nothing when a file is missing.
    /// </summary>
    public static bool LegacyDataExists => Directory.Exists(AppPaths.LegacyDataDirectory) &&
                                           File.Exists(Path.Combine(AppPaths.LegacyDataDirectory, "accounts.json"));

    /// <summary>
    /// The getter has a side effect: once any sign of a prior import is found, it writes the
    /// completion setting, so later reads stop at the first check without querying the tables.
    /// </summary>
    public static bool MigrationCompleted
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SettingsService.Get("PowerShellMigrationCompletedAt", "")))
                return true;

            // Three signs count as a prior import: journal entries whose Source is 'Legacy' (the
            // default ImportJournal writes), any archived legacy row, or a stored Version equal to
            // one specific string. A null scalar counts as 0.
            bool completed = Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM JournalEntries WHERE Source='Legacy'") ?? 0) > 0 ||
                             Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM LegacyRecords") ?? 0) > 0 ||
                             SettingsService.Get("Version", "").Equals("0.1.1-alpha", StringComparison.OrdinalIgnoreCase);

            if (completed)
                SettingsService.Set("PowerShellMigrationCompletedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            return completed;
        }
    }

    /// <summary>
    /// Every insert shares one transaction that is committed only at the end. If any step throws,
    /// for example on a malformed JSON file, the transaction is disposed uncommitted and nothing
    /// from the run is kept. The final settings are written after ImportSettings, so they replace
    /// any same-named values copied from settings.json.
    /// </summary>
    public static ImportSummary Import()
    {
        PermissionService.Demand(PermissionService.Code("Settings","Adjust"), "import legacy books");
        if (!LegacyDataExists) throw new InvalidOperationException("No PowerShell IxvoLor data folder was found.");
        var summary = new ImportSummary();
        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();

        ImportAccounts(cn, tx, summary);
        ImportContacts(cn, tx, summary);
        ImportJobs(cn, tx, summary);
        ImportServiceItems(cn, tx, summary);
        ImportJournal(cn, tx, summary);
        ImportSettings(cn, tx);
        ArchiveOtherFiles(cn, tx, summary);
        SettingsService.Set(cn, tx, "PowerShellMigrationCompletedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        SettingsService.Set(cn, tx, "CompanySetupCompleted", "1");
        SettingsService.Set(cn, tx, "FreshStartMode", "0");
        SettingsService.Set(cn, tx, "Version", "1.3.0-rc38-qb1r");
        AuditService.Log(cn, tx, "IMPORT", "Migration", "PowerShell IxvoLor", summary.ToString().Replace('\n',';'));
        tx.Commit();
        return summary;
    }

    /// <summary>
    /// Returns null for a missing file so that callers treat it as empty; a file that exists but
    /// holds invalid JSON throws and aborts the whole import.
    /// </summary>
    private static JsonDocument? Read(string file)
    {
        string p = Path.Combine(AppPaths.LegacyDataDirectory, file);
        if (!File.Exists(p)) return null;
        return JsonDocument.Parse(File.ReadAllText(p));
    }

    /// <summary>
    /// A missing property gives the default; a present one gives its ToString text, so the JSON
    /// number 42 comes back as "42", not the default.
    /// </summary>
    private static string S(JsonElement e, string n, string d = "") { return e.TryGetProperty(n, out var v) ? (v.ToString() ?? d) : d; }
    private static double D(JsonElement e, string n, double d = 0) { return e.TryGetProperty(n, out var v) && v.TryGetDouble(out var r) ? r : d; }
    /// <summary>
    /// A number that is not a whole Int32, such as 2.5, falls back to the default.
    /// </summary>
    private static int I(JsonElement e, string n, int d = 0) { return e.TryGetProperty(n, out var v) && v.TryGetInt32(out var r) ? r : d; }
    /// <summary>
    /// Only JSON true, or a string that bool.TryParse reads as true, yields true; "yes", 1 and null
    /// all yield false. The default applies only when the property is absent, so "Active": null
    /// makes an account inactive.
    /// </summary>
    private static bool B(JsonElement e, string n, bool d = false)
    {
        if (!e.TryGetProperty(n, out var v)) return d;
        return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out bool b) && b);
    }
    /// <summary>
    /// A missing file or a root that is not an array yields no items, so the importer loops run
    /// zero times.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonDocument? d) { return d?.RootElement.ValueKind == JsonValueKind.Array ? d.RootElement.EnumerateArray() : Enumerable.Empty<JsonElement>(); }

    /// <summary>
    /// Upserts accounts keyed on Number and skips rows with a blank Number. Type defaults to
    /// Expense and Active to true when absent.
    /// </summary>
    private static void ImportAccounts(SqliteConnection c, SqliteTransaction tx, ImportSummary s)
    {
        using var doc = Read("accounts.json");
        foreach (var item in Array(doc))
        {
            string number = S(item,"Number");
            if (string.IsNullOrWhiteSpace(number)) continue;
            using var cmd = c.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO Accounts(Number,Name,Type,Active) VALUES($n,$name,$t,$a) ON CONFLICT(Number) DO UPDATE SET Name=excluded.Name,Type=excluded.Type,Active=excluded.Active";
            cmd.Parameters.AddWithValue("$n", number);
            cmd.Parameters.AddWithValue("$name", S(item,"Name"));
            cmd.Parameters.AddWithValue("$t", S(item,"Type","Expense"));
            cmd.Parameters.AddWithValue("$a", B(item,"Active",true) ? 1 : 0);
            s.Accounts += cmd.ExecuteNonQuery() > 0 ? 1 : 0;
        }
    }

    /// <summary>
    /// Loads customers.json into Contacts, keyed on Id, and skips items without a Name. An item
    /// without CustomerId gets a fresh GUID, so it inserts a new row on every run instead of
    /// updating the earlier one.
    /// </summary>
    private static void ImportContacts(SqliteConnection c, SqliteTransaction tx, ImportSummary s)
    {
        using var doc = Read("customers.json");
        foreach (var item in Array(doc))
        {
            string id = S(item,"CustomerId", Guid.NewGuid().ToString()), name = S(item,"Name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            using var cmd = c.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO Contacts(Id,Name,Type,Contact,Phone,Email,Terms,DiscountPercent,DiscountDays,QuickPayEnabled,QuickPayPercent,QuickPayFlat)
VALUES($id,$n,$t,$c,$p,$e,$terms,$dp,$dd,$qe,$qp,$qf) ON CONFLICT(Id) DO UPDATE SET Name=excluded.Name,Type=excluded.Type,Contact=excluded.Contact,Phone=excluded.Phone,Email=excluded.Email,Terms=excluded.Terms,DiscountPercent=excluded.DiscountPercent,DiscountDays=excluded.DiscountDays,QuickPayEnabled=excluded.QuickPayEnabled,QuickPayPercent=excluded.QuickPayPercent,QuickPayFlat=excluded.QuickPayFlat";
            cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$t", S(item,"Type","Customer")); cmd.Parameters.AddWithValue("$c", S(item,"Contact"));
            cmd.Parameters.AddWithValue("$p", S(item,"Phone")); cmd.Parameters.AddWithValue("$e", S(item,"Email"));
            cmd.Parameters.AddWithValue("$terms", S(item,"Terms","Net 30")); cmd.Parameters.AddWithValue("$dp", D(item,"DiscountPercent"));
            cmd.Parameters.AddWithValue("$dd", I(item,"DiscountDays")); cmd.Parameters.AddWithValue("$qe", B(item,"QuickPayEnabled") ? 1 : 0);
            cmd.Parameters.AddWithValue("$qp", D(item,"QuickPayPercent")); cmd.Parameters.AddWithValue("$qf", D(item,"QuickPayFlat"));
            s.Contacts += cmd.ExecuteNonQuery() > 0 ? 1 : 0;
        }
    }

    /// <summary>
    /// Jobs are matched on JobNo, not Id, so a re-imported job keeps its existing Id and only the
    /// listed columns change. Some JSON names differ from the column names: Delivery goes to
    /// DropOff and DriverName to PilotDriver.
    /// </summary>
    private static void ImportJobs(SqliteConnection c, SqliteTransaction tx, ImportSummary s)
    {
        using var doc = Read("jobs.json");
        foreach (var item in Array(doc))
        {
            string id = S(item,"JobId", Guid.NewGuid().ToString()), no = S(item,"JobNo");
            if (string.IsNullOrWhiteSpace(no)) continue;
            using var cmd = c.CreateCommand(); cmd.Transaction = tx;
            // $dt is bound to both Date and FinishDate, so the finish date starts out equal to the
            // job date; a missing Date becomes today's date in yyyy-MM-dd form.
            cmd.CommandText = @"INSERT INTO Jobs(Id,JobNo,Date,FinishDate,Customer,Miles,PO,Pickup,DropOff,PilotDriver,TruckDriver,StartTime,FinishTime,Status)
VALUES($id,$no,$dt,$dt,$cu,$mi,$po,$pu,$do,$pd,$td,$st,$ft,$status) ON CONFLICT(JobNo) DO UPDATE SET Date=excluded.Date,FinishDate=excluded.FinishDate,Customer=excluded.Customer,Miles=excluded.Miles,PO=excluded.PO,Pickup=excluded.Pickup,DropOff=excluded.DropOff,PilotDriver=excluded.PilotDriver,TruckDriver=excluded.TruckDriver,StartTime=excluded.StartTime,FinishTime=excluded.FinishTime,Status=excluded.Status";
            cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$no", no);
            cmd.Parameters.AddWithValue("$dt", S(item,"Date",DateTime.Today.ToString("yyyy-MM-dd"))); cmd.Parameters.AddWithValue("$cu", S(item,"Customer"));
            cmd.Parameters.AddWithValue("$mi", D(item,"Miles")); cmd.Parameters.AddWithValue("$po", S(item,"PO"));
            cmd.Parameters.AddWithValue("$pu", S(item,"Pickup")); cmd.Parameters.AddWithValue("$do", S(item,"Delivery"));
            cmd.Parameters.AddWithValue("$pd", S(item,"DriverName")); cmd.Parameters.AddWithValue("$td", S(item,"TruckDriver"));
            cmd.Parameters.AddWithValue("$st", S(item,"StartTime")); cmd.Parameters.AddWithValue("$ft", S(item,"FinishTime"));
            cmd.Parameters.AddWithValue("$status", S(item,"Status","Open"));
            s.Jobs += cmd.ExecuteNonQuery() > 0 ? 1 : 0;
        }
    }

    /// <summary>
    /// Service items are matched on Code and blank codes are skipped; Unit defaults to Each and
    /// Active to true.
    /// </summary>
    private static void ImportServiceItems(SqliteConnection c, SqliteTransaction tx, ImportSummary s)
    {
        using var doc = Read("serviceitems.json");
        foreach (var item in Array(doc))
        {
            string id = S(item,"ItemId", Guid.NewGuid().ToString()), code = S(item,"Code");
            if (string.IsNullOrWhiteSpace(code)) continue;
            using var cmd = c.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO ServiceItems(Id,Code,Name,Unit,Rate,RevenueGL,Description,Active) VALUES($id,$c,$n,$u,$r,$g,$d,$a)
ON CONFLICT(Code) DO UPDATE SET Name=excluded.Name,Unit=excluded.Unit,Rate=excluded.Rate,RevenueGL=excluded.RevenueGL,Description=excluded.Description,Active=excluded.Active";
            cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$c", code); cmd.Parameters.AddWithValue("$n", S(item,"Name"));
            cmd.Parameters.AddWithValue("$u", S(item,"Unit","Each")); cmd.Parameters.AddWithValue("$r", D(item,"Rate"));
            cmd.Parameters.AddWithValue("$g", S(item,"RevenueGL")); cmd.Parameters.AddWithValue("$d", S(item,"Description"));
            cmd.Parameters.AddWithValue("$a", B(item,"Active",true) ? 1 : 0);
            s.ServiceItems += cmd.ExecuteNonQuery() > 0 ? 1 : 0;
        }
    }

    /// <summary>
    /// An entry whose Id already exists writes no row, and the continue then skips its lines, so a
    /// repeated import does not duplicate the lines of existing entries. Entries without EntryId
    /// get a new GUID and are therefore inserted again on each run.
    /// </summary>
    private static void ImportJournal(SqliteConnection c, SqliteTransaction tx, ImportSummary s)
    {
        using var doc = Read("journal.json");
        foreach (var item in Array(doc))
        {
            string id = S(item,"EntryId", Guid.NewGuid().ToString());
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Memo,Customer,Job,Source,SourceId,CreatedAt) VALUES($id,$dt,$r,$m,$c,$j,$s,$sid,$ca) ON CONFLICT(Id) DO NOTHING";
                cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$dt", S(item,"Date",DateTime.Today.ToString("yyyy-MM-dd")));
                cmd.Parameters.AddWithValue("$r", S(item,"Ref")); cmd.Parameters.AddWithValue("$m", S(item,"Memo"));
                cmd.Parameters.AddWithValue("$c", S(item,"Customer")); cmd.Parameters.AddWithValue("$j", S(item,"Job"));
                cmd.Parameters.AddWithValue("$s", S(item,"Source","Legacy")); cmd.Parameters.AddWithValue("$sid", S(item,"SourceId"));
                cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                if (cmd.ExecuteNonQuery() == 0) continue;
                s.JournalEntries++;
            }
            if (item.TryGetProperty("Lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            {
                // Line numbers start at 1 and follow the order of the Lines array; three lines
                // become LineNo 1, 2 and 3.
                int n = 0;
                foreach (var line in lines.EnumerateArray())
                {
                    n++;
                    using var cmd = c.CreateCommand(); cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";
                    cmd.Parameters.AddWithValue("$e", id); cmd.Parameters.AddWithValue("$n", n);
                    cmd.Parameters.AddWithValue("$g", S(line,"GL")); cmd.Parameters.AddWithValue("$d", D(line,"Debit")); cmd.Parameters.AddWithValue("$c", D(line,"Credit"));
                    cmd.ExecuteNonQuery(); s.JournalLines++;
                }
            }
        }
    }

    /// <summary>
    /// Copies each top-level property of settings.json into Settings and overwrites existing keys.
    /// PinSalt and PinHash are not carried over, and Version is left for Import to set. Non-string
    /// values are stored as their JSON text; true becomes "True".
    /// </summary>
    private static void ImportSettings(SqliteConnection c, SqliteTransaction tx)
    {
        using var doc = Read("settings.json");
        if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (prop.Name == "PinSalt" || prop.Name == "PinHash" || prop.Name == "Version") continue;
            using var cmd = c.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
            cmd.Parameters.AddWithValue("$k", prop.Name); cmd.Parameters.AddWithValue("$v", prop.Value.ToString());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Stores every other *.json file in the folder as LegacyRecords rows holding raw JSON. An
    /// array root gives one row per element; any other root gives a single row. Rows are keyed on
    /// file name and legacy id, so a repeated import replaces the stored JSON, though
    /// ArchivedRecords still counts each item.
    /// </summary>
    private static void ArchiveOtherFiles(SqliteConnection c, SqliteTransaction tx, ImportSummary s)
    {
        // These are the files the dedicated importers already handle. Names are matched
        // case-insensitively, so Accounts.JSON is skipped too.
        HashSet<string> main = new(StringComparer.OrdinalIgnoreCase) {"accounts.json","customers.json","jobs.json","serviceitems.json","journal.json","settings.json"};
        foreach (string path in Directory.EnumerateFiles(AppPaths.LegacyDataDirectory, "*.json"))
        {
            string name = Path.GetFileName(path);
            if (main.Contains(name)) continue;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement[] items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToArray() : new[] { doc.RootElement };
            int i = 0;
            foreach (var item in items)
            {
                i++;
                // When no id-like property is found, the item's 1-based position in the file is
                // used; the third element without one becomes "3".
                string legacyId = FindId(item) ?? i.ToString();
                using var cmd = c.CreateCommand(); cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO LegacyRecords(SourceFile,LegacyId,RawJson) VALUES($f,$id,$j) ON CONFLICT(SourceFile,LegacyId) DO UPDATE SET RawJson=excluded.RawJson";
                cmd.Parameters.AddWithValue("$f", name); cmd.Parameters.AddWithValue("$id", legacyId); cmd.Parameters.AddWithValue("$j", item.GetRawText());
                cmd.ExecuteNonQuery(); s.ArchivedRecords++;
            }
        }
    }

    /// <summary>
    /// Returns the text of the first property, in document order, whose name ends with Id in any
    /// case or is InvoiceNo, BillNo or AssetNo; for {"InvoiceNo":"A1","CustomerId":"9"} that is
    /// "A1". Non-objects, and objects with no such property, give null.
    /// </summary>
    private static string? FindId(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (var prop in e.EnumerateObject())
            if (prop.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) || prop.Name is "InvoiceNo" or "BillNo" or "AssetNo") return prop.Value.ToString();
        return null;
    }

}
