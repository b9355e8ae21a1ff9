using System;
using System.Collections.Generic;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Streamlined asset-depreciation posting payload (Stage 77). Carries the
/// rows the operator saw on the preview screen — the service does not
/// re-run the preview computation, so a posting cannot drift from what was
/// shown. Detached from any UI control type.
/// </summary>
public sealed record DepreciationPostingRequest(
    IReadOnlyList<DepreciationPreviewRow> Rows);

/// <summary>
/// Streamlined asset-depreciation posting outcome (Stage 77).
/// </summary>
public sealed record DepreciationPostingResult(int Count, decimal Total);

/// <summary>
/// Streamlined per-payment loan posting payload (Stage 77/78). One monthly
/// payment, operator-decided; the principal/interest split and the payment
/// cap were solved against the legacy math before this point.
/// </summary>
public sealed record LoanPaymentPostRequest(
    string   DebtId,
    DateTime Date,
    string   Reference,
    decimal  RequestedPayment,
    decimal  InterestAmount,
    string   PaidFromGL);

/// <summary>
/// Streamlined per-payment loan posting outcome (Stage 77/78). Carries the
/// remaining principal so the window can refresh its BALANCE label without
/// re-reading HNDEBT.
/// </summary>
public sealed record LoanPaymentPostResult(
    decimal Principal,
    decimal Interest,
    decimal Total,
    decimal RemainingPrincipal);

/// <summary>
/// Streamlined bank-reconciliation finish payload (Stage 77). All cleared
/// lines and the statement header target one GL account; the service
/// validates the account shape authoritatively and writes a single batched
/// HNCMNT marker plus the CLEARED flags in one StreamlinedSqlRunner.Run.
///
/// Amounts are DOUBLE on this record because the legacy sign convention
/// (receipts as negative values, payments as positive HNAJNL amounts —
/// IxvoLor.Win.RegisterReconcile rule B1) makes amount arithmetic
/// signed-double end to end. The service does the difference math.
/// </summary>
public sealed record ReconciliationFinishRequest(
    string                  AccountGL,
    string                  AccountDisplayName,
    DateTime                StatementStart,
    DateTime                StatementEnd,
    double                  BeginningBalance,
    double                  EndingBalance,
    IReadOnlyList<string>   ClearedEntryIds);

/// <summary>
/// One normalized journal-entry line pair. GL is trimmed/uppercased, Debit
/// and Credit are the absolute per-side amounts (one typically zero per
/// entry mutation row). Used by FinishPostedReconciliationAsync's
/// journal-pair lookup so callers don't have to manage SqlParameters.
/// </summary>
public sealed record JournalLineMutation(string GL, double Debit, double Credit);
