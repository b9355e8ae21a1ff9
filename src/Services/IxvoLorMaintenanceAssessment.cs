/*
 * Immutable record pairing a maintenance state with renewal-due and grace-end dates.
 */
using System;
namespace IxvoLor.App.Services
{
    public sealed record IxvoLorMaintenanceAssessment(IxvoLorMaintenanceState State, DateTime RenewalDueOn, DateTime GraceEndsOn, int DaysUntilDue);
}
