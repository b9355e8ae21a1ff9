/*
 * Immutable record of one walkthrough area's inclusion flag, room, cleaning details, base and
 * extra hours, add-on charge and notes.
 */
namespace IxvoLor.App.Services;

public sealed record CleaningWalkthroughAreaMutation(
    bool Included,
    string RoomName,
    string? CleanType,
    string? Condition,
    double BaseHours,
    double ExtraHours,
    double AddOnCharge,
    string? Notes);
