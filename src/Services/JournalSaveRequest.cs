
/*
 * Immutable records carry journal entry data to and from a service: save requests with header
 * fields, flags and line mutations, their results, and reversal requests.
 */
namespace IxvoLor.App.Services;

public sealed record JournalSaveRequest(
    string? EntryId,
    DateTime Date,
    string? Reference,
    string? Payee,
    string? Memo,
    string? Customer,
    string? Job,
    bool Post,
    bool CreateRecurringTemplate,
    IReadOnlyList<JournalLineMutation> Lines);

public sealed record JournalSaveResult(string EntryId, string? RecurringTemplateId);

/// <summary>
/// Points at an existing entry through OriginalEntryId and has no posting or template flags.
/// </summary>
public sealed record JournalReversalRequest(
    string OriginalEntryId,
    DateTime Date,
    string? Reference,
    string? Payee,
    string? Memo,
    string? Customer,
    string? Job,
    IReadOnlyList<JournalLineMutation> Lines);
