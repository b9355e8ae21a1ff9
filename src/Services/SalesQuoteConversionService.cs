/*
 * Manages the link between a quote and the invoice it becomes, both stored as rows of the Invoices
 * table and told apart by DocumentType, where a blank or NULL DocumentType reads as 'Invoice'.
 * CompleteConversion checks the quote through EnsureConvertible and ReadState and the new row
 * through EnsureTargetInvoice, then marks the quote Converted and writes an audit entry.
 * ReopenSourceQuoteAfterVoidedInvoice undoes that link once the invoice is Void or Reversed,
 * finding the quote through FindSourceQuoteForInvoice. Each operation has an overload taking a
 * connection and optional transaction, so it can run inside the caller's transaction. The UPDATEs
 * repeat their preconditions in SQL and demand exactly one changed row, so a concurrent change
 * throws instead of being overwritten.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Built by FindSourceQuoteForInvoice, where NULL columns have already been turned into empty
/// strings.
/// </summary>
public sealed record SourceQuoteLink(string QuoteId, string QuoteNumber, string Status, string ConvertedInvoiceId);

public static class SalesQuoteConversionService
{
    /// <summary>
    /// Runs with no transaction, so nothing holds the row afterwards; CompleteConversion repeats
    /// these checks and its UPDATE tests them again.
    /// </summary>
    public static void EnsureConvertible(string quoteId)
    {
        using var c = IxvoLor.App.Data.Database.Open();
        EnsureConvertible(c, null, quoteId);
    }

    /// <summary>
    /// The order of the checks picks the message: missing row, wrong type, already converted, then
    /// void or reversed. A quote whose Status is not Converted but whose ConvertedInvoiceId is
    /// non-blank still counts as converted.
    /// </summary>
    public static void EnsureConvertible(SqliteConnection c, SqliteTransaction? tx, string quoteId)
    {
        var state = ReadState(c, tx, quoteId);
        if (!state.Exists) throw new InvalidOperationException("The source quote could not be found.");
        // ReadState maps a blank or NULL DocumentType to 'Invoice', so such rows fail here.
        if (!string.Equals(state.Type, "Quote", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The selected source document is not a quote.");
        if (string.Equals(state.Status, "Converted", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(state.ConvertedInvoiceId)) throw new InvalidOperationException("This quote has already been converted to an invoice.");
        if (string.Equals(state.Status, "Void", StringComparison.OrdinalIgnoreCase) || string.Equals(state.Status, "Reversed", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A voided/reversed quote cannot be converted to an invoice.");
    }

    public static SourceQuoteLink? FindSourceQuoteForInvoice(string invoiceId)
    {
        using var c = IxvoLor.App.Data.Database.Open();
        return FindSourceQuoteForInvoice(c, null, invoiceId);
    }

    public static SourceQuoteLink? FindSourceQuoteForInvoice(SqliteConnection c, SqliteTransaction? tx, string invoiceId)
    {
        // Returning early on a blank ID also keeps quotes with an empty ConvertedInvoiceId from
        // ever matching.
        if (string.IsNullOrWhiteSpace(invoiceId)) return null;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // If more than one quote points at the same invoice, the most recently updated one is
        // returned.
        cmd.CommandText = @"SELECT Id,COALESCE(InvoiceNo,''),COALESCE(Status,''),COALESCE(ConvertedInvoiceId,'')
FROM Invoices
WHERE COALESCE(NULLIF(DocumentType,''),'Invoice')='Quote'
  AND COALESCE(ConvertedInvoiceId,'')=$invoice
ORDER BY UpdatedAt DESC LIMIT 1";
        // The argument is trimmed, but the stored ConvertedInvoiceId is compared as stored.
        cmd.Parameters.AddWithValue("$invoice", invoiceId.Trim());
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new SourceQuoteLink(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3))
            : null;
    }

    /// <summary>
    /// Permission and read-only licence checks run before any connection is opened. The work runs
    /// in its own transaction, which is committed only if the inner overload returns without
    /// throwing.
    /// </summary>
    public static void ReopenSourceQuoteAfterVoidedInvoice(string invoiceId)
    {
        IxvoLor.App.Services.PermissionService.Demand(
            IxvoLor.App.Services.PermissionService.Code("AR", "Edit"),
            "reopen a source quote after a voided invoice");
        if (IxvoLor.App.Services.LicenseService.IsReadOnly)
            throw new InvalidOperationException(IxvoLor.App.Services.LicenseService.ReadOnlyMessage);
        using var c = IxvoLor.App.Data.Database.Open();
        using var tx = c.BeginTransaction();
        ReopenSourceQuoteAfterVoidedInvoice(c, tx, invoiceId);
        tx.Commit();
    }

    /// <summary>
    /// Does no permission or licence checks itself; callers passing their own connection must make
    /// them.
    /// </summary>
    public static void ReopenSourceQuoteAfterVoidedInvoice(SqliteConnection c, SqliteTransaction? tx, string invoiceId)
    {
        if (string.IsNullOrWhiteSpace(invoiceId)) throw new ArgumentException("Voided invoice ID is required.", nameof(invoiceId));
        // Trimmed once so the read, the lookup and the UPDATE all use the same key.
        invoiceId = invoiceId.Trim();

        string invoiceNumber = "", invoiceStatus = "", invoiceType = "";
        using (var read = c.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT COALESCE(InvoiceNo,''),COALESCE(Status,''),COALESCE(NULLIF(DocumentType,''),'Invoice') FROM Invoices WHERE Id=$id";
            read.Parameters.AddWithValue("$id", invoiceId);
            using var r = read.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("The linked invoice could not be found.");
            invoiceNumber = r.GetString(0);
            invoiceStatus = r.GetString(1);
            invoiceType = r.GetString(2);
        }

        if (!string.Equals(invoiceType, "Invoice", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The conversion target is not an invoice.");
        // Only a Void or Reversed invoice lets its quote be reopened; any other status, blank
        // included, is refused.
        if (!string.Equals(invoiceStatus, "Void", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(invoiceStatus, "Reversed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Invoice " + invoiceNumber + " must be voided/reversed before its source quote can be reopened.");

        var quote = FindSourceQuoteForInvoice(c, tx, invoiceId)
            ?? throw new InvalidOperationException("Invoice " + invoiceNumber + " is not linked from a converted quote.");
        // A quote found through the link but no longer marked Converted is refused rather than
        // reset.
        if (!string.Equals(quote.Status, "Converted", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Quote " + quote.QuoteNumber + " is not currently marked Converted.");

        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var upd = c.CreateCommand();
        upd.Transaction = tx;
        // The WHERE clause repeats the checks made above, so a quote changed since those reads
        // updates zero rows and throws. Resetting Status to 'Quote' and clearing the link lets
        // EnsureConvertible pass on this quote again.
        upd.CommandText = @"UPDATE Invoices
SET Status='Quote',ConvertedInvoiceId='',UpdatedAt=$updated
WHERE Id=$quote
  AND COALESCE(NULLIF(DocumentType,''),'Invoice')='Quote'
  AND Status='Converted'
  AND ConvertedInvoiceId=$invoice";
        upd.Parameters.AddWithValue("$updated", now);
        upd.Parameters.AddWithValue("$quote", quote.QuoteId);
        upd.Parameters.AddWithValue("$invoice", invoiceId);
        if (upd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The source quote changed while it was being reopened. Refresh Sales / A/R and review the document history.");

        // Logged on the same connection and transaction after the update has succeeded.
        Services.AuditService.Log(c, tx, "REOPEN", "Quote", quote.QuoteNumber,
            $"Reopened after voided invoice {invoiceNumber} ({invoiceId}). Prior conversion and void history remain retained.");
    }

    /// <summary>
    /// Expects the invoice row to exist already on this connection and transaction, since
    /// EnsureTargetInvoice reads it through tx. Committing or rolling back is left to the caller.
    /// </summary>
    public static void CompleteConversion(SqliteConnection c, SqliteTransaction? tx, string quoteId, string invoiceId, string invoiceNumber)
    {
        if (string.IsNullOrWhiteSpace(quoteId)) throw new ArgumentException("Source quote ID is required.", nameof(quoteId));
        if (string.IsNullOrWhiteSpace(invoiceId)) throw new ArgumentException("Invoice ID is required.", nameof(invoiceId));
        if (string.IsNullOrWhiteSpace(invoiceNumber)) throw new ArgumentException("Invoice number is required.", nameof(invoiceNumber));
        // The quote is checked before the target invoice, so a bad quote reports first.
        EnsureConvertible(c, tx, quoteId);
        EnsureTargetInvoice(c, tx, invoiceId);

        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // COALESCE makes a NULL Status read as '', which passes the NOT IN test; the link must be
        // blank for the row to change.
        cmd.CommandText = @"UPDATE Invoices
SET Status='Converted', ConvertedInvoiceId=$invoice, UpdatedAt=$updated
WHERE Id=$quote
  AND COALESCE(NULLIF(DocumentType,''),'Invoice')='Quote'
  AND COALESCE(Status,'') NOT IN ('Converted','Void','Reversed')
  AND COALESCE(ConvertedInvoiceId,'')=''";
        cmd.Parameters.AddWithValue("$invoice", invoiceId);
        cmd.Parameters.AddWithValue("$updated", now);
        cmd.Parameters.AddWithValue("$quote", quoteId);
        // Any result other than one changed row throws, such as zero rows when another writer
        // converted the quote first.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The source quote changed while it was being converted. No invoice was created. Refresh Sales / A/R and try again.");

        // Read after the update only for the audit text; it is blank if the quote has no number.
        string quoteNumber = ReadQuoteNumber(c, tx, quoteId);
        Services.AuditService.Log(c, tx, "CONVERT", "Quote", quoteNumber,
            $"Converted atomically to invoice {invoiceNumber} ({invoiceId})");
    }

    private static void EnsureTargetInvoice(SqliteConnection c, SqliteTransaction? tx, string invoiceId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(NULLIF(DocumentType,''),'Invoice') FROM Invoices WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", invoiceId);
        // COALESCE gives an existing row a non-null type, so a null scalar means no row has this
        // ID.
        string? type = cmd.ExecuteScalar()?.ToString();
        if (type is null) throw new InvalidOperationException("The new invoice does not exist inside the Quote conversion transaction. No conversion was saved.");
        if (!string.Equals(type, "Invoice", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Quote conversion target is not an Invoice. No conversion was saved.");
    }

    private static string ReadQuoteNumber(SqliteConnection c, SqliteTransaction? tx, string quoteId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(InvoiceNo,'') FROM Invoices WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", quoteId);
        return cmd.ExecuteScalar()?.ToString() ?? "";
    }

    /// <summary>
    /// A missing row returns Exists false with empty strings, letting EnsureConvertible tell a
    /// missing quote apart from blank columns.
    /// </summary>
    private static (bool Exists, string Type, string Status, string ConvertedInvoiceId) ReadState(SqliteConnection c, SqliteTransaction? tx, string quoteId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(NULLIF(DocumentType,''),'Invoice'),COALESCE(Status,''),COALESCE(ConvertedInvoiceId,'') FROM Invoices WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", quoteId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? (true, r.GetString(0), r.GetString(1), r.GetString(2)) : (false, "", "", "");
    }
}
