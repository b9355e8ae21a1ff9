/*
 * Immutable records that carry a sales document's header fields, lines and source quote or
 * estimate ids into a mutation, return its id and number, and pair an invoice id with an amount
 * for a customer payment.
 */
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public sealed record SalesDocumentMutationRequest(
    string Id,
    string DocumentType,
    string Number,
    DateTime Date,
    DateTime DueDate,
    string Customer,
    string Job,
    string PO,
    string Terms,
    string Pickup,
    string DropOff,
    string PilotDriver,
    string TruckDriver,
    DateTime? ServiceStartDate,
    DateTime? ServiceFinishDate,
    string StartTime,
    string FinishTime,
    double Mileage,
    string Notes,
    double TaxRate,
    IReadOnlyList<InvoiceLineRow> Lines,
    string SourceQuoteId,
    string SourceEstimateId,
    bool CreateJobWithQuote = false);

/// <summary>
/// JobNo defaults to an empty string, so a result can be built from an id and number alone.
/// </summary>
public sealed record SalesDocumentMutationResult(string Id, string Number, string JobNo = "");

public sealed record CustomerPaymentApplication(string InvoiceId, double Amount);
