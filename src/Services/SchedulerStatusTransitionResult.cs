/*
 * Immutable record describing a scheduled-work status change and its job and billing effects.
 */
namespace IxvoLor.App.Services;

public sealed record SchedulerStatusTransitionResult(
    string JobNo,
    string Title,
    string PreviousStatus,
    string NewStatus,
    bool ReadyToBill,
    bool LinkedJobChanged);
