namespace IxvoLor.App.Services;

/// <summary>
/// Outcome of a committed SOV import: the number of lines imported and their summed estimated cost
/// and scheduled value.
/// </summary>
public sealed record SovImportMutationResult(
    int Count,
    double EstimatedCost,
    double ScheduledValue);
