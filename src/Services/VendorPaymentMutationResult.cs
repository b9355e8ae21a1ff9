/*
 * Immutable record holding a payment id, its total and bill count.
 */
namespace IxvoLor.App.Services;

public sealed record VendorPaymentMutationResult(
    string PaymentId,
    double Total,
    int BillCount);
