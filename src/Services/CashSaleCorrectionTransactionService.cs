/*
 * Voids or refunds a posted cash sale inside a SQLite transaction that the caller supplies. Apply
 * reads the sale, its tracked item quantities, its cost totals grouped by account pair, and its
 * linked journal entry, and checks all of them before writing anything. It then inserts a new
 * journal entry whose lines swap the original debits and credits. For a refund that leaves stock
 * unchanged, it appends COGS/Inventory lines. For a void, it marks the original entry Reversed. It
 * then adds returned quantities back to stock and finally changes the sale's status. Every failure
 * throws InvalidOperationException, and earlier writes stay pending on tx until the caller commits
 * or rolls it back.
 */
namespace IxvoLor.App.Services;

using Microsoft.Data.Sqlite;

using System;

using System.Collections.Generic;

using System.Linq;

/// <summary>
/// Shared, transaction-safe correction service for cash sales.
/// </summary>
public static class CashSaleCorrectionTransactionService
{
    /// <summary>
    /// Voids or refunds a posted cash sale in a single SQLite transaction. A void always restores inventory;
    /// a refund restores it only when requested. Refund inventory restoration is policy based; it does not claim
    /// to know physical return condition. The original journal lines are reversed automatically.
    /// </summary>
    public static CashSaleCorrectionTransactionResult Apply(
        SqliteConnection c,
        SqliteTransaction tx,
        string saleId,
        CashSaleCorrectionType correctionType,
        string reason,
        DateTime correctionDate,
        string correctedBy,
        bool returnInventoryToStock)
    {
        // A null reason becomes empty. The length check runs after trimming, so "  ok " counts as
        // 2 characters and is rejected.
        reason = (reason ?? "").Trim();
        if (reason.Length < 3) throw new InvalidOperationException("Enter a short reason for the void/refund.");
        // The period check runs before any reads, against correctionDate. The description text
        // passed to it depends on the correction type.
        AccountingPeriodService.EnsureOpen(c, tx, correctionDate,
            correctionType == CashSaleCorrectionType.Void
                ? "voiding this cash sale on its original sale date"
                : "posting this cash sale refund in the current period");

        // A void always restores stock. A refund does so only when returnInventoryToStock is true,
        // and this one flag drives the item checks, the stock updates and the COGS re-posting
        // branch.
        bool inventoryReturn = correctionType == CashSaleCorrectionType.Void || returnInventoryToStock;

        // These are declared outside the using block so that the values read survive after the
        // reader is disposed.
        string receiptNo, customer, method, status, journalEntryId;
        double total;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The SQL text for the total column comes from SalesArMoneyCompatibility, depending on
            // whether CashSales uses TotalMinor. It is spliced into the query and read back as a
            // double at ordinal 3.
            var totalExpr = SalesArMoneyCompatibility.Dollars(SalesArMoneyCompatibility.UsesExactMinorUnits(c, "CashSales", "TotalMinor", tx), "Total", "TotalMinor", "");
            // COALESCE turns a null Status into 'Posted' and a null JournalEntryId into '', so the
            // checks below treat those rows as posted but unlinked.
            cmd.CommandText = "SELECT ReceiptNo,COALESCE(Customer,'Walk-In Customer'),Method," + totalExpr + ",COALESCE(Status,'Posted'),COALESCE(JournalEntryId,'')\n" +
                              "FROM CashSales WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", saleId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("The selected cash sale could not be found.");
            receiptNo = r.GetString(0); customer = r.GetString(1); method = r.GetString(2);
            total = r.GetDouble(3); status = r.GetString(4); journalEntryId = r.GetString(5);
        }
        // Only a Posted sale may be corrected, compared case-insensitively. A row already Void or
        // Refunded is rejected here.
        if (!string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Cash sale {receiptNo} is already {status} and cannot be corrected again.");
        if (string.IsNullOrWhiteSpace(journalEntryId))
            throw new InvalidOperationException("The selected cash sale does not have a linked General Ledger entry and cannot be corrected automatically.");

        // Quantities are summed per ItemCode across all tracked lines with a non-empty code. For
        // example, two lines of ABC with Qty 2 and 3 become (ABC, 5). A null sum reads as 0.
        var items = new List<(string code, double qty)>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT ItemCode,SUM(Qty) FROM CashSaleLines\n" +
                              "WHERE SaleId=$id AND COALESCE(TrackInventory,0)=1 AND COALESCE(ItemCode,'')<>'' GROUP BY ItemCode";
            cmd.Parameters.AddWithValue("$id", saleId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) items.Add((r.GetString(0), r.IsDBNull(1) ? 0.0 : r.GetDouble(1)));
        }

        // Cost is Qty × CostEach, summed per COGS/Inventory account pair. Lines with a zero or
        // negative CostEach are left out of the query.
        var cogsParts = new List<(string cogsGL, string inventoryGL, double amount)>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COALESCE(CogsGL,''),COALESCE(InventoryGL,''),SUM(COALESCE(Qty,0)*COALESCE(CostEach,0))\n" +
                              "FROM CashSaleLines\n" +
                              "WHERE SaleId=$id AND COALESCE(TrackInventory,0)=1 AND COALESCE(CostEach,0)>0\n" +
                              "GROUP BY COALESCE(CogsGL,''),COALESCE(InventoryGL,'')";
            cmd.Parameters.AddWithValue("$id", saleId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string cogsGL = r.GetString(0).Trim(), inventoryGL = r.GetString(1).Trim();
                // Amounts are rounded to cents first. A group whose cost sums to 0.004 rounds to
                // 0.00 and is skipped.
                double amount = r.IsDBNull(2) ? 0 : Round(r.GetDouble(2));
                if (amount <= 0.004) continue;
                // A group with a real cost but a blank COGS or Inventory account aborts, because
                // its re-posting lines would have no account.
                if (string.IsNullOrWhiteSpace(cogsGL) || string.IsNullOrWhiteSpace(inventoryGL))
                    throw new InvalidOperationException("The original cash sale inventory accounting is incomplete and cannot be corrected safely.");
                cogsParts.Add((cogsGL, inventoryGL, amount));
            }
        }

        // This pass only checks; it runs before any write. Each returned item code must match
        // exactly one tracked ServiceItems row case-insensitively, so a missing or duplicated code
        // fails early. Items with a quantity of 0.000001 or less are skipped, as they are in the
        // update loop below.
        if (inventoryReturn)
        {
            foreach (var item in items.Where(x => x.qty > 0.000001))
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM ServiceItems\n" +
                                  "WHERE Code=$code COLLATE NOCASE AND COALESCE(TrackInventory,0)=1";
                cmd.Parameters.AddWithValue("$code", item.code);
                int matches = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                if (matches != 1)
                    throw new InvalidOperationException("Tracked inventory item '" + item.code +
                        "' no longer resolves to exactly one tracked inventory record. Restore/correct the item record before returning inventory to stock.");
            }
        }

        // These defaults are always overwritten by the read below, or the method throws.
        string originalMemo = "", payee = customer, journalCustomer = customer, reversalExisting = "", journalStatus = "Posted";
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COALESCE(Memo,''),COALESCE(Payee,''),COALESCE(Customer,''),COALESCE(ReversalEntryId,''),COALESCE(Status,'Posted') FROM JournalEntries WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", journalEntryId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("The original cash sale General Ledger entry could not be found.");
            originalMemo = r.GetString(0); payee = r.GetString(1); journalCustomer = r.GetString(2); reversalExisting = r.GetString(3); journalStatus = r.GetString(4);
        }
        // Either a recorded reversal link or a Reversed status blocks both voids and refunds of
        // this entry.
        if (!string.IsNullOrWhiteSpace(reversalExisting) || string.Equals(journalStatus, "Reversed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The original cash sale General Ledger entry has already been reversed and cannot be voided or refunded again.");

        // A refund that leaves inventory unchanged re-posts the original cost to COGS and Inventory,
        // so the original postings must match the saved item cost detail first.
        if (correctionType == CashSaleCorrectionType.Refund && !inventoryReturn)
        {
            // Expected COGS is summed per COGS account across all account pairs and compared with
            // that account's net debit in the original entry, within 0.01. For example, parts
            // (5000, 1200, 10.00) and (5000, 1300, 2.50) expect 12.50 on 5000, so a net debit of
            // 12.40 throws.
            foreach (var g in cogsParts.GroupBy(x => x.cogsGL, StringComparer.OrdinalIgnoreCase))
            {
                double amount = Round(g.Sum(x => x.amount));
                if (Math.Abs(ReadNetDebit(c, tx, journalEntryId, g.Key) - amount) > 0.01)
                    throw new InvalidOperationException("The original cash sale COGS entry does not match the saved item cost detail. This refund cannot safely leave inventory unchanged; review the original transaction first.");
            }
            // This is the same check for each Inventory account, compared against its net credit
            // in the original entry.
            foreach (var g in cogsParts.GroupBy(x => x.inventoryGL, StringComparer.OrdinalIgnoreCase))
            {
                double amount = Round(g.Sum(x => x.amount));
                if (Math.Abs(ReadNetCredit(c, tx, journalEntryId, g.Key) - amount) > 0.01)
                    throw new InvalidOperationException("The original cash sale Inventory entry does not match the saved item cost detail. This refund cannot safely leave inventory unchanged; review the original transaction first.");
            }
        }


        var reversalEntryId = Guid.NewGuid().ToString();
        // Local time as text. The same value stamps the new entry, the original entry's UpdatedAt
        // and the sale's CorrectedAt.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var reversalSource = correctionType == CashSaleCorrectionType.Void ? "Cash Sale Void" : "Cash Sale Refund";
        // For example, receipt R-100 becomes R-100-VOID or R-100-REFUND.
        var reversalRef = correctionType == CashSaleCorrectionType.Void ? receiptNo + "-VOID" : receiptNo + "-REFUND";

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // ReversalOfEntryId points back to the original entry. The new entry's own
            // ReversalEntryId starts empty.
            cmd.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)\n" +
                              "VALUES($id,$date,$ref,$payee,$memo,$customer,$source,$sourceId,$created,'Posted',$posted,$updated,$reversalOf,'')";
            cmd.Parameters.AddWithValue("$id", reversalEntryId);
            // The entry is dated by correctionDate, the date checked by EnsureOpen, not by the
            // current time.
            cmd.Parameters.AddWithValue("$date", correctionDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$ref", reversalRef);
            cmd.Parameters.AddWithValue("$payee", payee);
            // The result reads like "Refund of <original memo>. <reason>".
            cmd.Parameters.AddWithValue("$memo", (correctionType == CashSaleCorrectionType.Void ? "Void" : "Refund") + " of " + originalMemo + ". " + reason);
            cmd.Parameters.AddWithValue("$customer", journalCustomer);
            cmd.Parameters.AddWithValue("$source", reversalSource);
            cmd.Parameters.AddWithValue("$sourceId", saleId);
            cmd.Parameters.AddWithValue("$created", now);
            cmd.Parameters.AddWithValue("$posted", now);
            cmd.Parameters.AddWithValue("$updated", now);
            cmd.Parameters.AddWithValue("$reversalOf", journalEntryId);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Use the shared minor-unit-aware reversal projection so a Void/Refund cannot
            // reintroduce floating-point drift into a General Ledger entry that originally
            // posted from exact CashSales/JournalLines minor-unit values.
            if (JournalLineMoneyCompatibility.HasExactMinorUnits(c, tx))
            {
                // Each original line is copied with its LineNo and GL, and the columns are
                // swapped. DebitMinor 1250 becomes CreditMinor 1250 with Credit 12.5, so the
                // dollar columns are derived from the exact minor values.
                cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor)\n" +
                                  "SELECT $new,LineNo,GL,CreditMinor/100.0,DebitMinor/100.0,CreditMinor,DebitMinor FROM JournalLines WHERE EntryId=$old ORDER BY LineNo";
            }
            else
            {
                // Without minor-unit columns, the helper supplies dollar expressions. The credit
                // expression fills Debit and the debit expression fills Credit, which produces the
                // same swap.
                var credits = JournalLineMoneyCompatibility.CreditDollars(false, "");
                var debits = JournalLineMoneyCompatibility.DebitDollars(false, "");
                cmd.CommandText = $"INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) SELECT $new,LineNo,GL,{credits},{debits} FROM JournalLines WHERE EntryId=$old ORDER BY LineNo";
            }
            cmd.Parameters.AddWithValue("$new", reversalEntryId);
            cmd.Parameters.AddWithValue("$old", journalEntryId);
            // A count of zero inserted rows means the original entry had no lines, so there is
            // nothing to reverse.
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("The original cash sale General Ledger entry has no lines to reverse.");
        }

        if (correctionType == CashSaleCorrectionType.Refund && !inventoryReturn)
        {
            // Additional lines are appended after the reversed original lines, preserving a
            // transaction-safe, auditable journal. Each debit/credit pair balances.
            int nextLine = ReadNextJournalLineNo(c, tx, reversalEntryId);
            foreach (var g in cogsParts)
            {
                // The reversal just credited COGS and debited Inventory for each part. Debiting
                // COGS and crediting Inventory by the same amount cancels that, so only the sale's
                // other postings are undone.
                InsertJournalLine(c, tx, reversalEntryId, nextLine++, g.cogsGL, g.amount, 0);
                InsertJournalLine(c, tx, reversalEntryId, nextLine++, g.inventoryGL, 0, g.amount);
            }
        }

        // A void fully reverses the original sale in the auditable General Ledger, so mark
        // the original entry Reversed. A refund is a follow-on adjustment that keeps history
        // visible, so original and adjustment remain separate.
        if (correctionType == CashSaleCorrectionType.Void)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // The status guard means that an entry already Reversed updates zero rows, which
            // throws.
            cmd.CommandText = "UPDATE JournalEntries SET Status='Reversed',ReversalEntryId=$rev,UpdatedAt=$at WHERE Id=$id AND COALESCE(Status,'Posted')<>'Reversed'";
            cmd.Parameters.AddWithValue("$rev", reversalEntryId);
            cmd.Parameters.AddWithValue("$at", now);
            cmd.Parameters.AddWithValue("$id", journalEntryId);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The original cash sale General Ledger entry could not be marked reversed.");
        }

        // This counts the units returned to stock and is reported in the result.
        double qtyRestored = 0;
        if (inventoryReturn)
        {
            foreach (var item in items.Where(x => x.qty > 0.000001))
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                // A null QtyOnHand counts as 0. The update must hit exactly one tracked row,
                // matching the earlier check.
                cmd.CommandText = "UPDATE ServiceItems SET QtyOnHand=COALESCE(QtyOnHand,0)+$qty WHERE Code=$code COLLATE NOCASE AND COALESCE(TrackInventory,0)=1";
                cmd.Parameters.AddWithValue("$qty", item.qty);
                cmd.Parameters.AddWithValue("$code", item.code);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Inventory item '" + item.code + "' could not be restored. No part of the correction was committed.");
                qtyRestored += Math.Max(0, item.qty);
            }
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE CashSales SET Status=$status,CorrectionEntryId=$entry,CorrectedAt=$at,CorrectedBy=$by,CorrectionReason=$reason,CorrectionType=$type\n" +
                              "WHERE Id=$id AND COALESCE(Status,'Posted')='Posted'";
            cmd.Parameters.AddWithValue("$status", correctionType == CashSaleCorrectionType.Void ? "Void" : "Refunded");
            cmd.Parameters.AddWithValue("$entry", reversalEntryId);
            cmd.Parameters.AddWithValue("$at", now);
            cmd.Parameters.AddWithValue("$by", correctedBy);
            cmd.Parameters.AddWithValue("$reason", reason);
            cmd.Parameters.AddWithValue("$type", correctionType == CashSaleCorrectionType.Void ? "Void" : "Refund");
            cmd.Parameters.AddWithValue("$id", saleId);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The cash sale changed while the correction was being posted. No part of the correction was committed.");
        }

        // The total is the original sale total. The last flag is true only when stock was returned
        // and at least one item had a positive quantity.
        return new CashSaleCorrectionTransactionResult(receiptNo, customer, method, total, reversalEntryId, qtyRestored,
            inventoryReturn && items.Any(x => x.qty > 0.000001));
    }


    /// <summary>
    /// Sums a net-debit expression, built by the helper for the current line format, over one
    /// entry's lines on one account. Returns 0 when there are none, rounded to cents.
    /// </summary>
    private static double ReadNetDebit(SqliteConnection c, SqliteTransaction tx, string entryId, string gl)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        var expr = JournalLineMoneyCompatibility.NetDebitDollars(JournalLineMoneyCompatibility.HasExactMinorUnits(c, tx), "");
        cmd.CommandText = "SELECT COALESCE(SUM(" + expr + "),0) FROM JournalLines WHERE EntryId=$entry AND GL=$gl";
        cmd.Parameters.AddWithValue("$entry", entryId);
        cmd.Parameters.AddWithValue("$gl", gl);
        return Round(Convert.ToDouble(cmd.ExecuteScalar() ?? 0d));
    }

    /// <summary>
    /// This mirrors ReadNetDebit, using the net-credit expression for the Inventory comparison.
    /// </summary>
    private static double ReadNetCredit(SqliteConnection c, SqliteTransaction tx, string entryId, string gl)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        var expr = JournalLineMoneyCompatibility.NetCreditDollars(JournalLineMoneyCompatibility.HasExactMinorUnits(c, tx), "");
        cmd.CommandText = "SELECT COALESCE(SUM(" + expr + "),0) FROM JournalLines WHERE EntryId=$entry AND GL=$gl";
        cmd.Parameters.AddWithValue("$entry", entryId);
        cmd.Parameters.AddWithValue("$gl", gl);
        return Round(Convert.ToDouble(cmd.ExecuteScalar() ?? 0d));
    }

    /// <summary>
    /// Returns the highest LineNo plus one, or 1 when the entry has no lines yet.
    /// </summary>
    private static int ReadNextJournalLineNo(SqliteConnection c, SqliteTransaction tx, string entryId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(MAX(LineNo),0)+1 FROM JournalLines WHERE EntryId=$entry";
        cmd.Parameters.AddWithValue("$entry", entryId);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
    }

    /// <summary>
    /// Writes one line with both amounts rounded to cents. The callers pass a positive amount on
    /// one side and 0 on the other.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c, SqliteTransaction tx, string entryId, int lineNo, string gl, double debit, double credit)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($entry,$line,$gl,$debit,$credit)";
        cmd.Parameters.AddWithValue("$entry", entryId);
        cmd.Parameters.AddWithValue("$line", lineNo);
        cmd.Parameters.AddWithValue("$gl", gl);
        cmd.Parameters.AddWithValue("$debit", Round(debit));
        cmd.Parameters.AddWithValue("$credit", Round(credit));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Rounds to 2 decimals with midpoints away from zero, so 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
