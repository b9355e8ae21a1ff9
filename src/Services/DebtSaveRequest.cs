/*
 * Groups a debt's lender, principal, rate, term, payment schedule and status into one immutable
 * value passed as a unit.
 */
using System;

namespace IxvoLor.App.Services
{
    /// <summary>
    /// As a positional record, requests with equal fields compare equal, and edits need a
    /// with-expression copy.
    /// </summary>
    public sealed record DebtSaveRequest(
        string Id,
        string AssetId,
        string Lender,
        string? AccountNo,
        decimal OriginalPrincipal,
        decimal InterestRate,
        int TermMonths,
        decimal PaymentAmount,
        DateTime FirstPaymentDate,
        decimal BalloonAmount,
        string? LiabilityGL,
        string? PaidFromGL,
        string Status,
        string? Notes,
        bool AutoPost,
        int PaymentDay);
}
