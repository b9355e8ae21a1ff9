using System;
using System.Collections.Generic;

namespace IxvoLor.App.Services;

/// <summary>
/// Values for saving a cleaning walkthrough together with its area rows.
/// </summary>
public sealed record CleaningWalkthroughSaveRequest(
    string Id,
    string WalkthroughNo,
    string Customer,
    string PropertyAddress,
    DateTime WalkthroughDate,
    double ApproxSqFt,
    string CleaningType,
    string Frequency,
    string Notes,
    int CrewSize,
    double CommonHours,
    double ExtraHours,
    int SmallWindows,
    int MediumWindows,
    int LargeWindows,
    int SlidingDoors,
    double LaborRate,
    double SuppliesCost,
    double TravelCost,
    double OtherCost,
    double MarkupPercent,
    double DiscountPercent,
    double MinimumPrice,
    double CustomerPrice,
    bool PriceOverridden,
    string Status,
    IReadOnlyList<CleaningWalkthroughAreaMutation> Areas);

/// <summary>
/// Outcome of saving a cleaning walkthrough. WalkthroughNo is returned so a
/// new walkthrough's assigned key is reported to the caller.
/// </summary>
public sealed record CleaningWalkthroughSaveResult(
    string Id,
    string WalkthroughNo,
    bool IsNew);
