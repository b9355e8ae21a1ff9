namespace IxvoLor.App.Services;

/// <summary>View-to-service request for creating or updating a job. All UI controls
/// are read before this object is created; the service owns persistence and validation.</summary>
public sealed record JobSaveRequest(
    string? Id,
    string JobNo,
    DateTime StartDate,
    DateTime FinishDate,
    string Customer,
    double Miles,
    string PO,
    string Pickup,
    string DropOff,
    string PilotDriver,
    string TruckDriver,
    string StartTime,
    string FinishTime,
    string RequestedStatus,
    bool UsesProjectCosting,
    bool IsLandscapingTrade);

/// <summary>
/// Returned to the view after saving; JobNo is returned alongside the Id, so the view can show the
/// stored number.
/// </summary>
public sealed record JobSaveResult(string Id, string JobNo);
