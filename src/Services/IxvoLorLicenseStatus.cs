/*
 * Immutable positional record with value equality, bundling license flags, holder, plan, optional
 * expiry, slot count and identifiers.
 */
using System;
namespace IxvoLor.App.Services
{
    public sealed record IxvoLorLicenseStatus(bool IsActive, bool IsReadOnly, bool IsEvaluation, string StatusText, string CustomerName, string Plan, DateTime? ExpiresOn, int CompanySlots, int DaysRemaining, string LicenseId, string Details);
}
