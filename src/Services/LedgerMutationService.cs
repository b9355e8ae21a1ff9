/*
 * Posts ledger-changing operations as one SQLite transaction each: inventory adjustments,
 * depreciation runs, loan payments, bank reconciliations, and manual General Journal saves,
 * reversals and draft deletions. Every public method first demands a permission code and a write
 * licence. It then opens a connection and transaction, checks the current row state inside that
 * transaction, writes headers, journal lines and side records, logs an audit entry, and commits
 * last. Any exception before Commit leaves the transaction uncommitted, so disposing it discards
 * every write of that call. All journal lines go through one insert helper that stores each amount
 * both as money and as minor units, and manual entries pass a shared line validator first.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Holds no fields. Each method opens and disposes its own connection. Concurrent changes are
/// detected through conditional updates whose row counts are checked, not through locks held
/// between calls.
/// </summary>
public static class LedgerMutationService
{
    /// <summary>
    /// Adjusts a tracked item's quantity by the signed QuantityChange and books its cost value.
    /// Positive changes are overages and negative ones are shrinkage. It returns the quantity
    /// before, the quantity after (clamped at zero) and the posted value.
    /// </summary>
    public static InventoryAdjustmentResult PostInventoryAdjustment(InventoryAdjustmentRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Inventory", "Adjust"), "post an inventory adjustment");
        LicenseService.EnsureWriteAllowed("posting an inventory adjustment");
        // A change smaller than one millionth in magnitude counts as zero, which absorbs
        // floating-point noise in a computed double.
        if (Math.Abs(request.QuantityChange) < 0.000001)
            throw new InvalidOperationException("Enter a non-zero quantity change.");
        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new InvalidOperationException("Enter a reason for the inventory adjustment.");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // The period check runs inside the same transaction as the writes. It uses the request
        // date, which also dates the journal entry and the adjustment record.
        AccountingPeriodService.EnsureOpen(c, tx, request.Date, "posting this inventory adjustment");
        string code; double old; double unitCost; string inventoryGl;
        using (var r = c.CreateCommand())
        {
            // Only active items with TrackInventory set are found. A missing quantity or cost
            // reads as zero, and a missing inventory account falls back to GL 1220, which then
            // becomes one side of the journal entry.
            r.Transaction = tx; r.CommandText = "SELECT Code,COALESCE(QtyOnHand,0),COALESCE(Cost,0),COALESCE(InventoryGL,'1220') FROM ServiceItems WHERE Id=$id AND Active=1 AND COALESCE(TrackInventory,0)=1";
            r.Parameters.AddWithValue("$id", request.ItemId);
            using var x = r.ExecuteReader();
            if (!x.Read()) throw new InvalidOperationException("The inventory item no longer exists or is no longer tracked.");
            code = x.GetString(0); old = x.GetDouble(1); unitCost = x.GetDouble(2); inventoryGl = x.GetString(3);
        }
        var newQty = old + request.QuantityChange;
        // The small tolerance lets a removal of the whole on-hand quantity pass when double
        // arithmetic leaves a tiny negative result. Math.Max below writes such a result as zero.
        if (newQty < -0.000001)
            throw new InvalidOperationException($"This adjustment would make {code} negative. Current quantity is {old:N2}.");
        // The value is unsigned, and the direction comes from the sign of QuantityChange below.
        // Example: a change of -3 at unit cost 4.125 gives 12.375, which rounds away from zero to
        // 12.38.
        var value = Math.Round(Math.Abs(request.QuantityChange * unitCost), 2, MidpointRounding.AwayFromZero);
        string? joId = null;
        // Zero-cost items, and changes whose value rounds to zero, post no journal entry. The
        // quantity still changes, and the adjustment record gets a NULL JournalEntryId.
        if (value > 0.004)
        {
            joId = Guid.NewGuid().ToString();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // Ref holds the item code and SourceId holds the item id, so the entry traces back
                // to the item. The adjustment row written later points to this entry through
                // JournalEntryId.
                cmd.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Source,SourceId,CreatedAt) VALUES($id,$date,$ref,'',$memo,'Inventory Adjustment',$source,$created)";
                cmd.Parameters.AddWithValue("$id", joId);
                cmd.Parameters.AddWithValue("$date", request.Date.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("$ref", code);
                cmd.Parameters.AddWithValue("$memo", request.Reason.Trim());
                cmd.Parameters.AddWithValue("$source", request.ItemId);
                cmd.Parameters.AddWithValue("$created", now);
                cmd.ExecuteNonQuery();
            }
            // Both lines carry the same value, so the entry balances. Which pair of accounts is
            // used depends only on the sign of the change.
            if (request.QuantityChange > 0)
            {
                InsertJournalLine(c, tx, joId, 1, inventoryGl, value, 0);
                InsertJournalLine(c, tx, joId, 2, "8040", 0, value); // inventory overage / other income
            }
            else
            {
                InsertJournalLine(c, tx, joId, 1, "6300", value, 0); // inventory shrinkage / adjustment expense
                InsertJournalLine(c, tx, joId, 2, inventoryGl, 0, value);
            }
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Optimistic guard: the update matches only while the stored quantity still equals the
            // value read above. A row count other than one throws, and the uncommitted journal
            // entry is discarded with the transaction.
            cmd.CommandText = "UPDATE ServiceItems SET QtyOnHand=$q WHERE Id=$id AND COALESCE(QtyOnHand,0)=$old";
            // Tiny negatives let through by the tolerance check are stored as zero.
            cmd.Parameters.AddWithValue("$q", Math.Max(0, newQty));
            cmd.Parameters.AddWithValue("$id", request.ItemId);
            cmd.Parameters.AddWithValue("$old", old);
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Inventory changed before the adjustment could be posted. Refresh and try again.");
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO InventoryAdjustments(Id,Date,ItemCode,QtyChange,UnitCost,Reason,JournalEntryId,CreatedAt) VALUES($id,$date,$code,$qty,$cost,$reason,$je,$created)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$date", request.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$code", code);
            // Keeps the signed change and the unit cost at posting time, so the value can be
            // recomputed from this row even when no journal entry exists.
            cmd.Parameters.AddWithValue("$qty", request.QuantityChange);
            cmd.Parameters.AddWithValue("$cost", unitCost);
            cmd.Parameters.AddWithValue("$reason", request.Reason.Trim());
            cmd.Parameters.AddWithValue("$je", joId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }
        AuditService.Log(c, tx, "POST", "Inventory Adjustment", code, $"{request.QuantityChange:N2}; {request.Reason.Trim()}; {value:C2}");
        tx.Commit();
        return new InventoryAdjustmentResult(old, Math.Max(0, newQty), value);
    }

    /// <summary>
    /// Posts one depreciation entry per request row in a single transaction, so any failing row,
    /// duplicates included, aborts every row. It returns the row count and the sum of rounded
    /// amounts. An empty request returns zeros without opening the database.
    /// </summary>
    public static DepreciationPostingResult PostDepreciation(DepreciationPostingRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Assets", "Post"), "post depreciation");
        LicenseService.EnsureWriteAllowed("posting depreciation");
        if (request.Rows.Count == 0) return new DepreciationPostingResult(0, 0m);

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        decimal totalPosted = 0m;
        foreach (var row in request.Rows)
        {
            // Each row is checked against its own period end, so a run spanning several periods
            // fails if any one of them is refused.
            AccountingPeriodService.EnsureOpen(c, tx, row.PeriodEndValue, "posting depreciation");
            using (var existing = c.CreateCommand())
            {
                existing.Transaction = tx;
                // The duplicate guard is keyed on asset and period-end date string. It also sees
                // rows inserted earlier in this same run, so a request that repeats an asset and
                // period fails on the second occurrence.
                existing.CommandText = "SELECT COUNT(*) FROM AssetDepreciation WHERE AssetId=$asset AND PeriodEnd=$period";
                existing.Parameters.AddWithValue("$asset", row.AssetId);
                existing.Parameters.AddWithValue("$period", row.PeriodEndValue.ToString("yyyy-MM-dd"));
                if (Convert.ToInt32(existing.ExecuteScalar() ?? 0) > 0)
                    throw new InvalidOperationException($"Depreciation for {row.AssetNo} / {row.Period} was already posted. Refresh before posting again.");
            }

            var drJeId = Guid.NewGuid().ToString();
            var depId = Guid.NewGuid().ToString();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var periodIso = row.PeriodEndValue.ToString("yyyy-MM-dd");

            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // Depreciation entries are written as Posted, with PostedAt set immediately, and
                // are dated at the period end.
                cmd.CommandText = @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt)
VALUES($id,$dt,$ref,'',$memo,'','',$source,$sid,$now,'Posted',$now,$now)";
                cmd.Parameters.AddWithValue("$id", drJeId);
                cmd.Parameters.AddWithValue("$dt", periodIso);
                // Ref is DEP-, then the asset number, then six digits giving the period end's year
                // and month. For example, asset A12 gives DEP-A12- followed by those digits.
                cmd.Parameters.AddWithValue("$ref", $"DEP-{row.AssetNo}-{row.PeriodEndValue:yyyyMM}");
                cmd.Parameters.AddWithValue("$memo", "Monthly depreciation — " + row.AssetNo + " " + row.Description);
                cmd.Parameters.AddWithValue("$source", "Asset Depreciation");
                cmd.Parameters.AddWithValue("$sid", row.AssetId);
                cmd.Parameters.AddWithValue("$now", now);
                cmd.ExecuteNonQuery();
            }

            // The amount is rounded once, and that single value feeds both journal lines, the
            // depreciation record and the running total, so all of them agree.
            var amount = MoneyMath.Round(row.Amount);
            var amountMinor = MoneyMath.ToMinor(amount);
            // Debits the row's depreciation expense account and credits its accumulated
            // depreciation account for the same amount.
            InsertJournalLine(c, tx, drJeId, 1, row.DepExpenseGL, amount, 0m);
            InsertJournalLine(c, tx, drJeId, 2, row.AccumDepGL, 0m, amount);

            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO AssetDepreciation(Id,AssetId,PeriodEnd,Amount,AmountMinor,JournalEntryId,PostedAt)
VALUES($id,$asset,$period,$amt,$amtMinor,$je,$now)";
                cmd.Parameters.AddWithValue("$id", depId);
                cmd.Parameters.AddWithValue("$asset", row.AssetId);
                cmd.Parameters.AddWithValue("$period", periodIso);
                cmd.Parameters.AddWithValue("$amt", amount);
                cmd.Parameters.AddWithValue("$amtMinor", amountMinor);
                cmd.Parameters.AddWithValue("$je", drJeId);
                cmd.Parameters.AddWithValue("$now", now);
                cmd.ExecuteNonQuery();
            }
            // The total sums the rounded amounts, not the raw request amounts.
            totalPosted += amount;
        }
        AuditService.Log(c, tx, "POST", "Fixed Assets", "Depreciation", $"Posted {request.Rows.Count} depreciation entries totaling {totalPosted:C2}");
        tx.Commit();
        return new DepreciationPostingResult(request.Rows.Count, totalPosted);
    }

    /// <summary>
    /// Splits a requested payment into interest first and principal second, caps principal at the
    /// outstanding balance, and posts the result. It returns principal, interest, the actual cash
    /// total and the new balance.
    /// </summary>
    public static LoanPaymentPostResult PostLoanPayment(LoanPaymentPostRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Assets", "Post"), "post a loan payment");
        LicenseService.EnsureWriteAllowed("posting a loan payment");
        // The requested payment must be positive. Interest may be zero but not negative.
        if (request.RequestedPayment <= 0m) throw new InvalidOperationException("Enter a valid Total Payment.");
        if (request.InterestAmount < 0m) throw new InvalidOperationException("Calculated interest cannot be negative.");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        AccountingPeriodService.EnsureOpen(c, tx, request.Date, "posting this loan payment");
        string lender;
        string liabilityGl;
        decimal originalPrincipal;
        decimal principalPaidBefore;
        using (var r = c.CreateCommand())
        {
            r.Transaction = tx;
            // Both balance inputs come from minor-unit columns divided by 100.0. The amount paid
            // so far sums only the principal of earlier DebtPayments rows, so interest never
            // reduces the balance.
            r.CommandText = @"SELECT d.Lender,d.OriginalPrincipalMinor/100.0,d.LiabilityGL,COALESCE((SELECT SUM(PrincipalAmountMinor) FROM DebtPayments p WHERE p.DebtId=d.Id),0)/100.0
FROM Debts d WHERE d.Id=$id";
            r.Parameters.AddWithValue("$id", request.DebtId);
            using var x = r.ExecuteReader();
            if (!x.Read()) throw new InvalidOperationException("The selected debt could not be found.");
            lender = x.GetString(0);
            // SQLite returns the divided values as doubles, and they are converted to decimal
            // before any arithmetic.
            originalPrincipal = Convert.ToDecimal(x.GetDouble(1));
            liabilityGl = x.GetString(2);
            principalPaidBefore = Convert.ToDecimal(x.GetDouble(3));
        }

        // Overpaid history clamps to zero, and a balance of 0.004 or less counts as paid in full.
        var currentBalance = Math.Max(0m, originalPrincipal - principalPaidBefore);
        if (currentBalance <= 0.004m) throw new InvalidOperationException("This loan is already paid in full.");
        var requestedPayment = MoneyMath.Round(request.RequestedPayment);
        var interest = MoneyMath.Round(request.InterestAmount);
        // Interest is taken first. If interest uses up the whole payment, nothing is left for
        // principal and the payment is refused.
        var principal = requestedPayment - interest;
        if (principal <= 0m) throw new InvalidOperationException("The payment is not enough to cover the calculated interest.");
        // Cap example: with a balance of 500.00, a request of 800.00 and interest of 20.00,
        // principal is 780.00, capped to 500.00. The actual total becomes 520.00, and only that
        // amount is credited to the paying account.
        principal = MoneyMath.Round(Math.Min(principal, currentBalance));
        var actualTotal = MoneyMath.Round(principal + interest);
        var jeId = Guid.NewGuid().ToString();
        var paymentId = Guid.NewGuid().ToString();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt)
VALUES($id,$dt,$ref,$payee,$memo,'','',$source,$sid,$now,'Posted',$now,$now)";
            cmd.Parameters.AddWithValue("$id", jeId);
            cmd.Parameters.AddWithValue("$dt", request.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$ref", request.Reference.Trim());
            cmd.Parameters.AddWithValue("$payee", lender);
            cmd.Parameters.AddWithValue("$memo", "Loan payment — " + lender);
            cmd.Parameters.AddWithValue("$source", "Loan Payment");
            cmd.Parameters.AddWithValue("$sid", request.DebtId);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
        // The two debits, principal and interest, sum to actualTotal, which is credited on the
        // third line, so the entry balances. A zero-interest payment still gets an interest line
        // with both amounts zero.
        InsertJournalLine(c, tx, jeId, 1, liabilityGl, principal, 0m);     // reduce debt liability
        InsertJournalLine(c, tx, jeId, 2, "7010", interest, 0m);           // Interest Expense
        InsertJournalLine(c, tx, jeId, 3, request.PaidFromGL, 0m, actualTotal);

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The record keeps both decimal and minor-unit amounts. Its PrincipalAmountMinor is
            // what the balance query above sums for later payments on this debt.
            cmd.CommandText = @"INSERT INTO DebtPayments(Id,DebtId,Date,Reference,PaymentAmount,PaymentAmountMinor,PrincipalAmount,PrincipalAmountMinor,InterestAmount,InterestAmountMinor,PaidFromGL,JournalEntryId,CreatedAt)
VALUES($id,$debt,$dt,$ref,$pay,$payMinor,$principal,$principalMinor,$interest,$interestMinor,$from,$je,$now)";
            cmd.Parameters.AddWithValue("$id", paymentId);
            cmd.Parameters.AddWithValue("$debt", request.DebtId);
            cmd.Parameters.AddWithValue("$dt", request.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$ref", request.Reference.Trim());
            cmd.Parameters.AddWithValue("$pay", actualTotal);
            cmd.Parameters.AddWithValue("$payMinor", MoneyMath.ToMinor(actualTotal));
            cmd.Parameters.AddWithValue("$principal", principal);
            cmd.Parameters.AddWithValue("$principalMinor", MoneyMath.ToMinor(principal));
            cmd.Parameters.AddWithValue("$interest", interest);
            cmd.Parameters.AddWithValue("$interestMinor", MoneyMath.ToMinor(interest));
            cmd.Parameters.AddWithValue("$from", request.PaidFromGL);
            cmd.Parameters.AddWithValue("$je", jeId);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }

        // When principal was capped at the balance, the new balance is exactly zero, and the debt
        // is marked Paid below.
        var newBalance = Math.Max(0m, currentBalance - principal);
        if (newBalance <= 0.004m)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE Debts SET Status='Paid',UpdatedAt=$now WHERE Id=$id";
            cmd.Parameters.AddWithValue("$now", now);
            cmd.Parameters.AddWithValue("$id", request.DebtId);
            // Exactly one row must change. Zero rows means no debt with this id remains, and the
            // whole payment rolls back.
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The debt changed before the payment could be finalized.");
        }
        AuditService.Log(c, tx, "POST", "Debt", lender, $"Payment {actualTotal:C2}; principal {principal:C2}; interest {interest:C2}; paid from {request.PaidFromGL}");
        tx.Commit();
        return new LoanPaymentPostResult(principal, interest, actualTotal, newBalance);
    }

    /// <summary>
    /// Records a completed reconciliation for one account together with its cleared entries, and
    /// returns the new reconciliation id. Reconciliations must move forward: a new statement must
    /// start after the latest completed statement end.
    /// </summary>
    public static string FinishReconciliation(ReconciliationFinishRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "Adjust"), "reconcile a financial account");
        LicenseService.EnsureWriteAllowed("finishing a bank reconciliation");
        // Only the date parts are compared, so a one-day statement where start equals end is
        // allowed.
        if (request.StatementEnd.Date < request.StatementStart.Date)
            throw new InvalidOperationException("Statement End cannot be before Statement Start.");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        using (var existing = c.CreateCommand())
        {
            existing.Transaction = tx;
            // Picks the latest completed reconciliation by statement end date. A tie on the same
            // end date resolves to the one completed most recently.
            existing.CommandText = "SELECT StatementEnd FROM Reconciliations WHERE AccountGL=$gl AND CompletedAt IS NOT NULL ORDER BY date(StatementEnd) DESC, CompletedAt DESC LIMIT 1";
            existing.Parameters.AddWithValue("$gl", request.AccountGL);
            // If no earlier reconciliation exists, or its date does not parse, the check passes.
            // Example: if the account was last reconciled through the 31st, a statement starting
            // on the 31st is refused and one starting the next day passes.
            if (DateTime.TryParse(existing.ExecuteScalar()?.ToString(), out var latest) && request.StatementStart.Date <= latest.Date)
                throw new InvalidOperationException($"This account is already reconciled through {latest:MM/dd/yyyy}. Start the next reconciliation after that date.");
        }

        var id = Guid.NewGuid().ToString();
        // The completion time carries milliseconds, which gives the CompletedAt tie-break above a
        // finer ordering.
        var completedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO Reconciliations(Id,AccountGL,StatementStart,StatementEnd,StatementEndingBalance,BeginningBalance,CompletedAt,LegacyJson)
VALUES($id,$gl,$s,$e,$endbal,$beg,$done,NULL)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$gl", request.AccountGL);
            cmd.Parameters.AddWithValue("$s", request.StatementStart.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$e", request.StatementEnd.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$endbal", request.EndingBalance);
            cmd.Parameters.AddWithValue("$beg", request.BeginningBalance);
            cmd.Parameters.AddWithValue("$done", completedAt);
            cmd.ExecuteNonQuery();
        }

        // Ids are deduplicated with an ordinal, case-sensitive comparison, so each exact id is
        // inserted once and ids that differ only in case stay separate. The audit line below
        // counts the list before deduplication.
        foreach (var entryId in request.ClearedEntryIds.Distinct(StringComparer.Ordinal))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO ReconciliationItems(ReconciliationId,AccountGL,EntryId) VALUES($r,$g,$e)";
            cmd.Parameters.AddWithValue("$r", id);
            cmd.Parameters.AddWithValue("$g", request.AccountGL);
            cmd.Parameters.AddWithValue("$e", entryId);
            cmd.ExecuteNonQuery();
        }
        AuditService.Log(c, tx, "FINISH", "Reconciliation", id, $"{request.AccountGL}; {request.StatementStart:MM/dd/yyyy}-{request.StatementEnd:MM/dd/yyyy}; beginning {request.BeginningBalance:C2}; ending {request.EndingBalance:C2}; {request.ClearedEntryIds.Count} cleared");
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Creates, edits or posts a manual General Journal entry, depending on EntryId and Post. It
    /// returns the entry id and, when a posted entry also asks for one, the id of the recurring
    /// template created from it.
    /// </summary>
    public static JournalSaveResult SaveManualJournalEntry(JournalSaveRequest request)
    {
        var isCreate = string.IsNullOrWhiteSpace(request.EntryId);
        // Posting needs the GL Post permission whether the entry is new or existing. Otherwise a
        // new entry needs Create and an existing one needs Edit.
        var action = request.Post ? "Post" : isCreate ? "Create" : "Edit";
        PermissionService.Demand(
            PermissionService.Code("GL", action),
            request.Post ? "post a journal entry" : "save a journal entry draft");
        LicenseService.EnsureWriteAllowed("saving a General Journal entry");
        if (string.IsNullOrWhiteSpace(request.Reference))
            throw new InvalidOperationException("Enter a JE # / Reference.");
        // A recurring template also needs GL Edit, even for a draft, where only the request flag
        // is stored.
        if (request.CreateRecurringTemplate)
            PermissionService.Demand(PermissionService.Code("GL", "Edit"), "create a recurring journal template");
        var entryId = isCreate ? Guid.NewGuid().ToString() : request.EntryId!;
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var status = request.Post ? "Posted" : "Draft";

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // Line rules apply to drafts too, and only the debits-equal-credits check is limited to
        // posting. The period check likewise runs only when posting, so a draft may carry a date
        // the period check would refuse.
        ValidateJournalLines(c, tx, request.Lines, requireBalanced: request.Post);
        if (request.Post)
            AccountingPeriodService.EnsureOpen(c, tx, request.Date, "posting this General Journal entry");

        if (isCreate)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)
VALUES($id,$dt,$r,$p,$m,$c,$j,'General Journal',$sid,$ca,$status,$posted,$updated,'','')";
            // For a new entry, SourceId is its own id. PostedAt is the current time when posting
            // and an empty string otherwise.
            AddJournalHeaderParameters(cmd, entryId, request, now, status, request.Post ? now : "");
            cmd.ExecuteNonQuery();
        }
        else
        {
            using (var current = c.CreateCommand())
            {
                current.Transaction = tx;
                current.CommandText = "SELECT Source,Status FROM JournalEntries WHERE Id=$id";
                current.Parameters.AddWithValue("$id", entryId);
                using var reader = current.ExecuteReader();
                // Only an existing General Journal draft may be edited. A missing id, a posted
                // entry or an entry from another source is refused, and Source and Status are
                // compared ignoring case.
                if (!reader.Read() ||
                    !string.Equals(reader.GetString(0), "General Journal", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(reader.GetString(1), "Draft", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Only a draft manual journal entry can be edited.");
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE JournalEntries SET Date=$dt,Ref=$r,Payee=$p,Memo=$m,Customer=$c,Job=$j,Status=$status,PostedAt=$posted,UpdatedAt=$updated WHERE Id=$id";
                AddJournalHeaderParameters(cmd, entryId, request, now, status, request.Post ? now : "");
                // Editing a draft with Post set turns it into a posted entry here, with PostedAt
                // set.
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("The draft journal entry changed before it could be saved.");
            }
            using (var delete = c.CreateCommand())
            {
                delete.Transaction = tx;
                // The existing lines are removed so that the request's lines, inserted below,
                // fully replace them.
                delete.CommandText = "DELETE FROM JournalLines WHERE EntryId=$id";
                delete.Parameters.AddWithValue("$id", entryId);
                delete.ExecuteNonQuery();
            }
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Runs for both new and edited entries, so the recurring flag is rewritten on every
            // save and cleared when not requested.
            cmd.CommandText = "UPDATE JournalEntries SET RecurringRequested=$r WHERE Id=$id";
            cmd.Parameters.AddWithValue("$r", request.CreateRecurringTemplate ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", entryId);
            cmd.ExecuteNonQuery();
        }

        // Lines are inserted after the header and flag, numbered from 1 over the non-blank lines
        // only.
        InsertJournalLines(c, tx, entryId, request.Lines);
        // Only new entries move the journal number sequence. A reference changed while editing a
        // draft does not advance it.
        if (isCreate)
            AdvanceJournalSequenceIfNeeded(c, tx, request.Reference);
        // The audit totals sum every request line, including blank ones.
        AuditService.Log(c, tx, request.Post ? "POST" : "SAVE DRAFT", "General Journal", request.Reference,
            $"Debits {request.Lines.Sum(x => x.Debit):C2}; Credits {request.Lines.Sum(x => x.Credit):C2}; Job {request.Job}");
        string? template = null;
        // The template is built inside this transaction after the lines exist, so an exception
        // there also rolls back the posting.
        if (request.Post && request.CreateRecurringTemplate)
            template = RecurringJournalService.CreateTemplateFromPostedEntry(c, tx, entryId);
        tx.Commit();
        return new JournalSaveResult(entryId, template);
    }

    /// <summary>
    /// Posts a caller-supplied reversal entry for a posted General Journal entry, marks the
    /// original Reversed, and returns the new entry id. The lines are inserted as given; this
    /// method does not negate the original's lines itself.
    /// </summary>
    public static string PostManualJournalReversal(JournalReversalRequest request)
    {
        PermissionService.Demand(PermissionService.Code("GL", "VoidReverse"), "post a journal entry reversal");
        LicenseService.EnsureWriteAllowed("reversing a General Journal entry");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // Like any posting, the reversal must balance and pass the period check for its own date.
        ValidateJournalLines(c, tx, request.Lines, requireBalanced: true);
        AccountingPeriodService.EnsureOpen(c, tx, request.Date, "posting this General Journal reversal");
        using (var current = c.CreateCommand())
        {
            current.Transaction = tx;
            current.CommandText = "SELECT Source,Status,COALESCE(ReversalEntryId,'') FROM JournalEntries WHERE Id=$id";
            current.Parameters.AddWithValue("$id", request.OriginalEntryId);
            using var reader = current.ExecuteReader();
            // The original must exist, come from the General Journal, be Posted and have no
            // reversal yet, so a second reversal of the same entry is refused here.
            if (!reader.Read() ||
                !string.Equals(reader.GetString(0), "General Journal", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(reader.GetString(1), "Posted", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(reader.GetString(2)))
                throw new InvalidOperationException("The original entry is no longer available for reversal.");
        }

        var reversalId = Guid.NewGuid().ToString();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The reversal links back through both ReversalOfEntryId and SourceId, and its own
            // ReversalEntryId starts empty.
            cmd.CommandText = @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)
VALUES($id,$dt,$r,$p,$m,$c,$j,'General Journal',$sid,$ca,'Posted',$posted,$updated,$original,'')";
            cmd.Parameters.AddWithValue("$id", reversalId);
            cmd.Parameters.AddWithValue("$dt", request.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$r", request.Reference);
            cmd.Parameters.AddWithValue("$p", request.Payee);
            cmd.Parameters.AddWithValue("$m", request.Memo);
            cmd.Parameters.AddWithValue("$c", request.Customer);
            cmd.Parameters.AddWithValue("$j", request.Job);
            cmd.Parameters.AddWithValue("$sid", request.OriginalEntryId);
            cmd.Parameters.AddWithValue("$ca", now);
            cmd.Parameters.AddWithValue("$posted", now);
            cmd.Parameters.AddWithValue("$updated", now);
            cmd.Parameters.AddWithValue("$original", request.OriginalEntryId);
            cmd.ExecuteNonQuery();
        }
        InsertJournalLines(c, tx, reversalId, request.Lines);
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Repeats the read checks in the WHERE clause, so the original is marked only while it
            // is still posted and unreversed. Otherwise the count is not one, and the inserted
            // reversal rolls back with the transaction.
            cmd.CommandText = "UPDATE JournalEntries SET Status='Reversed',ReversalEntryId=$rev,UpdatedAt=$u WHERE Id=$id AND Status='Posted' AND COALESCE(ReversalEntryId,'')=''";
            cmd.Parameters.AddWithValue("$rev", reversalId);
            cmd.Parameters.AddWithValue("$u", now);
            cmd.Parameters.AddWithValue("$id", request.OriginalEntryId);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The original journal entry changed before the reversal could be committed.");
        }
        AuditService.Log(c, tx, "REVERSE", "General Journal", request.Reference,
            $"Reversal entry {reversalId} created for {request.OriginalEntryId}; Debits {request.Lines.Sum(x => x.Debit):C2}; Credits {request.Lines.Sum(x => x.Credit):C2}");
        tx.Commit();
        return reversalId;
    }

    /// <summary>
    /// Deletes one draft General Journal entry by id. The reference is used only in the audit log.
    /// </summary>
    public static void DeleteDraftJournalEntry(string entryId, string reference)
    {
        PermissionService.Demand(PermissionService.Code("GL", "Edit"), "delete a draft journal entry");
        LicenseService.EnsureWriteAllowed("deleting a draft General Journal entry");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The Source and Status conditions inside the delete itself keep posted and non-manual
            // entries from being removed. No matching row throws.
            cmd.CommandText = "DELETE FROM JournalEntries WHERE Id=$id AND Source='General Journal' AND Status='Draft'";
            cmd.Parameters.AddWithValue("$id", entryId);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The draft journal entry changed before it could be deleted.");
        }
        AuditService.Log(c, tx, "DELETE", "General Journal", reference, "Draft journal entry deleted");
        tx.Commit();
    }

    /// <summary>
    /// Checks manual journal lines before any write. Lines with no account and zero amounts are
    /// ignored as blank. Every other line must name exactly one active account and carry a
    /// non-negative amount in exactly one column. When requireBalanced is set, the debit total must
    /// be positive and equal the credit total, compared in minor units.
    /// </summary>
    private static void ValidateJournalLines(SqliteConnection c, SqliteTransaction tx,
        IReadOnlyList<JournalLineMutation> lines, bool requireBalanced)
    {
        // A line counts as active if it names an account or has a nonzero amount after conversion
        // to minor units, so an amount too small to survive conversion does not make a line
        // active.
        var active = lines.Where(x => !string.IsNullOrWhiteSpace(x.GL) || MoneyMath.ToMinor(x.Debit) != 0 || MoneyMath.ToMinor(x.Credit) != 0).ToList();
        if (active.Count < 2) throw new InvalidOperationException("Enter at least two journal lines.");
        foreach (var line in active)
        {
            if (string.IsNullOrWhiteSpace(line.GL))
                throw new InvalidOperationException("Every journal line needs a GL account.");
            using (var account = c.CreateCommand())
            {
                account.Transaction = tx;
                account.CommandText = "SELECT COUNT(*) FROM Accounts WHERE Number=$g AND COALESCE(Active,1)=1";
                account.Parameters.AddWithValue("$g", line.GL);
                // An Active value of NULL counts as active. Any count other than one, including
                // zero for an unknown number, rejects the line.
                if (Convert.ToInt32(account.ExecuteScalar() ?? 0) != 1)
                    throw new InvalidOperationException("Choose a valid active GL account: " + line.GL + ".");
            }
            var debitMinor = MoneyMath.ToMinor(line.Debit);
            var creditMinor = MoneyMath.ToMinor(line.Credit);
            if (debitMinor < 0 || creditMinor < 0)
                throw new InvalidOperationException("Debit and credit amounts cannot be negative.");
            if ((debitMinor > 0 && creditMinor > 0) || (debitMinor == 0 && creditMinor == 0))
                throw new InvalidOperationException("Each journal line must contain an amount in exactly one column — Debit or Credit.");
        }
        if (!requireBalanced) return;
        var debits = active.Sum(x => MoneyMath.ToMinor(x.Debit));
        var credits = active.Sum(x => MoneyMath.ToMinor(x.Credit));
        // Because the totals must also be equal, a positive debit total guarantees a positive
        // credit total.
        if (debits <= 0) throw new InvalidOperationException("The journal entry must contain a debit and a credit.");
        if (debits != credits)
        {
            // The difference is debits minus credits, so a positive value means too many debits.
            // Example: debit total 10,000 and credit total 9,950 minor units give FromMinor(50).
            var difference = MoneyMath.FromMinor(debits - credits);
            throw new InvalidOperationException($"The journal entry is out of balance by {difference:C2}. Debits must equal credits before posting.");
        }
    }

    /// <summary>
    /// Binds the header values shared by the insert and update statements. Text fields are trimmed,
    /// $sid is the entry's own id, and $ca and $updated both take the same timestamp.
    /// </summary>
    private static void AddJournalHeaderParameters(SqliteCommand cmd, string id, JournalSaveRequest request,
        string now, string status, string postedAt)
    {
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$dt", request.Date.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$r", request.Reference.Trim());
        cmd.Parameters.AddWithValue("$p", request.Payee.Trim());
        cmd.Parameters.AddWithValue("$m", request.Memo.Trim());
        cmd.Parameters.AddWithValue("$c", request.Customer.Trim());
        cmd.Parameters.AddWithValue("$j", request.Job.Trim());
        cmd.Parameters.AddWithValue("$sid", id);
        cmd.Parameters.AddWithValue("$ca", now);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$posted", postedAt);
        cmd.Parameters.AddWithValue("$updated", now);
    }

    private static void InsertJournalLines(SqliteConnection c, SqliteTransaction tx, string entryId,
        IReadOnlyList<JournalLineMutation> lines)
    {
        // Numbering counts only lines that pass the filter, so lines keep their order and run 1,
        // 2, 3 without gaps where blank lines were skipped.
        var lineNo = 0;
        // A line needs an account and a debit or credit above 0.004, which drops the blank lines
        // that validation ignored.
        foreach (var line in lines.Where(x => !string.IsNullOrWhiteSpace(x.GL) && (x.Debit > 0.004 || x.Credit > 0.004)))
            InsertJournalLine(c, tx, entryId, ++lineNo, line.GL, line.Debit, line.Credit);
    }

    /// <summary>
    /// Keeps the NextJournalNumber setting ahead of any JE- reference used. Example: JE-1050 with a
    /// stored next number of 1020 sets it to 1051, while JE-1010 leaves it unchanged. References
    /// that are not JE- followed by an integer are ignored.
    /// </summary>
    private static void AdvanceJournalSequenceIfNeeded(SqliteConnection c, SqliteTransaction tx, string reference)
    {
        if (!reference.StartsWith("JE-", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(reference[3..], out var usedNumber)) return;
        var current = 1001;
        using (var settings = c.CreateCommand())
        {
            settings.Transaction = tx;
            settings.CommandText = "SELECT Value FROM Settings WHERE Key='NextJournalNumber'";
            // A failed parse sets the out variable to zero, so 1001 has to be reassigned. A
            // missing or unreadable setting therefore behaves as 1001.
            if (!int.TryParse(settings.ExecuteScalar()?.ToString(), out current)) current = 1001;
        }
        // A number below the stored next number is an older reference and changes nothing. An
        // equal or higher number moves the setting to one past it.
        if (usedNumber < current) return;
        using var update = c.CreateCommand();
        update.Transaction = tx;
        // The upsert creates the setting row the first time a sequence number is recorded and
        // overwrites it afterwards.
        update.CommandText = "INSERT INTO Settings(Key,Value) VALUES('NextJournalNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        update.Parameters.AddWithValue("$v", (usedNumber + 1).ToString(CultureInfo.InvariantCulture));
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Double amounts are converted to decimal and handled by the decimal overload below.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c, SqliteTransaction tx, string entryId,
        int lineNo, string gl, double debit, double credit)
        => InsertJournalLine(c, tx, entryId, lineNo, gl, Convert.ToDecimal(debit), Convert.ToDecimal(credit));

    /// <summary>
    /// Writes one journal line at the line number the caller chooses. Each amount is converted to
    /// minor units once, and the Debit and Credit columns are written back from those minor values,
    /// so each column pair holds the same figure.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c, SqliteTransaction tx, string entryId,
        int lineNo, string gl, decimal debit, decimal credit)
    {
        var debitMinor = MoneyMath.ToMinor(debit);
        var creditMinor = MoneyMath.ToMinor(credit);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor) VALUES($e,$n,$g,$d,$c,$dm,$cm)";
        cmd.Parameters.AddWithValue("$e", entryId);
        cmd.Parameters.AddWithValue("$n", lineNo);
        cmd.Parameters.AddWithValue("$g", gl);
        cmd.Parameters.AddWithValue("$d", MoneyMath.FromMinor(debitMinor));
        cmd.Parameters.AddWithValue("$c", MoneyMath.FromMinor(creditMinor));
        cmd.Parameters.AddWithValue("$dm", debitMinor);
        cmd.Parameters.AddWithValue("$cm", creditMinor);
        cmd.ExecuteNonQuery();
    }
}
