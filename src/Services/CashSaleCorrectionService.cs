/*
 * Voids or refunds a posted cash sale. Load reads the sale's receipt, date, customer, method,
 * total, status and journal link, and whether any line tracks inventory. Correct checks
 * permission, read-only license mode, the reason and the Posted status. It then opens one
 * transaction on a new connection, in which CashSaleCorrectionTransactionService.Apply does the
 * correction and AuditService.Log records it before commit. Load runs on its own connection,
 * outside that transaction.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public sealed class CashSaleCorrectionInfo
{
    public string SaleId { get; init; } = "";
    public string ReceiptNo { get; init; } = "";
    public DateTime SaleDate { get; init; }
    public string Customer { get; init; } = "";
    public string Method { get; init; } = "";
    public double Total { get; init; }
    public string Status { get; init; } = "";
    public string JournalEntryId { get; init; } = "";
    public bool HasTrackedInventory { get; init; }
}

/// <summary>Creates a dated reversing entry for a posted cash sale. The original
/// transaction is marked void/refunded and retained for audit; it is not deleted.</summary>
public static class CashSaleCorrectionService
{
    /// <summary>Reads the minimum data needed to present a safe correction dialog.</summary>
    public static CashSaleCorrectionInfo Load(string saleId)
    {
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        // A null customer reads as Walk-In Customer, a null status as Posted and a null journal id
        // as empty. The EXISTS column is 1 when any line of the sale has TrackInventory set to 1,
        // otherwise 0.
        command.CommandText =
@"SELECT ReceiptNo,Date,COALESCE(Customer,'Walk-In Customer'),Method,Total,COALESCE(Status,'Posted'),COALESCE(JournalEntryId,''),
       EXISTS(SELECT 1 FROM CashSaleLines l WHERE l.SaleId=CashSales.Id AND COALESCE(l.TrackInventory,0)=1)
FROM CashSales WHERE Id=$id";
        command.Parameters.AddWithValue("$id", saleId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("The selected cash sale could not be found.");
        // If the stored date text does not parse, saleDate stays default(DateTime), so the info
        // falls back to today's date.
        DateTime.TryParse(reader.GetString(1), out var saleDate);
        var info = new CashSaleCorrectionInfo
        {
            SaleId = saleId,
            ReceiptNo = reader.GetString(0),
            SaleDate = saleDate == default ? DateTime.Today : saleDate,
            Customer = reader.GetString(2),
            Method = reader.GetString(3),
            Total = reader.GetDouble(4),
            Status = reader.GetString(5),
            JournalEntryId = reader.GetString(6),
            HasTrackedInventory = reader.GetInt32(7) == 1
        };
        // A sale without a journal entry id is rejected here, before Correct checks anything about
        // it.
        if (string.IsNullOrWhiteSpace(info.JournalEntryId))
            throw new InvalidOperationException("The selected cash sale does not have a linked General Ledger entry and cannot be corrected automatically.");
        return info;
    }

    /// <summary>
    /// A void keeps the sale's own date, so a void of last month's sale is dated last month; any
    /// other correction type is dated today.
    /// </summary>
    public static DateTime CorrectionDate(CashSaleCorrectionInfo info, CashSaleCorrectionType correctionType, DateTime today) =>
        correctionType == CashSaleCorrectionType.Void ? info.SaleDate.Date : today.Date;

    public static void Correct(string saleId, CashSaleCorrectionType correctionType, string reason,
        bool returnInventoryToStock)
    {
        PermissionService.Demand(PermissionService.Code("CashSales","VoidReverse"), "void or refund a cash sale");
        if (LicenseService.IsReadOnly) throw new InvalidOperationException(LicenseService.ReadOnlyMessage);
        // A null reason becomes empty; under three characters after trimming is refused.
        reason = (reason ?? "").Trim();
        if (reason.Length < 3) throw new InvalidOperationException("Enter a short reason for the void/refund.");
        var info = Load(saleId);
        // Only a Posted status, in any letter case, passes, so a sale cannot be corrected twice.
        if (!string.Equals(info.Status,"Posted",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Cash sale {info.ReceiptNo} is already {info.Status} and cannot be corrected again.");
        var correctionDate = CorrectionDate(info, correctionType, DateTime.Today);
        using var connection = Database.Open();
        // If Apply or the audit log throws, Commit is never reached and disposing the transaction
        // keeps nothing.
        using var transaction = connection.BeginTransaction();
        // With no session user, the operating system account name is recorded.
        var username = SessionService.Current?.Username ?? Environment.UserName;
        var result = CashSaleCorrectionTransactionService.Apply(connection, transaction, saleId, correctionType, reason,
            correctionDate, username, returnInventoryToStock);
        AuditService.Log(connection, transaction,
            correctionType == CashSaleCorrectionType.Void ? "VOID" : "REFUND",
            "Cash Sale", result.ReceiptNo,
            $"{result.Customer}; {result.Method}; {result.Total:C2}; Correction date {correctionDate:d}; Correction entry {result.CorrectionEntryId}; Inventory returned to stock {(result.InventoryReturnedToStock ? "Yes" : "No")}; Inventory qty restored {result.RestoredInventoryQty:N2}; Reason: {reason}");
        transaction.Commit();
    }
}
