/*
 * Turns a posted manual General Journal entry into a monthly template, lists the month-ends each
 * active template still owes, and posts chosen months as new journal entries. Template lines keep
 * amounts in minor units (cents), so the listing queries total DebitMinor/CreditMinor and posting
 * divides by 100. A RecurringJournalRuns row per template and month-end marks a month as done;
 * GetDue and PostSelected both check it. NextPeriodEnd on the template moves forward as months
 * post. RemainingMoneyCompatibility decides, from the schema, whether the minor-unit columns
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// One unposted month for one template, as shown to the user for posting. Selected defaults to
/// true, so every listed month posts unless unchecked; AmountDisplay shows only the debit total.
/// </summary>
public sealed class RecurringJournalDueRow
{
    public bool Selected { get; set; } = true;
    public string TemplateId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Memo { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Job { get; set; } = "";
    public DateTime PeriodEnd { get; set; }
    public string Period => PeriodEnd.ToString("MMM yyyy");
    public decimal Debits { get; set; }
    public decimal Credits { get; set; }
    public string AmountDisplay => Debits.ToString("C2");
}

/// <summary>
/// Summary of one template for the template list; Status shows "Paused" for any inactive template.
/// </summary>
public sealed class RecurringJournalTemplateRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Memo { get; set; } = "";
    public bool Active { get; set; }
    public DateTime NextPeriodEnd { get; set; }
    public decimal Amount { get; set; }

    public string NextPeriod => NextPeriodEnd.ToString("MM/dd/yyyy");
    public string Status => Active ? "Active" : "Paused";
    public string AmountDisplay => Amount.ToString("C2");
}

public static class RecurringJournalService
{
    /// <summary>
    /// Demands GL Edit, then runs the overload below in its own transaction. If the inner call
    /// throws, the transaction is disposed uncommitted, so no template, line or link row is kept.
    /// </summary>
    public static string CreateTemplateFromPostedEntry(string entryId)
    {
        PermissionService.Demand(PermissionService.Code("GL", "Edit"), "create a recurring journal template");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        var id = CreateTemplateFromPostedEntry(c, tx, entryId);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Overload that works inside a caller's transaction. It is idempotent: an entry already linked
    /// to a template returns that template's id without writing anything.
    /// </summary>
    internal static string CreateTemplateFromPostedEntry(
        SqliteConnection c,
        SqliteTransaction tx,
        string entryId)
    {
        string date;
        string refNo;
        string payee;
        string memo;
        string customer;
        string job;
        string source;
        string status;
        string existing;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // COALESCE turns NULLs into empty strings so the GetString calls below can read them;
            // Date is not coalesced and must be present.
            cmd.CommandText = """
                SELECT Date,COALESCE(Ref,''),COALESCE(Payee,''),COALESCE(Memo,''),COALESCE(Customer,''),COALESCE(Job,''),
                COALESCE(Source,''),COALESCE(Status,''),COALESCE(RecurringTemplateId,'') FROM JournalEntries WHERE Id=$id
                """;
            cmd.Parameters.AddWithValue("$id", entryId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("The posted journal entry could not be found for recurring setup.");
            date = r.GetString(0);
            refNo = r.GetString(1);
            payee = r.GetString(2);
            memo = r.GetString(3);
            customer = r.GetString(4);
            job = r.GetString(5);
            source = r.GetString(6);
            status = r.GetString(7);
            existing = r.GetString(8);
        }
        // The existing link is checked before the source and status rules. Entries posted by
        // PostSelected already carry their template id, so they return it here instead of failing
        // the General Journal check.
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        if (!string.Equals(source, "General Journal", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only a posted manual General Journal entry can become a monthly recurring template.");
        // An unparseable entry date falls back to today, so the first due month is next month.
        if (!DateTime.TryParse(date, out var d)) d = DateTime.Today;
        var id = Guid.NewGuid().ToString();
        // First due period is the month after the entry. Example: an entry dated the 31st, with a
        // following month of 30 days, makes AddMonths clamp to the 30th, and MonthEnd keeps the
        // 30th.
        var next = MonthEnd(d.AddMonths(1));
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // Name falls back from memo to reference number to fixed text.
        var name = string.IsNullOrWhiteSpace(memo) ? string.IsNullOrWhiteSpace(refNo) ? "Monthly Journal Entry" : refNo : memo;
        using (var ins = c.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = """
                INSERT INTO RecurringJournalTemplates(Id,Name,Payee,Memo,Customer,Job,Active,NextPeriodEnd,CreatedAt,UpdatedAt)
                VALUES($id,$n,$p,$m,$c,$j,1,$next,$now,$now)
                """;
            ins.Parameters.AddWithValue("$id", id);
            ins.Parameters.AddWithValue("$n", name);
            ins.Parameters.AddWithValue("$p", payee);
            ins.Parameters.AddWithValue("$m", memo);
            ins.Parameters.AddWithValue("$c", customer);
            ins.Parameters.AddWithValue("$j", job);
            ins.Parameters.AddWithValue("$next", next.ToString("yyyy-MM-dd"));
            ins.Parameters.AddWithValue("$now", now);
            ins.ExecuteNonQuery();
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // exact says how JournalLines stores money, and debit/credit are SQL fragments
            // interpolated into the copy query. Minor-unit template columns are written only when
            // both exist.
            var exact = JournalLineMoneyCompatibility.HasExactMinorUnits(c,tx);
            var templateExact=RemainingMoneyCompatibility.UsesExactMinorUnits(c,"RecurringJournalTemplateLines","DebitMinor",tx) &&
                RemainingMoneyCompatibility.UsesExactMinorUnits(c,"RecurringJournalTemplateLines","CreditMinor",tx);
            var debit=JournalLineMoneyCompatibility.DebitDollars(exact);
            var credit=JournalLineMoneyCompatibility.CreditDollars(exact);
            // ROUND before CAST matters because CAST truncates: a product such as 1998.9999999
            // would store 1998 instead of 1999.
            cmd.CommandText =templateExact
                ? $"""
                INSERT INTO RecurringJournalTemplateLines(TemplateId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor)
                SELECT $tid,LineNo,GL,{debit},{credit},CAST(ROUND(({debit})*100.0,0) AS INTEGER),CAST(ROUND(({credit})*100.0,0) AS INTEGER)
                FROM JournalLines WHERE EntryId=$eid ORDER BY LineNo
                """
                : $"""
                INSERT INTO RecurringJournalTemplateLines(TemplateId,LineNo,GL,Debit,Credit)
                SELECT $tid,LineNo,GL,{debit},{credit} FROM JournalLines WHERE EntryId=$eid ORDER BY LineNo
                """;
            cmd.Parameters.AddWithValue("$tid", id);
            cmd.Parameters.AddWithValue("$eid", entryId);
            // Fewer than two copied lines throws. The exception escapes before any commit, so the
            // template row inserted above is not kept.
            if (cmd.ExecuteNonQuery() < 2)
                throw new InvalidOperationException("The recurring journal template needs at least two journal lines.");
        }
        using (var link = c.CreateCommand())
        {
            link.Transaction = tx;
            // Linking the entry back makes later calls for the same entry return this template.
            link.CommandText = "UPDATE JournalEntries SET RecurringTemplateId=$t,RecurringRequested=1 WHERE Id=$id";
            link.Parameters.AddWithValue("$t", id);
            link.Parameters.AddWithValue("$id", entryId);
            link.ExecuteNonQuery();
        }
        // Audit is written in the same transaction, so it commits or is discarded with the
        // template.
        AuditService.Log(c, tx, "CREATE", "Recurring Journal", name, $"Monthly template created from {refNo}; next period {next:MM/dd/yyyy}");
        return id;
    }

    /// <summary>
    /// Normalizes through to its month-end and walks each active template from NextPeriodEnd up to
    /// that date, one month-end at a time, skipping months with a run row. Example: NextPeriodEnd
    /// at the end of January and through in mid-March gives January, February and March rows, less
    /// any already run. Every row of a template carries the same totals.
    /// </summary>
    public static List<RecurringJournalDueRow> GetDue(DateTime through)
    {
        through = MonthEnd(through);
        var rows = new List<RecurringJournalDueRow>();
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT t.Id,t.Name,COALESCE(t.Payee,''),COALESCE(t.Memo,''),COALESCE(t.Customer,''),COALESCE(t.Job,''),t.NextPeriodEnd,
            COALESCE((SELECT SUM(DebitMinor) FROM RecurringJournalTemplateLines l WHERE l.TemplateId=t.Id),0)/100.0,
            COALESCE((SELECT SUM(CreditMinor) FROM RecurringJournalTemplateLines l WHERE l.TemplateId=t.Id),0)/100.0
            FROM RecurringJournalTemplates t WHERE t.Active=1 AND date(t.NextPeriodEnd)<=date($through) ORDER BY date(t.NextPeriodEnd),t.Name COLLATE NOCASE
            """;
        cmd.Parameters.AddWithValue("$through", through.ToString("yyyy-MM-dd"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A template whose NextPeriodEnd does not parse is skipped silently.
            if (!DateTime.TryParse(r.GetString(6), out var next)) continue;
            next = MonthEnd(next);
            while (next <= through)
            {
                // PeriodEnd is matched as a yyyy-MM-dd string, the same format PostSelected writes
                // into RecurringJournalRuns.
                var done = Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM RecurringJournalRuns WHERE TemplateId=$t AND PeriodEnd=$p", ("$t", r.GetString(0)), ("$p", next.ToString("yyyy-MM-dd"))) ?? 0) > 0;
                if (!done)
                    rows.Add(new RecurringJournalDueRow
                    {
                        TemplateId = r.GetString(0),
                        Name = r.GetString(1),
                        Payee = r.GetString(2),
                        Memo = r.GetString(3),
                        Customer = r.GetString(4),
                        Job = r.GetString(5),
                        PeriodEnd = next,
                        Debits = Convert.ToDecimal(r.GetDouble(7)),
                        Credits = Convert.ToDecimal(r.GetDouble(8))
                    });
                // MonthEnd after AddMonths restores the last day. A February 28th plus one month
                // is March 28th, and MonthEnd makes it the 31st.
                next = MonthEnd(next.AddMonths(1));
            }
        }
        return rows;
    }

    /// <summary>
    /// Posts every selected row in one transaction, ordered by period and then name, and returns
    /// how many entries were written. It returns 0 without opening the database when nothing is
    /// selected. An exception on any row leaves the whole batch uncommitted.
    /// </summary>
    public static int PostSelected(IEnumerable<RecurringJournalDueRow> selected)
    {
        PermissionService.Demand(PermissionService.Code("GL", "Post"), "post recurring journal entries");
        var rows = selected.Where(x => x.Selected).OrderBy(x => x.PeriodEnd).ThenBy(x => x.Name).ToList();
        if (rows.Count == 0) return 0;
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        int posted = 0;
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        foreach (var row in rows)
        {
            // Runs before any write for this row, so a row that fails here has added nothing to
            // the transaction.
            AccountingPeriodService.EnsureOpen(c, tx, row.PeriodEnd, "posting the recurring journal entry");
            using (var dup = c.CreateCommand())
            {
                dup.Transaction = tx;
                dup.CommandText = "SELECT COUNT(*) FROM RecurringJournalRuns WHERE TemplateId=$t AND PeriodEnd=$p";
                dup.Parameters.AddWithValue("$t", row.TemplateId);
                dup.Parameters.AddWithValue("$p", row.PeriodEnd.ToString("yyyy-MM-dd"));
                // Re-checks inside the transaction because the rows may be stale or duplicated. A
                // duplicate later in the same batch sees the run row inserted earlier on this
                // connection and is skipped, without counting toward posted.
                if (Convert.ToInt32(dup.ExecuteScalar() ?? 0) > 0) continue;
            }
            var id = Guid.NewGuid().ToString();
            // The reference uses the first six hex characters of the template id. Example: an id
            // starting a1b2c3d4 for a June period gives RJE-yyyy06-A1B2C3, where yyyy is the
            // period's year.
            var suffix = row.TemplateId.Replace("-", "");
            if (suffix.Length > 6) suffix = suffix[..6];
            var reference = $"RJE-{row.PeriodEnd:yyyyMM}-{suffix.ToUpperInvariant()}";
            using (var ins = c.CreateCommand())
            {
                ins.Transaction = tx;
                // The new entry is posted immediately. Its Source marks it as recurring, and both
                // SourceId and RecurringTemplateId hold the template id; the reversal ids are
                // empty strings.
                ins.CommandText = """
                    INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId,RecurringRequested,RecurringTemplateId)
                    VALUES($id,$dt,$r,$p,$m,$c,$j,'Recurring Journal',$sid,$now,'Posted',$now,$now,'','',1,$sid)
                    """;
                ins.Parameters.AddWithValue("$id", id);
                ins.Parameters.AddWithValue("$dt", row.PeriodEnd.ToString("yyyy-MM-dd"));
                ins.Parameters.AddWithValue("$r", reference);
                ins.Parameters.AddWithValue("$p", row.Payee);
                // An empty memo falls back to the template name.
                ins.Parameters.AddWithValue("$m", string.IsNullOrWhiteSpace(row.Memo) ? row.Name : row.Memo);
                ins.Parameters.AddWithValue("$c", row.Customer);
                ins.Parameters.AddWithValue("$j", row.Job);
                ins.Parameters.AddWithValue("$sid", row.TemplateId);
                ins.Parameters.AddWithValue("$now", now);
                ins.ExecuteNonQuery();
            }
            using (var lines = c.CreateCommand())
            {
                lines.Transaction = tx;
                // Converts template minor units back to dollars; 1999 becomes 19.99.
                lines.CommandText = """
                    INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit)
                    SELECT $e,LineNo,GL,DebitMinor/100.0,CreditMinor/100.0 FROM RecurringJournalTemplateLines WHERE TemplateId=$t ORDER BY LineNo
                    """;
                lines.Parameters.AddWithValue("$e", id);
                lines.Parameters.AddWithValue("$t", row.TemplateId);
                lines.ExecuteNonQuery();
            }
            using (var run = c.CreateCommand())
            {
                run.Transaction = tx;
                // This run row is what both duplicate checks look for.
                run.CommandText = "INSERT INTO RecurringJournalRuns(TemplateId,PeriodEnd,JournalEntryId,CreatedAt) VALUES($t,$p,$e,$now)";
                run.Parameters.AddWithValue("$t", row.TemplateId);
                run.Parameters.AddWithValue("$p", row.PeriodEnd.ToString("yyyy-MM-dd"));
                run.Parameters.AddWithValue("$e", id);
                run.Parameters.AddWithValue("$now", now);
                run.ExecuteNonQuery();
            }
            using (var adv = c.CreateCommand())
            {
                adv.Transaction = tx;
                // Only moves NextPeriodEnd forward. Posting an older month after a later one
                // leaves the later NextPeriodEnd in place; otherwise it becomes the month after
                // this period.
                adv.CommandText = "UPDATE RecurringJournalTemplates SET NextPeriodEnd=$n,UpdatedAt=$u WHERE Id=$id AND date(NextPeriodEnd)<=date($p)";
                adv.Parameters.AddWithValue("$n", MonthEnd(row.PeriodEnd.AddMonths(1)).ToString("yyyy-MM-dd"));
                adv.Parameters.AddWithValue("$u", now);
                adv.Parameters.AddWithValue("$id", row.TemplateId);
                adv.Parameters.AddWithValue("$p", row.PeriodEnd.ToString("yyyy-MM-dd"));
                adv.ExecuteNonQuery();
            }
            posted++;
        }
        // Audit only when something posted. The commit runs either way and is then empty.
        if (posted > 0)
            AuditService.Log(c, tx, "POST", "Recurring Journal", "Month-End", $"Posted {posted} recurring journal entries");
        tx.Commit();
        return posted;
    }

    /// <summary>
    /// Lists every template, active ones first, then by next period and name. Amount is the debit
    /// total from the minor-unit column.
    /// </summary>
    public static List<RecurringJournalTemplateRow> GetTemplates()
    {
        var rows = new List<RecurringJournalTemplateRow>();
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
                cmd.CommandText="SELECT t.Id,t.Name,t.Active,t.NextPeriodEnd,COALESCE(t.Payee,''),COALESCE(t.Memo,''),\nCOALESCE((SELECT SUM(DebitMinor) FROM RecurringJournalTemplateLines l WHERE l.TemplateId=t.Id),0)/100.0\nFROM RecurringJournalTemplates t ORDER BY t.Active DESC,date(t.NextPeriodEnd),t.Name COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A failed parse leaves default, which is shown as today.
            DateTime.TryParse(r.GetString(3), out var nextPeriodEnd);
            rows.Add(new RecurringJournalTemplateRow
            {
                Id = r.GetString(0),
                Name = r.GetString(1),
                Active = r.GetInt32(2) != 0,
                NextPeriodEnd = nextPeriodEnd == default ? DateTime.Today : nextPeriodEnd,
                Payee = r.GetString(4),
                Memo = r.GetString(5),
                Amount = Convert.ToDecimal(r.GetDouble(6))
            });
        }
        return rows;
    }

    /// <summary>
    /// Changes only Active and UpdatedAt, leaving NextPeriodEnd as it was. Resuming a paused
    /// template therefore makes GetDue list every month missed since then. An unknown id updates
    /// nothing, but the audit row is still written.
    /// </summary>
    public static void SetActive(string id, bool active)
    {
        PermissionService.Demand(PermissionService.Code("GL", "Edit"), active ? "activate a recurring journal template" : "deactivate a recurring journal template");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE RecurringJournalTemplates SET Active=$a,UpdatedAt=$u WHERE Id=$id";
        cmd.Parameters.AddWithValue("$a", active ? 1 : 0);
        cmd.Parameters.AddWithValue("$u", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        AuditService.Log(c, tx, "EDIT", "Recurring Journal", id, active ? "Monthly template resumed" : "Monthly template paused");
        tx.Commit();
    }

    /// <summary>
    /// Returns midnight on the last day of d's month and drops any time of day, so comparisons such
    /// as next &lt;= through work on whole days.
    /// </summary>
    public static DateTime MonthEnd(DateTime d) => new(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
}
/// <summary>
/// Decides per table whether money is held in exact minor-unit columns, and builds the matching SQL
/// for a dollar amount.
/// </summary>
internal static class RemainingMoneyCompatibility
{
    /// <summary>
    /// When the schema version reads as 38 or higher, the minor column is required: a missing
    /// column throws, and a present one returns true. With no version, a non-numeric one or an
    /// older one, the answer is whether the column exists.
    /// </summary>
    internal static bool UsesExactMinorUnits(SqliteConnection c,string table,string minorColumn,SqliteTransaction? tx=null)
    {
        var hasColumn=ColumnExists(c,table,minorColumn,tx);
        if(int.TryParse(ReadSchema(c,tx),out var version)&&version>=38)
        {if(!hasColumn) throw new InvalidOperationException($"IxvoLor schema {version} is missing required exact-money column {table}.{minorColumn}. The company was not read using legacy money.");return true;}
        return hasColumn;
    }
    /// <summary>
    /// Builds SQL for a dollar amount. Example: Dollars(true,"Debit","l") gives l.DebitMinor/100.0,
    /// and Dollars(false,"Debit","l") gives COALESCE(l.Debit,0).
    /// </summary>
    internal static string Dollars(bool exact,string column,string alias="") =>
        exact?Prefix(alias)+column+"Minor/100.0":
            "COALESCE("+Prefix(alias)+column+",0)";

    static bool ColumnExists(SqliteConnection c,string table,string column,SqliteTransaction? tx)
    {
        using var cmd=c.CreateCommand();
        cmd.Transaction=tx;
        // The table name is bracket-quoted with any ] doubled. The match reads table_info's second
        // column, the column name, ignoring case.
        cmd.CommandText="PRAGMA table_info(["+table.Replace("]","]]",StringComparison.Ordinal)+"])";
        using var r=cmd.ExecuteReader();
        while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Returns an empty string when there is no SchemaInfo table or no SchemaVersion key, so the
    /// caller's int.TryParse fails and it falls back to checking the column.
    /// </summary>
    static string ReadSchema(SqliteConnection c,SqliteTransaction? tx)
    {
        using(var probe=c.CreateCommand())
        {
            probe.Transaction=tx;
            probe.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";
            if(Convert.ToInt32(probe.ExecuteScalar()??0)==0) return "";
        }
        using var cmd=c.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";
        return cmd.ExecuteScalar()?.ToString()?.Trim()??"";
    }
    /// <summary>
    /// "l" and "l." both become "l."; a blank alias adds no prefix.
    /// </summary>
    static string Prefix(string alias)=>string.IsNullOrWhiteSpace(alias)?"":alias.TrimEnd('.')+".";
}
