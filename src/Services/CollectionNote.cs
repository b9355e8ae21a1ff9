namespace IxvoLor.App.Services;

/// <summary>
/// One collection contact note from the CollectionNotes table, with its follow-up and any
/// promise to pay; dates are stored as yyyy-MM-dd text and the promise amount in minor units.
/// </summary>
public sealed record CollectionNote(
    string Id,
    string Customer,
    string CreatedAt,
    string CreatedBy,
    string Method,
    string Result,
    string Notes,
    string FollowUpDate,
    string FollowUpStatus,
    long PromiseAmountMinor,
    string PromiseDate);
