/*
 * Immutable records carry the inputs of a customer payment change and its resulting totals, and
 * compare by value.
 */
using System;
using System.Collections.Generic;

namespace IxvoLor.App.Services;

public sealed record CustomerPaymentMutationRequest(
    string ReceiptNo, DateTime Date, string Customer, string Method,
    string Reference, string BankGL,
    double CashReceived, double QuickPayFee, double EfsFee,
    double Discount, double CreditUsed,
    IReadOnlyList<CustomerPaymentApplication> Applications);

/// <summary>
/// All amounts are doubles, so totals computed from them can show floating-point rounding.
/// </summary>
public sealed record CustomerPaymentMutationResult(
    string PaymentId, double CashReceived, double Applied, double CustomerCredit);
