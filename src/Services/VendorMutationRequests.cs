/*
 * Records carrying the input for vendor bill and vendor payment mutations and the Id and bill
 * number returned for a bill.
 */
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public sealed record VendorBillMutationRequest(
    string Id,
    string BillNo,
    DateTime Date,
    DateTime DueDate,
    string Vendor,
    string Job,
    string Terms,
    string Notes,
    IReadOnlyList<VendorBillLineRow> Lines);

public sealed record VendorBillMutationResult(
    string Id,
    string BillNo);

/// <summary>
/// One part of a payment, pairing a bill Id with the amount applied to that bill.
/// </summary>
public sealed record VendorPaymentApplicationMutation(
    string BillId,
    double Amount);

public sealed record VendorPaymentMutationRequest(
    string PaymentNo,
    DateTime Date,
    string Vendor,
    string Method,
    string Reference,
    string PaidFromGL,
    IReadOnlyList<VendorPaymentApplicationMutation> Applications);
