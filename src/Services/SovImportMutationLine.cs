namespace IxvoLor.App.Services;

/// <summary>
/// A committed change to a single SOV line. CreateNew = true means a new line
/// is created; otherwise ExistingLineId is the selected existing line to reuse.
/// </summary>
public sealed record SovImportMutationLine(
    string CostCategory,
    string Description,
    double Budget,
    double ScheduledValue,
    bool CreateNew,
    string ExistingLineId);
