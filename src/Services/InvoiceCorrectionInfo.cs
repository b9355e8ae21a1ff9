/*
 * Read-only snapshots of an invoice and the payments applied to it; the applied total and the
 * reversal check are recomputed from the payment list on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxvoLor.App.Services;
public sealed class InvoiceCorrectionInfo
{
    public string InvoiceId { get; init; } = "";
    public string InvoiceNo { get; init; } = "";
    public DateTime InvoiceDate { get; init; }
    public string Customer { get; init; } = "";
    public double Amount { get; init; }
    public string Status { get; init; } = "";
    public string PostedEntryId { get; init; } = "";
    public IReadOnlyList<AppliedPaymentInfo> Payments { get; init; } = Array.Empty<AppliedPaymentInfo>();
    /// <summary>
    /// An invoice with no payments has an AppliedAmount of 0.
    /// </summary>
    public double AppliedAmount => Payments.Sum(x => x.AmountApplied);
    public bool HasPayments => Payments.Count > 0;
    /// <summary>
    /// True only when every payment was applied just once, is not already reversed and has a
    /// journal entry; an empty payment list also gives true.
    /// </summary>
    public bool CanReverseAllPayments => Payments.All(x => x.TotalApplicationCount == 1 && !x.IsReversed && !string.IsNullOrWhiteSpace(x.JournalEntryId));
}

public sealed class AppliedPaymentInfo
{
    public string PaymentId { get; init; } = "";
    public string ReceiptNo { get; init; } = "";
    public DateTime Date { get; init; }
    public double AmountApplied { get; init; }
    public string JournalEntryId { get; init; } = "";
    public int TotalApplicationCount { get; init; }
    public bool IsReversed { get; init; }
}
