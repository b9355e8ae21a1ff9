/*
 * Records sales-side accounting changes in SQLite: cash sales, sales document drafts and quotes,
 * invoice posting, customer payment receipts and deletion of unposted documents. Each public entry
 * point checks a permission code and the license, opens one connection and transaction, and runs
 * every read and write through that transaction. It then writes document rows, a journal header
 * and lines through InsertJournalLine, adjusts inventory and number sequences kept in Settings,
 * logs an audit entry and commits last. Money is summed and compared in minor units through
 * MoneyMath and converted back to double only for storage. Draft saving and invoice posting share
 * ValidateSalesDocument, SaveDocumentCore and CalculateDocumentTax, so both persist documents and
 * tax in the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Transactional Sales AR mutations. Every method demands its permission and persisted
/// license first, owns one SQLite transaction, validates posting-time invariants, and
/// rolls back on any exception.
/// </summary>
public static class SalesMutationService
{
    /// <summary>
    /// Completes a point-of-sale sale in one pass. It computes subtotal, tax, total and change in
    /// minor units, rechecks tracked stock inside the transaction, takes the next receipt number,
    /// and inserts the sale, its lines, the stock decrements and a balanced journal entry. Any
    /// failure before Commit leaves the disposed transaction uncommitted, so the receipt number,
    /// the stock and the journal all revert together.
    /// </summary>
    public static CashSaleCompleteResult CompleteCashSale(CashSaleCompleteRequest request)
    {
        PermissionService.Demand(PermissionService.Code("CashSales", "Post"), "post a cash sale");
        LicenseService.EnsureWriteAllowed("posting a cash sale");
        // An empty sale is rejected before any database work, so a zero-line receipt can never be
        // numbered.
        if (request.Lines.Count == 0) throw new InvalidOperationException("Add at least one product or service to the sale.");
        // A blank method defaults to "Cash". The method chosen here decides whether AmountReceived
        // is honoured and whether change can be due.
        var method = string.IsNullOrWhiteSpace(request.Method) ? "Cash" : request.Method.Trim();
        var subtotalMinor = request.Lines.Sum(x => MoneyMath.ToMinor(x.Amount));
        // Tax applies only when the CollectSalesTax setting is exactly "1". A negative requested
        // rate is clamped to 0.
        var rate = SettingsService.Get("CollectSalesTax", "0") == "1" ? Math.Max(0, request.TaxRate) : 0;
        var payable = SettingsService.Get("SalesTaxPayableGL", "2410");
        // Tax is charged only on lines marked Taxable. Their minor-unit sum is turned back into a
        // decimal amount, multiplied by rate/100, and converted to minor units again by MoneyMath.
        // Example: taxable lines of 10.00 and 5.00 at 8 percent give 1500 minor, then 15.00 * 8 /
        // 100 = 1.20, then 120 minor.
        var taxMinor = MoneyMath.ToMinor(MoneyMath.FromMinor(request.Lines.Where(x => x.Taxable).Sum(x => MoneyMath.ToMinor(x.Amount))) * Convert.ToDecimal(rate) / 100m);
        // checked turns an overflowing total into an OverflowException before anything is written.
        var totalMinor = checked(subtotalMinor + taxMinor);
        // For any method other than Cash, the amount received is forced to equal the total, so the
        // change below is 0. Example: a Cash total of 2000 minor with 2500 received leaves 500
        // minor change.
        var receivedMinor = method.Equals("Cash", StringComparison.OrdinalIgnoreCase) ? MoneyMath.ToMinor(request.AmountReceived) : totalMinor;
        if (receivedMinor < 0) throw new InvalidOperationException("Amount received cannot be negative.");
        if (method.Equals("Cash", StringComparison.OrdinalIgnoreCase) && receivedMinor < totalMinor)
            throw new InvalidOperationException($"Amount received must be at least {MoneyMath.FromMinor(totalMinor):C2} for a cash sale.");
        // Math.Max keeps change from going negative, although the check above already ensures
        // received is at least the total for Cash.
        var changeMinor = method.Equals("Cash", StringComparison.OrdinalIgnoreCase) ? Math.Max(0, receivedMinor - totalMinor) : 0L;
        // Values are rounded through minor units before becoming doubles, so stored amounts carry
        // no sub-cent residue.
        var subtotal = Convert.ToDouble(MoneyMath.FromMinor(subtotalMinor));
        var taxAmount = Convert.ToDouble(MoneyMath.FromMinor(taxMinor));
        var total = Convert.ToDouble(MoneyMath.FromMinor(totalMinor));
        var received = Convert.ToDouble(MoneyMath.FromMinor(receivedMinor));
        var change = Convert.ToDouble(MoneyMath.FromMinor(changeMinor));
        // A blank customer is recorded as "Walk-In Customer". That name is also used as the
        // journal payee and customer.
        var customer = string.IsNullOrWhiteSpace(request.Customer) ? "Walk-In Customer" : request.Customer.Trim();
        // The deposit account is checked before the connection opens, so a missing account fails
        // without starting a transaction.
        if (string.IsNullOrWhiteSpace(request.PaymentGL)) throw new InvalidOperationException("A deposit / clearing account is required.");
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        // The period check and the revenue account check run inside the transaction, so they see
        // the same data the writes will use.
        AccountingPeriodService.EnsureOpen(conn, tx, request.Date, "posting this cash sale");
        SalesRevenueAccountService.EnsurePostable(conn, tx, request.Lines.Select(x => x.RevenueGL), "Cash sale for " + customer);
        // Stock is checked per item code, not per line. Lines are grouped without regard to case
        // so that repeated codes add up. Example: 3 on hand and two lines for 2 and 1.5 need 3.5,
        // so the sale fails. The 0.000001 margin absorbs floating-point noise in the quantities.
        foreach (var group in request.Lines.Where(x => x.TrackInventory).GroupBy(x => x.ItemCode, StringComparer.OrdinalIgnoreCase))
        {
            using var check = conn.CreateCommand();
            check.Transaction = tx;
            check.CommandText = "SELECT COALESCE(QtyOnHand,0) FROM ServiceItems WHERE Code=$code AND Active=1 AND COALESCE(TrackInventory,0)=1";
            check.Parameters.AddWithValue("$code", group.Key);
            var raw = check.ExecuteScalar();
            // No value comes back when the item is missing, inactive or not tracked. COALESCE
            // turns a null quantity into 0, so null here means no row matched.
            if (raw is null || raw == DBNull.Value) throw new InvalidOperationException("Tracked inventory item " + group.Key + " could not be found.");
            var available = Convert.ToDouble(raw);
            var required = group.Sum(x => x.Qty);
            if (available + .000001 < required) throw new InvalidOperationException($"Inventory changed before posting. {group.Key} now has only {available:N2} on hand.");
        }
        var id = Guid.NewGuid().ToString();
        // The receipt counter is advanced inside this transaction, so a rollback gives the number
        // back.
        var receiptNo = NextCashSaleReceiptNumber(conn, tx);
        var journalId = Guid.NewGuid().ToString();
        var created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The sale row keeps the requested date with the current clock time. The journal entry
        // below stores the date only.
        var sameDateTime = request.Date.Date.Add(DateTime.Now.TimeOfDay).ToString("yyyy-MM-dd HH:mm:ss");
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                @"INSERT INTO CashSales(Id,ReceiptNo,Date,Customer,Method,PaymentGL,Subtotal,Discount,TaxRate,SalesTax,Total,AmountReceived,ChangeDue,JournalEntryId,Status,CreatedAt)
VALUES($id,$receipt,$date,$customer,$method,$gl,$subtotal,0,$rate,$tax,$total,$received,$change,$je,'Posted',$created)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$receipt", receiptNo);
            cmd.Parameters.AddWithValue("$date", sameDateTime);
            cmd.Parameters.AddWithValue("$customer", customer);
            cmd.Parameters.AddWithValue("$method", method);
            cmd.Parameters.AddWithValue("$gl", request.PaymentGL.Trim());
            cmd.Parameters.AddWithValue("$subtotal", subtotal);
            cmd.Parameters.AddWithValue("$rate", rate);
            cmd.Parameters.AddWithValue("$tax", taxAmount);
            cmd.Parameters.AddWithValue("$total", total);
            cmd.Parameters.AddWithValue("$received", received);
            cmd.Parameters.AddWithValue("$change", change);
            cmd.Parameters.AddWithValue("$je", journalId);
            cmd.Parameters.AddWithValue("$created", created);
            // An insert that does not report exactly one row aborts the whole sale.
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The cash sale was not saved exactly once.");
        }
        // Cash sale lines are numbered 1, 2, 3 in request order, whatever LineNo the request lines
        // carry.
        var lineNo = 1;
        foreach (var l in request.Lines)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                @"INSERT INTO CashSaleLines(SaleId,LineNo,ItemCode,Description,Qty,Unit,Rate,Discount,Taxable,RevenueGL,CostEach,InventoryGL,CogsGL,TrackInventory,Amount)
VALUES($sale,$line,$code,$desc,$qty,$unit,$rate,0,$taxable,$rev,$cost,$inv,$cogs,$track,$amount)";
            cmd.Parameters.AddWithValue("$sale", id);
            cmd.Parameters.AddWithValue("$line", lineNo++);
            cmd.Parameters.AddWithValue("$code", l.ItemCode);
            cmd.Parameters.AddWithValue("$desc", l.Description);
            cmd.Parameters.AddWithValue("$qty", l.Qty);
            cmd.Parameters.AddWithValue("$unit", l.Unit);
            // Rate, cost and amount are each rounded through minor units before storage, the same
            // way as the header totals.
            cmd.Parameters.AddWithValue("$rate", Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(l.Rate))));
            cmd.Parameters.AddWithValue("$taxable", l.Taxable ? 1 : 0);
            cmd.Parameters.AddWithValue("$rev", l.RevenueGL);
            cmd.Parameters.AddWithValue("$cost", Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(l.CostEach))));
            cmd.Parameters.AddWithValue("$inv", l.InventoryGL);
            cmd.Parameters.AddWithValue("$cogs", l.CogsGL);
            cmd.Parameters.AddWithValue("$track", l.TrackInventory ? 1 : 0);
            cmd.Parameters.AddWithValue("$amount", Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(l.Amount))));
            cmd.ExecuteNonQuery();
            if (l.TrackInventory)
            {
                using var upd = conn.CreateCommand();
                upd.Transaction = tx;
                // The decrement succeeds only while stock still covers the quantity. Zero rows
                // affected means stock fell or the code did not match. The exception then undoes
                // the earlier decrements and inserts as well.
                upd.CommandText = "UPDATE ServiceItems SET QtyOnHand=QtyOnHand-$q WHERE Code=$code AND COALESCE(QtyOnHand,0)>=$q";
                upd.Parameters.AddWithValue("$q", l.Qty);
                upd.Parameters.AddWithValue("$code", l.ItemCode);
                if (upd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Inventory changed before posting for " + l.ItemCode + ". Nothing was committed.");
            }
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The journal header is linked back to the sale by SourceId and shares the receipt
            // number as Ref.
            cmd.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Source,SourceId,CreatedAt) VALUES($id,$date,$ref,$payee,$memo,$customer,'Cash Sale',$source,$created)";
            cmd.Parameters.AddWithValue("$id", journalId); cmd.Parameters.AddWithValue("$date", request.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$ref", receiptNo); cmd.Parameters.AddWithValue("$payee", customer);
            cmd.Parameters.AddWithValue("$memo", "Cash sale " + receiptNo); cmd.Parameters.AddWithValue("$customer", customer);
            cmd.Parameters.AddWithValue("$source", id); cmd.Parameters.AddWithValue("$created", created);
            cmd.ExecuteNonQuery();
        }
        // CashSaleAccountingService builds the debit and credit lines from the deposit account,
        // the rounded total and tax, the lines and the payable account. They are numbered in the
        // order it returns them.
        var lines = CashSaleAccountingService.BuildPostingLines(request.PaymentGL.Trim(), total, taxAmount, request.Lines, payable);
        var line = 1;
        foreach (var postingLine in lines) InsertJournalLine(conn, tx, journalId, line++, postingLine.GL, postingLine.Debit, postingLine.Credit);
        // The rate actually applied is stored as the SalesTaxRate setting with invariant
        // formatting and up to four decimals. Example: 8.25 is stored as "8.25" and 7 as "7".
        SettingsService.Set(conn, tx, "SalesTaxRate", rate.ToString("0.####", CultureInfo.InvariantCulture));
        AuditService.Log(conn, tx, "POST", "Cash Sale", receiptNo, $"{customer}; {method}; {total:C2}");
        tx.Commit();
        // Received and change are returned as the rounded doubles, not the raw request values.
        return new CashSaleCompleteResult(id, receiptNo, total, received, change);
    }

    /// <summary>
    /// Saves a quote or draft sales document without posting it. An Id that is blank or null counts
    /// as new and requires the Create permission; an existing Id requires Edit. In the Quote + Job
    /// case, the job is created first and its number is copied into the request. This happens
    /// before SaveDocumentCore, so the saved quote carries it.
    /// </summary>
    public static SalesDocumentMutationResult SaveSalesDocumentDraft(SalesDocumentMutationRequest request)
    {
        var isNew = string.IsNullOrWhiteSpace(request.Id);
        PermissionService.Demand(PermissionService.Code("AR", isNew ? "Create" : "Edit"), "save a sales document draft");
        LicenseService.EnsureWriteAllowed("saving a sales document draft");
        // The project-costing flag is read once, before the transaction, and handed to the
        // contract billing guard.
        var projectCosting = BusinessProfileService.UsesProjectCosting;
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        ValidateSalesDocument(conn, tx, request, requireInvoice: false);
        ConstructionContractBillingGuard.Validate(conn, tx, request, projectCosting);
        var createdJob = "";
        if (request.CreateJobWithQuote)
        {
            // Quote + Job creates the Job and the Quote in this same transaction so a
            // Quote draft can never be saved on a reused Job #, and the returned Job
            // number comes from EstimateConversionService (never the free-text Job box).
            if (request.DocumentType != "Quote" || !string.IsNullOrWhiteSpace(request.Job) || !isNew)
                throw new InvalidOperationException("Quote + Job requires a new Construction Quote without another selected Job.");
            if (!BusinessProfileService.UsesProjectCosting)
                throw new InvalidOperationException("Quote + Job is available for Construction only.");
            // The new job is seeded with the pre-tax subtotal of the lines, rounded through minor
            // units.
            var subtotalMinor = request.Lines.Sum(x => MoneyMath.ToMinor(x.Amount));
            createdJob = EstimateConversionService.CreateJobForQuoteInTransaction(conn, tx, request.SourceEstimateId, request.Customer.Trim(), Convert.ToDouble(MoneyMath.FromMinor(subtotalMinor)));
            // The record is copied with the new Job, so every later step (saving, estimate
            // linking, the return value) sees the created job number.
            request = request with { Job = createdJob };
        }
        // Quotes keep the status "Quote". Every other document type is saved as "Draft".
        var status = request.DocumentType == "Quote" ? "Quote" : "Draft";
        var savedId = SaveDocumentCore(conn, tx, request, status);
        // When this document comes from a quote, the quote's conversion is finished in the same
        // transaction, so a failed save leaves the quote unconverted.
        if (!string.IsNullOrWhiteSpace(request.SourceQuoteId))
            SalesQuoteConversionService.CompleteConversion(conn, tx, request.SourceQuoteId, savedId, request.Number.Trim());
        if (request.DocumentType == "Quote" && !string.IsNullOrWhiteSpace(request.SourceEstimateId))
        {
            EstimateConversionService.LinkSavedQuote(conn, tx, request.SourceEstimateId, savedId, request.Number.Trim(), request.Job);
            if (request.CreateJobWithQuote)
            {
                using var link = conn.CreateCommand();
                link.Transaction = tx;
                // The estimate is marked converted only when its row already carries this job and
                // quote number. Any other count of updated rows rolls back the job, the quote and
                // the links.
                link.CommandText = "UPDATE Estimates SET Status='Converted to Job' WHERE Id=$id AND JobNo=$job AND QuoteNo=$quote";
                link.Parameters.AddWithValue("$id", request.SourceEstimateId!);
                link.Parameters.AddWithValue("$job", request.Job);
                link.Parameters.AddWithValue("$quote", request.Number.Trim());
                if (link.ExecuteNonQuery() != 1) throw new InvalidOperationException("The combined Quote and Job links could not be finalized.");
            }
        }
        // The audit amount is the pre-tax sum of line amounts, while the saved document amount
        // includes tax.
        AuditService.Log(conn, tx, isNew ? "ADD" : "EDIT", request.DocumentType, request.Number.Trim(), $"{request.Customer.Trim()}; {request.Lines.Sum(x => x.Amount):C2}; {status}");
        tx.Commit();
        // The returned Job is the created job number in the Quote + Job case, otherwise whatever
        // the request carried.
        return new SalesDocumentMutationResult(savedId, request.Number.Trim(), request.Job);
    }

    /// <summary>
    /// Saves an invoice as Open and posts it in one transaction. Validation and stock checks run
    /// first. Then the document is written and the journal created: receivable debit, revenue and
    /// tax credits, and cost of goods against inventory. Stock is decremented and the invoice is
    /// finally stamped with the journal id. That guarded stamp is what stops the same invoice from
    /// being posted twice.
    /// </summary>
    public static SalesDocumentMutationResult PostInvoice(SalesDocumentMutationRequest request)
    {
        PermissionService.Demand(PermissionService.Code("AR", "Post"), "post an invoice");
        LicenseService.EnsureWriteAllowed("posting an invoice");
        // The document type is rejected before the database opens. ValidateSalesDocument repeats
        // the check inside the transaction.
        if (!string.Equals(request.DocumentType, "Invoice", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Only an Invoice can be posted.");
        var projectCosting = BusinessProfileService.UsesProjectCosting;
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        ValidateSalesDocument(conn, tx, request, requireInvoice: true);
        ConstructionContractBillingGuard.Validate(conn, tx, request, projectCosting);
        AccountingPeriodService.EnsureOpen(conn, tx, request.Date, "posting this invoice");
        // Tracked items are collected before any write, so a stock shortage aborts before the
        // invoice or journal exists.
        var trackedInventoryLines = new List<(string ItemCode, double Qty, double Cost, string InventoryGL, string CogsGL)>();
        // Items are grouped without regard to case and looked up with upper() on both sides. Codes
        // that are missing or not tracked are skipped by continue, so those lines post revenue
        // only. A null inventory or cost-of-goods account falls back to 1220 or 5000.
        foreach (var group in request.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ItemCode)).GroupBy(x => x.ItemCode, StringComparer.OrdinalIgnoreCase))
        {
            using var item = conn.CreateCommand();
            item.Transaction = tx;
            item.CommandText = "SELECT COALESCE(TrackInventory,0),COALESCE(QtyOnHand,0),COALESCE(Cost,0),COALESCE(InventoryGL,'1220'),COALESCE(CogsGL,'5000')\nFROM ServiceItems WHERE upper(Code)=upper($code) LIMIT 1";
            item.Parameters.AddWithValue("$code", group.Key);
            using var reader = item.ExecuteReader();
            if (!reader.Read() || reader.GetInt32(0) != 1) continue;
            var available = reader.GetDouble(1);
            var cost = reader.GetDouble(2);
            var inventoryGL = reader.GetString(3);
            var cogsGL = reader.GetString(4);
            // The reader is closed as soon as its values are read, before the group total is
            // computed and the next lookup runs.
            reader.Close();
            var quantity = group.Sum(x => x.Qty);
            // Quantities for the same code add up across lines, with the same 0.000001 margin used
            // for cash sales.
            if (quantity > available + .000001) throw new InvalidOperationException($"Not enough {group.Key} in stock. On hand: {available:N2}; invoice quantity: {quantity:N2}.");
            trackedInventoryLines.Add((group.Key, quantity, cost, inventoryGL, cogsGL));
        }
        var tax = CalculateDocumentTax(conn, tx, request);
        // The payable account is checked only when tax is nonzero. It must match exactly one
        // active Liability account.
        if (tax.TaxMinor != 0)
        {
            using var payable = conn.CreateCommand();
            payable.Transaction = tx;
            payable.CommandText = "SELECT COUNT(*) FROM Accounts WHERE Number=$gl AND Active=1 AND Type='Liability'";
            payable.Parameters.AddWithValue("$gl", tax.PayableGl);
            if (Convert.ToInt32(payable.ExecuteScalar() ?? 0) != 1)
                throw new InvalidOperationException("Sales Tax Payable G/L must be an active Liability account before posting this invoice.");
        }
        // SaveDocumentCore recalculates the same tax itself and writes the row as Open.
        // PostedEntryId is still empty at this point, which the guarded update further down relies
        // on.
        var postedId = SaveDocumentCore(conn, tx, request, "Open");
        var journalId = Guid.NewGuid().ToString();
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The journal total is the pre-tax sum of lines plus tax, added in minor units under
        // checked.
        var totalAmount = Convert.ToDouble(MoneyMath.FromMinor(checked(request.Lines.Sum(x => MoneyMath.ToMinor(x.Amount)) + tax.TaxMinor)));
        using (var journal = conn.CreateCommand())
        {
            journal.Transaction = tx;
            journal.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt)\nVALUES($id,$date,$ref,$payee,$memo,$customer,$job,'Sales Invoice',$source,$created)";
            journal.Parameters.AddWithValue("$id", journalId);
            journal.Parameters.AddWithValue("$date", request.Date.ToString("yyyy-MM-dd"));
            journal.Parameters.AddWithValue("$ref", request.Number.Trim());
            journal.Parameters.AddWithValue("$payee", request.Customer.Trim());
            journal.Parameters.AddWithValue("$memo", "Invoice " + request.Number.Trim());
            journal.Parameters.AddWithValue("$customer", request.Customer.Trim());
            journal.Parameters.AddWithValue("$job", request.Job.Trim());
            journal.Parameters.AddWithValue("$source", postedId);
            journal.Parameters.AddWithValue("$created", timestamp);
            journal.ExecuteNonQuery();
        }
        var line = 1;
        // Account 1100 is debited for the full total. Each later credit is rounded through minor
        // units, so the credits add up to this debit.
        InsertJournalLine(conn, tx, journalId, line++, "1100", totalAmount, 0);
        // Revenue credits are grouped by exact account text and ordered by key. Example: lines of
        // 100.00 and 50.00 to 4000 and 30.00 to 4100 credit 4000 with 150.00 and 4100 with 30.00
        // against a 180.00 debit, plus any tax.
        foreach (var revenue in request.Lines.GroupBy(x => x.RevenueGL).OrderBy(x => x.Key))
        {
            var amount = revenue.Sum(x => MoneyMath.ToMinor(x.Amount));
            InsertJournalLine(conn, tx, journalId, line++, revenue.Key, 0, Convert.ToDouble(MoneyMath.FromMinor(amount)));
        }
        if (tax.TaxMinor != 0) InsertJournalLine(conn, tx, journalId, line++, tax.PayableGl, 0, Convert.ToDouble(MoneyMath.FromMinor(tax.TaxMinor)));
        // Cost of goods is posted per pair of cost and inventory accounts. Each item's quantity
        // times cost is rounded to minor units first. Example: 2 units at 12.50 debit 25.00 to the
        // cost account and credit 25.00 to inventory. A pair totalling 0 posts no lines.
        foreach (var cogs in trackedInventoryLines.GroupBy(x => new { x.CogsGL, x.InventoryGL }))
        {
            var amount = cogs.Sum(x => MoneyMath.ToMinor(x.Qty * x.Cost));
            var dollars = Convert.ToDouble(MoneyMath.FromMinor(amount));
            if (amount == 0) continue;
            InsertJournalLine(conn, tx, journalId, line++, cogs.Key.CogsGL, dollars, 0);
            InsertJournalLine(conn, tx, journalId, line++, cogs.Key.InventoryGL, 0, dollars);
        }
        foreach (var tracked in trackedInventoryLines)
        {
            using var deduct = conn.CreateCommand();
            deduct.Transaction = tx;
            // The stock decrement is guarded by the on-hand quantity, the same as for cash sales.
            // A shortfall found here rolls back the invoice and the journal too.
            deduct.CommandText = "UPDATE ServiceItems SET QtyOnHand=QtyOnHand-$qty WHERE upper(Code)=upper($code) AND COALESCE(QtyOnHand,0)>=$qty";
            deduct.Parameters.AddWithValue("$qty", tracked.Qty);
            deduct.Parameters.AddWithValue("$code", tracked.ItemCode);
            if (deduct.ExecuteNonQuery() != 1) throw new InvalidOperationException("Inventory changed before posting for " + tracked.ItemCode + ". Nothing was committed.");
        }
        using (var update = conn.CreateCommand())
        {
            update.Transaction = tx;
            // The update matches only while PostedEntryId is empty. If the invoice was posted
            // elsewhere first, no row changes and the exception aborts this second posting.
            update.CommandText = "UPDATE Invoices SET Status='Open',PostedEntryId=$je,PostedAt=$at,UpdatedAt=$at WHERE Id=$id AND COALESCE(PostedEntryId,'')=''";
            update.Parameters.AddWithValue("$je", journalId);
            update.Parameters.AddWithValue("$at", timestamp);
            update.Parameters.AddWithValue("$id", postedId);
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("The invoice changed or was already posted before posting could complete.");
        }
        if (!string.IsNullOrWhiteSpace(request.SourceQuoteId))
            SalesQuoteConversionService.CompleteConversion(conn, tx, request.SourceQuoteId, postedId, request.Number.Trim());
        // Trucking lifecycle data is synchronised after the invoice carries its posted id and Open
        // status.
        TruckingCarrierService.SynchronizeInvoiceLifecycle(conn, tx, postedId);
        AuditService.Log(conn, tx, "POST", "Invoice", request.Number.Trim(), $"{request.Customer.Trim()}; {totalAmount:C2}; Journal {journalId}");
        tx.Commit();
        // Posting returns an empty Job, unlike draft saving.
        return new SalesDocumentMutationResult(postedId, request.Number.Trim(), "");
    }

    /// <summary>
    /// Records a customer payment applied to one or more posted invoices. Cash, fees, discount and
    /// used credit together must cover the applied amount; any excess becomes customer credit. It
    /// writes the payment, the application rows and a balanced journal. It then refreshes each
    /// invoice's Paid or Partial status and advances the receipt counter.
    /// </summary>
    public static CustomerPaymentMutationResult ReceiveCustomerPayment(CustomerPaymentMutationRequest request)
    {
        PermissionService.Demand(PermissionService.Code("AR", "Post"), "post a customer payment");
        LicenseService.EnsureWriteAllowed("posting a customer payment");
        if (string.IsNullOrWhiteSpace(request.Customer)) throw new InvalidOperationException("Select a customer.");
        if (string.IsNullOrWhiteSpace(request.Method)) throw new InvalidOperationException("Select a payment method.");
        // The Check comparison is case-sensitive, so only the exact text "Check" requires a
        // reference.
        if (request.Method == "Check" && string.IsNullOrWhiteSpace(request.Reference)) throw new InvalidOperationException("Check # is required when Method is Check.");
        if (string.IsNullOrWhiteSpace(request.BankGL)) throw new InvalidOperationException("Select the bank account receiving the payment.");
        if (request.Applications.Count == 0) throw new InvalidOperationException("Select at least one open invoice and enter an Amount to Apply.");
        // Negative amounts are rejected before the database opens. Zero amounts are allowed and
        // simply post no line.
        if (request.CashReceived < 0 || request.QuickPayFee < 0 || request.EfsFee < 0 || request.Discount < 0 || request.CreditUsed < 0) throw new InvalidOperationException("Payment amounts cannot be negative.");
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        AccountingPeriodService.EnsureOpen(conn, tx, request.Date, "posting this customer payment");
        var applications = new List<(string InvoiceId, string InvoiceNo, long Amount)>();
        // Each application must name a posted, non-void invoice of this customer. Blank document
        // types count as Invoice. Its open balance is the invoice amount minus every earlier
        // application, in minor units.
        foreach (var app in request.Applications)
        {
            using var inv = conn.CreateCommand();
            inv.Transaction = tx;
            inv.CommandText = @"SELECT InvoiceNo,AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=Invoices.Id),0)
FROM Invoices WHERE Id=$id AND Customer=$customer AND COALESCE(NULLIF(DocumentType,''),'Invoice')='Invoice' AND COALESCE(PostedEntryId,'')<>'' AND COALESCE(Status,'')<>'Void'";
            inv.Parameters.AddWithValue("$id", app.InvoiceId);
            inv.Parameters.AddWithValue("$customer", request.Customer.Trim());
            using var r = inv.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("One selected invoice is no longer available for payment.");
            var invoiceNo = r.GetString(0);
            var open = r.GetInt64(1);
            var amount = MoneyMath.ToMinor(app.Amount);
            // A zero or negative application is refused with the same message used for exceeding
            // the open balance.
            if (amount <= 0 || amount > open) throw new InvalidOperationException("Amount to Apply on invoice " + invoiceNo + " exceeds its open balance.");
            applications.Add((app.InvoiceId, invoiceNo, amount));
        }
        var appliedMinor = applications.Sum(x => x.Amount);
        // Available credit is read in dollars and converted to minor units for comparison.
        var availableMinor = MoneyMath.ToMinor(GetAvailableCustomerCredit(conn, tx, request.Customer.Trim()));
        var creditUsedMinor = MoneyMath.ToMinor(request.CreditUsed);
        if (creditUsedMinor > availableMinor) throw new InvalidOperationException("Credit Used exceeds the customer's available credit.");
        // Credit can only pay invoices; it cannot be converted into new customer credit.
        if (creditUsedMinor > appliedMinor) throw new InvalidOperationException("Credit Used cannot exceed the amount being applied to invoices.");
        var cashMinor = MoneyMath.ToMinor(request.CashReceived);
        var quickPayMinor = MoneyMath.ToMinor(request.QuickPayFee);
        var efsMinor = MoneyMath.ToMinor(request.EfsFee);
        var discountMinor = MoneyMath.ToMinor(request.Discount);
        // The settlement value is everything offered against the invoices. Example: 1000.00
        // applied with 950.00 cash, 20.00 quick-pay fee and 10.00 fee gives 980.00, so the payment
        // fails as 20.00 short. With 1050.00 cash the settlement is 1080.00 and 80.00 becomes
        // customer credit.
        var settlementMinor = checked(cashMinor + quickPayMinor + efsMinor + discountMinor + creditUsedMinor);
        if (settlementMinor < appliedMinor) throw new InvalidOperationException($"The settlement value is {MoneyMath.FromMinor(appliedMinor - settlementMinor):C2} less than the amount being applied to invoices.");
        var customerCreditMinor = Math.Max(0, settlementMinor - appliedMinor);
        var applied = Convert.ToDouble(MoneyMath.FromMinor(appliedMinor));
        var customerCredit = Convert.ToDouble(MoneyMath.FromMinor(customerCreditMinor));
        var id = Guid.NewGuid().ToString();
        var journalId = Guid.NewGuid().ToString();
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO CustomerPayments(Id,ReceiptNo,Date,Customer,Method,Reference,CashReceived,QuickPayFee,EfsFee,Discount,CreditUsed,CustomerCredit,Applied,BankGL,JournalEntryId,CreatedAt)\nVALUES($id,$r,$d,$c,$m,$ref,$cash,$qp,$efs,$disc,$used,$credit,$applied,$bank,$je,$created)";
            cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$r", request.ReceiptNo.Trim());
            cmd.Parameters.AddWithValue("$d", request.Date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$c", request.Customer.Trim());
            cmd.Parameters.AddWithValue("$m", request.Method.Trim()); cmd.Parameters.AddWithValue("$ref", request.Reference.Trim());
            cmd.Parameters.AddWithValue("$cash", Convert.ToDouble(MoneyMath.FromMinor(cashMinor))); cmd.Parameters.AddWithValue("$qp", Convert.ToDouble(MoneyMath.FromMinor(quickPayMinor)));
            cmd.Parameters.AddWithValue("$efs", Convert.ToDouble(MoneyMath.FromMinor(efsMinor))); cmd.Parameters.AddWithValue("$disc", Convert.ToDouble(MoneyMath.FromMinor(discountMinor)));
            cmd.Parameters.AddWithValue("$used", Convert.ToDouble(MoneyMath.FromMinor(creditUsedMinor))); cmd.Parameters.AddWithValue("$credit", customerCredit);
            cmd.Parameters.AddWithValue("$applied", applied); cmd.Parameters.AddWithValue("$bank", request.BankGL.Trim());
            cmd.Parameters.AddWithValue("$je", journalId); cmd.Parameters.AddWithValue("$created", timestamp); cmd.ExecuteNonQuery();
        }
        // Application rows are inserted before the status updates below, because those updates
        // subtract every application, this one included.
        foreach (var app in applications)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO PaymentApplications(PaymentId,InvoiceId,Amount) VALUES($p,$i,$a)";
            cmd.Parameters.AddWithValue("$p", id); cmd.Parameters.AddWithValue("$i", app.InvoiceId);
            cmd.Parameters.AddWithValue("$a", Convert.ToDouble(MoneyMath.FromMinor(app.Amount))); cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt)\nVALUES($id,$date,$ref,$payee,$memo,$customer,'','Customer Payment',$source,$created)";
            cmd.Parameters.AddWithValue("$id", journalId); cmd.Parameters.AddWithValue("$date", request.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$ref", request.ReceiptNo.Trim()); cmd.Parameters.AddWithValue("$payee", request.Customer.Trim());
            // The memo adds the reference only when one was entered. Example: "Customer payment
            // R-1005 - Check 4471".
            cmd.Parameters.AddWithValue("$memo", $"Customer payment {request.ReceiptNo.Trim()} - {request.Method.Trim()}{(request.Reference.Trim().Length > 0 ? " " + request.Reference.Trim() : "")}");
            cmd.Parameters.AddWithValue("$customer", request.Customer.Trim()); cmd.Parameters.AddWithValue("$source", id); cmd.Parameters.AddWithValue("$created", timestamp);
            cmd.ExecuteNonQuery();
        }
        var line = 1;
        // Each positive part of the settlement becomes a debit: the bank account, 4090 for the
        // quick-pay fee, 6110 for the other fee, 4090 again for the discount and 2510 for used
        // credit. Their total equals the settlement, which the credits below match.
        if (cashMinor > 0) InsertJournalLine(conn, tx, journalId, line++, request.BankGL.Trim(), Convert.ToDouble(MoneyMath.FromMinor(cashMinor)), 0);
        if (quickPayMinor > 0) InsertJournalLine(conn, tx, journalId, line++, "4090", Convert.ToDouble(MoneyMath.FromMinor(quickPayMinor)), 0);
        if (efsMinor > 0) InsertJournalLine(conn, tx, journalId, line++, "6110", Convert.ToDouble(MoneyMath.FromMinor(efsMinor)), 0);
        if (discountMinor > 0) InsertJournalLine(conn, tx, journalId, line++, "4090", Convert.ToDouble(MoneyMath.FromMinor(discountMinor)), 0);
        if (creditUsedMinor > 0) InsertJournalLine(conn, tx, journalId, line++, "2510", Convert.ToDouble(MoneyMath.FromMinor(creditUsedMinor)), 0);
        // Account 1100 is credited for the applied amount even when it is covered entirely by fees
        // or credit.
        InsertJournalLine(conn, tx, journalId, line++, "1100", 0, applied);
        // Excess settlement is credited to 2510, the account GetAvailableCustomerCredit sums, so
        // it can be used by later payments. Because the value comes from minor units, any positive
        // cent clears the 0.004 threshold.
        if (customerCredit > .004) InsertJournalLine(conn, tx, journalId, line++, "2510", 0, customerCredit);
        foreach (var app in applications)
        {
            using var inv = conn.CreateCommand();
            inv.Transaction = tx;
            // Status is recomputed from every application: "Paid" when the open balance reaches 0
            // or less, otherwise "Partial".
            inv.CommandText = "UPDATE Invoices SET Status=CASE WHEN AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=Invoices.Id),0)<=0 THEN 'Paid' ELSE 'Partial' END,UpdatedAt=$u WHERE Id=$id";
            inv.Parameters.AddWithValue("$u", timestamp); inv.Parameters.AddWithValue("$id", app.InvoiceId); inv.ExecuteNonQuery();
            TruckingCarrierService.SynchronizeInvoiceLifecycle(conn, tx, app.InvoiceId);
        }
        // The receipt counter only moves forward, and only when the number parses.
        AdvanceReceiptSequence(conn, tx, request.ReceiptNo.Trim());
        AuditService.Log(conn, tx, "RECEIVE", "Customer Payment", request.ReceiptNo.Trim(), $"{request.Customer.Trim()}; Cash {request.CashReceived:C2}; Applied {applied:C2}; Credit {customerCredit:C2}");
        tx.Commit();
        // Cash is returned as the caller sent it; applied and credit come back rounded through
        // minor units.
        return new CustomerPaymentMutationResult(id, request.CashReceived, applied, customerCredit);
    }

    /// <summary>
    /// Deletes an unposted quote or draft together with its lines. It first refuses posted invoices
    /// and converted quotes, then releases trucking lifecycle links, deletes the lines and deletes
    /// the header under a guard that still requires PostedEntryId to be empty.
    /// </summary>
    public static void DeleteDraftSalesDocument(string id, string documentType, string number, string customer)
    {
        PermissionService.Demand(PermissionService.Code("AR", "Edit"), "delete a draft sales document");
        LicenseService.EnsureWriteAllowed("deleting a draft sales document");
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        using (var check = conn.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText = "SELECT COALESCE(PostedEntryId,''),COALESCE(Status,''),COALESCE(NULLIF(DocumentType,''),'Invoice') FROM Invoices WHERE Id=$id";
            check.Parameters.AddWithValue("$id", id);
            using var reader = check.ExecuteReader();
            if (!reader.Read()) throw new InvalidOperationException("The selected sales document no longer exists.");
            if (!string.IsNullOrWhiteSpace(reader.GetString(0))) throw new InvalidOperationException("A posted invoice cannot be deleted. Use Void / Reverse.");
            // A quote whose status is Converted is kept, whatever its posting state.
            if (string.Equals(reader.GetString(2), "Quote", StringComparison.OrdinalIgnoreCase) && string.Equals(reader.GetString(1), "Converted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A converted quote is retained as source history and cannot be deleted.");
        }
        // Trucking links are released while the invoice row still exists.
        TruckingCarrierService.ReleaseInvoiceLifecycleOnDraftDeletion(conn, tx, id);
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            // Lines are removed before their header.
            del.CommandText = "DELETE FROM InvoiceLines WHERE InvoiceId=$id";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
        }
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            // The repeated PostedEntryId test means the header delete changes nothing if the
            // document was posted after the check above. The exception then also restores the
            // deleted lines.
            del.CommandText = "DELETE FROM Invoices WHERE Id=$id AND COALESCE(PostedEntryId,'')=''";
            del.Parameters.AddWithValue("$id", id);
            if (del.ExecuteNonQuery() != 1) throw new InvalidOperationException("The sales document changed before it could be deleted.");
        }
        // The audit entry uses the type, number and customer passed by the caller, not the values
        // read from the row.
        AuditService.Log(conn, tx, "DELETE", documentType, number, customer);
        tx.Commit();
    }

    /// <summary>
    /// Runs the checks that draft saving and invoice posting share, inside the caller's
    /// transaction: number present, dates in order, customer known, number unique, existing row
    /// still editable, at least one line with a positive total, invoice-only posting and postable
    /// revenue accounts. The first failure throws, so the order decides which message the user
    /// sees.
    /// </summary>
    private static void ValidateSalesDocument(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,SalesDocumentMutationRequest request,bool requireInvoice)
    {
        var number=request.Number.Trim();var customer=request.Customer.Trim();
        if(number.Length==0)throw new InvalidOperationException(request.DocumentType+" # is required.");
        // Dates are compared only when both are present, and only by calendar date.
        if(request.ServiceStartDate is not null&&request.ServiceFinishDate is not null&&request.ServiceFinishDate.Value.Date<request.ServiceStartDate.Value.Date)throw new InvalidOperationException("Service Finish Date cannot be before Service Start Date.");
        if(customer.Length==0)throw new InvalidOperationException("Customer is required.");
        // Exactly one active contact of type Customer or Both must have this name. A missing name
        // and a duplicated name both fail.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM Contacts WHERE COALESCE(Active,1)=1 AND Name=$n AND Type IN ('Customer','Both')";cmd.Parameters.AddWithValue("$n",customer);if(Convert.ToInt32(cmd.ExecuteScalar()??0)!=1)throw new InvalidOperationException("Select a customer from Customers & Vendors before saving this document.");}
        // Numbers must be unique across every document type in Invoices. A new document passes an
        // empty Id, so no existing row is excluded.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM Invoices WHERE InvoiceNo=$n AND Id<>$id";cmd.Parameters.AddWithValue("$n",number);cmd.Parameters.AddWithValue("$id",request.Id??"");if(Convert.ToInt32(cmd.ExecuteScalar()??0)>0)throw new InvalidOperationException("Document # "+number+" is already in use.");}
        if(!string.IsNullOrWhiteSpace(request.Id))
        {
            using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(PostedEntryId,''),COALESCE(Status,''),COALESCE(NULLIF(DocumentType,''),'Invoice') FROM Invoices WHERE Id=$id";cmd.Parameters.AddWithValue("$id",request.Id);
            using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The sales document no longer exists.");if(!string.IsNullOrWhiteSpace(r.GetString(0)))throw new InvalidOperationException("A posted invoice is locked from direct editing.");if(string.Equals(r.GetString(2),"Quote",StringComparison.OrdinalIgnoreCase)&&string.Equals(r.GetString(1),"Converted",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A converted quote is retained as source history and cannot be edited.");
        }
        if(request.Lines.Count==0)throw new InvalidOperationException("Add at least one service line.");
        // The positive-total check uses line amounts before tax.
        if(request.Lines.Sum(x=>MoneyMath.ToMinor(x.Amount))<=0)throw new InvalidOperationException("Document total must be greater than $0.00.");
        if(requireInvoice&&!string.Equals(request.DocumentType,"Invoice",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Only an invoice can be posted.");
        SalesRevenueAccountService.EnsurePostable(c,tx,request.Lines.Select(x=>x.RevenueGL),request.DocumentType+" "+number);
    }

    /// <summary>
    /// Writes the document header by upsert, then replaces all of its lines, and advances the
    /// number sequence for new documents. It returns the Id used.
    /// </summary>
    private static string SaveDocumentCore(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,SalesDocumentMutationRequest request,string status)
    {
        // A null or blank Id is treated as new and gets a fresh key, matching how isNew treats
        // it.
        var isNew=string.IsNullOrWhiteSpace(request.Id);var id=isNew ? Guid.NewGuid().ToString() : request.Id!;var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Tax is recalculated from settings read inside this transaction, so the stored rate and
        // tax always follow the current settings.
        var tax=CalculateDocumentTax(c,tx,request);
        // The stored Amount includes tax, added in minor units under checked.
        var amount=Convert.ToDouble(MoneyMath.FromMinor(checked(request.Lines.Sum(x=>MoneyMath.ToMinor(x.Amount))+tax.TaxMinor)));
        var taxAmount=Convert.ToDouble(MoneyMath.FromMinor(tax.TaxMinor));
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;
            // On an Id conflict, every listed column is replaced except CreatedAt, so the first
            // creation time is kept. PostedEntryId is not in the statement, so an upsert never
            // sets or clears it.
            cmd.CommandText="INSERT INTO Invoices(Id,InvoiceNo,Date,DueDate,Customer,Job,PO,Amount,Terms,Status,DocumentType,Pickup,DropOff,PilotDriver,TruckDriver,ServiceStartDate,ServiceFinishDate,StartTime,FinishTime,Mileage,Notes,TaxRate,SalesTax,SalesTaxMinor,CreatedAt,UpdatedAt)\nVALUES($id,$no,$date,$due,$cust,$job,$po,$amt,$terms,$status,$type,$pu,$do,$pilot,$truck,$serviceStart,$serviceFinish,$start,$finish,$miles,$notes,$taxRate,$salesTax,$salesTaxMinor,$created,$updated)\nON CONFLICT(Id) DO UPDATE SET InvoiceNo=excluded.InvoiceNo,Date=excluded.Date,DueDate=excluded.DueDate,Customer=excluded.Customer,Job=excluded.Job,\nPO=excluded.PO,Amount=excluded.Amount,Terms=excluded.Terms,Status=excluded.Status,DocumentType=excluded.DocumentType,Pickup=excluded.Pickup,DropOff=excluded.DropOff,\nPilotDriver=excluded.PilotDriver,TruckDriver=excluded.TruckDriver,ServiceStartDate=excluded.ServiceStartDate,ServiceFinishDate=excluded.ServiceFinishDate,StartTime=excluded.StartTime,FinishTime=excluded.FinishTime,Mileage=excluded.Mileage,Notes=excluded.Notes,TaxRate=excluded.TaxRate,SalesTax=excluded.SalesTax,SalesTaxMinor=excluded.SalesTaxMinor,UpdatedAt=excluded.UpdatedAt";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$no",request.Number.Trim());cmd.Parameters.AddWithValue("$date",request.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$due",request.DueDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$cust",request.Customer.Trim());cmd.Parameters.AddWithValue("$job",request.Job.Trim());cmd.Parameters.AddWithValue("$po",request.PO.Trim());cmd.Parameters.AddWithValue("$amt",amount);cmd.Parameters.AddWithValue("$terms",request.Terms.Trim());cmd.Parameters.AddWithValue("$status",status);cmd.Parameters.AddWithValue("$type",request.DocumentType);
            cmd.Parameters.AddWithValue("$pu",request.Pickup.Trim());cmd.Parameters.AddWithValue("$do",request.DropOff.Trim());cmd.Parameters.AddWithValue("$pilot",request.PilotDriver.Trim());cmd.Parameters.AddWithValue("$truck",request.TruckDriver.Trim());cmd.Parameters.AddWithValue("$serviceStart",request.ServiceStartDate?.ToString("yyyy-MM-dd")??"");cmd.Parameters.AddWithValue("$serviceFinish",request.ServiceFinishDate?.ToString("yyyy-MM-dd")??"");
            cmd.Parameters.AddWithValue("$start",request.StartTime.Trim());cmd.Parameters.AddWithValue("$finish",request.FinishTime.Trim());cmd.Parameters.AddWithValue("$miles",request.Mileage);
            cmd.Parameters.AddWithValue("$notes",request.Notes.Trim());cmd.Parameters.AddWithValue("$taxRate",tax.Rate);cmd.Parameters.AddWithValue("$salesTax",taxAmount);cmd.Parameters.AddWithValue("$salesTaxMinor",tax.TaxMinor);cmd.Parameters.AddWithValue("$created",now);cmd.Parameters.AddWithValue("$updated",now);
            // Both the insert path and the update path of the upsert report one changed row. Any
            // other count aborts the save.
            if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("The sales document was not saved exactly once.");
        }
        // Existing lines are deleted and rewritten from the request, so lines dropped in the
        // editor disappear.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="DELETE FROM InvoiceLines WHERE InvoiceId=$id";cmd.Parameters.AddWithValue("$id",id);cmd.ExecuteNonQuery();}
        foreach(var l in request.Lines)
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO InvoiceLines(InvoiceId,LineNo,ItemCode,Description,Qty,Unit,Rate,RevenueGL,Amount,CostLineId,Taxable) VALUES($id,$ln,$code,$d,$q,$u,$r,$gl,$a,$costLine,$taxable)";
                // Unlike cash sales, the request's own LineNo is stored. A null CostLineId is
                // stored as an empty string.
                cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$ln",l.LineNo);cmd.Parameters.AddWithValue("$code",l.ItemCode);cmd.Parameters.AddWithValue("$d",l.Description);cmd.Parameters.AddWithValue("$q",l.Qty);cmd.Parameters.AddWithValue("$u",l.Unit);cmd.Parameters.AddWithValue("$r",Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(l.Rate))));cmd.Parameters.AddWithValue("$gl",l.RevenueGL);cmd.Parameters.AddWithValue("$a",Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(l.Amount))));cmd.Parameters.AddWithValue("$costLine",l.CostLineId??"");cmd.Parameters.AddWithValue("$taxable",l.Taxable==false?0:1);cmd.ExecuteNonQuery();
            }
        // Only new documents move the counter, so re-saving an existing number has no effect on
        // it.
        if(isNew)AdvanceDocumentSequence(c,tx,request.DocumentType,request.Number.Trim());
        return id;
    }

    /// <summary>
    /// Works out the rate and tax for a sales document from settings read through the transaction.
    /// When CollectSalesTax is not "1", both rate and tax are 0. Only Taxable lines count. Example:
    /// 200.00 taxable at 6 percent gives 12.00, stored as 1200 minor. The payable account defaults
    /// to "2410".
    /// </summary>
    private static DocumentTax CalculateDocumentTax(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,SalesDocumentMutationRequest request)
    {
        var collectTax=SettingsService.Get(c,tx,"CollectSalesTax","0")=="1";var rate=collectTax?Math.Max(0,request.TaxRate):0;
        var taxableMinor=MoneyMath.ToMinor(MoneyMath.FromMinor(collectTax?request.Lines.Where(x=>x.Taxable).Sum(x=>MoneyMath.ToMinor(x.Amount)):0L)*Convert.ToDecimal(rate)/100m);
        return new DocumentTax(rate,taxableMinor,SettingsService.Get(c,tx,"SalesTaxPayableGL","2410"));
    }

    /// <summary>
    /// Moves NextQuoteNumber or NextInvoiceNumber past a number the user actually used. A "Q-"
    /// prefix is stripped for quotes only. Numbers that still do not parse as integers leave the
    /// counter alone. A missing setting counts as 1001, and the counter never moves backward.
    /// Example: saving 1005 with the counter at 1003 sets 1006; saving 1000 changes nothing.
    /// </summary>
    private static void AdvanceDocumentSequence(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,string documentType,string usedNumber)
    {
        var key=documentType=="Quote"?"NextQuoteNumber":"NextInvoiceNumber";
        var digits=documentType=="Quote"&&usedNumber.StartsWith("Q-",StringComparison.OrdinalIgnoreCase)?usedNumber.Substring(2):usedNumber;
        if(!int.TryParse(digits,out var used))return;
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT Value FROM Settings WHERE Key=$k";cmd.Parameters.AddWithValue("$k",key);
            if(!int.TryParse(cmd.ExecuteScalar()?.ToString(),out var current))current=1001;if(used<current)return;
            using var set=c.CreateCommand();set.Transaction=tx;set.CommandText="INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";set.Parameters.AddWithValue("$k",key);set.Parameters.AddWithValue("$v",(used+1).ToString(CultureInfo.InvariantCulture));set.ExecuteNonQuery();}
    }

    /// <summary>
    /// Takes the next cash sale number and advances the counter unconditionally. A missing or
    /// unparseable setting starts at 1001. Example: with no setting, the sale gets "CS-1001" and
    /// the setting becomes "1002". Both steps run in the caller's transaction, so a rollback
    /// restores the counter.
    /// </summary>
    private static string NextCashSaleReceiptNumber(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx)
    {
        using var read=c.CreateCommand();read.Transaction=tx;read.CommandText="SELECT Value FROM Settings WHERE Key='NextCashSaleNumber'";
        var next=int.TryParse(read.ExecuteScalar()?.ToString(),out var value)?value:1001;
        using var set=c.CreateCommand();set.Transaction=tx;set.CommandText="INSERT INTO Settings(Key,Value) VALUES('NextCashSaleNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=$v";set.Parameters.AddWithValue("$v",(next+1).ToString(CultureInfo.InvariantCulture));set.ExecuteNonQuery();
        return "CS-"+next;
    }

    /// <summary>
    /// Moves NextReceiptNumber past a receipt number the user entered, after stripping an "R-"
    /// prefix in any case. Non-numeric receipts are ignored, a missing setting counts as 1001, and
    /// the counter only moves forward. Example: "R-1010" with the counter at 1004 sets 1011.
    /// </summary>
    private static void AdvanceReceiptSequence(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,string receiptNo)
    {
        var numberText=receiptNo.StartsWith("R-",StringComparison.OrdinalIgnoreCase)?receiptNo.Substring(2):receiptNo;
        if(!int.TryParse(numberText,out var used)) return;
        using var read=c.CreateCommand();read.Transaction=tx;read.CommandText="SELECT Value FROM Settings WHERE Key='NextReceiptNumber'";
        if(!int.TryParse(read.ExecuteScalar()?.ToString(),out var current))current=1001;
        if(used<current)return;
        using var set=c.CreateCommand();set.Transaction=tx;set.CommandText="INSERT INTO Settings(Key,Value) VALUES('NextReceiptNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";set.Parameters.AddWithValue("$v",(used+1).ToString(CultureInfo.InvariantCulture));set.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the customer's balance in account 2510 as credits minus debits over every journal
    /// entry tagged with that customer, in dollars. Example: 8000 credit minor and 3000 debit minor
    /// give 50.00. COALESCE returns 0 when there are no matching lines.
    /// </summary>
    private static double GetAvailableCustomerCredit(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,string customer)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(l.CreditMinor-l.DebitMinor),0)/100.0 FROM JournalEntries e JOIN JournalLines l ON l.EntryId=e.Id WHERE e.Customer=$c AND l.GL='2510'";
        cmd.Parameters.AddWithValue("$c",customer);
        return Convert.ToDouble(cmd.ExecuteScalar() ?? 0d);
    }

    /// <summary>
    /// Inserts one journal line with the given debit and credit. Callers pass 0 for the unused
    /// side. No balance check happens here, so each caller must supply lines whose debits equal
    /// their credits.
    /// </summary>
    private static void InsertJournalLine(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,string entryId,int lineNo,string gl,double debit,double credit)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";
        cmd.Parameters.AddWithValue("$e", entryId); cmd.Parameters.AddWithValue("$n", lineNo);
        cmd.Parameters.AddWithValue("$g", gl); cmd.Parameters.AddWithValue("$d", debit); cmd.Parameters.AddWithValue("$c", credit);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The rate actually applied (0 when tax is not collected), the tax in minor units, and the
    /// sales tax payable account, as worked out by CalculateDocumentTax.
    /// </summary>
    private sealed record DocumentTax(double Rate,long TaxMinor,string PayableGl);
}
